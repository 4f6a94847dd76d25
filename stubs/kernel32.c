/*
 * Stand-in for the one Windows call that DPUruNet makes, SetDllDirectory (kernel32.dll).
 * On Linux there is no DLL search path to set: the .NET runtime finds the stand-ins in the
 * application folder, so the call only answers success.
 */
int SetDllDirectory(const char *path)
{
    (void)path;
    return 1;
}
