using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using ValteMex.PelvaRen.WebAccess.Data;
using ValteMex.PelvaRen.WebAccess.Shared;
using Xunit;
using EventManager = ValteMex.PelvaRen.Data.EventManager;

namespace ValteMex.Tests
{
    /// <summary>
    /// A Logger started on a fresh folder, as the syslog service starts it, and stopped at the end.
    /// </summary>
    public abstract class PelvaRenFixture : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "pelvaren-" + Guid.NewGuid().ToString("N"), "db");
        protected readonly Logger Logger = new Logger();
        protected readonly List<string> Errors = new List<string>();

        protected PelvaRenFixture()
        {
            Directory.CreateDirectory(Folder);
            Logger.Error += (source, message) => { lock (Errors) Errors.Add(message); };
        }

        public void Dispose()
        {
            Logger.Stop();
            Directory.Delete(Path.GetDirectoryName(Folder), true);
        }

        /// <summary>
        /// Mono keeps a well-known service's URI after its channel is closed, where .NET Framework
        /// lets it be registered again; it is forgotten here so that each test can start a Logger.
        /// </summary>
        protected void Start()
        {
            var uris = (Hashtable)typeof(RemotingServices).GetField("uri_hash", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            lock (uris)
                uris.Remove(Definitions.EventManagerServiceProxyName);
            Logger.Start(Path.Combine(Folder, "System.sdf"));
        }

        /// <summary>
        /// Enqueues one event a text, dated date, and waits until the write timer has written them.
        /// </summary>
        protected void Write(string date, params string[] texts)
        {
            long before = Counter("Db Insert Success Count:");
            foreach (string text in texts)
                Logger.Enqueue(EventType.PelvaRenEvent, date, "10:00:00", "local0", "Info", "host", text);
            WaitFor(() => Counter("Db Insert Success Count:") >= before + texts.Length);
        }

        protected long Counter(string label)
        {
            string line = Logger.GetDiagnosticReport().Split('\n').First(l => l.StartsWith(label));
            return long.Parse(line.Substring(label.Length).Trim());
        }

        protected static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        protected static IDictionary<string, object> Query(EventDbQueryType type, string sql, params (string Key, object Value)[] keys)
        {
            var query = new Dictionary<string, object> { { QueryKey.QueryType, type }, { QueryKey.Sql, sql } };
            foreach (var key in keys)
                query[key.Key] = key.Value;
            return EventManager.Instance.Query(query);
        }

        protected static long[] Eids(IDictionary<string, object> result)
            => ((DataTable)result[QueryKey.ResultTable]).Rows.Cast<DataRow>().Select(r => (long)r["EID"]).ToArray();
    }
}
