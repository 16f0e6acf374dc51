using System;

namespace ValteMex.PelvaRen.Common
{
	/// <summary>
	/// Severity of a log entry; a flags enum, so a writer can test several severities with one mask.
	/// </summary>
	[Flags]
	public enum LogType
	{
		Critical = 0x01,
		Error = 0x02,
		Warning = 0x04,
		Info = 0x08,
		Verbose = 0x10
	}
}
