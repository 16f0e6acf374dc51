// Stand-in for SQL Server Compact's exception: SQLite errors surface as SqlCeException with
// Errors filled, as PelvaRen's handlers read them.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.Serialization;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    [Serializable]
    public sealed class SqlCeException : DbException
    {
        internal SqlCeException(string message)
            : base(message)
        {
            Errors = new SqlCeErrorCollection(message);
        }

        internal SqlCeException(SqliteException inner)
            : this(inner.Message)
        {
        }

        /// <summary>
        /// Query errors travel back to remote callers, so the exception crosses remoting.
        /// </summary>
        private SqlCeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Errors = new SqlCeErrorCollection(Message);
        }

        public SqlCeErrorCollection Errors { get; }

        internal static T Wrap<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex);
            }
        }
    }

    /// <summary>
    /// The collection always holds a single error that carries only the message, unlike SQL CE,
    /// whose errors also carry native error numbers and parameters.
    /// </summary>
    public sealed class SqlCeErrorCollection : IEnumerable
    {
        private readonly List<SqlCeError> _errors = new List<SqlCeError>();

        internal SqlCeErrorCollection(string message)
        {
            _errors.Add(new SqlCeError(message));
        }

        public int Count => _errors.Count;

        public IEnumerator GetEnumerator() => _errors.GetEnumerator();
    }

    public sealed class SqlCeError
    {
        internal SqlCeError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
