// Stand-in for SQL Server Compact's data reader, over a SQLite reader; it owns the command it
// reads from and disposes both.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataReader : IDisposable
    {
        private readonly SqliteCommand _command;
        private readonly SqliteDataReader _reader;

        internal SqlCeDataReader(SqliteCommand command, SqliteDataReader reader)
        {
            _command = command;
            _reader = reader;
        }

        public int FieldCount => _reader.FieldCount;

        public object this[int ordinal] => _reader[ordinal];

        public bool Read() => SqlCeException.Wrap(() => _reader.Read());

        public string GetName(int ordinal) => _reader.GetName(ordinal);

        public Type GetFieldType(int ordinal) => _reader.GetFieldType(ordinal);

        public int GetValues(object[] values) => _reader.GetValues(values);

        public void Dispose()
        {
            _reader.Dispose();
            _command.Dispose();
        }
    }
}
