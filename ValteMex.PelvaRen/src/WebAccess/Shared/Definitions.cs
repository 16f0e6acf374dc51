/*
 * Fixed strings shared across the remoting link. Client and server proxies both read the service
 * name and IPC port name, so any change must keep those two values matched on both sides.
 */
namespace ValteMex.PelvaRen.WebAccess.Shared
{
	public static class Definitions
	{
		public const string StatusSuccess = "Success";
		public const string StatusFailed = "Failed";
		public const string StatusSkipped = "Skipped";

		public static readonly string EventManagerServiceProxyName;
		public static readonly string EventManagerServiceProxyIpcPortName;

		static Definitions()
		{
			EventManagerServiceProxyName =
				"ValteMex.PelvaRen.WebAccess.EventManagerProxy.rem";
			EventManagerServiceProxyIpcPortName =
				"ValteMex.PelvaRen.WebAccess.EventManagerServerProxy.ipc";
		}
	}
}
