/*
 * Stores events in a single SQL Server Compact database file and answers count, paging and
 * text-search queries over it, keeping a cache of match counts per query. The cache maps a query
 * key to a CacheEntry holding a count and the highest EID at the time of counting. It is loaded
 * from the EventCount table when the connection opens, topped up while the file is writable by
 * counting only rows above the stored MaxEID, and written back by FlushEventCountCacheToDb.
 * Inserts go through a prepared command on its own connection, which exists only while ReadOnly is
 * false. Queries span several files: GetEventCount adds into a shared result and hands off to the
 * next file, while GetEvents, SearchForward and SearchBackward take QueryArgs by ref so positions
 * carry over from one file to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Text;
using System.Threading;
using ValteMex.PelvaRen.Common;

namespace ValteMex.PelvaRen.Data
{
    public class EventDbFile : DbFile
    {
        /// <summary>
        /// Count is the number of rows matching one cached query, as of MaxEID. MaxEID is the
        /// highest EID in the table when that count was taken, so rows with a higher EID have not
        /// been counted yet.
        /// </summary>
        internal class CacheEntry
        {
            public long Count;
            public long MaxEID;
        }


        /// <summary>
        /// Returns the number of whole days since the MsgDate of the event with the highest EID.
        /// Returns -1 when the table is empty, the date is null or the date cannot be parsed. For
        /// example, a date of three days ago at midnight read at 10:00 gives 3 days 10 hours, and
        /// Days truncates that to 3.
        /// </summary>
        public int Age
        {
            get
            {
                long maxEID = MaxEID;
                if (maxEID >= 1)
                {
                    // MsgDate is an NVARCHAR column, so it is read with "as string". A null or
                    // non-string value falls through to -1.
                    using (SqlCeCommand cmdGetAge = new SqlCeCommand("SELECT MsgDate FROM PelvaRenEvent WHERE EID=" + maxEID, Connection))
                    {
                        string msgDate = cmdGetAge.ExecuteScalar() as string;
                        if (msgDate != null)
                        {
                            try
                            {
                                // DateTime.Parse uses the current culture. Any parse failure is
                                // caught below and reported as -1.
                                DateTime eventDate = DateTime.Parse(msgDate);
                                return (DateTime.Now - eventDate).Days;
                            }
                            catch (Exception)
                            {
                                return -1;
                            }
                        }
                        else return -1;
                    }
                }
                else return -1;
            }
        }


        /// <summary>
        /// Prepared insert command bound to a separate connection. Whether it is null is what
        /// ReadOnly reports.
        /// </summary>
        private SqlCeCommand _cmdInsertSyslogMsg = null;
        /// <summary>
        /// Keyed by query cache keys, with CacheEntry values. Every access locks the Hashtable
        /// itself, and a new table replaces it each time the connection opens.
        /// </summary>
        internal Hashtable Cache;


        /// <summary>
        /// Runs a query on every read and is not cached. MAX over an empty table yields DBNull,
        /// which maps to -1.
        /// </summary>
        public long MaxEID
        {
            get
            {
                using (SqlCeCommand cmdMax = new SqlCeCommand("SELECT MAX(EID) FROM PelvaRenEvent", Connection))
                {
                    object eid = cmdMax.ExecuteScalar();
                    return eid == System.DBNull.Value ? -1 : (long)eid;
                }
            }
        }

        /// <summary>
        /// Same as MaxEID but for the lowest EID; an empty table gives -1.
        /// </summary>
        public long MinEID
        {
            get
            {
                using (SqlCeCommand cmdMin = new SqlCeCommand("SELECT MIN(EID) FROM PelvaRenEvent", Connection))
                {
                    object eid = cmdMin.ExecuteScalar();
                    return eid == System.DBNull.Value ? -1 : (long)eid;
                }
            }
        }

        /// <summary>
        /// Reads true exactly when no insert command exists. Setting true disposes the command,
        /// closes its connection and then brings every cache entry up to date; this also happens
        /// when the file is already read-only. Setting false builds the command only if none
        /// exists, so repeating it does nothing.
        /// </summary>
        public bool ReadOnly
        {
            get { return _cmdInsertSyslogMsg == null; }
            internal set
            {
                if (value)
                {
                    if (_cmdInsertSyslogMsg != null)
                    {
                        // The connection is taken before Dispose so that it can still be closed
                        // afterwards.
                        SqlCeConnection connection = _cmdInsertSyslogMsg.Connection;
                        _cmdInsertSyslogMsg.Dispose();
                        _cmdInsertSyslogMsg = null;
                        connection.Close();
                    }

                    LogProxy.Logger.Write(this, string.Format(Resources.Info_EventDbFileReadonly, FileName), LogType.Verbose);

                    //- Update cache -//
                    if (Shared.TraceQueries.Enabled)
                        LogProxy.Logger.Write(this, string.Format(Resources.Info_UpdatingEventCountCache, FileName), LogType.Verbose);
                    lock (this.Cache)
                    {
                        // Keys are copied to an array first, because UpdateEventCountCache writes
                        // back into the Hashtable and that would disturb a live key enumeration.
                        // Monitor locks are reentrant, so its own lock on Cache succeeds on this
                        // thread even though the lock is held across every refresh query.
                        string[] keys = new string[this.Cache.Count];
                        this.Cache.Keys.CopyTo(keys, 0);
                        foreach (string key in keys)
                        {
                            if (Shared.TraceQueries.Enabled)
                                LogProxy.Logger.Write(this, "CacheKey: " + key, LogType.Verbose);
                            UpdateEventCountCache(key);
                        }
                    }
                }
                else if (_cmdInsertSyslogMsg == null)
                {
                    // A second connection with the same connection string keeps inserts apart from
                    // the Connection used for queries. It stays open until ReadOnly is set true or
                    // the object is disposed.
                    SqlCeConnection connection = new SqlCeConnection(Connection.ConnectionString);
                    connection.Open();
                    _cmdInsertSyslogMsg = new SqlCeCommand("INSERT INTO PelvaRenEvent (MsgDate, MsgTime, MsgFacility, MsgLevel, MsgHostname, MsgText) VALUES (@Date,@Time,@Facility,@Level,@Hostname,@Text)", connection);
                    // Parameter sizes match the column widths in OnNewDbCreated. The order matters
                    // because WriteMessage assigns values by index 0 to 5.
                    _cmdInsertSyslogMsg.Parameters.Add(new SqlCeParameter("@Date", System.Data.SqlDbType.NVarChar, 10));
                    _cmdInsertSyslogMsg.Parameters.Add(new SqlCeParameter("@Time", System.Data.SqlDbType.NVarChar, 8));
                    _cmdInsertSyslogMsg.Parameters.Add(new SqlCeParameter("@Facility", System.Data.SqlDbType.NVarChar, 8));
                    _cmdInsertSyslogMsg.Parameters.Add(new SqlCeParameter("@Level", System.Data.SqlDbType.NVarChar, 8));
                    _cmdInsertSyslogMsg.Parameters.Add(new SqlCeParameter("@Hostname", System.Data.SqlDbType.NVarChar, 255));
                    _cmdInsertSyslogMsg.Parameters.Add(new SqlCeParameter("@Text", System.Data.SqlDbType.NVarChar, 4000));
                    // Prepared once; WriteMessage then only changes the parameter values per
                    // insert.
                    _cmdInsertSyslogMsg.Prepare();
                }
            }
        }


        /// <summary>
        /// Starting value of the EID identity column. It is only used when OnNewDbCreated builds a
        /// new table, so it must be set before that.
        /// </summary>
        public long Seed { get; set; }



        public EventDbFile() { }

        /// <summary>
        /// Deletes rows whose MsgDate, converted with style 101 (mm/dd/yyyy), falls before the date
        /// part of dAge. Rows dated on that day itself are kept. Cached counts are not changed
        /// here.
        /// </summary>
        internal void DeleteAgedData(DateTime dAge)
        {
            using (SqlCeCommand cmdDelete = new SqlCeCommand("Delete  FROM PelvaRenEvent WHERE convert(datetime,MsgDate,101)  < @Age", Connection))
            {
                cmdDelete.Parameters.Add("@Age", SqlDbType.DateTime).Value = dAge.Date;
                cmdDelete.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The insert connection is closed before its command is disposed. Errors are logged rather
        /// than thrown, and the finally block clears the field so ReadOnly reads true afterwards.
        /// base.Dispose runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (_cmdInsertSyslogMsg != null)
                    {
                        _cmdInsertSyslogMsg.Connection.Close();
                        _cmdInsertSyslogMsg.Dispose();
                    }
                    LogProxy.Logger.Write(this, string.Format(Resources.Info_EventDbFileClosed, FileName, Size), LogType.Verbose);
                }
                catch (Exception ex)
                {
                    LogProxy.Logger.Write(this, ex, LogType.Error);
                }
                finally
                {
                    _cmdInsertSyslogMsg = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Replaces the contents of the cache with the rows of EventCount, keyed by the Filter
        /// column. Any failure, such as a new file without that table, leaves the cache empty and
        /// logs a warning, so counts are then computed on demand.
        /// </summary>
        private void FillEventCountCache(Hashtable cache, SqlCeConnection connection)
        {
            using (SqlCeCommand cmdCount = new SqlCeCommand("SELECT [Filter], [Count], [MaxEID] FROM EventCount", connection))
            {
                try
                {
                    cache.Clear();
                    using (SqlCeDataReader reader = cmdCount.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var cacheEntry = new CacheEntry
                            {
                                Count = (long)reader[1],
                                MaxEID = (long)reader[2]
                            };
                            cache[reader[0]] = cacheEntry;

                        }
                    }
                }
                catch (Exception)
                {
                    cache.Clear();
                    LogProxy.Logger.Write(this, string.Format(Resources.Warning_EventCountCacheNotDefined, FileName), LogType.Warning);
                }
            }
        }

        /// <summary>
        /// Saves the cache by dropping and recreating EventCount inside one transaction, then
        /// inserting one row per non-null entry. On error the transaction is rolled back, leaving
        /// the earlier table in place. SqlCe errors are logged, while other errors are rethrown
        /// after the rollback. Nothing happens without a connection or when the cache is empty, so
        /// an empty cache never clears the stored table.
        /// </summary>
        internal void FlushEventCountCacheToDb()
        {
            Hashtable cache = Cache;
            if (Connection != null && cache != null && cache.Count >= 1)
            {
                var transaction = Connection.BeginTransaction();
                using (SqlCeCommand cmdEventCount = new SqlCeCommand { Connection = Connection, Transaction = transaction })
                {
                    try
                    {
                        bool tableExists = false;

                        //- Check if the EventCount table exists... -//
                        cmdEventCount.CommandText = "SELECT * FROM INFORMATION_SCHEMA.TABLES";
                        // Checks every column of every INFORMATION_SCHEMA.TABLES row for the value
                        // "EventCount" rather than reading a named column, and stops at the first
                        // match.
                        using (SqlCeDataReader reader = cmdEventCount.ExecuteReader())
                        {
                            while (!tableExists && reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                    if (reader[i].Equals("EventCount"))
                                    {
                                        tableExists = true;
                                        break;
                                    }
                            }
                        }

                        //- ... then drop it if it exists... -//
                        if (tableExists)
                        {
                            cmdEventCount.CommandText = "DROP TABLE EventCount";
                            cmdEventCount.ExecuteNonQuery();
                        }

                        //- ... and create a new one in either case. -//
                        cmdEventCount.CommandText = "CREATE TABLE EventCount (Filter NVARCHAR(4000), Count BIGINT, MaxEID BIGINT)";
                        cmdEventCount.ExecuteNonQuery();

                        //- Fill it with cached data. -//
                        cmdEventCount.CommandText = "INSERT INTO EventCount ([Filter], [Count], [MaxEID]) values (@Filter, @Count, @MaxEID)";
                        // The source column names are not used for binding; each row's values are
                        // set by index in the loop below.
                        cmdEventCount.Parameters.Add("@Filter", SqlDbType.NVarChar, 4000, "Filter");
                        cmdEventCount.Parameters.Add("@Count", SqlDbType.BigInt, 8, "Count");
                        cmdEventCount.Parameters.Add("@MaxEID", SqlDbType.BigInt, 8, "MaxEID");
                        cmdEventCount.Prepare();
                        foreach (DictionaryEntry item in cache)
                        {
                            if (item.Value != null)
                            {
                                cmdEventCount.Parameters[0].Value = item.Key;
                                cmdEventCount.Parameters[1].Value = ((CacheEntry) item.Value).Count;
                                cmdEventCount.Parameters[2].Value = ((CacheEntry) item.Value).MaxEID;
                                cmdEventCount.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }
                    catch (SqlCeException exSqlCe)
                    {
                        transaction.Rollback();
                        Shared.LogSqlCeException(this, exSqlCe, Resources.Err_EventCountCacheFlush);
                    }
                    catch (Exception)
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }



        /// <summary>
        /// Appends one block of lines with labels padded to 32 characters. MinEID, MaxEID and Age
        /// each run their own query. Size is divided by 1048576, so 5,242,880 bytes prints as "5.00
        /// MB".
        /// </summary>
        public override void GetDiagnosticInfo(ref StringBuilder sb, DiagnosticInfoLevel level)
        {
            {
                sb.AppendLine(string.Format("  {0,-32}{1}", "EventDb File:", FileName + ".sdf"));
                double size = System.Convert.ToDouble(Size) / (1024 * 1024);
                sb.AppendLine(string.Format("  {0,-32}{1} MB", "EventDb File Size:", size.ToString("0.00")));
                sb.AppendLine(string.Format("  {0,-32}{1}", "Min EID:", MinEID));
                sb.AppendLine(string.Format("  {0,-32}{1}", "Max EID:", MaxEID));
                sb.AppendLine(string.Format("  {0,-32}{1} days ago", "Last event was written:", Age));
                sb.AppendLine(string.Format("  {0,-32}{1}", "Cache entries:", Cache.Count));
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Keys read from queryObj: "Sql" holds the query text, and "ResultTable" (optional) is a
        /// table whose cell [0][0] holds the running total. "SyncObj" guards the shared parts,
        /// "Errrors" is the exception list, and "QueryDbFiles" (optional) holds the files still to
        /// query. "QueryTimeConstrain" and "QueryTime" set a deadline, and "OnDone" is the final
        /// callback. After its own count, the method calls itself on the next file on the same
        /// thread, so call depth grows with the number of files this thread handles.
        /// </summary>
        internal void GetEventCount(IDictionary<string, object> queryObj)
        {
            CacheEntry entry;
            string nameString = string.Empty;
            if (Shared.TraceQueries.Enabled)
            {
                //- Get thread name (up to the first "." in the name) -//
                string name = Thread.CurrentThread.Name;
                // nameString is used only in trace output. It is the part before the first dot,
                // and it stays empty when there is no dot or the dot comes first.
                if (!string.IsNullOrEmpty(name))
                {
                    int idx = name.IndexOf(".");
                    if (idx > 0)
                        nameString = name.Substring(0, idx);
                }
            }

            try
            {
                double dStart = HighResTime.GetTime();
                long count = 0;
                // The cache key is the rest of the statement that follows "SELECT COUNT(EID) ",
                // which is prefixed again below to run it.
                string cacheKey = Shared.Sql2CacheKey((string)queryObj["Sql"]);
                lock (this.Cache)
                {
                    entry = Cache[cacheKey] as CacheEntry;
                }
                // A cached count is refreshed only when the file is writable, since a read-only
                // file cannot gain rows. It is read again under the lock because the refresh may
                // have changed it.
                if (entry != null)
                {
                    //- Adapt the cache table entry to changes on the log files... -//
                    if (!ReadOnly)
                        UpdateEventCountCache(cacheKey);

                    //- ... and take the new count. -//
                    lock (this.Cache)
                    {
                        count = ((CacheEntry) Cache[cacheKey]).Count;
                    }
                }
                else
                {
                    //- Get the results from db (if not cached) -//
                    using (SqlCeCommand cmd = new SqlCeCommand("SELECT COUNT(EID) " + cacheKey, Connection))
                    {
                        object result = cmd.ExecuteScalar();
                        // A null or DBNull result counts as 0.
                        count = result == null || result == System.DBNull.Value ? 0 : System.Convert.ToInt64(result);
                    }
                    lock (this.Cache)
                    {
                        Cache[cacheKey] = new CacheEntry { Count = count, MaxEID = MaxEID };
                    }
                }
                if (Shared.TraceQueries.Enabled)
                {
                    LogProxy.Logger.Write(this, string.Format("{0,-3}{1,-8}{2,-15}{3}: {4} : {5:0.000000}s", nameString, "", FileName, Thread.CurrentThread.Name, count, HighResTime.GetTime() - dStart), LogType.Verbose);
                }

                // Several threads may add to the same total, so the addition is done under
                // SyncObj. For example, a total of 120 and 30 here gives 150. The cell must
                // already hold a long.
                if (queryObj.ContainsKey("ResultTable"))
                {
                    object syncObj = queryObj["SyncObj"];
                    lock (syncObj)
                    {
                        System.Data.DataTable result = (System.Data.DataTable) queryObj["ResultTable"];
                        result.Rows[0][0] = count + (long) result.Rows[0][0];
                    }
                }
            }

            //- Exception handling -//
            catch (Exception ex)
            {
                // Errors go into the shared list and processing continues to the hand-off below,
                // so a failure in one file does not stop the rest.
                object syncObj = queryObj["SyncObj"];
                lock (syncObj)
                {
                    ((List<Exception>) queryObj["Errrors"]).Add(ex);
                }
                LogProxy.Logger.Write(this, string.Format(Resources.Err_Unexpected, ex), LogType.Error);
            }

            //- Delegate work to other db files. -//
            if (queryObj.ContainsKey("QueryDbFiles"))
            {
                // The next file is taken off the front of the shared list under SyncObj, so
                // concurrent threads each take different files.
                EventDbFile eventDb = null;

                object syncObj = queryObj["SyncObj"];
                lock (syncObj)
                {
                    List<EventDbFile> dbFiles = (List<EventDbFile>)queryObj["QueryDbFiles"];
                    if (dbFiles != null)
                    {
                        if (dbFiles.Count > 0)
                        {
                            eventDb = dbFiles[0];
                            dbFiles.RemoveAt(0);
                        }

                        //- Break the query if it takes too long. -//
                        if (queryObj.ContainsKey("QueryTimeConstrain"))
                        {
                            // QueryTime is the start time on the HighResTime scale. For example,
                            // with a start of 10.0, a limit of 2.5 and now 13.0, the elapsed 3.0
                            // is over the limit, so the chain stops. The file already removed from
                            // the list is then not queried.
                            double queryTimeConstrain = (double)queryObj["QueryTimeConstrain"];
                            double queryTime = (double)queryObj["QueryTime"];
                            if (HighResTime.GetTime() - queryTime > queryTimeConstrain)
                            {
                                eventDb = null;
                                if (Shared.TraceQueries.Enabled)
                                    LogProxy.Logger.Write(this, string.Format("{0,-3}{1,-8}{2,-15}{3}: {4:0.000000}s", nameString, "", Thread.CurrentThread.Name, "Stopping query on time constrain set", queryTimeConstrain), LogType.Verbose);
                            }
                        }
                    }
                }

                // The chain ends when there is no next file or the time limit has passed. Each
                // thread whose chain ends invokes OnDone, so the callback cannot assume it runs
                // only once.
                if (eventDb == null)
                {
                    if (Shared.TraceQueries.Enabled)
                    {
                        LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, nameString, "", Thread.CurrentThread.Name, "Thread completed its part of the query processing"), LogType.Verbose);
                    }

                    //- Invoke the final action -//
                    if (queryObj.ContainsKey("OnDone"))
                    {
                        System.Action<IDictionary<string, object>> callback = queryObj["OnDone"] as System.Action<IDictionary<string, object>>;
                        if (callback != null)
                        {
                            callback(queryObj);
                        }
                    }

                    return;
                }

                eventDb.GetEventCount(queryObj);
            }
        }

        /// <summary>
        /// Fills one page across files. args.RecordsFound counts matching rows seen so far in all
        /// files, Offset is the number of rows to pass over, and PageSize is the page length. The
        /// file is skipped when the cached count allows. Otherwise rows are discarded up to Offset,
        /// the following rows are copied into args.Table, and Completed is set once a row beyond
        /// the page appears.
        /// </summary>
        internal void GetEvents(ref QueryArgs args)
        {

            double sStart = HighResTime.GetTime();
            long recordsFoundSnapshot = args.RecordsFound;

            if (ShallSkipQuery(args.CacheKey, args.Offset, ref args.RecordsFound))
            {
                args.SkippedFiles = args.SkippedFiles + this.FileName + ", ";
                return;
            }
            else
            {
                //- Get all records for this query -//
                using (SqlCeCommand cmd = new SqlCeCommand(args.Sql, Connection))
                {
                    using (SqlCeDataReader rdr = cmd.ExecuteReader())
                    {
                        //- Skip records. -//
                        for (; args.RecordsFound < args.Offset; args.RecordsFound++)
                        {
                            if (!rdr.Read()) break;
                        }

                        // For example, Offset 50 and PageSize 20 give end 70: rows 51 to 70 are
                        // added, and reading row 71 sets Completed and returns before the cache
                        // update below.
                        long end = args.Offset + args.PageSize;
                        while (rdr.Read())
                        {
                            long recordNumber = ++args.RecordsFound;
                            if (recordNumber <= end)
                            {
                                // args.Values needs one slot per selected column. The same array
                                // is reused for every row, and Rows.Add creates a new row from its
                                // values.
                                rdr.GetValues(args.Values);
                                args.Table.Rows.Add(args.Values);
                            }
                            else
                            {
                                args.Completed = true;
                                return;
                            }
                        }
                    }
                }

                //- Add count to cache -//
                long count = args.RecordsFound - recordsFoundSnapshot;
                lock (this.Cache)
                    Cache[args.CacheKey] = new CacheEntry { Count = count, MaxEID = MaxEID };

                //- Log output in the style of the default query -//
                if (Shared.TraceQueries.Enabled)
                {
                    LogProxy.Logger.Write(this, string.Format("{0,-3}{1,-8}{2,-15}{3}: {4} : {5:0.000000}s", args.QueryProcessorId, "", FileName, "Records found", count, HighResTime.GetTime() - sStart), LogType.Verbose);
                }
            }
        }

        /// <summary>
        /// Each time the connection opens, a fresh cache is built and loaded from EventCount.
        /// </summary>
        protected override void OnDbConnectionOpen(SqlCeConnection connection)
        {
            Cache = new Hashtable();
            FillEventCountCache(Cache, connection);
            LogProxy.Logger.Write(this, string.Format(Resources.Info_EventDbFileOpened, FileName, Size), LogType.Verbose);
        }

        /// <summary>
        /// Builds the event table with an EID identity that starts at Seed and steps by 1, an index
        /// on EID and one on (MsgDate, MsgTime). The column widths match the insert parameters.
        /// </summary>
        protected override void OnNewDbCreated(SqlCeConnection connection)
        {
            using (SqlCeCommand cmdCreateTable = new SqlCeCommand())
            {
                cmdCreateTable.Connection = connection;

                //- Create PelvaRenEvent table -//
                string eidColumn = string.Format("EID BIGINT IDENTITY ({0},1) PRIMARY KEY NOT NULL", Seed);
                cmdCreateTable.CommandText = string.Format("CREATE TABLE {0} ({1},{2},{3},{4},{5},{6},{7})", "PelvaRenEvent", eidColumn, "MsgDate NVARCHAR(10)", "MsgTime NVARCHAR(8)", "MsgFacility NVARCHAR(8)", "MsgLevel NVARCHAR(8)", "MsgHostname NVARCHAR(255)", "MsgText NVARCHAR(4000)");
                cmdCreateTable.ExecuteNonQuery();
                cmdCreateTable.CommandText = "CREATE INDEX PK_PelvaRenEvent ON PelvaRenEvent(EID)";
                cmdCreateTable.ExecuteNonQuery();
                cmdCreateTable.CommandText = "CREATE INDEX UU_DateTime ON PelvaRenEvent(MsgDate,MsgTime)";
                cmdCreateTable.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds the last match before Offset. An entry for args.CacheKey must already be in the
        /// cache, and a cached count of 0 returns at once. Rows are read from the start while
        /// RecordsFound is below Offset, and each match overwrites foundEID, so it ends as the
        /// index of the nearest match before Offset. foundEID holds that row index, not an EID. For
        /// example, with Offset 100 and matches at indexes 12 and 57, RecordsFound becomes 58.
        /// </summary>
        internal void SearchBackward(ref QueryArgs args)
        {
            double sStart = HighResTime.GetTime();

            if (((CacheEntry)this.Cache[args.CacheKey]).Count == 0)
            {
                return;
            }
            else
            {
                using (SqlCeCommand cmd = new SqlCeCommand(args.Sql, Connection))
                {

                    long foundEID = -1;
                    using (SqlCeDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read() && (args.RecordsFound < args.Offset))
                        {
                            rdr.GetValues(args.Values);
                            foreach(int i in args.SearchColumnIndexes)
                            {
                                // Search columns are cast to string, so they must hold text. The
                                // match is an ordinal, case-insensitive substring test, and
                                // several matching columns in one row record the same index.
                                if (((string)rdr[i]).IndexOf(args.SearchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    //- Log output in the style of the default query -//
                                    if (Shared.TraceQueries.Enabled)
                                    {
                                        LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, args.QueryProcessorId, "", FileName, "Search term has been found"), LogType.Verbose);
                                        LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, args.QueryProcessorId, "", FileName, "Event index: " + args.RecordsFound), LogType.Verbose);
                                    }

                                    foundEID = args.RecordsFound;
                                    args.Completed = true;
                                }
                            }
                            args.RecordsFound++;
                        }
                    }

                    // Without a match, RecordsFound stays where the loop left it, which is at most
                    // Offset.
                    if (foundEID >= 0)
                    {
                        args.RecordsFound = foundEID + 1;
                    }
                    else
                    {
                        //- Log output in the style of the default query -//
                        if (Shared.TraceQueries.Enabled)
                        {
                            LogProxy.Logger.Write(this, string.Format("{0,-3}{1,-8}{2,-15}{3}: Time spent: {4:0.000000}s", args.QueryProcessorId, "", FileName, "Search term not found", HighResTime.GetTime() - sStart), LogType.Verbose);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first match at or after Offset. The file is skipped via the cache as in
        /// GetEvents, then rows are discarded up to Offset. The method stops at the first row with
        /// the term in any search column, leaving that row in args.Values and RecordsFound at its
        /// 1-based position across files. For example, with Offset 10 and a match in the 14th row,
        /// RecordsFound ends at 14. The cache is not updated here.
        /// </summary>
        internal void SearchForward(ref QueryArgs args)
        {
            double sStart = HighResTime.GetTime();

            if (ShallSkipQuery(args.CacheKey, args.Offset, ref args.RecordsFound))
            {
                args.SkippedFiles = args.SkippedFiles + this.FileName + ", ";
                return;
            }

            using (SqlCeCommand cmd = new SqlCeCommand(args.Sql, Connection))
            {
                using (SqlCeDataReader rdr = cmd.ExecuteReader())
                {
                    //- Skip records. -//
                    for (; args.RecordsFound < args.Offset; args.RecordsFound++)
                    {
                        if (!rdr.Read()) break;
                    }

                    while (rdr.Read())
                    {
                        args.RecordsFound++;
                        rdr.GetValues(args.Values);
                        int[] searchIdx = args.SearchColumnIndexes;
                        for (int i = 0; i < searchIdx.Length; i++)
                            if (((string)rdr[searchIdx[i]]).IndexOf(args.SearchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                //- Log output in the style of the default query -//
                                if (Shared.TraceQueries.Enabled)
                                {
                                    LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, args.QueryProcessorId, "", FileName, "Search term has been found"), LogType.Verbose);
                                    LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, args.QueryProcessorId, "", FileName, "Event index: " + args.RecordsFound), LogType.Verbose);
                                }

                                args.Completed = true;
                                return;
                            }
                    }

                    //- Log output in the style of the default query -//
                    if (Shared.TraceQueries.Enabled)
                    {
                        LogProxy.Logger.Write(this, string.Format("{0,-3}{1,-8}{2,-15}{3}: Time spent: {4:0.000000}s", args.QueryProcessorId, "", FileName, "Search term not found", HighResTime.GetTime() - sStart), LogType.Verbose);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the entry when the file is writable, then uses its count to decide whether the
        /// file can be passed over. A count of 0 skips without moving recordsFound. A file whose
        /// rows all lie before offset skips and adds its count. For example, with recordsFound 40,
        /// count 30 and offset 80, 70 &lt; 80 skips and recordsFound becomes 70. Without an entry
        /// the file is always queried.
        /// </summary>
        internal bool ShallSkipQuery(string cacheKey, long offset, ref long recordsFound)
        {
            if (!ReadOnly)
                UpdateEventCountCache(cacheKey);

            lock (this.Cache)
            {    
                if (Cache[cacheKey] != null)
                {
                    long count = ((CacheEntry)Cache[cacheKey]).Count;

                    if (count == 0) // One scenario: delete all events before last synchronization
                        return true;

                    if ((recordsFound + count) < offset)
                    {
                        recordsFound += count;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Adds rows with EID above the entry's MaxEID to Count. A key without WHERE gets " WHERE
        /// EID&gt;n" appended; otherwise WHERE becomes "WHERE (EID&gt;n) AND". For example, "FROM
        /// PelvaRenEvent WHERE MsgLevel='err'" with MaxEID 500 gives "SELECT COUNT(EID) FROM
        /// PelvaRenEvent WHERE (EID&gt;500) AND MsgLevel='err'". A key with no entry returns
        /// without a query.
        /// </summary>
        private void UpdateEventCountCache(string cacheKey)
        {
            CacheEntry entry;
            long maxEID;
            lock (this.Cache)
            {
                entry = (CacheEntry)Cache[cacheKey];
                if (entry == null)
                    return;
                // MaxEID is captured under the lock so that a concurrent refresh can be detected
                // after the unlocked query.
                maxEID = entry.MaxEID;
            }

            //- Create a sql query that returns all events after MaxEID. -//
            try
            {
                string strSql = "SELECT COUNT(EID) " + cacheKey;
                int whereIdx = strSql.IndexOf("WHERE ", StringComparison.OrdinalIgnoreCase);
                // IndexOf returns -1 when WHERE is absent. Index 0 cannot occur because the string
                // starts with SELECT.
                if (whereIdx <= 0)
                {
                    strSql += string.Format(" WHERE EID>{0}", maxEID);
                }
                else
                {
                    string whereString = strSql.Substring(whereIdx, 5);
                    strSql = strSql.Replace(whereString, string.Format("WHERE (EID>{0}) AND", maxEID));
                }

                //- Execute this query and update the event count cache with new values. -//
                long count;
                using (SqlCeCommand cmdUpdateEventCount = new SqlCeCommand(strSql, Connection))
                {
                    object result = cmdUpdateEventCount.ExecuteScalar();
                    count = result == null || result == System.DBNull.Value ? 0 : System.Convert.ToInt64(result);
                }

                long newMaxEID = MaxEID;
                lock (this.Cache)
                {
                    // Only the first thread to count past maxEID adds its count.
                    if (entry.MaxEID == maxEID)
                    {
                        entry.Count += count;
                        entry.MaxEID = newMaxEID;
                    }
                    // entry is the same object that is in the table, so the write-back only
                    // matters if the key was removed in the meantime.
                    Cache[cacheKey] = entry;
                }

                if (Shared.TraceQueries.Enabled)
                {
                    //- Get thread name (up to the first "." in the name) -//
                    string nameString = string.Empty;
                    string name = Thread.CurrentThread.Name;
                    if (!string.IsNullOrEmpty(name))
                    {
                        int idx = name.IndexOf(".");
                        if (idx > 0)
                            nameString = name.Substring(0, idx);
                    }

                    LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, nameString, "", FileName, "UpdateEventCountCache() - " + count), LogType.Verbose);
                }
            }
            catch (SqlCeException exSqlCe)
            {
                Shared.LogSqlCeException(this, exSqlCe, string.Format(Resources.Err_EventCountCacheUpdate, cacheKey));
            }

        }

        /// <summary>
        /// Inserts one event when EventType is "PelvaRenEvent", the file is writable, msgParams has
        /// at least 7 entries and Connection is open. Parameter1 to Parameter6 go to Date, Time,
        /// Facility, Level, Hostname and Text in that order. Any other input is ignored without
        /// error, and cached counts pick up the new row at their next refresh.
        /// </summary>
        public void WriteMessage(IDictionary<string, object> msgParams)
        {
            if (msgParams != null && msgParams.Count >= 1)
            {
                //- Check whether this the right interface for this data type. -//
                string msgType = (string)msgParams["EventType"];
                if (msgType == "PelvaRenEvent")
                {
                    //- If this is an insert command, check whether _cmdInsertSyslogMsg and Connection are initialized correspondently. -//
                    if (_cmdInsertSyslogMsg != null && msgParams.Count >= 7 && Connection != null && Connection.State == System.Data.ConnectionState.Open)
                    {
                        _cmdInsertSyslogMsg.Parameters[0].Value = msgParams["Parameter1"];
                        _cmdInsertSyslogMsg.Parameters[1].Value = msgParams["Parameter2"];
                        _cmdInsertSyslogMsg.Parameters[2].Value = msgParams["Parameter3"];
                        _cmdInsertSyslogMsg.Parameters[3].Value = msgParams["Parameter4"];
                        _cmdInsertSyslogMsg.Parameters[4].Value = msgParams["Parameter5"];
                        _cmdInsertSyslogMsg.Parameters[5].Value = msgParams["Parameter6"];
                        _cmdInsertSyslogMsg.ExecuteNonQuery();
                    }
                }
            }
        }

    }
}
