/*
 * Matching remoting proxies for the event manager. Both set the same service name and port from
 * Definitions before base.OnOpen. After connecting, the client copies EventManager and Log from
 * the server object. Its notify proxy subscribes the remote Notify event at once if local handlers
 * already exist, and otherwise subscribes or unsubscribes through the Connect callback.
 */
namespace ValteMex.PelvaRen.WebAccess.Shared
{
	using System;
	using System.Text;
	
	using Common = ValteMex.PelvaRen.Common;
	using Remoting = ValteMex.PelvaRen.Remoting;

	public class EventManagerClientProxy :
		Remoting.RemoteClientProxyBase
	{
		private readonly Remoting.EventHandlerProxy _eventManagerNotifyProxy = new Remoting.EventHandlerProxy();

		public EventManagerClientProxy()
		{
		}

		public IEventManager EventManager;
		public Common.ILogProxy Log;

		public Remoting.EventHandlerProxy EventManagerNotifyProxy
		{
			get
			{
				return _eventManagerNotifyProxy;
			}
		}

		public override void GetDiagnosticInfo(
			ref StringBuilder sb,
			Common.DiagnosticInfoLevel level)
		{
			base.GetDiagnosticInfo(ref sb, level);
		}

		protected override void OnOpen()
		{
			// Must precede base.OnOpen, which builds the object URL from these values.
			ServiceUri = Definitions.EventManagerServiceProxyName;
			IpcPort = Definitions.EventManagerServiceProxyIpcPortName;

			base.OnOpen();

			// Read through the remote server object, which must be an EventManagerServerProxy.
			EventManager = 
				((EventManagerServerProxy)Server).EventManager;
			Log = 
				((EventManagerServerProxy) Server).Log;

			if (_eventManagerNotifyProxy.IsLocalHandlersAssigned)
				EventManager.Notify += _eventManagerNotifyProxy.HandleRemoteEvent;

			_eventManagerNotifyProxy.Connect +=
				delegate(bool connect)
					{
						if (connect)
							EventManager.Notify += _eventManagerNotifyProxy.HandleRemoteEvent;
						else
							EventManager.Notify -= _eventManagerNotifyProxy.HandleRemoteEvent;
					};
		}
	}

	public class EventManagerServerProxy :
		Remoting.RemoteServerProxyBase
	{
		public IEventManager EventManager { get; set; }
		/// <summary>
		/// Returns the logger of the process hosting the server.
		/// </summary>
		public Common.ILogProxy Log { get { return Common.LogProxy.Logger; } }

		public override void GetDiagnosticInfo(
			ref StringBuilder sb,
			Common.DiagnosticInfoLevel level)
		{
			sb.AppendLine("Service Proxy:");
			// {0,-16} left-aligns each label in a 16-character column; for example, "Type:" gets
			// 11 trailing spaces.
			sb.AppendLine(string.Format("  {0,-16}{1}", "Type:", GetType().Name));
			sb.AppendLine(string.Format("  {0,-16}{1}", "Name:", Name));
			sb.AppendLine(string.Format("  {0,-16}{1}", "Id:", Id));
			sb.AppendLine(string.Format("  {0,-16}{1}", "Opened:", IsOpen));
			sb.AppendLine(string.Format("  {0,-16}{1}", "Client Count:", GetRemotePeersCount()));
			sb.AppendLine();

			base.GetDiagnosticInfo(ref sb, level);
		}

		protected override void OnOpen()
		{
			ServiceUri = Definitions.EventManagerServiceProxyName;
			IpcPort = Definitions.EventManagerServiceProxyIpcPortName;

			base.OnOpen();
		}
	}
}
