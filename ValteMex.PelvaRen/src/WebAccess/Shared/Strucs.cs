/*
 * Holds the dictionary key names for an event's database, type and six parameters, plus
 * serializable cache and insert counters for an event database.
 */
using System;

namespace ValteMex.PelvaRen.WebAccess.Shared {
	public static class EventKey {
		/// <summary>
		/// This holds the same text as QueryKey.EventDbId, so one key works for both events and
		/// queries.
		/// </summary>
		public const string EventDbId = "EventDbId";
		public const string EventType = "EventType";
		public const string Parameter1 = "Parameter1";
		public const string Parameter2 = "Parameter2";
		public const string Parameter3 = "Parameter3";
		public const string Parameter4 = "Parameter4";
		public const string Parameter5 = "Parameter5";
		public const string Parameter6 = "Parameter6";
	}

	[Serializable]
	public struct EventDbCounters {
		public int MaxCache;			// how many in the memory cache before flushing
		public Int64 Cached;
		public Int64 CacheSkipped;
		public Int64 InsertSuccess;
		public Int64 InsertFail;
	}

}
