/*
 * Logging contract: Write takes source, message and severity, and WriteToLog handlers subscribe to
 * LogWriter.
 */
using System;

namespace ValteMex.PelvaRen.Common {

	public interface ILogProxy {

		void Write(object source, object message, LogType severity);

		event WriteToLog LogWriter;
	}

	[Serializable]
	public delegate void WriteToLog(object timeStamp, object message, LogType severity);
}
