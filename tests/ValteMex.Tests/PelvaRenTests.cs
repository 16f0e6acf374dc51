/*
 * xUnit tests that run the event logger and its database manager end to end through the shared
 * fixture. Each test calls Start, and most then write events. Results are checked through the
 * dictionaries that Query returns (keyed by QueryKey: status, errors, result table, counts), the
 * diagnostic report text, files in the data folder, or the IPC proxies. Maintenance tests set
 * Db.Params directly before calling DoMaintenance, so their state lives in the EventDbManager
 * singleton. The expected EID arrays read newest first across all database files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ValteMex.PelvaRen.Common;
using ValteMex.PelvaRen.Data;
using ValteMex.PelvaRen.WebAccess.Data;
using ValteMex.PelvaRen.WebAccess.Shared;
using Xunit;

namespace ValteMex.Tests
{
    public class PelvaRenTests : PelvaRenFixture
    {
        /// <summary>
        /// Whole-table select reused by most queries here; the paging test shows GetEvents returns
        /// exactly the columns a SELECT names.
        /// </summary>
        private const string All = "SELECT * FROM PelvaRenEvent";

        /// <summary>
        /// Evaluated on every access, so after Stop and a second Start it reaches the manager that
        /// is current at that point.
        /// </summary>
        private static EventDb Db => EventDbManager.Instance.Db;

        [Fact]
        public void StartCreatesTheWritableFileAndStopWritesWhatIsBuffered()
        {
            Start();
            // Start must create the first writable file in the fixture folder and report it
            // opened.
            Assert.True(File.Exists(Path.Combine(Folder, "Event1.sdf")));
            Assert.Contains("Opened:         True", Logger.GetDiagnosticReport());

            // Enqueue only buffers and nothing is queried before Stop, so finding EID 1 after the
            // restart shows Stop wrote the buffered event.
            Logger.Enqueue(EventType.PelvaRenEvent, "12/01/2026", "10:00:00", "local0", "Info", "host", "buffered");
            Logger.Stop();

            Assert.False(Logger.Started);
            Assert.Equal("Event Manager is not running.", Logger.GetDiagnosticReport());
            Start();
            Assert.Equal(new long[] { 1 }, Eids(Query(EventDbQueryType.GetEvents, All, (QueryKey.RecordOffset, 0), (QueryKey.RecordsToReturn, 10))));
        }

        [Fact]
        public void EnqueuedEventsAreWrittenButOtherEventsAreNot()
        {
            Start();
            // The OtherEvent is counted as input but is expected not to be stored: three inputs
            // give the counter 3, yet only EIDs 2 and 1 exist.
            Logger.Enqueue(EventType.OtherEvent, "12/01/2026", "10:00:00", "local0", "Info", "host", "other");
            Assert.True(Logger.ExImmediate(EventType.PelvaRenEvent, "12/01/2026", "10:00:00", "local0", "Info", "host", "one"));
            Write("12/01/2026", "two");

            Assert.Equal(3, Counter("Input Event Count:"));
            Assert.Equal(new long[] { 2, 1 }, Eids(Query(EventDbQueryType.GetEvents, All, (QueryKey.RecordOffset, 0), (QueryKey.RecordsToReturn, 10))));
        }

        [Fact]
        public void GetEventsPagesNewestFirstAcrossFiles()
        {
            Start();
            Write("12/01/2026", "a", "b", "c");
            // The second file continues the EID sequence, so d, e and f become 4, 5 and 6 there.
            Db.AddNewFile();
            Write("12/02/2026", "d", "e", "f");

            // Newest first the order is 6,5,4,3,2,1; offset 4 with page size 2 skips 6,5,4,3 and
            // yields 2 and 1 from the older file, while RecordsFound still totals all six.
            IDictionary<string, object> page = Query(EventDbQueryType.GetEvents, "SELECT EID, MsgText FROM PelvaRenEvent", (QueryKey.RecordOffset, 4), (QueryKey.RecordsToReturn, 2));

            Assert.Equal(Definitions.StatusSuccess, page[QueryKey.Status]);
            Assert.Equal(new long[] { 2, 1 }, Eids(page));
            Assert.Equal(6L, page[QueryKey.RecordsFound]);
            Assert.Equal(new[] { "EID", "MsgText" }, ((DataTable)page[QueryKey.ResultTable]).Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Offset 0 returns the two newest, both from the newer file.
            Assert.Equal(new long[] { 6, 5 }, Eids(Query(EventDbQueryType.GetEvents, "SELECT EID, MsgText FROM PelvaRenEvent", (QueryKey.RecordOffset, 0), (QueryKey.RecordsToReturn, 2))));
        }

        [Fact]
        public void EventCountTotalsAllFilesAndFollowsNewEvents()
        {
            Start();
            Write("12/01/2026", "a", "b", "c");
            Db.AddNewFile();
            Write("12/02/2026", "d", "e");

            // Three rows in the first file plus two in the second; the next assertion shows the
            // count follows a new write without a restart.
            Assert.Equal(5L, Count());
            Write("12/03/2026", "f");
            Assert.Equal(6L, Count());
        }

        [Fact]
        public void SearchFindsTheTermForwardAndBackward()
        {
            Start();
            // newest first: 4 other, 3 disk b, 2 other, 1 disk a
            Write("12/01/2026", "disk a", "other", "disk b", "other");

            // The expected values fit a one-based position of the match: forward from offset 2
            // moves to older rows and meets "disk a" at offset 3 (position 4), and the uppercase
            // term shows matching ignores case.
            IDictionary<string, object> forward = Search(2, "Forward", "DISK");
            Assert.Equal(Definitions.StatusSuccess, forward[QueryKey.Status]);
            Assert.Equal(4L, forward[QueryKey.RecordsFound]);

            // Backward from offset 3 skips "other" at offset 2 and meets "disk b" at offset 1,
            // position 2.
            IDictionary<string, object> backward = Search(3, "Backward", "disk");
            Assert.Equal(Definitions.StatusSuccess, backward[QueryKey.Status]);
            Assert.Equal(2L, backward[QueryKey.RecordsFound]);

            // No row holds the term, so the search reports failure rather than an empty success.
            Assert.Equal(Definitions.StatusFailed, Search(0, "Forward", "nowhere")[QueryKey.Status]);
        }

        [Fact]
        public void TestFilterAndGeneralQueryRunTheSql()
        {
            Start();
            Write("12/01/2026", "a", "b");
            Db.AddNewFile();
            Write("12/02/2026", "b");

            // TestFilter runs the SQL only to validate it; an unknown table gives Failed with
            // exactly one SqlCeException in the error list.
            Assert.Equal(Definitions.StatusSuccess, Query(EventDbQueryType.TestFilter, All)[QueryKey.Status]);
            IDictionary<string, object> failed = Query(EventDbQueryType.TestFilter, "SELECT * FROM Nope");
            Assert.Equal(Definitions.StatusFailed, failed[QueryKey.Status]);
            Assert.IsType<SqlCeException>(Assert.Single((List<Exception>)failed[QueryKey.Errors]));

            // Query runs the SQL over both files: EID 3 from the newer file, then EID 2 from the
            // older one.
            IDictionary<string, object> query = Query(EventDbQueryType.Query, "SELECT EID FROM PelvaRenEvent WHERE MsgText = 'b'");
            Assert.Equal(Definitions.StatusSuccess, query[QueryKey.Status]);
            Assert.Equal(new long[] { 3, 2 }, Eids(query));
        }

        [Fact]
        public void QueryThatIsNoSelectFailsAtOnceAndHoldsNoProcessor()
        {
            Start();
            Write("12/01/2026", "a");
            // Non-SELECT text and empty text must both fail with a single ArgumentException, and
            // the store must be left untouched.
            var watch = Stopwatch.StartNew();
            foreach (string sql in new[] { "DELETE FROM PelvaRenEvent", "" })
            {
                IDictionary<string, object> result = Query(EventDbQueryType.Query, sql);
                Assert.Equal(Definitions.StatusFailed, result[QueryKey.Status]);
                Assert.IsType<ArgumentException>(Assert.Single((List<Exception>)result[QueryKey.Errors]));
            }
            // Six later EventCount queries must each still see the one row, all within the
            // 20-second budget checked below.
            for (int i = 0; i < 6; i++)
                Assert.Equal(1L, Count());
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
        }

        [Fact]
        public void DiagnosticReportTellsFolderLimitsCountersAndFiles()
        {
            Start();
            Write("12/01/2026", "a", "b");
            string report = Logger.GetDiagnosticReport();
            // The padding inside these strings must match the report layout exactly; the insert
            // counter and Max EID are both 2 after two writes into Event1.sdf.
            Assert.Contains("Event Db Folder Path:             " + Folder, report);
            Assert.Contains("Max User Set Db Size:", report);
            Assert.Contains("Db Insert Success Count:          2", report);
            Assert.Contains("EventDb File:                   Event1.sdf", report);
            Assert.Contains("Max EID:                        2", report);
            Assert.Contains("Service Proxies:", report);
        }

        [Fact]
        public void MaintenanceRollsOverToTheNextFileAndKeepsDefaultsWithoutSettings()
        {
            Start();
            Write("12/01/2026", "a", "b", "c");
            // A one-byte limit makes the current file count as full, so maintenance rolls over to
            // Event2.sdf.
            Db.Params.MaxFileSize = 1;
            Db.DoMaintenance();
            // Flushing puts the logged settings failure into Errors before it is checked.
            LogProxy.Logger.Flush();

            Assert.Equal(2, Db.Count);
            Assert.True(File.Exists(Path.Combine(Folder, "Event2.sdf")));
            lock (Errors)
                Assert.Contains(Errors, e => e.Contains("Failed to read the settings"));
            // No System.sdf exists in this test, so reading the settings fails and retention keeps
            // its default of 0.
            Assert.Equal(0, Db.Params.MaxUserSetDataRetention);

            Write("12/02/2026", "d");
            // The new file continues at EID 4 and paging still reaches the first file's rows.
            Assert.Equal(new long[] { 4, 3, 2, 1 }, Eids(Query(EventDbQueryType.GetEvents, All, (QueryKey.RecordOffset, 0), (QueryKey.RecordsToReturn, 10))));
        }

        [Fact]
        public void MaintenanceInSizeModeDeletesTheOldestFile()
        {
            Start();
            for (int i = 0; i < 3; i++)
            {
                if (i > 0)
                    Db.AddNewFile();
                Write("12/0" + (i + 1) + "/2026", "event");
            }
            // The size limit is set just above the largest file so that size alone causes no
            // rollover; three files against MaxFiles 2 remove the oldest.
            long largest = Enumerable.Range(0, Db.Count).Max(i => Db[i].DbFile.Size);
            Db.Params.MaxFileSize = largest + 1;
            Db.Params.MaxFiles = 2;
            Db.DoMaintenance();

            Assert.Equal(2, Db.Count);
            Assert.False(File.Exists(Path.Combine(Folder, "Event1.sdf")));
            Assert.Equal(new long[] { 3, 2 }, Eids(Query(EventDbQueryType.GetEvents, All, (QueryKey.RecordOffset, 0), (QueryKey.RecordsToReturn, 10))));
        }

        [Fact]
        public void MaintenanceWithAnAgeLimitDeletesOlderRowsAndReadsTheQueryTimeout()
        {
            // Builds the settings database that maintenance reads: restriction mode Age with a
            // 30-day limit.
            using (var engine = new SqlCeEngine("Data Source=" + Path.Combine(Folder, "System.sdf")))
                engine.CreateDatabase();
            using (var connection = new SqlCeConnection("Data Source=" + Path.Combine(Folder, "System.sdf")))
            {
                connection.Open();
                var command = new SqlCeCommand("CREATE TABLE WebSettings (Name NVARCHAR(64), Value NVARCHAR(64))", connection);
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO WebSettings (Name, Value) VALUES (@name, @value)";
                foreach (var setting in new[] { ("DBM_Restriction", "Age"), ("DBM_AgeLimit", "30") })
                {
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@name", setting.Item1);
                    command.Parameters.AddWithValue("@value", setting.Item2);
                    command.ExecuteNonQuery();
                }
            }
            // The web.config in the folder's parent sets executionTimeout to 300, which the report
            // shows as the query timeout.
            File.WriteAllText(Path.Combine(Folder, "..", "web.config"),
                "<configuration><system.web><httpRuntime executionTimeout=\"300\" /></system.web></configuration>");

            Start();
            // Events from 2020 are far past 30 days and are expected to be deleted, leaving only
            // today's event, EID 3.
            Write("01/15/2020", "old", "old");
            // The invariant culture keeps the separators as slashes; under other cultures "/" in a
            // custom format becomes the local date separator.
            Write(DateTime.Today.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture), "recent");
            Db.DoMaintenance();

            Assert.Equal(30, Db.Params.MaxUserSetDataRetention);
            Assert.Equal(new long[] { 3 }, Eids(Query(EventDbQueryType.GetEvents, All, (QueryKey.RecordOffset, 0), (QueryKey.RecordsToReturn, 10))));
            Assert.Contains("Query Exe Timeout                 300 s", Logger.GetDiagnosticReport());

            // Now the only file's newest event is past the limit too: its old rows go, the file stays.
            Write("01/16/2020", "old again");
            // Only one file exists, so its old row is removed but the file itself is kept.
            Db.DoMaintenance();
            Assert.Equal(1, Db.Count);
            Assert.Equal(new long[] { 3 }, Eids(Query(EventDbQueryType.GetEvents, All, (QueryKey.RecordOffset, 0), (QueryKey.RecordsToReturn, 10))));
        }

        [Fact]
        public void MaintenanceFlushesEventCountsThatAreReadBackOnReopen()
        {
            Start();
            Write("12/01/2026", "a", "b", "c");
            // a table listed before EventCount must not hide it from the next flush
            new SqlCeCommand("CREATE TABLE Archive (Id BIGINT)", Db[0].DbFile.Connection).ExecuteNonQuery();
            Assert.Equal(3L, Count());
            // The first maintenance stores the count of 3; after d is written, the second stores
            // 4, which must be read back after the restart.
            Db.DoMaintenance();
            Write("12/02/2026", "d");
            Assert.Equal(4L, Count());
            Db.DoMaintenance();
            Logger.Stop();

            Start();
            // The reopened file's cache entry, keyed by the FROM clause, must carry the stored
            // count and maximum EID.
            var cached = (EventDbFile.CacheEntry)Db[0].DbFile.Cache["FROM PelvaRenEvent"];
            Assert.Equal(4L, cached.Count);
            Assert.Equal(4L, cached.MaxEID);
        }

        [Fact]
        public void CloseOnTheManagersOwnThreadDisposesItAtOnce()
        {
            Start();
            // Close is run on the manager's own thread, where it disposes at once, so Instance is
            // null right after Invoke returns.
            EventDbManager.Instance.Invoke(new System.Threading.ThreadStart(EventDbManager.Close), null);
            Assert.Null(EventDbManager.Instance);
        }

        [Fact]
        public void ErrorAndCriticalEntriesReachTheLoggersErrorEventAndTheTraceFile()
        {
            // The trace file is placed beside the data folder and set before Start so that the
            // logger writes to it.
            string trace = Path.Combine(Path.GetDirectoryName(Folder), "trace.log");
            LogProxy.TraceFileName = trace;
            Start();
            LogProxy.Logger.Write(this, "critical entry", LogType.Critical);
            LogProxy.Logger.Write(this, "error entry", LogType.Error);
            LogProxy.Logger.Write(this, "info entry", LogType.Info);
            LogProxy.Logger.Flush();

            lock (Errors)
            {
                // Only Critical and Error entries reach Errors, and each carries the
                // "WebAccess.Data: " prefix.
                Assert.Contains("WebAccess.Data: critical entry", Errors);
                Assert.Contains("WebAccess.Data: error entry", Errors);
                Assert.DoesNotContain(Errors, e => e.Contains("info entry"));
            }
            // The default is restored before reading; unlike Errors, the trace file must also hold
            // the info entry.
            LogProxy.TraceFileName = LogProxy.DefaultTraceFileName;
            string written = File.ReadAllText(trace);
            Assert.Contains("error entry", written);
            Assert.Contains("info entry", written);
        }

        [Fact]
        public void RemoteClientQueriesOverIpcAndHearsTheServerClose()
        {
            Start();
            Write("12/01/2026", "a", "b");
            // A separate host process runs an EventCount query and, with --stay, keeps listening
            // after printing its answer.
            var client = Process.Start(new ProcessStartInfo("mono", "PelvaRenHost.exe query --stay QueryType=EventCount \"Sql=SELECT * FROM PelvaRenEvent\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The client prints the status line, then the count of the two events.
            Assert.Equal("Status: Success", client.StandardOutput.ReadLine());
            Assert.Equal("2", client.StandardOutput.ReadLine());

            // Stopping the logger must reach the client, which then prints ServerDisconnected and
            // exits within 30 seconds.
            Logger.Stop();
            Assert.Equal("ServerDisconnected", client.StandardOutput.ReadLine());
            Assert.True(client.WaitForExit(30000));
        }

        [Fact]
        public void EveryHandlerHearsClientsConnectAndCloseAndTheServerClose()
        {
            Start();
            var server = (EventManagerServerProxy)new EventManagerServerProxy().GetInstance();
            int connected = 0, disconnected = 0;
            // Two handlers are attached to each event, so two opens give 4 connects and one close
            // gives 2 disconnects.
            for (int i = 0; i < 2; i++)
            {
                server.ClientConnected += (sender, e) => System.Threading.Interlocked.Increment(ref connected);
                server.ClientDisconnected += (sender, e) => System.Threading.Interlocked.Increment(ref disconnected);
            }
            var first = new EventManagerClientProxy { Name = "first" };
            var second = new EventManagerClientProxy { Name = "second" };
            first.Open();
            second.Open();
            first.Close();
            WaitFor(() => connected == 4 && disconnected == 2);

            int heard = 0;
            // Both handlers on the remaining client must fire once when the server stops, bringing
            // heard to 2.
            second.ServerDisconnected += (sender, e) => System.Threading.Interlocked.Increment(ref heard);
            second.ServerDisconnected += (sender, e) => System.Threading.Interlocked.Increment(ref heard);
            Logger.Stop();
            WaitFor(() => heard == 2);
        }

        /// <summary>
        /// EventCount returns a one-cell table whose value is a long.
        /// </summary>
        private static long Count() => (long)((DataTable)Query(EventDbQueryType.EventCount, All)[QueryKey.ResultTable]).Rows[0][0];

        /// <summary>
        /// The search is limited to the MsgText column.
        /// </summary>
        private static IDictionary<string, object> Search(long offset, string direction, string term)
            => Query(EventDbQueryType.Search, All, (QueryKey.RecordOffset, offset), (QueryKey.SearchDirection, direction),
                (QueryKey.SearchTerm, term), (QueryKey.ColumnList, new[] { "MsgText" }));
    }
}
