/*
 * Holds a native handle for subclasses, which decide what counts as invalid and how to release it;
 * Dispose and the finalizer both go through DoDispose, which calls ReleaseHandle only when
 * IsInvalid is false.
 */
namespace DPUruNet.System.Runtime.InteropServices {
    public abstract class SafeHandle : global::System.IDisposable {
        protected global::System.IntPtr handle;
        private bool disposed;

        public abstract bool IsInvalid {
            get;
        }

        protected abstract bool ReleaseHandle();

        public SafeHandle(global::System.IntPtr invalidValue, bool owned) {
            handle = invalidValue;
        }

        private void DoDispose() {
            if (!IsInvalid) {
                ReleaseHandle();
            }
        }

        public global::System.IntPtr DangerousGetHandle() {
            return handle;
        }

        public void DangerousSetHandle(global::System.IntPtr Handle) {
            handle = Handle;
        }

        public void Dispose() {
            if (!disposed) {
                DoDispose();
            }
            disposed = true;
            // Suppressing finalization stops the finalizer from running DoDispose a second time
            // after Dispose has already released the handle.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        ~SafeHandle() {
            DoDispose();
        }
    }
}
