/*
 * Makes disposal run at most once per object: the first Dispose call notifies Disposed
 * subscribers, then runs the derived Dispose(true) and cancels finalization. The finalizer calls
 * Dispose(false) instead and raises no event.
 */
using System;
using System.Threading;

namespace ValteMex.PelvaRen.Common
{
    [System.Diagnostics.DebuggerStepThrough()]
    public abstract class DisposableBase : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Holds 0 while the object is live and 1 once Dispose has started. It is switched
        /// atomically, so two concurrent callers cannot both get past the check.
        /// </summary>
        int _disposed;

        public EventHandler Disposed;

        protected DisposableBase()
        { }

        protected abstract void Dispose (bool disposing);

        ~DisposableBase()
        {
            Dispose (false);
        }

        public bool IsDisposed => _disposed == 1;

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 0)
            {
                RaiseDisposedEvent();

                Dispose (true);

                GC.SuppressFinalize (this);
            }
        }
        /// <summary>
        /// Called once per lifetime of instance
        /// </summary>
        void RaiseDisposedEvent()
        {
            if (Disposed != null)
                foreach (EventHandler handler in Disposed.GetInvocationList())
                    // attempt to execute if handler is still attached to the object
                    try
                    {
                        // Each handler gets its own try, so one subscriber that throws does not
                        // stop the rest from being called.
                        handler(this, EventArgs.Empty);
                    }
                    catch
                    {
                        // intentionally left blank
                    }
        }
    }
}
