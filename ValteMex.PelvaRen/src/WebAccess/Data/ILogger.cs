/*
 * Defines the COM-visible logging surface: the EventType codes, the ILogger dispatch interface for
 * starting, stopping and writing events, the ILoggerEvents callbacks for errors and status, and
 * the LogMethod delegate matching those callbacks. Late-bound COM clients bind to the Guid and
 * DispId values, so changing any of them breaks callers already built against these ids.
 */
using System.Runtime.InteropServices;
using System.Data.SqlServerCe;
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using ValteMex.PelvaRen.WebAccess.Shared;

namespace ValteMex.PelvaRen.WebAccess.Data {
	[ComVisible(true)]
	[Guid("95B40A98-0F45-4f86-8EB0-872BC8E6AFDD")]
	public enum EventType {
		/// <summary>
		/// COM callers pass these as plain integers, so renumbering changes what existing clients
		/// send.
		/// </summary>
		PelvaRenEvent = 4,
		OtherEvent = 99
	}

	[ComVisible(true)]
	[Guid("C8969468-81DC-40a3-89B4-C9129C8A9273")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface ILogger {

		/// <summary>
		/// IDispatch callers find members by DispId rather than by declaration order, so each
		/// number must stay fixed.
		/// </summary>
		[DispId(4)]
		bool Started { get; }

		[DispId(3)]
		void Enqueue(EventType eventType, string parameter1, string parameter2, string parameter3, string parameter4, string parameter5, string parameter6);

		[DispId(5)]
		bool ExImmediate(EventType eventType, string parameter1, string parameter2, string parameter3, string parameter4, string parameter5, string parameter6);

		[DispId(6)]
		string GetDiagnosticReport();

		[DispId(1)]
		void Start(string webAccessDbPath);

		[DispId(2)]
		void Stop();
	}

	[ComVisible(true)]
	[Guid("240D7D1A-60C7-4d04-94E5-870FD4762090")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface ILoggerEvents {

		[DispId(1)]
		void Error(object source, string message);

		[DispId(2)]
		void Status(object source, string message);
	}

	[Serializable]
	public delegate void LogMethod(object source, string message);
}
