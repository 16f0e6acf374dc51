/*
 * Hosts a proxy as a .NET Remoting well-known service on an IPC channel and reports clients as
 * they attach and detach. OnOpen registers the channel and the service type and records the opened
 * object in a static slot; OnClose clears the slot and unregisters the channel. Clients join
 * through RegisterClient, which subscribes them to Closed. The base class's peer hooks then raise
 * ClientConnected and ClientDisconnected asynchronously.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using ValteMex.PelvaRen.Common;

namespace ValteMex.PelvaRen.Remoting
{
    public class RemoteServerProxyBase : RemoteProxyBase, IServerProxyInstance
    {
        public event EventHandler ClientConnected;
        public event EventHandler ClientDisconnected;

        public WellKnownObjectMode Mode { get; set; }

        static RemoteServerProxyBase _instance;

        public RemoteServerProxyBase()
        { }

        #region Public Methods

        public override void GetDiagnosticInfo(ref StringBuilder sb, DiagnosticInfoLevel level)
        {
            // Writes nothing unless the Debug flag is set in level.
            if ((level & DiagnosticInfoLevel.Debug) != 0)
            {
                // "ipc" is the name an IpcChannel takes when its properties set none, as in
                // OnOpen.
                IpcChannel channel = (IpcChannel)ChannelServices.GetChannel("ipc");
                if (channel == null)
                {
                    sb.Append("Ipc channel is closed.");
                    return;
                }

                sb.AppendLine("Service Uri: " + ServiceUri);
                sb.AppendLine("Channel Name: " + channel.ChannelName);
                sb.AppendLine("  Priority: " + channel.ChannelPriority);
                foreach (string uri in ((ChannelDataStore)channel.ChannelData).ChannelUris)
                    sb.AppendLine("  Channel Uri: " + uri);
                var urls = channel.GetUrlsForUri(ServiceUri);
                if (urls == null)
                    return;
                foreach (string url in urls)
                    sb.AppendLine("  Service Url: " + url);
            }
        }

        /// <summary>
        /// Returns the object that last completed OnOpen, or null before that and after Close.
        /// </summary>
        public RemoteProxyBase GetInstance() { return _instance; }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService() { return null; }

        protected override void OnClose()
        {
            _instance = null;

            IChannel channel = ChannelServices.GetChannel("ipc");
            if (channel != null)
                ChannelServices.UnregisterChannel(channel);
        }

        protected override void OnOpen()
        {
            // Full type filtering lets object references such as client proxies pass through this
            // channel, which RegisterClient needs.
            BinaryServerFormatterSinkProvider sp = new BinaryServerFormatterSinkProvider
            {
                TypeFilterLevel = TypeFilterLevel.Full
            };
            // Channel access is granted to the group from GetAuthorizedGroupNameForEveryone, with
            // Everyone as the fallback.
            Hashtable hash = new Hashtable
            {
                ["portName"] = IpcPort,
                ["typeFilterLevel"] = TypeFilterLevel.Full,
                ["exclusiveAddressUse"] = false,
                ["authorizedGroup"] = GetAuthorizedGroupNameForEveryone()
            };
            ChannelServices.RegisterChannel(new IpcChannel(hash, null, sp), false);
            // Mode decides whether remoting serves one shared object or a new one per call. In
            // both cases it builds instances with the public parameterless constructor.
            RemotingConfiguration.RegisterWellKnownServiceType(GetType(), ServiceUri, Mode);

            _instance = this;
        }

        protected override void OnPeerConnected(RemoteProxyBase remoteProxy, EventArgs e)
        {
            if (ClientConnected != null)
            {
                // Subscribers read the client from the "RemoteCleint" key. Each handler starts
                // separately with BeginInvoke, and AsyncInvokeCallback logs any failure.
                var args = new ExtendableEventArgs(new Dictionary<string, object>() { { "RemoteCleint", remoteProxy } });

                foreach (EventHandler handler in ClientConnected.GetInvocationList())
                    handler.BeginInvoke(this, args, AsyncInvokeCallback, handler);
            }
        }

        protected override void OnPeerDisconnected(RemoteProxyBase remoteProxy, EventArgs e)
        {
            // Detaches any Closed handler still targeting this client before announcing it.
            UnassignFromClosedEventHandlers(remoteProxy);

            if (ClientDisconnected != null)
            {
                var args = new ExtendableEventArgs(new Dictionary<string, object>() { { "RemoteCleint", remoteProxy } });

                foreach (EventHandler handler in ClientDisconnected.GetInvocationList())
                    handler.BeginInvoke(this, args, AsyncInvokeCallback, handler);
            }
        }

        public void RegisterClient(RemoteClientProxyBase client)
        {
            // Goes through the Closed add accessor, which drops duplicates and calls
            // OnPeerConnected. The nested lock on SyncRoot is reentrant.
            lock (SyncRoot)
                Closed += client.HandlePeerClosed;
        }

        #endregion
    }
}
