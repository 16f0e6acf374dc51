/*
 * Holds helpers the query code shares: the default event table name, the trace line layout,
 * configuration switches, a schema-only table builder, SqlCe error logging and the mapping from
 * SQL to an event-count cache key.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using ValteMex.PelvaRen.Common;
using ValteMex.PelvaRen.WebAccess.Shared;

namespace ValteMex.PelvaRen.Data
{
	internal static class Shared
	{
		internal const string SyslogTableName = "PelvaRenEvent";
		/// <summary>
		/// Pads processor id to 3, a tag to 8 and a label to 15, then appends the text, so trace
		/// lines align in columns.
		/// </summary>
		internal const string TraceQueryFormat = "{0,-3}{1,-8}{2,-15}{3}";

        /// <summary>
        /// Each switch defaults to "0", so it stays off unless enabled in the application's
        /// configuration.
        /// </summary>
        internal static BooleanSwitch TraceLogging = new BooleanSwitch("EventManagerLoggingTraceSwitch", "Switch to enable detailed trace of EventDbManager syslog messages logging.", "0");
        internal static BooleanSwitch TraceQueries = new BooleanSwitch("EventManagerQueryTraceSwitch", "Switch to enable detailed trace of queries sent to EventDbManager.", "0");
        internal static BooleanSwitch CleanEventCountCache = new BooleanSwitch("CleanEventCountCacheOnStartupSwitch", "Switch to enable detailed trace of queries sent to EventDbManager.", "0");

		/// <summary>
		/// Returns an empty table with the columns and types the SQL yields, in select order, by
		/// reading only the schema on the first database file of EventDbManager.Instance. Failures
		/// are logged and rethrown.
		/// </summary>
		internal static DataTable GetEmptyTable(string sql, string tableName)
		{
			DataTable dt = new DataTable(tableName);
			try
			{
				using (
					SqlCeCommand cmd = new SqlCeCommand(sql,
					                                    EventDbManager.Instance.Db[0].DbFile.Connection))
				using (SqlCeDataReader dr = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
					for (int i = 0; i < dr.FieldCount; i += 1)
						dt.Columns.Add(dr.GetName(i), dr.GetFieldType(i));
				return dt;
			}
			catch (Exception ex)
			{
				LogProxy.Logger.Write(null, string.Format(Resources.Err_GetEmptyDataTable, tableName, ex), LogType.Error);
				throw;
			}

		}

		internal static void LogSqlCeException(object sender, SqlCeException ex, string message)
		{
			string errors = string.Empty;

			// With no error collection the exception message is used; otherwise each error message
			// goes on its own line after the given message.
			if (ex.Errors == null)
				errors = ex.Message;
			else
				foreach (SqlCeError error in ex.Errors)
					errors += "\r\n" + error.Message;
			LogProxy.Logger.Write(sender, message + errors, LogType.Error);
		}

        /// <summary>
        /// Get event count ask key
        /// </summary>
        /// <param name="sql">SQL query</param>
        /// <returns>Cache key</returns>
        /// <example>
        /// Sql2CacheKey("SELECT TimeCreated,EventID,Source,SourceFile,SourceLine,MessageText,UserName,HostName,FacilityName,PriorityName,SourceName,TextLogLine,EID FROM PelvaRenEvent WHERE (HostName IN ( 'myhost' ) ) ORDER BY EID DESC");
        /// <para>returns "FROM PelvaRenEvent WHERE (HostName IN ( 'myhost' ) ) ORDER BY EID DESC" </para>
        /// </example>
        internal static string Sql2CacheKey(string sql)
		{
			// The key is everything from the first "FROM ", matched case-insensitively, so queries
			// that differ only in their column list share one cache entry. Without FROM, the whole
			// SQL is the key and a warning is logged.
			int fromPos = sql.IndexOf("FROM ", StringComparison.OrdinalIgnoreCase);
			if (fromPos >= 0)
				return fromPos == 0 ? sql : sql.Substring(fromPos);
			LogProxy.Logger.Write(null, string.Format(Resources.Warning_CacheKey, sql), LogType.Warning);
			return sql;
		}
	}
}
