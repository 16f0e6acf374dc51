/*
 * Bit flags selecting how much diagnostic detail to report. Values combine with OR, and Full sets
 * the low 24 bits.
 */
using System;

namespace ValteMex.PelvaRen.Common
{
	[Flags]
	public enum DiagnosticInfoLevel
	{
		None = 0x00000000,
		Basic = 0x00000001,
		Debug = 0x00000002,
		Custom0 = 0x00000010,
		Custom1 = 0x00000020,
		Custom2 = 0x00000040,
		Custom3 = 0x00000080,
		Full = 0x00FFFFFF
	}
}
