/*
 * Relays an event between remoting peers. Local code subscribes to RemoteEvent, and
 * HandleRemoteEvent passes each incoming call on to those subscribers. Connect reports true when
 * the first subscriber arrives and false when the last one leaves, so the owner can attach to the
 * source only while someone listens. All subscription changes and raises run under _lock,
 * including the Connect callbacks.
 */
using System;
using System.Security.Permissions;
using ValteMex.PelvaRen.Common;

namespace ValteMex.PelvaRen.Remoting
{
    public class EventHandlerProxy : MarshalByRefObject
    {
        public event Action<bool> Connect;

        private readonly object _lock = new object();

        private EventHandler _remoteEvent;

        private bool _isLocalHandlersAssigned;
        public bool IsLocalHandlersAssigned => _isLocalHandlersAssigned;

        public event EventHandler RemoteEvent
        {
            add
            {
                lock(_lock)
                {
                    _remoteEvent += value;
                    // Checked after adding, so a count of one means the list was empty before.
                    if (_remoteEvent.GetInvocationList().Length == 1) // 1st handler
                    {
                        _isLocalHandlersAssigned = true;
                        Connect?.Invoke(true);
                    }
                }
            }

            remove
            {
                lock (_lock)
                {
                    // Checked before removing, so a single remaining handler is taken to be the
                    // last one leaving.
                    if (_remoteEvent != null && _remoteEvent.GetInvocationList().Length == 1) // last handler
                    {
                        _isLocalHandlersAssigned = false;
                        Connect?.Invoke(false);
                    }
                    _remoteEvent -= value;
                }
            }
        }

        public event UnhandledExceptionEventHandler RemoteEventExceptionHandler;

        public void HandleRemoteEvent(object sender, EventArgs e)
        {
            lock (_lock)
            {
                if (_remoteEvent != null)
                    foreach (EventHandler handler in _remoteEvent.GetInvocationList())
                        try
                        {
                            handler(sender, e);
                        }
                        catch (Exception ex)
                        {
                            // Without an exception handler, the failing subscriber is logged and
                            // detached. With one, the subscriber stays attached and the handler
                            // receives the subscriber's target as sender and IsTerminating false.
                            if (RemoteEventExceptionHandler == null)
                            {
                                LogProxy.Logger.Write(this, ex, LogType.Error);
                                UnassignFailingEventHandler(ref _remoteEvent, handler);
                                // Dropping the only subscriber here reports Connect(false), just
                                // as the remove accessor would.
                                if (_remoteEvent == null) // last handler
                                {
                                    _isLocalHandlersAssigned = false;
                                    Connect?.Invoke(false);
                                }
                            }
                            else
                                RemoteEventExceptionHandler(handler.Target, new UnhandledExceptionEventArgs(ex, false));
                        }
            }
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Takes the event field by ref so the removal lands in the caller's field. Failures while
        /// logging or removing are swallowed.
        /// </summary>
        protected virtual void UnassignFailingEventHandler(ref EventHandler containingEvent, EventHandler failingHandler)
        {
            try
            {
                LogProxy.Logger.Write(this, string.Format(Resources.Err_HandlerUnassignedOnErrInIt, failingHandler.Target, failingHandler.Method, this, containingEvent), LogType.Warning);
                containingEvent = (EventHandler)Delegate.Remove(containingEvent, failingHandler);
            }
            catch
            { }
        }
    }
}
