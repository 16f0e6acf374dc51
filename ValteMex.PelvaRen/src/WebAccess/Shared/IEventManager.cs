/*
 * Event-store contract that uses string-keyed dictionaries for Init, Query and WriteEvent, and
 * adds a Notify event and a diagnostic report.
 */
using System;
using System.Collections.Generic;

namespace ValteMex.PelvaRen.WebAccess.Shared {

	public interface IEventManager {

		string GetDiagnosticReport();

		int Init(IDictionary<string, object> args);

		IDictionary<string, object> Query(IDictionary<string, object> args);

		void WriteEvent(IDictionary<string, object> msg);

		event EventHandler Notify;
	}
}
