// Stand-in for SQL Server Compact's parameters: a name and a value; the type and size are kept
// only as given, since SQLite binds by value.
using System.Collections;
using System.Collections.Generic;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameter
    {
        public SqlCeParameter(string parameterName, SqlDbType dbType, int size)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
            Size = size;
        }

        public string ParameterName { get; set; }

        public SqlDbType SqlDbType { get; set; }

        public int Size { get; set; }

        public string SourceColumn { get; set; }

        public object Value { get; set; }
    }

    public sealed class SqlCeParameterCollection : IEnumerable
    {
        private readonly List<SqlCeParameter> _parameters = new List<SqlCeParameter>();

        public SqlCeParameter this[int index] => _parameters[index];

        public SqlCeParameter Add(SqlCeParameter parameter)
        {
            _parameters.Add(parameter);
            return parameter;
        }

        public SqlCeParameter Add(string parameterName, SqlDbType dbType) => Add(new SqlCeParameter(parameterName, dbType, 0));

        public SqlCeParameter Add(string parameterName, SqlDbType dbType, int size, string sourceColumn) =>
            Add(new SqlCeParameter(parameterName, dbType, size) { SourceColumn = sourceColumn });

        /// <summary>
        /// AddWithValue always sets the type to NVarChar here, whatever the value, whereas SQL CE
        /// infers the type from the value.
        /// </summary>
        public SqlCeParameter AddWithValue(string parameterName, object value) =>
            Add(new SqlCeParameter(parameterName, SqlDbType.NVarChar, 0) { Value = value });

        public void Clear() => _parameters.Clear();

        public IEnumerator GetEnumerator() => _parameters.GetEnumerator();
    }
}
