/*
 * Lets a type append its diagnostic text, at a chosen DiagnosticInfoLevel, to a caller's
 * StringBuilder.
 */
using System.Text;

namespace ValteMex.PelvaRen.Common
{
	public interface IDiagnosticInfo
	{
		void GetDiagnosticInfo(ref StringBuilder sb, DiagnosticInfoLevel level);
	}
}
