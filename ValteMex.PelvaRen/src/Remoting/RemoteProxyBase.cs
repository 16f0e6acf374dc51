/*
 * Gives each remoting endpoint an open/closed lifecycle and a set of peers, where a peer is any
 * other proxy whose handler is attached to this one's Closed event. Open runs OnOpen then OnOpened
 * under SyncRoot. Close marks the proxy closed, raises Closed (peer handlers asynchronously, local
 * ones inline), waits up to about 1.1 seconds for peers to unsubscribe, then runs OnClose. Peers
 * unsubscribe by detaching from Closed, whose remove accessor also takes SyncRoot, so Close must
 * release the lock while it waits. Disposing the object closes it.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using ValteMex.PelvaRen.Common;

namespace ValteMex.PelvaRen.Remoting
{
    public abstract class RemoteProxyBase : DisposableBase, IDiagnosticInfo
    {
        /// <summary>
        /// Closed compares peers by this value rather than by reference.
        /// </summary>
        public readonly Guid Id = Guid.NewGuid();

        /// <summary>
        /// Guards _isOpen, _closed and the derived OnOpen and OnClose calls. Monitor locks are
        /// reentrant, so members holding it may call each other.
        /// </summary>
        protected readonly object SyncRoot = new object();

        bool _isOpen;

        /// <summary>
        /// Backing list for Closed. Handlers whose target is a RemoteProxyBase count as peers.
        /// </summary>
        EventHandler _closed;

        public abstract void GetDiagnosticInfo(ref StringBuilder sb, DiagnosticInfoLevel level);

        public string IpcPort { get; set; }

        public bool IsOpen => _isOpen;

        public string Name { get; set; }

        protected abstract void OnClose();

        protected abstract void OnOpen();

        protected abstract void OnPeerDisconnected(RemoteProxyBase remoteProxy, EventArgs e);

        public string ServiceUri { get; set; }

        #region Public Methods

        protected virtual void AsyncInvokeCallback(IAsyncResult result)
        {
            // The state passed to BeginInvoke is the handler itself, so the call can be finished
            // with EndInvoke here, which surfaces any exception the handler threw.
            var handler = result.AsyncState as EventHandler;
            if (handler != null)
            {
                try
                {
                    handler.EndInvoke(result);
                }
                catch (Exception ex)
                {
                    // Handler failures reach only the log, as warnings; nothing is rethrown on the
                    // callback thread.
                    LogProxy.Logger.Write(this, string.Format(Resources.Err_AsyncException, ex), LogType.Warning);
                }
            }
        }

        public void Close()
        {
            try
            {
                // inform all remote peers the imminent shutdown
                bool hasPeers;
                // lock will release for the duration for waiting for peers
                lock (SyncRoot)
                {
                    if (_isOpen)
                    {
                        // Cleared at once, so a Close that a peer's notification starts meanwhile returns.
                        _isOpen = false;
                        LogProxy.Logger.Write(this, string.Format(Resources.Info_ProxyClosing, Name, Id), LogType.Verbose);
                        // Runs with SyncRoot held, so local Closed handlers execute inside the
                        // lock while peer handlers start on other threads.
                        hasPeers = RaiseClosedEvent();
                    }
                    else
                        return;
                }

                // wait until peers received notification and assigned themselves to completion
                if (hasPeers)
                    WaitUntilPeerResponded();

                // OnClose runs even if no peer answered within the wait.
                lock (SyncRoot)
                    OnClose();
            }
            catch (Exception ex)
            {
                // Close never throws; failures end up in the log.
                LogProxy.Logger.Write(this, string.Format(Resources.Err_ProxyCloseFailed, ex), LogType.Error);
            }
            finally
            {
                // Runs on every path, so the proxy counts as closed even when OnClose failed.
                _isOpen = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Only the disposing path closes the proxy; the finalizer path does nothing
                    // here.
                    Close();
                }
                catch (Exception ex)
                {
                    LogProxy.Logger.Write(this, ex, LogType.Error);
                }
            }
        }

        public static string GetAuthorizedGroupNameForEveryone()
        {
            try
            {
                // Uses the Authenticated Users well-known SID, translated to its account name on
                // this machine.
                var sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
                return (sid.Translate(typeof(System.Security.Principal.NTAccount)) as System.Security.Principal.NTAccount).Value;
            }
            catch
            {
                return "Everyone";
            }
        }

        /// <summary>
        /// NoOptimization keeps the JIT from dropping the Id read in the loop below, whose only
        /// effect is to throw for a disconnected peer.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        protected List<RemoteProxyBase> GetRemotePeers()
        {
            lock (SyncRoot)
            {
                // Returns null, not an empty list, when there are no handlers or no live peers.
                if (_closed != null)
                {
                    List<RemoteProxyBase> list = null;
                    foreach (EventHandler handler in _closed.GetInvocationList())
                    {
                        if (handler.Target is RemoteProxyBase)
                        {
                            try
                            {
                                // just force to fail with exception if object is disconnected
                                Guid id = (handler.Target as RemoteProxyBase).Id;
                                if (list == null)
                                    list = new List<RemoteProxyBase>();
                                list.Add(handler.Target as RemoteProxyBase);
                            }
                            catch (Exception ex)
                            {
                                // Detached here so that a peer which vanished without
                                // unsubscribing stops counting toward the peer total.
                                _closed -= handler;
                                LogProxy.Logger.Write(this, string.Format(Resources.Err_ReerDisconnectedWithoutNotifying, ex.Message), LogType.Warning);
                            }
                        }
                    }
                    return list;
                }
                return null;
            }
        }

        protected int GetRemotePeersCount()
        {
            List<RemoteProxyBase> remotePeers = GetRemotePeers();
            // Peers unsubscribe as they handle Closed, so WaitUntilPeerResponded polls this count
            // until it drops to zero.
            int count = remotePeers?.Count ?? 0;
            LogProxy.Logger.Write(this, string.Format(Resources.Info_PeerCount, count), LogType.Verbose);
            return count;
        }

        /// <summary>
        /// Subscribed to another proxy's Closed event (see RegisterClient); sender is the proxy
        /// that is closing.
        /// </summary>
        public void HandlePeerClosed(object sender, EventArgs e)
        {
            lock (SyncRoot)
            {
                if (sender != null)
                {
                    var client = sender as RemoteProxyBase;
                    if (client != null)
                    {
                        try
                        {
                            LogProxy.Logger.Write(this, string.Format(Resources.Info_AckPeerClosed, client.Name, client.Id), LogType.Verbose);
                            // Detaching enters the closing proxy's remove accessor, which needs
                            // that proxy's SyncRoot. The closing proxy released its lock while
                            // waiting, so this call does not stall it.
                            client.Closed -= HandlePeerClosed;
                        }
                        catch (Exception ex)
                        {
                            LogProxy.Logger.Write(this, ex, LogType.Verbose);
                        }
                        // A separate try so that a failed detach still lets OnPeerDisconnected
                        // run.
                        try
                        {
                            OnPeerDisconnected(client, e);
                        }
                        catch (Exception ex)
                        {
                            LogProxy.Logger.Write(this, "OnPeerDisconnected(): " + ex.Message, LogType.Error);
                        }
                    }
                }
            }
        }

        protected virtual void OnOpened()
        { }


        protected virtual void OnPeerConnected(RemoteProxyBase remoteProxy, EventArgs e)
        { }

        public void Open()
        {
            lock (SyncRoot)
            {
                if (!_isOpen)
                {
                    LogProxy.Logger.Write(this, string.Format(Resources.Info_ProxyOpening, Name, Id), LogType.Verbose);

                    try
                    {
                        // _isOpen turns true only after OnOpen returns. If OnOpen or OnOpened
                        // throws, _isOpen is reset and the exception goes to the caller.
                        OnOpen();
                        _isOpen = true;
                        OnOpened();
                    }
                    catch (Exception ex)
                    {
                        _isOpen = false;
                        LogProxy.Logger.Write(this, string.Format(Resources.Err_ProxyOpenFailed, ex), LogType.Error);
                        throw;
                    }
                }
            }
        }

        protected virtual bool RaiseClosedEvent()
        {
            if (_closed != null)
            {
                bool hasPeers = false;
                // Peer handlers start with BeginInvoke so a slow or dead peer cannot hold up
                // Close. The handler is passed as state for AsyncInvokeCallback.
                foreach (EventHandler handler in _closed.GetInvocationList())
                {
                    try
                    {
                        if (handler.Target is RemoteProxyBase)
                        {
                            hasPeers = true;
                            handler.BeginInvoke(this, EventArgs.Empty, AsyncInvokeCallback, handler);
                        }
                        else
                            handler(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        LogProxy.Logger.Write(this, ex, LogType.Error);
                    }
                }
                // True if at least one peer handler was started, which tells Close to wait for
                // replies.
                return hasPeers;
            }
            return false;
        }

        protected void UnassignFromClosedEventHandlers(RemoteProxyBase remoteProxy)
        {
            if (_closed != null)
            {
                bool wasPeerFound = false;
                try
                {
                    var handlers = _closed.GetInvocationList();
                    for (int i = 0; i < handlers.Length; i++)
                    {
                        var handler = handlers[i];
                        // Matches the delegate target by reference and removes only the first
                        // match.
                        if (handler.Target == remoteProxy)
                        {
                            _closed -= (EventHandler)handler;
                            wasPeerFound = true;
                            break;
                        }
                    }
                    if (wasPeerFound)
                        LogProxy.Logger.Write(this, string.Format(Resources.Info_UnassignPeerFromClosed, remoteProxy.Name, remoteProxy.Id), LogType.Verbose);
                }
                catch (Exception ex)
                {
                    LogProxy.Logger.Write(this, ex, LogType.Error);
                }
            }
        }

        void WaitUntilPeerResponded()
        {
            // The elapsed time is used only for the log. GetTime returns 0 when no performance
            // counter is available, so the logged duration then reads 0.
            double start = HighResTime.GetTime();

            const int SLICE = 100;
            // give client some time to receive the notification and attach itself to the completion event
            Thread.Sleep(SLICE);

            // wait for responses
            const int TRIES = 10;
            // Worst case is the 100 ms initial sleep plus 10 polls each followed by 100 ms, about
            // 1.1 s in all. The loop exits as soon as the peer count reaches 0.
            for (int i = TRIES; i > 0; i--)
            {
                if (i <= 0 || GetRemotePeersCount() <= 0)
                    break;
                Thread.Sleep(SLICE);
            }
            LogProxy.Logger.Write(this, string.Format(Resources.Info_PeerResponceTime, HighResTime.GetTime() - start), LogType.Verbose);
        }

        #endregion

        /// <summary>
        /// Subscribing a peer triggers OnPeerConnected and unsubscribing one triggers
        /// OnPeerDisconnected; other subscribers are stored without either.
        /// </summary>
        public event EventHandler Closed
        {
            add
            {
                lock (SyncRoot)
                {
                    // if concatenating same handlers, then remove previous ones
                    if (value.Target is RemoteProxyBase)
                    {
                        // http://stackoverflow.com/questions/2879077/how-can-i-compare-c-sharp-delegates-targets
                        RemoteProxyBase object2Add = (RemoteProxyBase)value.Target;
                        // A peer handler with the same method and the same Id counts as already
                        // registered, and the add is dropped silently.
                        if (_closed != null)
                            foreach (EventHandler handler in _closed.GetInvocationList())
                            {
                                try
                                {
                                    if (handler.Target is RemoteProxyBase && handler.Method == value.Method && (handler.Target as RemoteProxyBase).Id == object2Add.Id)
                                        // client already registered
                                        return;
                                }
                                catch (Exception ex)
                                {
                                    // Reading Id on a dead peer throws, so its handler is removed
                                    // and the scan goes on.
                                    _closed -= handler;
                                    LogProxy.Logger.Write(this, string.Format(Resources.Err_ReerDisconnectedWithoutNotifying, ex.Message), LogType.Warning);
                                }
                            }
                        _closed += value;
                        LogProxy.Logger.Write(this, string.Format(Resources.Info_RemoteReerConnected, object2Add.Name, object2Add.Id), LogType.Verbose);
                        try
                        {
                            // OnPeerConnected runs under SyncRoot. Its exceptions are logged and
                            // the subscription stands.
                            OnPeerConnected(object2Add, EventArgs.Empty);
                        }
                        catch (Exception ex)
                        {
                            LogProxy.Logger.Write(this, ex.Message, LogType.Error);
                        }
                    }
                    else
                        _closed += value;
                }
            }
            remove
            {
                lock (SyncRoot)
                {
                    if (value.Target is RemoteProxyBase)
                    {
                        RemoteProxyBase object2Remove = (RemoteProxyBase)value.Target;
                        if (_closed != null)
                        {
                            // Counting before and after tells whether value was actually attached.
                            // Removing an absent handler leaves the count unchanged and reports
                            // nothing, while removing the last handler leaves _closed null.
                            int oldCount = _closed.GetInvocationList().Length;
                            _closed -= value;
                            if (_closed == null || _closed.GetInvocationList().Length == oldCount - 1)
                            {
                                try
                                {
                                    OnPeerDisconnected(object2Remove, EventArgs.Empty);
                                    LogProxy.Logger.Write(this, string.Format(Resources.Info_RemoteReerDisconnected, object2Remove.Name, object2Remove.Id), LogType.Verbose);
                                }
                                catch (Exception ex)
                                {
                                    LogProxy.Logger.Write(this, "OnPeerDisconnected(): " + ex.Message, LogType.Error);
                                }
                            }
                        }
                    }
                    else
                        _closed -= value;
                }
            }
        }
    }
}
