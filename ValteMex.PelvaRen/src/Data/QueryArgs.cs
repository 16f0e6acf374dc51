/*
 * Carries one query's inputs (SQL, paging, search term, columns) and its results (table, count,
 * completion) in a struct, so each assignment copies the fields while the table, arrays and
 * dictionary stay shared.
 */
using System.Data;
using System.Collections.Generic;

namespace ValteMex.PelvaRen.Data {
	internal struct QueryArgs {

		public string Sql;
		public string CacheKey;
		public string EventName;

		public long Offset;
		public long PageSize;
		public string SearchTerm;
		public long RecordsFound;
		public DataTable Table;
		public object[] Values;
		public int[] SearchColumnIndexes;
		public IDictionary<string,object> FullQueryObj;

		public bool Completed;
		public string SkippedFiles;
		public int QueryProcessorId;
	}
}
