namespace ValteMex.PelvaRen.Remoting
{
	using System;
	using System.Collections;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Ipc;
	using System.Runtime.Serialization.Formatters;
	using System.Text;

	using Common = ValteMex.PelvaRen.Common;

	public class RemoteClientProxyBase :
		RemoteProxyBase
	{
		/// <summary>
		/// Set by OnOpen from GetInstance; the "as" cast leaves it null for other types, and
		/// OnOpened then skips registration.
		/// </summary>
		protected RemoteServerProxyBase Server;

		// Client proxies open in this process; the last one to close unregisters the shared channel.
		static int _openCount;

		public RemoteClientProxyBase()
		{
		}

		public override void GetDiagnosticInfo(
			ref StringBuilder sb,
			Common.DiagnosticInfoLevel level)
		{
			if ((level & Common.DiagnosticInfoLevel.Debug) != 0)
			{
				// GetChannel gives null when no channel named "ipc" is registered, which selects
				// the closed message.
				IpcChannel chn = (IpcChannel) ChannelServices.GetChannel("ipc");
				if (chn == null)
				{
					sb.Append("Ipc channel is closed.");
				}
				else
				{
					sb.AppendLine("Service Url: ipc://" +  IpcPort +  "/" +  ServiceUri);
					sb.AppendLine("Channel Name: " + chn.ChannelName);
					sb.AppendLine("  Priority: " + chn.ChannelPriority);

					foreach (string s in ((ChannelDataStore) chn.ChannelData).ChannelUris)
						sb.AppendLine("  Channel Uri: " + s);
				}
			}
		}

		protected override void OnClose()
		{
			// With two clients open the count is 2: the first close drops it to 1 and returns, and
			// the second drops it to 0 and unregisters the channel.
			if (System.Threading.Interlocked.Decrement(ref _openCount) > 0)
				return;
			IChannel chn = ChannelServices.GetChannel("ipc");
			if (chn != null)
				ChannelServices.UnregisterChannel(chn);
		}

		protected override void OnOpen()
		{
			// The channel is shared by every client proxy in the process, so later opens reuse it.
			if (ChannelServices.GetChannel("ipc") == null)
			{
				IDictionary ht = new Hashtable();
				BinaryServerFormatterSinkProvider binaryProvider =
					new BinaryServerFormatterSinkProvider();
				// Full filtering lets the server deserialize object references sent from this
				// process, such as the client passed to RegisterClient and event delegates.
				binaryProvider.TypeFilterLevel = TypeFilterLevel.Full;

				// The listening port is named after this proxy's Id, so the server can call back
				// into this process.
				ht["portName"] = "ValteMex." + Id + ".ipc";
				ht["typeFilterLevel"] = TypeFilterLevel.Full;
				ht["exclusiveAddressUse"] = false;
				ht["authorizedGroup"] = GetAuthorizedGroupNameForEveryone();

				ChannelServices.RegisterChannel(
					new IpcChannel(ht, null, binaryProvider), false);
			}

			string objUrl = "ipc://" + IpcPort + "/" + ServiceUri;

			IServerProxyInstance srvProxy = (IServerProxyInstance) Activator.GetObject(
				typeof (IServerProxyInstance), objUrl);
			Server = srvProxy.GetInstance() as RemoteServerProxyBase;
			// The count is incremented only after GetInstance returns, so an open that throws is
			// not counted.
			System.Threading.Interlocked.Increment(ref _openCount);
		}

		protected override void OnOpened()
		{
			if (Server != null)
			{
				Server.RegisterClient(this);
				// The server is told when this client closes.
				Closed += Server.HandlePeerClosed;
			}
		}

		protected override void OnPeerDisconnected(RemoteProxyBase remoteProxy, EventArgs e)
		{
			lock (SyncRoot)
			{
				if (Server.Id == remoteProxy.Id)
				{
					UnassignFromClosedEventHandlers(remoteProxy);
					
					// BeginInvoke works only on single-target delegates, so each handler is
					// invoked separately; asynchronous calls keep handlers from running under the
					// lock.
					if (ServerDisconnected != null)
						foreach (EventHandler handler in ServerDisconnected.GetInvocationList())
							handler.BeginInvoke(this, EventArgs.Empty, null, null);

					Dispose();
				}
			}
		}

		public event
			EventHandler ServerDisconnected;
	}
}
