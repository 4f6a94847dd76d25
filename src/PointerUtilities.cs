using System;
using System.Runtime.InteropServices;

namespace DPUruNet
{
    /// <summary>
    /// Helpers that move byte data between managed arrays and unmanaged HGlobal memory. Callers own
    /// every pointer returned and must free it with FreeHGlobal.
    /// </summary>
    internal static class PointerUtilities
    {
        /// <summary>
        /// Allocates a zero-filled native buffer of the specified length and returns the IntPtr.
        /// Remember to free the unmanaged memory associated with this IntPtr by calling 
        /// System.Runtime.InteropServices.Marshal.FreeHGlobal(IntPtr p)when finished.
        /// </summary>
        /// <param name="size">Specifies the size, in bytes, of the pointer data.</param>
        /// <returns>IntPtr of a byte array of the specified length.</returns>
        internal static IntPtr GetEmptyDataIntPtr(int size)
        {
            // A zero size yields IntPtr.Zero with nothing allocated, and FreeHGlobal accepts
            // IntPtr.Zero.
            if (size == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr p = Marshal.AllocHGlobal(size);
            // Zero-fills the buffer, because AllocHGlobal leaves its contents undefined.
            Marshal.Copy(new byte[size], 0, p, size);
            return p;
        }

        /// <summary>
        /// Copies a managed Byte array to an unmanaged IntPtr.
        /// Remember to free the unmanaged memory associated with this IntPtr by calling 
        /// System.Runtime.InteropServices.Marshal.FreeHGlobal(IntPtr p)when finished.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns>An IntPtr to an array of bytes</returns>
        internal static IntPtr GetDataIntPtr(byte[] bytes)
        {
            // Null or empty input yields IntPtr.Zero. Callers that check lengths first never
            // depend on this.
            if (bytes == null || bytes.Length == 0)
            {
                return IntPtr.Zero;
            }

            // Allocates exactly bytes.Length bytes, with no terminator added. Callers append NUL
            // themselves when one is needed.
            IntPtr dataPointer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, dataPointer, bytes.Length);
            bytes = null;
            return dataPointer;
        }

        /// <summary>
        /// Copies an unmanaged pointer to a managed byte array.
        /// </summary>
        /// <param name="ptrOut">Out param from a dpf sdk method call that must be parsed back into managed memory.</param>
        /// <param name="size">The size required to copy.</param>
        /// <returns>A managed array of bytes.</returns>
        internal static byte[] GetPointerBytes(IntPtr ptrOut, int size)
        {
            // A null pointer or zero size returns null rather than an empty array.
            if (ptrOut == IntPtr.Zero || size == 0)
            {
                return null;
            }

            byte[] retVal = new byte[size];
            Marshal.Copy(ptrOut, retVal, 0, size);
            return retVal;
        }
    }
}
