/*
 * Buffers incoming event records and writes them to the event database in batches, runs periodic
 * database maintenance, and serves queries through a shared queue worked by five QueryProcessor
 * objects. WriteEvent adds records to an in-memory cache, and every CacheFlush milliseconds a
 * timer bound to the write thread swaps that cache out and writes it under the database
 * maintenance lock. A second timer, bound to the manager's own thread, starts maintenance only
 * when enough time has passed and no query processor is busy. Query enqueues a prepared query
 * object and blocks until it is handled. Disposal stops the timers, flushes the cache, releases
 * pending queries as "Skipped" and closes the database, with a one-shot watchdog that forces
 * cleanup if disposal stalls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Text;
using System.Threading;
using System.Timers;

using ValteMex.PelvaRen.Common;
using ValteMex.PelvaRen.WebAccess.Shared;

using Timer = System.Timers.Timer;

namespace ValteMex.PelvaRen.Data
{
    /// <summary>
    /// Shared timing settings; those used as System.Timers.Timer intervals or as a
    /// System.Threading.Timer due time are in milliseconds.
    /// </summary>
    static class Intervals
    {
        /// <summary>
        /// Minimum gap between maintenance runs, measured as a difference of HighResTime.GetTime()
        /// values, so the 10000 ms maintenance tick runs only when this gap is reached.
        /// </summary>
        internal static double Maintenance = 120.0;
        internal static double MaintenanceTimer = 10000.0;
        internal static double CacheFlush = 500.0;

        /// <summary>
        /// 290000 ms, which GetDiagnosticInfo reports as 290 s.
        /// </summary>
        private static int _queryTimeout = 290*1000;
        
        internal static EventHandler QueryTimeoutChanged;
        internal static int QueryTimeout
        {
            get { return _queryTimeout; }
            set
            {
                // Subscribers are notified only on a real change, with a null sender; setting the
                // same value raises nothing.
                if (value != _queryTimeout)
                {
                    _queryTimeout = value;
                    if (null != QueryTimeoutChanged)
                        QueryTimeoutChanged(null, EventArgs.Empty);
                }
            }
        }
        
        internal static double InternalQueryTimeConstrain = 5;
        /// <summary> Miliseconds waiting for call Dispose after signal for that.</summary>
        internal static int WaitDisposedTimeout = 3000;
    }

    /// <summary>
    /// Single active instance, replaced through Create and cleared when it is disposed.
    /// </summary>
    internal class EventDbManager : IgThread, IDiagnosticInfo
    {
        #region Declarations
        /// <summary>
        /// Upper bound on cached events between flushes; WriteEvent counts and drops anything
        /// beyond it.
        /// </summary>
        private const int MaxWriteCache = 131072;
       
        private static EventDbManager _instance;
        internal static EventDbManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// One-shot timer armed by Dispose; DoDispose stops it and clears it to null, which tells
        /// DisposeFailedTimer that disposal already finished.
        /// </summary>
        static System.Threading.Timer _disposeWatchdog;

        private EventDbManager()
        {
            Name = "EventDbManager";

            BaseThread.Priority = System.Threading.ThreadPriority.Lowest;
            Db = new EventDb() { Sync = this, };
            // Must exist before EnsureTimersRun below, which sets it as the write timer's
            // SynchronizingObject.
            _writeThread = new IgThread() { Name = "WriteEventThread" };
            QueryDelegate = Query;
            _queue = new List<IDictionary<string, object>>();
            // All five processors share _queue, the same list Query appends to under its lock.
            _queryProcessorPool = new QueryProcessor[]
                    {
                        new QueryProcessor(0, this, _queue),
                        new QueryProcessor(1, this, _queue),
                        new QueryProcessor(2, this, _queue),
                        new QueryProcessor(3, this, _queue),
                        new QueryProcessor(4, this, _queue)
                    };

            EnsureTimersRun(this, EventArgs.Empty);
        }

        EventDbCounters _counters;
        internal EventDbCounters Counters
        {
            get { return _counters; }
        }

        internal readonly EventDb Db;

        Timer _writeCacheTimer;
        List<IDictionary<string, object>> _writeCache;
        IgThread _writeThread;

        Timer _maintenanceTimer;
        double _lastMaintenanceTime;
        
        private readonly List<IDictionary<string,object>> _queue;
        internal readonly Action<IDictionary<string, object>> QueryDelegate; 
        private readonly QueryProcessor[] _queryProcessorPool;

        #endregion
        
        internal static void Close()
        {
            if (null != _instance)
                _instance.Dispose();
        }

        /// <summary>
        /// Handle in a coherent manner event data and databaise
        /// </summary>
        /// <param name="dbFolder">The database files (folder)</param>
        internal static EventDbManager Create(string dbFolder)
        {
            // close database
            if (null != _instance)
                _instance.Dispose();

            // Any previous instance was disposed above; its DoDispose cleared _instance before
            // this assignment.
            _instance = new EventDbManager();
            _instance.Db.Folder = dbFolder;
            return _instance;
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Period 0 makes the watchdog fire once, after WaitDisposedTimeout (3000 ms),
                // unless DoDispose cancels it first.
                _disposeWatchdog = new System.Threading.Timer(DisposeFailedTimer, null, Intervals.WaitDisposedTimeout, 0);
                // DoDispose runs on the manager's own thread, so it does not overlap the
                // maintenance timer, whose handler also runs on that thread.
                if (InvokeRequired)
                    Invoke(new ThreadStart(DoDispose), null);
                else
                    DoDispose();
            }
        }

        private void DisposeFailedTimer(object state)
        {
            // Still set means DoDispose never reached its start within the timeout, so cleanup is
            // forced from this timer thread and an error is logged.
            if (null != _disposeWatchdog)
            {
                DoDispose();
                LogProxy.Logger.Write(null, Resources.Err_EventDbManagerDisposeFailed, LogType.Error);
            }
        }

        
        #region Timers

        private void DoDbMaintenanceOnTimer(object sender, ElapsedEventArgs e)
        {
            // The 10000 ms tick only polls; with Maintenance at 120, a tick proceeds only once the
            // HighResTime difference since the last run reaches 120.
            if (null != _maintenanceTimer && (HighResTime.GetTime() - _lastMaintenanceTime) >= Intervals.Maintenance)
            {
                if (Shared.TraceLogging.Enabled || Shared.TraceQueries.Enabled)
                    LogProxy.Logger.Write(this, "Maintenance timer event.", LogType.Verbose);

                // A skipped run leaves _lastMaintenanceTime unchanged, so the next tick tries
                // again.
                if (!ShallSkipMaintenance())
                {
                    try 
                    { 
                        Db.DoMaintenance();
                        
                        // Flush log file..
                        LogProxy.Logger.Flush();
                    }
                    catch (Exception x)
                    {
                        LogProxy.Logger.Write(this, x, LogType.Error);
                    }
                    finally
                    {
                        // Runs whether or not maintenance threw, so both timers are re-enabled and
                        // the next interval is timed from the end of this run.
                        EnsureTimersRun(this, EventArgs.Empty);

                        _lastMaintenanceTime = HighResTime.GetTime();
                    }
                }
                else if (Shared.TraceLogging.Enabled || Shared.TraceQueries.Enabled)
                    LogProxy.Logger.Write(this, "Maintenance skipped.", LogType.Verbose);
            }
        }

        private void DoDispose()
        {
            try
            {
                // recovery watchdog timer
                if (_disposeWatchdog != null)
                {
                    _disposeWatchdog.Change(Timeout.Infinite, Timeout.Infinite);
                    _disposeWatchdog = null;
                }

                _writeCacheTimer.Enabled = false;
                // Unhooked before Dispose so that the timer's Disposed event does not call
                // EnsureTimersRun and re-enable it during shutdown.
                _writeCacheTimer.Disposed -= EnsureTimersRun;
                _writeCacheTimer.Dispose();

                _maintenanceTimer.Enabled = false;
                _maintenanceTimer.Disposed -= EnsureTimersRun;
                _maintenanceTimer.Dispose();

                // Runs while _writeCacheTimer is still non-null, because the flush returns early
                // without it and locks on it; the fields are nulled only in the finally block.
                WriteCachedEvents();
                // Disposed only after the final flush, since WriteCachedEvents may marshal onto
                // this thread.
                _writeThread.Dispose();

                foreach (QueryProcessor qp in _queryProcessorPool)
                    qp.Dispose();

                // Callers blocked in Query are released by marking each remaining query "Skipped"
                // and signalling it.
                foreach (var qo in _queue)
                {
                    qo["Status"] = "Skipped";
                    QueryProcessor.SignalQueryObj(this, qo);
                }

                _queue.Clear();
                
                Db.Dispose();
            }
            catch (Exception x)
            {
                LogProxy.Logger.Write(this, Resources.Err_DbManagerDispose + "\r\n" + x, LogType.Error);
            }
            finally
            {
                // Cleared even when a step above throws, so Create and Close never see a
                // half-disposed instance.
                _instance = null;

                _writeCacheTimer = null;
                _maintenanceTimer = null;
                _writeThread = null;

                base.Dispose(true);
            }

        }

        private void EnsureTimersRun(object sender, EventArgs e)
        {
            if (null == _writeCacheTimer)
            {
                _writeCacheTimer = new Timer(Intervals.CacheFlush);
                _writeCacheTimer.Elapsed += WriteCachedEvents;
                _writeCacheTimer.Disposed += EnsureTimersRun;
                // Elapsed handlers of this timer are marshalled onto the write thread, which
                // serialises flushes with each other.
                _writeCacheTimer.SynchronizingObject = _writeThread;
            }

            // Creates each timer only when its field is null, and otherwise just re-enables it, so
            // repeated calls after maintenance runs are harmless.
            if (!_writeCacheTimer.Enabled)
                _writeCacheTimer.Enabled = true;

            if (null == _maintenanceTimer)
            {
                _maintenanceTimer = new Timer(Intervals.MaintenanceTimer);
                _maintenanceTimer.Elapsed += DoDbMaintenanceOnTimer;
                _maintenanceTimer.Disposed += EnsureTimersRun;
                _maintenanceTimer.SynchronizingObject = this;
            }

            if (!_maintenanceTimer.Enabled)
                _maintenanceTimer.Enabled = true;
        }

        /// <summary>
        /// Skip maintenance while any query processor is busy.
        /// </summary>
        private bool ShallSkipMaintenance()
        {
            // Returns true at the first busy processor; an idle pool gives false.
            foreach (QueryProcessor qp in _queryProcessorPool)
            {
                if (qp.IsBusy)
                    return true;
            }

            return false;
        }

        #endregion

        #region Public API

        private delegate void DiagInfo(ref StringBuilder sb, DiagnosticInfoLevel level);

        public virtual void GetDiagnosticInfo(ref StringBuilder sb, DiagnosticInfoLevel level)
        {
            if (InvokeRequired)
            {
                // The StringBuilder is a reference, so text appended on the manager thread ends up
                // in the caller's builder.
                Invoke(new DiagInfo(GetDiagnosticInfo), new object[] { sb, level });
            }
            else
            {
                sb.AppendLine(String.Format("{0,-34}{1}",
                    "Event Db Folder Path:", Db.Folder));
                // Bytes to MB, e.g. a limit of 52428800 prints as "50.00 MB"; the "{0,-34}" format
                // pads each label to 34 characters.
                double sizeInMB = Convert.ToDouble(Db.Params.MaxUserSetSize) / (1024 * 1024);
                sb.AppendLine(String.Format("{0,-34}{1} MB",
                    "Max User Set Db Size:", sizeInMB.ToString("0.00")));
                sb.AppendLine(String.Format("{0,-34}{1} days",
                    "Max User Set Data Retention Time:", Db.Params.MaxUserSetDataRetention));
                sizeInMB = Convert.ToDouble(Db.Size) / (1024 * 1024);
                sb.AppendLine(String.Format("{0,-34}{1} MB",
                    "Total Db Size:", sizeInMB.ToString("0.00")));
                sb.AppendLine(String.Format("{0,-34}{1}",
                    "Input Event Count:", Counters.Cached));
                sb.AppendLine(String.Format("{0,-34}{1}",
                    "Input Event Skip Count:", Counters.CacheSkipped));
                sb.AppendLine(String.Format("{0,-34}{1}",
                    "Input Event Cache Max Count:", Counters.MaxCache));
                sb.AppendLine(String.Format("{0,-34}{1}",
                    "Db Insert Success Count:", Counters.InsertSuccess));
                sb.AppendLine(String.Format("{0,-34}{1}",
                    "Db Insert Fail Count:", Counters.InsertFail));
                sb.AppendLine(String.Format("{0,-34}{1}",
                    "Available HW threads:", IgThread.NumberOfHwThreads));
                sb.AppendLine(String.Format("{0,-34}{1}",
                    "Query Processors", _queryProcessorPool.Length));
                sb.AppendLine(String.Format("{0,-34}{1} s", 
                    "Query Exe Timeout", Intervals.QueryTimeout / 1000));
                sb.AppendLine();

                // Each database file then adds its own section after the blank line.
                for (int i = 0; i < Db.Count; i++)
                    Db[i].DbFile.GetDiagnosticInfo(ref sb, level);
            }
        }

        internal void Query(IDictionary<string, object> queryObj)
        {
            // A query object rejected during preparation is never queued, so the caller returns
            // without waiting.
            if (!QueryProcessor.PreparQueryObject(this, queryObj))
                return;

            lock (_queue)
            {
                _queue.Add(queryObj);
            }

            // Do not exit until this query is processed.
            QueryProcessor.WaitQueryProcessed(queryObj);
        }

        #endregion

        #region Event writing

        private void WriteCachedEvents(object sender, ElapsedEventArgs e)
        {
            if(null != _writeCacheTimer)
            {
                // Disabled while a batch is written, so a slow write does not let further ticks
                // queue up behind it.
                _writeCacheTimer.Enabled = false;

                WriteCachedEvents();

                _writeCacheTimer.Enabled = true;
            }
        }
        
        private void WriteCachedEvents()
        {
            if (_writeThread.InvokeRequired)
            {
                // Re-entered on the write thread, where the real work runs; the caller returns
                // once the invoke completes.
                _writeThread.Invoke(new ThreadStart(WriteCachedEvents), null);
                return;
            }

            // After DoDispose nulls the timer there is nothing left to lock on, so the flush ends.
            if (_writeCacheTimer == null)
                return;

            List<IDictionary<string, object>> writeCache;
            
            lock (_writeCacheTimer)
            {
                if (null == _writeCache)
                    return;

                if (_counters.MaxCache < _writeCache.Count)
                    _counters.MaxCache = _writeCache.Count;

                // The whole list is detached under the lock, and WriteEvent starts a new one, so
                // new events are accepted while this batch is written outside the lock.
                writeCache = _writeCache;
                _writeCache = null;
            }
            
            if (Shared.TraceLogging.Enabled)
                LogProxy.Logger.Write(this, String.Format(
                    Resources.Info_WriteCacheCount,
                        Db.WritableFile.FileName, writeCache.Count), LogType.Verbose);

            try
            {
                bool skipSqlError = false;
                // Writing under MaintenanceLock keeps database maintenance from running in the
                // middle of a batch.
                lock (Db.MaintenanceLock)
                {
                    EventDbFile wDb = Db.WritableFile;
                    // With no writable file, this detached batch is not written.
                    if (wDb == null)
                        return;

                    foreach (IDictionary<string, object> msg in writeCache)
                    {
                        try
                        {
                            wDb.WriteMessage(msg);
                            _counters.InsertSuccess++;
                        }
                        catch (SqlCeException ex)
                        {
                            _counters.InsertFail++;
                            // Only the first SqlCeException of a batch is logged; every failed
                            // message still adds to InsertFail.
                            if (!skipSqlError)
                            {
                                skipSqlError = true;
                                Shared.LogSqlCeException(this, ex, Resources.Err_WriteEventSqlException);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the rest of the batch and counts as one failure.
                _counters.InsertFail++;
                LogProxy.Logger.Write(this, String.Format(Resources.Err_Unexpected, ex), LogType.Error);
            }
        }

        internal void WriteEvent(IDictionary<string, object> msg)
        {
            // Once disposal has nulled the timer, incoming events are silently ignored.
            if (null == _writeCacheTimer)
                return;

            lock (_writeCacheTimer)
            {
                if (null == _writeCache)
                    _writeCache = new List<IDictionary<string, object>>();

                // Below 131072 the event is cached; at the limit it is counted as skipped instead.
                if (_writeCache.Count < MaxWriteCache)
                {
                    _counters.Cached++;
                    _writeCache.Add(msg);
                }
                else
                {
                    // Logs on skip counts 0, 100, 200 before the increment, meaning the 1st,
                    // 101st, 201st dropped event, to keep the log from flooding.
                    if (_counters.CacheSkipped % 100 == 0)
                    {
                        LogProxy.Logger.Write(this, String.Format(
                                Resources.Err_WriteCacheOversized, _writeCache.Count), LogType.Error);
                    }

                    _counters.CacheSkipped++;
                }
            }
        }
        #endregion
    } // class
}
