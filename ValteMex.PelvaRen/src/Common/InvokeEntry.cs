/*
 * Tracks one delegate call as an IAsyncResult: it holds the target, arguments, result or
 * exception, and callback, plus a wait handle that is created only when someone asks for it.
 * Complete and AsyncWaitHandle share SyncLock. A handle created after completion therefore starts
 * signaled, and a handle created before completion is set by Complete.
 */
using System;
using System.Threading;

namespace ValteMex.PelvaRen.Common
{
    [System.Diagnostics.DebuggerStepThrough()]
    class InvokeEntry : IAsyncResult
    {
        internal Delegate Method;

        internal object[] Args;

        internal bool Synchronous;

        internal object RetVal;

        internal Exception Ex;

        internal object SyncLock = new object();

        private bool _isCompleted;

        private ManualResetEvent _resetEvent;

        internal AsyncCallback Callback;

        internal object State;

        public object AsyncState => State;

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                if (_resetEvent == null)
                {
                    // Double-checked creation: the second test under the lock stops two threads
                    // from each creating an event.
                    lock (SyncLock)
                    {
                        if (_resetEvent == null)
                        {
                            _resetEvent = new ManualResetEvent(false);
                            if (_isCompleted)
                                _resetEvent.Set();
                        }
                    }
                }
                return _resetEvent;
            }
        }

        public bool CompletedSynchronously
        {
            // Reports false until Complete has run, whatever Synchronous holds.
            get { return _isCompleted ? Synchronous : false; }
        }

        public bool IsCompleted => _isCompleted;

        internal void Complete()
        {
            lock (SyncLock)
            {
                _isCompleted = true;
                if (_resetEvent != null)
                    _resetEvent.Set();
            }
        }

        ~InvokeEntry()
        {
            if (_resetEvent != null)
                _resetEvent.Close();
        }
    }
}
