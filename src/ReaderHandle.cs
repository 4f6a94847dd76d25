using System;

namespace DPUruNet
{
    /// <summary>
    /// Owns the native handle of an open reader. Releasing it closes the reader.
    /// </summary>
    internal class ReaderHandle : DPUruNet.System.Runtime.InteropServices.SafeHandle
    {
        /// <summary>
        /// Creates a handle that is invalid until DangerousSetHandle gives it a reader.
        /// </summary>
        public ReaderHandle()
            : base(IntPtr.Zero, true)
        {
        }

        /// <summary>
        /// A zero handle holds no reader.
        /// </summary>
        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        /// <summary>
        /// Closes the reader.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return NativeMethods.dpfpdd_close(handle) == Constants.ResultCode.DP_SUCCESS;
        }
    }
}
