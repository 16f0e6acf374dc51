/*
 * Runs queued database queries one at a time, each described by a string-keyed dictionary that
 * carries its inputs, results, status and wait handle. PreparQueryObject adds the keys the
 * handlers rely on. A 100 ms timer takes the oldest queued entry, records it as the current query
 * and hands it to the first worker thread, where ProcessQuery routes it by QueryType to a handler
 * that fills ResultTable, Status and Errrors. Handlers finish through QueryCompleted, which clears
 * the current query, strips internal keys, turns QueryTime into elapsed seconds and sets the
 * handle that WaitQueryProcessed blocks on. The queue list doubles as the lock for the
 * current-query state, and a query running past Intervals.QueryTimeout is abandoned and completed
 * as it stands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;
using ValteMex.PelvaRen.Common;
using ValteMex.PelvaRen.WebAccess.Shared;

namespace ValteMex.PelvaRen.Data
{
	/// <summary>
	/// Owns IgThread.NumberOfHwThreads workers and one polling timer, and tracks at most one query
	/// in flight at a time.
	/// </summary>
	internal class QueryProcessor : DisposableBase
	{
		/// <summary>
		/// The query in flight; non-null means busy. It is set only by ProcessQueryQueue and
		/// cleared only by QueryCompleted, both under the QueryQueue lock.
		/// </summary>
		private IDictionary<string, object> _currentQueryObj;
		/// <summary>
		/// HighResTime.GetTime() reading, in seconds, taken when the current query was dequeued;
		/// used for the timeout check and CurrentQueryExeTime.
		/// </summary>
		private double _lastQueryStartTime;
		private readonly System.Timers.Timer _processQueryQueueTimer;
		/// <summary>
		/// ProcessQuery is bound once, so every dispatch reuses the same delegate.
		/// </summary>
		private readonly Action<IDictionary<string, object>> _processQuery;
		/// <summary>
		/// _threads[0] runs each dispatched query, multi-threaded event counts use up to all of
		/// them, and HandleQueryTimeout swaps in fresh instances.
		/// </summary>
		private readonly IgThread[] _threads;

		internal QueryProcessor(int id, EventDbManager manager, List<IDictionary<string, object>> queue)
		{
			Id = id;
			Manager = manager;
			QueryQueue = queue;
			_threads = new IgThread[IgThread.NumberOfHwThreads];
			for (int i = 0; i < _threads.Length; i += 1)
				_threads[i] = new IgThread {Name = string.Format("{0}.Thread{1}", id, i)};
			_processQuery = ProcessQuery;
			// Polls every 100 ms. ProcessQueryQueue turns the timer off while it runs and back on
			// in finally, so passes do not overlap.
			_processQueryQueueTimer = new System.Timers.Timer {Interval = 100};
			_processQueryQueueTimer.Elapsed += (sender, e) => ProcessQueryQueue();
			_processQueryQueueTimer.Enabled = true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					// Polling stops first, so no new query is dispatched onto threads that are
					// being disposed.
					_processQueryQueueTimer.Enabled = false;
					// Each thread is disposed in its own try, so one failure is logged and the
					// remaining threads are still disposed.
					for (int i = 0; i < _threads.Length; i += 1)
						try
						{
							_threads[i].Dispose();
						}
						catch(Exception ex)
						{
							LogProxy.Logger.Write(this, string.Format(Resources.Err_DisposingQueryProcessorThread, _threads[i].Name, ex), LogType.Error);							
						}
				}
				catch (Exception ex)
				{
					LogProxy.Logger.Write(this, ex, LogType.Error);
				}
			}
		}

		internal int Id { get; set; }
		internal List<IDictionary<string, object>> QueryQueue { get; set; }
		internal EventDbManager Manager { get; set; }

		/// <summary>
		/// True from dequeue until completion, including for a query running past its timeout until
		/// the next poll abandons it.
		/// </summary>
		internal bool IsBusy
		{
			get
			{
				lock (QueryQueue)
					return _currentQueryObj != null;
			}
		}

		/// <summary>
		/// Seconds the current query has been running, or 0 when idle.
		/// </summary>
		internal double CurrentQueryExeTime
		{
			get
			{
				lock (QueryQueue)
					if (_currentQueryObj == null)
						return 0;
					else
						return HighResTime.GetTime() - _lastQueryStartTime;
			}
		}

		/// <summary>
		/// One polling pass: it either checks the running query for timeout or starts the oldest
		/// queued one, never both in the same pass.
		/// </summary>
		private void ProcessQueryQueue()
		{
			_processQueryQueueTimer.Enabled = false;
			try
			{
				lock (QueryQueue)
				{
					if (_currentQueryObj != null)
					{
						// Intervals.QueryTimeout is in milliseconds (it is also passed to
						// WaitOne), so dividing by 1000.0 compares in seconds; e.g. 30000 gives a
						// 30.0 s limit.
						if (HighResTime.GetTime() - _lastQueryStartTime < Intervals.QueryTimeout / 1000.0)
							return;
						// Runs while still holding the queue lock; QueryCompleted's lock on the
						// same object re-enters, because Monitor locks are reentrant.
						HandleQueryTimeout();
						return;
					}

					if (QueryQueue.Count == 0)
						return;
					// FIFO: index 0 holds the oldest entry.
					_currentQueryObj = QueryQueue[0];
					QueryQueue.RemoveAt(0);
					_lastQueryStartTime = HighResTime.GetTime();
				}
				// Dispatched outside the lock, so the queue stays available to others while the
				// query runs.
				_threads[0].BeginInvoke(_processQuery, _currentQueryObj);
			}
			catch(Exception ex)
			{
				LogProxy.Logger.Write(this, ex, LogType.Error);
			}
			finally
			{
				_processQueryQueueTimer.Enabled = true;
			}
		}

		private void ProcessQuery(IDictionary<string, object> queryObj)
		{
			// Add rejects an existing key, so this expects a dictionary that has not been
			// processed before. PostProcessQueryObject later turns this stamp into a duration.
			queryObj.Add("QueryTime", HighResTime.GetTime());
			Manager.Wait();
			
			EventDbQueryType queryType = (EventDbQueryType) queryObj["QueryType"];
			if (Shared.TraceQueries.Enabled)
			{
				LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat,
					Id, "Query:", "Sql:", queryObj["Sql"]), LogType.Verbose);
				LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat,
					Id, "", "Type:", Enum.GetName(typeof (EventDbQueryType), queryType)), LogType.Verbose);
			}

			// The first four cases complete the query themselves and return; EventCount does so
			// later through GetEventCountDone. TestFilter and any unlisted type fall through to
			// QueryCompleted below.
			switch (queryType)
			{
				case EventDbQueryType.Query:
					ExeGeneralQuery(queryObj);
					return;
				case EventDbQueryType.EventCount:
					GetEventCount(queryObj);
					return;
				case EventDbQueryType.GetEvents:
					GetEvents(queryObj);
					return;
				case EventDbQueryType.Search:
					Search(queryObj);
					return;
				case EventDbQueryType.TestFilter:
					TestFilter(queryObj);
					break;
			}
			QueryCompleted(queryObj);
		}

		/// <summary>
		/// Post-processing and signaling run outside the lock, and the identity check makes them
		/// happen once per query even when a timeout and the worker race.
		/// </summary>
		private void QueryCompleted(IDictionary<string, object> queryObj)
		{
			lock (QueryQueue)
			{
				// A query that timed out is completed already; its worker, finishing later,
				// must not complete it again nor clear the next query's marker.
				if (_currentQueryObj != queryObj)
					return;
				_currentQueryObj = null;
			}
			PostProcessQueryObject(this, queryObj);
			SignalQueryObj(this, queryObj);
		}

		/// <summary>
		/// Called under the queue lock. It puts a fresh IgThread with the same name into each slot
		/// before disposing the old one, so the array does not keep a disposed entry. It then
		/// completes the query with whatever Status it holds, usually still Failed.
		/// </summary>
		private void HandleQueryTimeout()
		{
			try
			{
				LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat,
					Id, "", "Timeout", "!Query execution timeout!"), LogType.Warning);
				if (Shared.TraceQueries.Enabled)
					LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat,
						Id, "", "Timeout", "Recreating query threads"), LogType.Verbose);
				for (int i = 0; i < _threads.Length; i += 1)
				{
					try
					{
						IgThread t = _threads[i];
						_threads[i] = new IgThread {Name = string.Format("{0}.Thread{1}", Id, i)};
						t.Dispose();
					}
					catch (Exception ex)
					{
						LogProxy.Logger.Write(this, "Error while trying to dispose query processor thread. Details: " + ex, LogType.Error);
					}
				}
			}
			catch (Exception ex)
			{
				LogProxy.Logger.Write(this, ex, LogType.Error);
			}
			finally
			{
				// In finally, so the caller's wait handle is set even if recreating the threads
				// throws.
				QueryCompleted(_currentQueryObj);
			}
		}

		/// <summary>
		/// Runs the same SQL on every database file's connection and appends all rows, in file
		/// order, to one table whose schema comes from GetEmptyTable.
		/// </summary>
		private void ExeGeneralQuery(IDictionary<string, object> queryObj)
		{
			try
			{
				string sql = (string) queryObj["Sql"];
				DataTable table = Shared.GetEmptyTable(sql, (string) queryObj["EventName"]);
				// One buffer serves every row: Rows.Add copies the values into a new row, so the
				// buffer can be refilled for the next one.
				object[] values = new object[table.Columns.Count];
				// Iterate queryable. This will execute SQL query agains database.
				foreach (EventDbEntry row in Manager.Db)
				{
					using (SqlCeCommand cmd = new SqlCeCommand(sql, row.DbFile.Connection))
					using (SqlCeDataReader rdr = cmd.ExecuteReader())
						while (rdr.Read())
						{
							rdr.GetValues(values);
							table.Rows.Add(values);
						}
				}
				// Result and Success are set only after every file was read. A failure leaves
				// Status as prepared (Failed) and sets no ResultTable.
				queryObj["ResultTable"] = table;
				queryObj["Status"] = "Success";
			}
			catch (SqlCeException ex)
			{
				// SyncObj guards the shared error list, as it does in GetEventCountDone.
				lock (queryObj["SyncObj"])
					((List<Exception>) queryObj["Errrors"]).Add(ex);
				Shared.LogSqlCeException(this, ex, string.Format(Resources.Err_QueryError, queryObj["Sql"]));
			}
			catch (Exception ex)
			{
				// Other exceptions are only logged and are not added to Errrors.
				LogProxy.Logger.Write(this, string.Format(Resources.Err_Unexpected, ex), LogType.Error);
			}
			finally
			{
				QueryCompleted(queryObj);
			}
		}

		/// <summary>
		/// Starts per-file counts on as many workers as allowed and returns at once. The query
		/// completes later in GetEventCountDone, which is stored under OnDone.
		/// </summary>
		private void GetEventCount(IDictionary<string, object> queryObj)
		{
			// Without a caller-supplied file list, every database file is counted, listed from the
			// last Db index down to 0.
			if (!queryObj.ContainsKey("QueryDbFiles") || !(queryObj["QueryDbFiles"] is List<EventDbFile>))
			{
				int dbCount = Manager.Db.Count;
				List<EventDbFile> dbFiles = new List<EventDbFile>(dbCount);
				for (int i = dbCount - 1; i >= 0; i -= 1)
					dbFiles.Add(Manager.Db[i].DbFile);
				queryObj["QueryDbFiles"] = dbFiles;
			}

			queryObj["OnDone"] = new Action<IDictionary<string,object>>(GetEventCountDone);

			// A single Int64 cell starting at 0; GetEventCountDone reports Rows[0][0] as the
			// total.
			DataTable table = new DataTable((string) queryObj["EventName"]);
			table.Columns.Add("EventCount", typeof (Int64));
			table.Rows.Add(new object[] {0L});
			queryObj["ResultTable"] = table;

			List<Thread> threads = new List<Thread>();
			// Add rather than the indexer, so a dictionary that already holds QueryThreads makes
			// this throw.
			queryObj.Add("QueryThreads", threads);

			// MultiThreaded absent or false means one worker.
			bool multiThreaded = queryObj.ContainsKey("MultiThreaded") && (bool) queryObj["MultiThreaded"];

			List<EventDbFile> dbs = (List<EventDbFile>) queryObj["QueryDbFiles"];
			int dbFileCount = dbs.Count;
			int threadsCount = multiThreaded ? _threads.Length : 1;
			// Uses the smaller of workers and files, taking files from the head of the shared
			// list. E.g. 4 workers and 10 files start 4 and leave 6 in QueryDbFiles; 1 file starts
			// only _threads[0].
			EventDbFile[] initialDbs = new EventDbFile[threadsCount > dbFileCount ? dbFileCount : threadsCount];
			for (int i = 0; i < initialDbs.Length; i += 1)
			{
				initialDbs[i] = dbs[0];
				dbs.RemoveAt(0);
				// Each started worker's BaseThread is recorded, so GetEventCountDone can tell when
				// all of them have reported.
				threads.Add(_threads[i].BaseThread);
			}

			// Dispatch begins only after QueryThreads lists every worker, so an early finisher
			// cannot find the list empty and complete the query too soon.
			for (int i = initialDbs.Length - 1; i >= 0; i -= 1)
				_threads[i].BeginInvoke(new Action<IDictionary<string, object>>(initialDbs[i].GetEventCount), queryObj);
		}

		/// <summary>
		/// It removes Thread.CurrentThread, so it is expected to run on each worker listed in
		/// QueryThreads. Only the last worker to arrive goes on to complete the query.
		/// </summary>
		private void GetEventCountDone(IDictionary<string, object> queryObj)
		{
			lock (queryObj["SyncObj"])
			{
				List<Thread> threads = queryObj["QueryThreads"] as List<Thread>;
				threads.Remove(Thread.CurrentThread);
				if (threads.Count > 0)
				{
					if (Shared.TraceQueries.Enabled)
						LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Status", "Not all threads have completed yet"), LogType.Verbose);		
					return;
				}
			}

			if (Shared.TraceQueries.Enabled)
			{
				DataTable table = (DataTable) queryObj["ResultTable"];
				LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Total count", table.Rows[0][0]), LogType.Verbose);
			}
			// Success only when no error was recorded; otherwise Status stays Failed and Errrors
			// is returned to the caller.
			if (((List<Exception>) queryObj["Errrors"]).Count == 0)
				queryObj["Status"] = "Success";
			QueryCompleted(queryObj);
		}

		/// <summary>
		/// Reads one page of events, highest EID first, walking the database files in Db order
		/// until the page is filled.
		/// </summary>
		private void GetEvents(IDictionary<string, object> queryObj)
		{
			try
			{
				if (!queryObj.ContainsKey("RecordOffset") || !queryObj.ContainsKey("RecordsToReturn"))
					throw new ArgumentException("RecordOffset or RecordsToReturn");
				queryObj["MultiThreaded"] = false;

				QueryArgs args = new QueryArgs();
				args.QueryProcessorId = Id;
				args.Sql = (string) queryObj["Sql"];
				// The key is taken before ORDER BY is appended, from the same Sql that
				// QueueDefferedEventCountQuery reads later, so both name the same cache entry.
				args.CacheKey = Shared.Sql2CacheKey(args.Sql);
				args.Sql += " ORDER BY EID DESC";
				args.EventName = (string) queryObj["EventName"];
				args.Offset = Convert.ToInt64(queryObj["RecordOffset"]);
				args.PageSize = Convert.ToInt64(queryObj["RecordsToReturn"]);
				args.Table = Shared.GetEmptyTable(args.Sql, args.EventName);
				args.Values = new object[args.Table.Columns.Count];
				args.SkippedFiles = string.Empty;
				args.FullQueryObj = queryObj;

				if (Shared.TraceQueries.Enabled)
				{
					LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Offset:", args.Offset), LogType.Verbose);
					LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Page size:", args.PageSize), LogType.Verbose);
				}

				EventDbFile lastFile = null;
				// args goes by ref, so offset, page and found counts carry from one file to the
				// next. The walk stops at the first file that reports Completed.
				for (int i = 0; i < Manager.Db.Count; i++)
				{
					lastFile = Manager.Db[i].DbFile;
					lastFile.GetEvents(ref args);
					if (args.Completed)
						break;
				}

				queryObj["ResultTable"] = args.Table;
				queryObj["RecordsFound"] = args.RecordsFound;
				// Success whenever no exception occurred, even if fewer rows than requested were
				// found.
				queryObj["Status"] = "Success";

				if (Shared.TraceQueries.Enabled && lastFile != null)
				{
					LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Skipped", args.SkippedFiles), LogType.Verbose);
					LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", lastFile.FileName, "EventsFound: " + args.RecordsFound), LogType.Verbose);
				}
			}
			catch (SqlCeException ex)
			{
				((List<Exception>)queryObj["Errrors"]).Add(ex);
				Shared.LogSqlCeException(this, ex, string.Format(Resources.Err_QueryError, queryObj["Sql"]));
			}
			catch (Exception ex)
			{
				LogProxy.Logger.Write(this, string.Format(Resources.Err_Unexpected, ex), LogType.Error);
			}
			finally
			{
				// The caller is released first. Only after a 50 ms pause are counts queued for
				// files whose cache lacks this query's key.
				QueryCompleted(queryObj);
				Thread.Sleep(50);
				QueueDefferedEventCountQuery(queryObj);
			}
		}

		/// <summary>
		/// Finds matching rows from RecordOffset, either forward from the first database file or
		/// backward from the file that holds the offset.
		/// </summary>
		private void Search(IDictionary<string, object> queryObj)
		{
			try
			{
				if (!queryObj.ContainsKey("RecordOffset") || !queryObj.ContainsKey("SearchTerm") || !queryObj.ContainsKey("ColumnList"))
					throw new ArgumentException("Offset or SearchTerm or ColumnList");
				queryObj["MultiThreaded"] = false;

				string searchDir = queryObj["SearchDirection"] as string;
				// Only a missing value or exactly "Forward" (case-sensitive) searches forward; any
				// other string, e.g. "forward", searches backward.
				bool forward = searchDir == null || searchDir == "Forward";

				QueryArgs args = new QueryArgs();
				args.QueryProcessorId = Id;
				args.Sql = (string) queryObj["Sql"];
				args.CacheKey = Shared.Sql2CacheKey(args.Sql);
				args.Sql += " ORDER BY EID DESC";
				args.EventName = (string) queryObj["EventName"];
				args.Offset = Convert.ToInt64(queryObj["RecordOffset"]);
				args.SearchTerm = (string) queryObj["SearchTerm"];
				args.Table = Shared.GetEmptyTable(args.Sql, args.EventName);
				args.Values = new object[args.Table.Columns.Count];
				args.SkippedFiles = string.Empty;
				args.FullQueryObj = queryObj;
				// A null result (no list given, or no column matched) only produces a warning, and
				// the search still runs.
				args.SearchColumnIndexes = GetSearchColumnIndexes(queryObj["ColumnList"] as string[], args.Table);
				if (args.SearchColumnIndexes == null)
					LogProxy.Logger.Write(this, Resources.Warning_SearchColumnListIsEmpty, LogType.Warning);

				if (Shared.TraceQueries.Enabled)
				{
					LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Offset:", args.Offset), LogType.Verbose);
					LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Direction:", forward ? "Forward": "Backward"), LogType.Verbose);
					LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Search term:", args.SearchTerm), LogType.Verbose);
				}

				EventDbFile lastFile = null;
				if (forward)
				{
					for (int i = 0; i < Manager.Db.Count; i++)
					{
						lastFile = Manager.Db[i].DbFile;
						lastFile.SearchForward(ref args);
						if (args.Completed)
							break;
					}
				}
				else
				{
					EventDb db = Manager.Db;
					db.GetEventCount(args.CacheKey); // Causing data caching for consitency checks

					int index = 0;
					// Accumulates per-file cached counts until the total reaches RecordOffset;
					// e.g. counts 100, 50, 80 with offset 120 stop at index 1 with a total of 150.
					for (; index < db.Count; index += 1)
					{
						args.RecordsFound += ((EventDbFile.CacheEntry)(db[index].DbFile.Cache[args.CacheKey])).Count;
						if (args.RecordsFound >= args.Offset)
							break;
					}

					// With an empty Db the index becomes -1 and no file is searched.
					if (index == db.Count) // Handle edge case - when there is not that many recods in the DB.
						index -= 1;

					// Walking back, each file's count is subtracted before that file is searched,
					// so RecordsFound holds the records in earlier files. In the example, file 1
					// gets 100 and file 0 gets 0.
					long recordCount = args.RecordsFound;
					for (; index >= 0; index -= 1)
					{
						lastFile = db[index].DbFile;
						recordCount -= ((EventDbFile.CacheEntry) (lastFile.Cache[args.CacheKey])).Count;
						args.RecordsFound = recordCount;
						lastFile.SearchBackward(ref args);
						if (args.Completed)
							break;
					}
				}

				// Unlike GetEvents, Success here requires the search to have completed;
				// RecordsFound is returned either way.
				if (args.Completed)
					queryObj["Status"] = "Success";
				queryObj["RecordsFound"] = args.RecordsFound;

				if (Shared.TraceQueries.Enabled && lastFile != null)
					if (forward)
						LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Skipped", args.SkippedFiles), LogType.Verbose);
					else
						LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, Id, "", "Started at", lastFile.FileName), LogType.Verbose);
			}
			catch (SqlCeException ex)
			{
				((List<Exception>) queryObj["Errrors"]).Add(ex);
				Shared.LogSqlCeException(this, ex, string.Format(Resources.Err_QueryError, queryObj["Sql"]));
			}
			catch (Exception ex)
			{
				LogProxy.Logger.Write(this, string.Format(Resources.Err_Unexpected, ex), LogType.Error);
			}
			finally
			{
				QueryCompleted(queryObj);
				Thread.Sleep(50);
				QueueDefferedEventCountQuery(queryObj);
			}
		}

		/// <summary>
		/// Checks that the SQL runs by opening a reader on the first database file only, without
		/// reading any rows. Any exception, not only a SqlCe one, goes to Errrors, and ProcessQuery
		/// completes the query.
		/// </summary>
		private void TestFilter(IDictionary<string, object> queryObj)
		{
			string sql = (string) queryObj["Sql"];
			try
			{
				using (
					SqlCeCommand cmd = new SqlCeCommand(sql,
					                                    Manager.Db[0].DbFile.Connection))
				using (SqlCeDataReader dr = cmd.ExecuteReader())
					queryObj["Status"] = "Success";
			}
			catch(Exception ex)
			{
				((List<Exception>)queryObj["Errrors"]).Add(ex);
			}
		}

		/// <summary>
		/// Queues a background multi-threaded count for each database file whose cache has no entry
		/// for this query's key. Nothing is queued when all files have one.
		/// </summary>
		private void QueueDefferedEventCountQuery(IDictionary<string, object> queryObj)
		{
			try
			{
				string cacheKey = Shared.Sql2CacheKey((string)queryObj["Sql"]);
				Dictionary<string, object> deferedQueryObj;
				// synchronization of maintenace locking for the calling thread (that is QueryProsessor thread) and DeferedEventCountQueryExeThread thread
				lock (Manager.Db.MaintenanceLock)
				{
					// The scan and the file list are built under MaintenanceLock; the asynchronous
					// call is made only after the lock is released.
					List<EventDbFile> dbFiles = new List<EventDbFile>();
					foreach (EventDbEntry row in Manager.Db)
						if (row.DbFile.Cache[cacheKey] == null)
							dbFiles.Add(row.DbFile);
					if (dbFiles.Count < 1)
						return;
					// A new dictionary, separate from the caller's completed one, built without a
					// WaitHandle.
					deferedQueryObj = new Dictionary<string, object>
					                  	{
					                  		{"Sql", queryObj["Sql"]},
					                  		{"QueryType", EventDbQueryType.EventCount},
					                  		{"EventName", queryObj["EventName"]},
					                  		{"MultiThreaded", true},
					                  		{"QueryDbFiles", dbFiles},
					                  		{"QueryTimeConstrain", Intervals.InternalQueryTimeConstrain}
					                  	};
					if (Shared.TraceQueries.Enabled)
					{
						string files = string.Empty;
						foreach (EventDbFile f in dbFiles)
							files += f.FileName + ",";
						LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat,
						                                          Id, "", "Post", "Queuing deffered event counting for " + files),
						                      LogType.Verbose);
					}
				}
				// Delegate BeginInvoke starts the query asynchronously and does not wait; the
				// returned IAsyncResult is not kept.
				Manager.QueryDelegate.BeginInvoke(deferedQueryObj, null, null);
			}
			catch (Exception ex)
			{
				LogProxy.Logger.Write(this, ex, LogType.Error);
			}
		}

		/// <summary>
		/// Validates and completes a caller's query dictionary. On failure it finishes the query at
		/// once and returns false.
		/// </summary>
		internal static bool PreparQueryObject(object sender, IDictionary<string, object> queryObj)
		{
			try
			{
				// Making query object complete
				string sql = queryObj["Sql"] as string;
				// Only SELECT statements pass. The check ignores surrounding whitespace and case,
				// so " select ..." is accepted and "UPDATE ..." is rejected.
				if (string.IsNullOrEmpty(sql) || !sql.Trim().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
					throw new ArgumentException(Resources.Err_InputArg_SQL);
				// Add throws on keys already present, so a dictionary prepared twice is failed
				// through the catch below.
				queryObj.Add("WaitHandle", new System.Threading.ManualResetEvent(false));
				queryObj.Add("SyncObj", new object());
				// Failed is the default; handlers set Success only on their success paths.
				queryObj["Status"] = "Failed";
				queryObj.Add("Errrors", new List<Exception>());
				if (!queryObj.ContainsKey("EventName"))
					queryObj.Add("EventName", Shared.SyslogTableName);
			}
			catch (Exception ex)
			{
				LogProxy.Logger.Write(sender, ex, LogType.Error);
				queryObj["Status"] = "Failed";
				queryObj["Errrors"] = new List<Exception> { ex };
				// Set to now, so PostProcessQueryObject reports a near-zero duration for a
				// rejected query.
				queryObj["QueryTime"] = HighResTime.GetTime();
				PostProcessQueryObject(sender, queryObj);
				// If validation failed before WaitHandle was added, SignalQueryObj finds no handle
				// and does nothing, and WaitQueryProcessed returns at once.
				SignalQueryObj(sender, queryObj);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Removes internal keys so callers see only inputs and results. Errrors remains only when
		/// it holds at least one exception.
		/// </summary>
		internal static void PostProcessQueryObject(object sender, IDictionary<string, object> queryObj)
		{
			string id = sender is QueryProcessor ? ((QueryProcessor)sender).Id.ToString() : string.Empty;

			queryObj.Remove("SyncObj");
			queryObj.Remove("OnDone");
			queryObj.Remove("QueryTimeConstrain");
			queryObj.Remove("QueryDbFiles");
			queryObj.Remove("QueryThreads");

			if (((List<Exception>) queryObj["Errrors"]).Count == 0)
				queryObj.Remove("Errrors");
			// Replaces the start stamp with elapsed seconds; e.g. a stamp of 12.5 and a current
			// time of 12.75 give 0.25. A second run would subtract again, which is why
			// QueryCompleted's identity check matters.
			queryObj["QueryTime"] = HighResTime.GetTime() - (double)queryObj["QueryTime"];
			if (Shared.TraceQueries.Enabled)
			{
				LogProxy.Logger.Write(sender, string.Format(Shared.TraceQueryFormat,
					id, "", "Time:", string.Format("{0:0.000000} s", queryObj["QueryTime"])), LogType.Verbose);
				LogProxy.Logger.Write(sender, string.Format(Shared.TraceQueryFormat, id, "", "Completed", ""), LogType.Verbose);
			}
		}

		/// <summary>
		/// Blocks for at most Intervals.QueryTimeout milliseconds. If the handle was already
		/// signaled and removed, or never added, it returns immediately.
		/// </summary>
		internal static void WaitQueryProcessed(IDictionary<string, object> queryObj)
		{
			if (queryObj.TryGetValue("WaitHandle", out object waitHandle))
				(waitHandle as ManualResetEvent)?.WaitOne(Intervals.QueryTimeout, false);
		}

		/// <summary>
		/// Nulls the entry before setting the event and removes the key in finally, so a second
		/// call does nothing.
		/// </summary>
		internal static void SignalQueryObj(object sender, IDictionary<string, object> queryObj)
		{
			if (queryObj == null || !queryObj.ContainsKey("WaitHandle"))
				return;
			try
			{
				ManualResetEvent wh = queryObj["WaitHandle"] as ManualResetEvent;
				queryObj["WaitHandle"] = null;
				if (wh != null)
					wh.Set();
			}
			catch (Exception ex)
			{
				LogProxy.Logger.Write(sender, string.Format(Resources.Err_DisposingQueryProcessorQueueEntry, ex), LogType.Error);
			}
			finally
			{
				queryObj.Remove("WaitHandle");
			}
		}

		/// <summary>
		/// Matches case-insensitively and returns indexes in table order, not list order. E.g.
		/// columns TimeCreated, HostName, MessageText with list messagetext, hostname give [1, 2].
		/// Returns null when the list is empty or nothing matches.
		/// </summary>
		private static int[] GetSearchColumnIndexes(string[] columns, DataTable dt)
		{
			if (columns == null || columns.Length == 0)
				return null;
			List<int> list = new List<int>();
			for (int i = 0; i < dt.Columns.Count; i += 1)
				foreach (string column in columns)
					if (dt.Columns[i].ColumnName.Equals(column, StringComparison.OrdinalIgnoreCase))
					{
						list.Add(i);
						break;
					}
			int[] indexes = list.ToArray();
			return indexes.Length == 0 ? null : indexes;
		}
	}
}
