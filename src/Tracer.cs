using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DPUruNet
{
	/// <summary>    
	/// Tracer class provides way to trace individual steps of automated native dll SDK operations. Usage of this class is optional.
	/// </summary>
	public class Tracer : IDisposable
	{
		#region Member Variables
        /// <summary>
        /// Native trace context filled by dpfpdd_trace_start. Every later trace call and Dispose
        /// use it.
        /// </summary>
        private IntPtr context;
        private IntPtr namePointer;
		#endregion

		/// <summary>
		/// Initializes an instance of the <see cref="Tracer"/> class.
		/// </summary>
		/// <param name="name">Name of a current sequence of SDK operations that require tracking and performance measurements.</param>
		public Tracer(string name)
		{
			context = IntPtr.Zero;
            // The name is sent as a NUL-terminated UTF-8 string. Its buffer lives until Dispose,
            // because the error and result traces reuse it.
            namePointer = PointerUtilities.GetDataIntPtr(Encoding.UTF8.GetBytes(string.Format("{0}\0", name)));
			NativeMethods.dpfpdd_trace_start(namePointer, ref context);
		}

        internal void Trace(string description)
        {
            // The description is also sent as a NUL-terminated UTF-8 string.
            IntPtr descriptionPointer = PointerUtilities.GetDataIntPtr(Encoding.UTF8.GetBytes(string.Format("{0}\0", description)));
            NativeMethods.dpfpdd_trace(context, descriptionPointer);
            Marshal.FreeHGlobal(descriptionPointer);
        }

        internal void TraceError(int error)
        {
            NativeMethods.dpfpdd_trace_error(context, namePointer, error);
        }

        internal void TraceResult(int result)
        {
            // Logged under the tracer's name, so each entry is attributed to the operation that
            // opened it.
            NativeMethods.dpfpdd_trace_result(context, namePointer, result);
        }

		/// <summary>
		/// Implements the IDisposable interface.
		/// </summary>
		public void Dispose()
		{
            // Ends the native trace before freeing the name buffer that the context was started
            // with. A second call finds the name buffer gone and does nothing.
            if (namePointer == IntPtr.Zero)
            {
                return;
            }
            NativeMethods.dpfpdd_trace_dispose(context);
            Marshal.FreeHGlobal(namePointer);
            namePointer = IntPtr.Zero;
		}
	}
}
