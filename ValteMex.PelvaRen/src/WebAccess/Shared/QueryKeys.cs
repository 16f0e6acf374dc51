namespace ValteMex.PelvaRen.WebAccess.Shared {
	public static class QueryKey {
		/// <summary>
		/// Leave blank to query across all databases.
		/// </summary>
		public const string EventDbId = "EventDbId";  // filename of db, may be blank for query across all dbs
		public const string Sql = "Sql"; // just the "where clause" if QueryType is Query, leave blank if GetEvents, or write custom SQL if QueryType is EventCount or Search

		//logging control
		public const string QueryType = "QueryType";
		public const string EventName = "EventName"; // query just events of this type, blank for all
		public const string EventId = "EventId";

		// paging control
		public const string RecordOffset = "RecordOffset"; // base 0, for paging thru results, or used for 'before/after' of 'search'
		public const string RecordsToReturn = "RecordsToReturn"; // for paging thru results, or maximum results returned during 'search'

		public const string SearchTerm = "SearchTerm"; // full text search
		public const string SearchDirection = "SearchDirection"; // search before/after record offset
		public const string ColumnList = "ColumnList"; // columns, comma delimited list, for full text search
		public const string MultiThreaded = "MultiThreaded"; // do multiple dbs in parallel

		//the only real return parameters
		public const string ResultTable = "ResultTable"; //the resulting table
		/// <summary>
		/// Meaning depends on QueryType: a total match count for queries, but the cutoff offset
		/// when searching.
		/// </summary>
		public const string RecordsFound = "RecordsFound";	// the total number of query matches -OR- the search cutoff offset (differs depending on QueryType)
		/// <summary>
		/// The string value keeps the misspelling, so readers and writers of this result must use
		/// the constant, not a literal "Errors".
		/// </summary>
		public const string Errors = "Errrors";		// errors encountered during query or search (note that spelling is misspelled)
		public const string QueryTime = "QueryTime"; //time query or serach took in milliseconds
		public const string Status = "Status"; // Complete, or aborted (if query type is search)

		//ayncronous result retrieval only
		public const string OnDone = "OnDone";	// a callback if ayncronous wait method is being used
		public const string ResultSubTable = "ResultSubTable"; // the resulting table if asynchronous wait method is being used

		//these  need to be included since they are time dependent -
		public const string WaitHandle = "WaitHandle";
		public const string SyncObj = "SyncObj";

		//for future us
		public const string QueryDbFiles = "QueryDbFiles"; //files to include for query, comma seperated, enclosed in []'s, blank for all
		/// <summary>
		/// 1 runs one query at a time and -1 allows a thread per database; odbc databases use 1.
		/// </summary>
		public const string QueryThreads = "QueryThreads"; //how many live threads allowed for query, 1 for simultaneous, -1 for all (1 for odbc databases)
		/// <summary>
		/// Inclusive range as a two-element array: start time, then end time.
		/// </summary>
		public const string QueryTimeConstrain = "QueryTimeConstrain"; // an inclusive time constraint, two element object array, first element start time, second end time
	}

	public enum EventDbQueryType {
		Query = 1,              // general SQL query
		GetEvents = 2,          // just download the amount of results specified by offset and pagesize, 'searchTerm' will be ignored
		/// <summary>
		/// Offset and page size are ignored; only a count is returned.
		/// </summary>
		EventCount = 3,         // get a record count only, no records are downloaded. 'offset' and 'pagesize' will be ignored
		TestFilter = 4,         // Only get the value of the subtotal lines.
		/// <summary>
		/// SearchTerm is required, and the offset sets the search direction.
		/// </summary>
		Search = 5              // search for event in db. 'searchTerm' parameter must be set. 'offset' will determines direction of search
	}

	public static class InitKey {
		public const string DbFolder = "DbFolder";
		public const string Params = "Params";
	}
}
