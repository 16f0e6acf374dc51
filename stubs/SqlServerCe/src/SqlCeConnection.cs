// Stand-in for SQL Server Compact's connection, which is Windows-only native code: the .sdf is a
// SQLite file, opened through Mono.Data.Sqlite. Only the members PelvaRen calls are here.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
            Inner = new SqliteConnection(ToSqlite(connectionString, true));
        }

        public string ConnectionString { get; }

        public ConnectionState State => Inner.State;

        public void Open() => SqlCeException.Wrap(() => { Inner.Open(); return 0; });

        public void Close() => Inner.Close();

        public SqlCeTransaction BeginTransaction() => new SqlCeTransaction(SqlCeException.Wrap(() => Inner.BeginTransaction()));

        public void Dispose() => Inner.Dispose();

        /// <summary>
        /// Keeps the Data Source of a SQL CE connection string and drops its other keys (sizes,
        /// shrink thresholds), which SQLite has no use for. Writers and readers on one file wait
        /// for each other up to the busy timeout instead of failing with 'database is locked'.
        /// </summary>
        internal static string ToSqlite(string connectionString, bool failIfMissing)
        {
            return string.Format("Data Source={0};Version=3;FailIfMissing={1};Default Timeout=60;Synchronous=Normal",
                DataSource(connectionString), failIfMissing);
        }

        internal static string DataSource(string connectionString)
            => (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
    }

    public sealed class SqlCeTransaction : IDisposable
    {
        internal readonly SqliteTransaction Inner;

        internal SqlCeTransaction(SqliteTransaction inner)
        {
            Inner = inner;
        }

        public void Commit() => SqlCeException.Wrap(() => { Inner.Commit(); return 0; });

        public void Rollback() => Inner.Rollback();

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Makes a new, empty database file; as in SQL CE, an existing file is an error.
        /// </summary>
        public void CreateDatabase()
        {
            string path = SqlCeConnection.DataSource(_connectionString);
            if (IO.File.Exists(path))
                throw new SqlCeException("File already exists. Try using a different database name. [ File name = " + path + " ]");
            using (var connection = new SqliteConnection(SqlCeConnection.ToSqlite(_connectionString, false)))
                SqlCeException.Wrap(() => { connection.Open(); return 0; });
        }

        public void Dispose()
        {
        }
    }
}
