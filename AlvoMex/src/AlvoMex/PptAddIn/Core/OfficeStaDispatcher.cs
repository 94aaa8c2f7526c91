/*
 * Gives background code a way to run work on the thread that built this object, through a hidden
 * WinForms control whose handle is created in the constructor. Invoke runs the work at once when
 * already on that thread, and otherwise blocks until it has run there. Post queues the work
 * without waiting. After Dispose, the Invoke overloads do nothing, and the generic overload
 * returns the type's default value.
 */
using System;
using System.Windows.Forms;

namespace AlvoMex.PptAddIn.Core {
    internal sealed class OfficeStaDispatcher : IDisposable {
        private readonly Control control;

        public OfficeStaDispatcher() {
            control = new Control();
            // Forces the handle to be created now, which binds the control to the constructing
            // thread; without a handle, InvokeRequired reports false and work would run on the
            // caller's thread.
            control.CreateControl();
        }

        public T Invoke<T>(Func<T> action) {
            if (control.IsDisposed)
                return default(T);

            if (!control.InvokeRequired)
                return action();

            // Control.Invoke returns object, so the delegate's result is cast back to T.
            return (T)control.Invoke(action);
        }

        public void Invoke(Action action) {
            if (control.IsDisposed)
                return;

            if (!control.InvokeRequired) {
                action();
            } else {
                _ = control.Invoke(action);
            }
        }

        /// <summary>
        /// Reports failure as false instead of throwing, including when disposal races with the
        /// BeginInvoke call.
        /// </summary>
        public bool Post(Action action) {
            if (action == null || control.IsDisposed || !control.IsHandleCreated)
                return false;

            try {
                _ = control.BeginInvoke(action);
                return true;
            } catch (ObjectDisposedException) {
                return false;
            } catch (InvalidOperationException) {
                return false;
            }
        }

        public void Dispose() {
            control.Dispose();
        }
    }
}
