/*
 * Runs a dedicated background thread that executes delegates handed to it by other threads,
 * through the ISynchronizeInvoke contract. Callers put InvokeEntry items on a queue under a shared
 * lock and set a trigger event. The worker loop dequeues the entries one at a time and runs each
 * through ProcessEntry, which stores the return value or exception and completes the entry. Calls
 * made on the worker thread itself run inline instead of being queued. Invoke and EndInvoke wait
 * for a result by polling the entry's handle every second, and fail if the worker has died.
 * Disposal runs CleanUp, which completes pending entries and makes the loop exit after its current
 * entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace ValteMex.PelvaRen.Common
{
    [DebuggerStepThrough]
    public class IgThread : DisposableBase, ISynchronizeInvoke
    {
        public event EventHandler Started;

        public event EventHandler Terminated;

        private readonly Thread _baseThread;

        /// <summary>
        /// Pending calls, shared between callers and the worker and only touched under _lock;
        /// CleanUp sets this to null.
        /// </summary>
        private Queue<InvokeEntry> _que = new Queue<InvokeEntry>();

        /// <summary>
        /// Stays signaled while work may be pending; the worker resets it only when it finds the
        /// queue empty, so one Set can cover several enqueued entries.
        /// </summary>
        private ManualResetEvent _threadTrigger = new ManualResetEvent(false);

        /// <summary>
        /// Signaled while the worker is idle; it starts signaled so Wait returns at once before any
        /// work arrives.
        /// </summary>
        private ManualResetEvent _notBusy = new ManualResetEvent(true);

        private readonly object _lock = new object();

        /// <summary>
        /// Set by CleanUp; the worker checks it after each processed entry and leaves its loop once
        /// it is true.
        /// </summary>
        private bool _aborted;

        public Thread BaseThread => _baseThread;

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public bool InvokeRequired
        {
            get
            {
                // False on the worker thread itself and also when the worker is not alive; in both
                // cases callers run delegates inline on their own thread.
                if (Thread.CurrentThread != _baseThread && _baseThread != null && _baseThread.IsAlive)
                {
                    return true;
                }
                return false;
            }
        }

        public string Name
        {
            get
            {
                return _baseThread.Name;
            }
            set
            {
                _baseThread.Name = value;
            }
        }

        public static int NumberOfHwThreads
        {
            get
            {
                using (Process currentProcess = Process.GetCurrentProcess())
                {
                    long count = 0L;
                    // Each set bit of the affinity mask is one processor the process may use; for
                    // example, mask 0b1011 gives a count of 3.
                    ulong mask = (ulong)currentProcess.ProcessorAffinity.ToInt64();
                    while (mask > 0)
                    {
                        count += (long)(mask & 1);
                        mask >>= 1;
                    }
                    // An empty mask still reports one thread, so callers never get zero.
                    if (count == 0L)
                    {
                        return 1;
                    }
                    return (int)count;
                }
            }
        }

        public IgThread()
        {
            // The cultures are copied from the creating thread so that delegates see the same
            // culture settings; IsBackground keeps this thread from holding the process open.
            _baseThread = new Thread(ThreadFxn)
            {
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
                IsBackground = true
            };
            // The thread starts at once, so Started may fire on the worker before the constructor
            // returns and before any handler can be attached.
            _baseThread.Start();
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public IAsyncResult BeginInvoke(Delegate method, params object[] args)
        {
            return BeginInvoke(method, args, null, null);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public IAsyncResult BeginInvoke(Delegate method, object[] args, AsyncCallback callback, object state)
        {
            InvokeEntry invokeEntry = new InvokeEntry
            {
                Method = method,
                Args = args,
                Callback = callback,
                State = state
            };
            // When the entry runs inline here, it is already complete when it is returned; its
            // Synchronous flag stays false, so EndInvoke still checks the handle, which is already
            // signaled.
            if (!InvokeRequired)
            {
                ProcessEntry(invokeEntry);
            }
            else
            {
                lock (_lock)
                {
                    // Enqueue and Set happen under the same lock the worker uses to test for an
                    // empty queue, so the worker cannot reset the trigger between these two steps
                    // and miss the entry.
                    _que.Enqueue(invokeEntry);
                    _threadTrigger.Set();
                }
            }
            return invokeEntry;
        }

        private void CleanUp()
        {
            try
            {
                _aborted = true;
                lock (_lock)
                {
                    // Entries still in the queue are marked complete without running their
                    // delegates, so threads waiting in Invoke or EndInvoke wake up.
                    foreach (InvokeEntry item in _que)
                    {
                        item.Complete();
                    }
                    _que.Clear();
                    _que = null;
                    if (_threadTrigger != null)
                    {
                        _threadTrigger.Close();
                        _threadTrigger = null;
                    }
                    // Releases anyone blocked in Wait, since the worker may never reach its idle
                    // branch again.
                    _notBusy.Set();
                }
            }
            catch (Exception exception)
            {
                LogProxy.Logger.Write(this, exception, LogType.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // From other threads, cleanup is queued behind the existing work, so earlier
                    // entries run before the queue is torn down.
                    if (!InvokeRequired)
                    {
                        CleanUp();
                    }
                    else
                    {
                        BeginInvoke(new ThreadStart(CleanUp), null);
                    }
                }
                else if (_threadTrigger != null)
                {
                    _threadTrigger = null;
                }
            }
            catch (Exception exception)
            {
                LogProxy.Logger.Write(this, exception, LogType.Error);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public object EndInvoke(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException();
            }
            InvokeEntry invokeEntry = result as InvokeEntry;
            if (invokeEntry == null)
            {
                throw new ArgumentException();
            }
            // Inline entries have already finished; other entries are awaited in one-second
            // slices, so a dead worker is noticed instead of blocking forever.
            if (!invokeEntry.Synchronous)
            {
                bool signaled = false;
                WaitHandle asyncWaitHandle = invokeEntry.AsyncWaitHandle;
                while (!signaled)
                {
                    if (!_baseThread.IsAlive && !invokeEntry.IsCompleted)
                    {
                        throw new InvalidAsynchronousStateException();
                    }
                    signaled = asyncWaitHandle.WaitOne(1000, false);
                }
            }
            // The delegate's exception is rethrown on the caller's thread and then cleared, so a
            // second EndInvoke returns RetVal instead of throwing again.
            if (invokeEntry.Ex != null)
            {
                Exception ex = invokeEntry.Ex;
                invokeEntry.Ex = null;
                throw ex;
            }
            return invokeEntry.RetVal;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public object Invoke(Delegate method, object[] args)
        {
            InvokeEntry invokeEntry;
            // On the worker thread the delegate runs inline, because the worker cannot wait on its
            // own queue.
            if (!InvokeRequired)
            {
                invokeEntry = new InvokeEntry
                {
                    Method = method,
                    Args = args,
                    Synchronous = true
                };
                ProcessEntry(invokeEntry);
            }
            else
            {
                invokeEntry = new InvokeEntry
                {
                    Method = method,
                    Args = args,
                    Synchronous = false
                };
                lock (_lock)
                {
                    _que.Enqueue(invokeEntry);
                    _threadTrigger.Set();
                }
                bool signaled = false;
                WaitHandle asyncWaitHandle = invokeEntry.AsyncWaitHandle;
                // This is the same polling as in EndInvoke: every second it checks whether the
                // worker died while the entry was still incomplete.
                while (!signaled)
                {
                    if (!_baseThread.IsAlive && !invokeEntry.IsCompleted)
                    {
                        throw new InvalidAsynchronousStateException("BaseThread has exited while waiting for Invoke() to complete.");
                    }
                    signaled = asyncWaitHandle.WaitOne(1000, false);
                }
            }
            if (invokeEntry.Ex != null)
            {
                Exception ex = invokeEntry.Ex;
                invokeEntry.Ex = null;
                throw ex;
            }
            return invokeEntry.RetVal;
        }

        private static void ProcessEntry(InvokeEntry entry)
        {
            try
            {
                // EventHandler and WaitCallback are called directly rather than through
                // DynamicInvoke. An EventHandler gets args[0] as its sender and args[1] as its
                // EventArgs, with null and EventArgs.Empty used for missing arguments.
                if (entry.Method is EventHandler)
                {
                    if (entry.Args != null && entry.Args.Length >= 1)
                    {
                        if (entry.Args.Length >= 2)
                        {
                            ((EventHandler)entry.Method)(entry.Args[0], (EventArgs)entry.Args[1]);
                        }
                        else
                        {
                            ((EventHandler)entry.Method)(entry.Args[0], EventArgs.Empty);
                        }
                    }
                    else
                    {
                        ((EventHandler)entry.Method)(null, EventArgs.Empty);
                    }
                }
                else if (entry.Method is WaitCallback)
                {
                    ((WaitCallback)entry.Method)(entry.Args[0]);
                }
                else
                {
                    // DynamicInvoke wraps a delegate's exception in TargetInvocationException, so
                    // for this branch that wrapper is what gets stored and later rethrown.
                    entry.RetVal = entry.Method.DynamicInvoke(entry.Args);
                }
            }
            catch (Exception ex)
            {
                // Failures are kept on the entry instead of escaping into the worker loop.
                entry.Ex = ex;
            }
            // The entry is completed before the callback runs, so the callback sees IsCompleted
            // and a result that is ready.
            entry.Complete();
            if (entry.Callback != null)
            {
                try
                {
                    // A callback whose target can marshal calls is posted to that target instead
                    // of running on this thread.
                    if (entry.Callback.Target != null && entry.Callback.Target is ISynchronizeInvoke)
                    {
                        ((ISynchronizeInvoke)entry.Callback.Target).BeginInvoke(entry.Callback, new object[] { entry });
                    }
                    else
                    {
                        entry.Callback(entry);
                    }
                }
                catch (Exception exception)
                {
                    // Callback failures are only logged; the entry's own result is left unchanged.
                    LogProxy.Logger.Write(entry.Callback.Target, exception, LogType.Error);
                }
            }
        }

        private void ThreadFxn()
        {
            try
            {
                if (Started != null)
                {
                    Started(this, EventArgs.Empty);
                }
                InvokeEntry invokeEntry = null;
                while (true)
                {
                    // Blocks until work is signaled; _notBusy is reset before the lock so that
                    // Wait cannot report idle while an entry is being taken.
                    _threadTrigger.WaitOne();
                    _notBusy.Reset();
                    lock (_lock)
                    {
                        if (_que.Count != 0)
                        {
                            invokeEntry = _que.Dequeue();
                        }
                        else
                        {
                            invokeEntry = null;
                            // The trigger and the idle flag change inside the lock, so a
                            // concurrent enqueue either lands before this check or sets the
                            // trigger again after the reset.
                            _threadTrigger.Reset();
                            _notBusy.Set();
                        }
                    }
                    if (invokeEntry != null)
                    {
                        ProcessEntry(invokeEntry);
                        // After the entry that ran CleanUp finishes, the loop ends and Terminated
                        // fires.
                        if (_aborted)
                        {
                            break;
                        }
                    }
                }
                if (Terminated != null)
                {
                    Terminated(this, EventArgs.Empty);
                }
                _notBusy.Set();
            }
            catch (Exception exception)
            {
                // An exception thrown by a Started or Terminated handler ends up here and stops
                // the worker.
                LogProxy.Logger.Write(null, exception, LogType.Warning);
            }
        }

        public void Wait()
        {
            try
            {
                // Returns once the worker finds the queue empty or CleanUp has run; an entry
                // queued later makes the worker reset this event again.
                _notBusy.WaitOne();
            }
            catch (Exception exception)
            {
                LogProxy.Logger.Write(this, exception, LogType.Error);
                // If waiting fails, a fresh signaled event replaces the old one so that later
                // calls to Wait return.
                _notBusy = new ManualResetEvent(true);
            }
        }
    }
}
