/*
 * A COM-visible wrapper around the process-wide Data.EventManager. Start wraps the manager in a
 * server proxy, opens it, initialises it with the database folder and subscribes WriteToLog to the
 * shared logger. Stop reverses these steps and clears _manager. Started is true only while
 * _manager is set. Failures are logged, not thrown.
 */
namespace ValteMex.PelvaRen.WebAccess.Data
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;

	using Common = ValteMex.PelvaRen.Common;
	using Data = ValteMex.PelvaRen.Data;
	using Shared = ValteMex.PelvaRen.WebAccess.Shared;

	[
		Guid("F2FF404B-7905-44f2-8959-762C301CB6A7"),
		ProgId("ValteMex.PelvaRen.WebAccess.Data.Logger"),
		ClassInterface(ClassInterfaceType.None),
		ComSourceInterfaces(typeof(ILoggerEvents)),
		ComVisible(true)
	]
	public class Logger :
		MarshalByRefObject,
		ILogger
	{
		[
			ComVisible(false)
		]
		private Shared.IEventManager _manager;
		[
			ComVisible(false)
		]
		private Shared.EventManagerServerProxy _proxy;

		public Logger()
		{
		}

		public bool Started
		{
			get
			{
				return _manager != null;
			}
		}

		/// <summary>
		/// When not started, the event is dropped without notice.
		/// </summary>
		public void Enqueue(
			EventType eventType,
			String parameter1,
			String parameter2,
			String parameter3,
			String parameter4,
			String parameter5,
			String parameter6)
		{
			if (Started)
			{
				try
				{
					Dictionary<String, Object> e = new Dictionary<String, Object>
					{
						{ "EventType", Enum.GetName(eventType.GetType(), eventType) },
						{ "Parameter1", parameter1 },
						{ "Parameter2", parameter2 },
						{ "Parameter3", parameter3 },
						{ "Parameter4", parameter4 },
						{ "Parameter5", parameter5 },
						{ "Parameter6", parameter6 }
					};

					_manager.WriteEvent(e);
				}
				catch (Exception ex)
				{
					Common.LogProxy.Logger.Write(
						this,
						Resources.Err_EventMgrFaildToQueueEvent + "\r\n" + ex,
						Common.LogType.Error);
				}
			}
		}

		public bool ExImmediate(
			EventType eventType,
			String parameter1,
			String parameter2,
			String parameter3,
			String parameter4,
			String parameter5,
			String parameter6)
		{
			// Returns true even when Enqueue dropped the event or failed.
			Enqueue(eventType, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6);
			return true;
		}

		public string GetDiagnosticReport()
		{
			if (Started)
			{
				try
				{
					string report = _manager.GetDiagnosticReport();

					// The proxy's basic diagnostics are appended after the manager's own report.
					if (_proxy != null)
					{
						StringBuilder sb = new StringBuilder();
						sb
							.AppendLine(Resources.Report_ProxyTopLine + "\r\n" + Resources.Report_Separator);
						_proxy.GetDiagnosticInfo(ref sb, Common.DiagnosticInfoLevel.Basic);
						report += sb.ToString();
					}

					return report;
				}
				catch (Exception ex)
				{
					Common.LogProxy.Logger.Write(
						this,
						Resources.Err_EventMgrFailedGetReport + "\r\n" + ex,
						Common.LogType.Error);
				}
			}

			// Reached both when not started and when building the report threw.
			return Resources.Err_EventMgrNotRunning;
		}

		[
			ComVisible(false)
		]
		public override Object InitializeLifetimeService()
		{
			// A null lease gives this remoted object an unlimited lifetime.
			return null;
		}

		public void Start(string webAccessDbPath)
		{
			try
			{
				_proxy = new Shared.EventManagerServerProxy();
				_proxy.Name = "EventManager Server Proxy";
				// The singleton must be assigned before Open so that clients can read it through
				// the proxy.
				_proxy.EventManager = Data.EventManager.Instance;
				_proxy.Open();

				_manager = _proxy.EventManager;

				// Only the folder is passed: a path a\b\web.db gives a\b.
				_manager.Init(new Dictionary<String, Object>() { { "DbFolder", Path.GetDirectoryName(webAccessDbPath) } });

				Common.LogProxy.Logger.Write(this,
					Resources.Info_EventMgrStarted,
					Common.LogType.Info);
				Common.LogProxy.Logger.LogWriter += WriteToLog;
			}
			catch (Exception ex)
			{
				// Clearing _manager keeps Started false after a partial start.
				_manager = null;

				Common.LogProxy.Logger.Write(this,
					Resources.Err_EventMgrFailedToStart + "\r\n" + ex,
					Common.LogType.Error);
			}
		}

		public void Stop()
		{
			try
			{
				if (_manager != null)
				{
					Common.LogProxy.Logger.LogWriter -= WriteToLog;
					Common.LogProxy.Logger.Write(this,
						Resources.Info_EventMgrStopped,
						Common.LogType.Info);

					// The proxy is closed before the singleton is disposed.
					_proxy.Close();
					Data.EventManager.Instance.Dispose();
				}
				else
				{
					// Removing a handler that was never added has no effect.
					Common.LogProxy.Logger.LogWriter -= WriteToLog;
					Common.LogProxy.Logger.Write(this,
						Resources.Err_EventMgrNotRunning,
						Common.LogType.Error);
				}
			}
			catch (Exception ex)
			{
				Common.LogProxy.Logger.Write(this,
					Resources.Err_EventMgrFailedToStop + "\r\n" + ex,
					Common.LogType.Error);
			}
			finally
			{
				// Runs even if Close or Dispose throws, so Started always ends false.
				_manager = null;
			}
		}

		public event
			LogMethod Error;
		public event
			LogMethod Status;

		[
			ComVisible(false)
		]
		public void WriteToLog(object source, object message, Common.LogType severity)
		{
			// Severity is a flag set; Error is raised only when it includes Critical or Error.
			if ((severity & (Common.LogType.Critical | Common.LogType.Error)) != 0
			    && Error != null)
				Error(source, "WebAccess.Data: " + message);
		}
	}
}
