// Stand-in for SQL Server Compact's command. The SQL stays as PelvaRen writes it; the few parts of
// SQL CE's dialect it uses are turned into SQLite's before the command runs.
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : IDisposable
    {
        // BIGINT IDENTITY (seed,1) PRIMARY KEY: SQLite's AUTOINCREMENT key, its sequence set to the seed.
        private static readonly Regex Identity = new Regex(@"BIGINT\s+IDENTITY\s*\(\s*(\d+)\s*,\s*1\s*\)\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase);
        private static readonly Regex CreateTable = new Regex(@"CREATE\s+TABLE\s+\[?(\w+)", RegexOptions.IgnoreCase);
        // convert(datetime,column,101): an mm/dd/yyyy text as SQLite's 'yyyy-MM-dd HH:mm:ss'.
        private static readonly Regex ConvertDate = new Regex(@"convert\s*\(\s*datetime\s*,\s*(\[?\w+\]?)\s*,\s*101\s*\)", RegexOptions.IgnoreCase);
        // INFORMATION_SCHEMA.TABLES: one row a user table, in TABLE_NAME order as SQL CE lists them.
        private static readonly Regex SchemaTables = new Regex(@"INFORMATION_SCHEMA\.TABLES", RegexOptions.IgnoreCase);

        public SqlCeCommand()
        {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public SqlCeConnection Connection { get; set; }

        public SqlCeTransaction Transaction { get; set; }

        public SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        /// <summary>
        /// Prepare does nothing in this stub, unlike SQL CE, where it compiles the command on the
        /// data source.
        /// </summary>
        public void Prepare()
        {
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Create())
                return SqlCeException.Wrap(() =>
                {
                    int rows = command.ExecuteNonQuery();
                    Match seed = Identity.Match(CommandText);
                    if (seed.Success)
                    {
                        command.CommandText = "INSERT INTO sqlite_sequence (name, seq) VALUES (@name, @seq)";
                        command.Parameters.Clear();
                        command.Parameters.Add(new SqliteParameter("@name", CreateTable.Match(CommandText).Groups[1].Value));
                        command.Parameters.Add(new SqliteParameter("@seq", long.Parse(seed.Groups[1].Value) - 1));
                        command.ExecuteNonQuery();
                    }
                    return rows;
                });
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand command = Create())
                return SqlCeException.Wrap(() => command.ExecuteScalar());
        }

        public SqlCeDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

        public SqlCeDataReader ExecuteReader(CommandBehavior behavior)
        {
            SqliteCommand command = Create();
            try
            {
                return new SqlCeDataReader(command, SqlCeException.Wrap(() => command.ExecuteReader(behavior)));
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Dispose frees nothing in this stub, unlike SQL CE, where it releases the command's
        /// resources; here each SqliteCommand is made per call and disposed by that call or by the
        /// reader that owns it.
        /// </summary>
        public void Dispose()
        {
        }

        private SqliteCommand Create()
        {
            string sql = Identity.Replace(CommandText, "INTEGER PRIMARY KEY AUTOINCREMENT");
            sql = ConvertDate.Replace(sql, "datetime(substr($1,7,4)||'-'||substr($1,1,2)||'-'||substr($1,4,2))");
            sql = SchemaTables.Replace(sql, "(SELECT name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name)");

            var command = new SqliteCommand(sql, Connection.Inner, Transaction?.Inner);
            foreach (SqlCeParameter parameter in Parameters)
            {
                object value = parameter.Value ?? DBNull.Value;
                if (value is DateTime date)
                    value = date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                command.Parameters.Add(new SqliteParameter(parameter.ParameterName, value));
            }
            return command;
        }
    }
}
