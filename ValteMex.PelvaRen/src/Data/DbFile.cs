using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using ValteMex.PelvaRen.Common;
using System.Text;

namespace ValteMex.PelvaRen.Data
{
    /// <summary>
    /// A database file backed by local storage.
    /// 
    /// Database files are what manaed from the {EventQueue} and
    /// {EventDb} objects to provide query and write access to
    /// log files.
    /// 
    /// </summary>
    public abstract class DbFile : DisposableBase, IDiagnosticInfo
    {
        #region Fields (3)

        // Db file path
        private string _path;
        private string _fileName;
        private SqlCeConnection _connection;

        #endregion Fields

        #region Properties (4)

        // Called after the database has been opened. Implente the logic for
        // adding fields to database if needed 
        /// <summary>
        /// 
        /// </summary>
        /// <param name="connection"></param>
        protected abstract void OnDbConnectionOpen(SqlCeConnection connection);

        // Called after the database has been created. Implement the table
        // creation statements
        /// <summary>
        /// 
        /// </summary>
        /// <param name="connection"></param>
        protected abstract void OnNewDbCreated(SqlCeConnection connection);
        
        /// <summary>
        /// 
        /// </summary>
        internal SqlCeConnection Connection
        {
            get { return _connection; }
        }
        
        /// <summary>
        /// 
        /// </summary>
        public string FileName
        {
            // The name is cached on first read and reset whenever Path switches to another file.
            get { return _fileName ?? (_fileName = System.IO.Path.GetFileNameWithoutExtension(_path)); }
        }


        /// <summary>
        /// Get/Set the current database path.
        /// 
        /// Set operation creates the database if it does not exist and
        /// opens a connection to it (*see OnNewDbCreated(), OnDbConnectionOpen()*)
        /// </summary>
        public string Path
        {
            get { return _path; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException();

                // A new file gets the full sequence: create, open, OnNewDbCreated to build tables,
                // then OnDbConnectionOpen. An existing file gets only OnDbConnectionOpen.
                if (!File.Exists(value))
                {
                    // DB DOES NOT EXIST
                    string dir = System.IO.Path.GetDirectoryName(value);
                    // GetDirectoryName returns null or empty for a bare file name, which
                    // names the current directory, so there is nothing to create.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    string connStr = BuildConnectionString(value);
                    using (SqlCeEngine engine = new SqlCeEngine(connStr))
                    {
                        engine.CreateDatabase();
                        // When the file does not exist, the previous connection is closed
                        // before it is replaced.
                        if (null != _connection && _connection.State == System.Data.ConnectionState.Open)
                            _connection.Close();
                        _connection = new SqlCeConnection(connStr);
                        _connection.Open();
                        OnNewDbCreated(_connection);
                        // _path is set only after OnNewDbCreated succeeds; if table creation
                        // throws, the file exists but Path is unchanged.
                        _path = value;
                        _fileName = null;
                        OnDbConnectionOpen(_connection);
                    }
                }
                else if (string.IsNullOrEmpty(_path) || !_path.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                {
                    // If path is about to change, switch db
                    _path = value;
                    _fileName = null;
                    // Setting the same existing path again, ignoring case, does nothing and keeps
                    // the open connection.
                    if (null != _connection && _connection.State == System.Data.ConnectionState.Open)
                        _connection.Close();

                    // _path is already updated before this open, so if the open throws, Path
                    // points at the new file while no connection is open.
                    _connection = new SqlCeConnection(BuildConnectionString(_path));
                    _connection.Open();
                    OnDbConnectionOpen(_connection);
                }
            }
        }

        /// <summary>
        /// Return the size, in bytes, of the database file.
        /// </summary>
        public long Size
        {
            get
            {
                if (_path != null)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(_path);
                        // Any failure here, such as a missing file, is logged and reported as a
                        // size of 0, just like an unset path.
                        return fi.Length;
                    }
                    catch (Exception ex)  
                    {
                        LogProxy.Logger.Write(this, ex, LogType.Error);
                        return 0;
                    }
                }
                return 0;
            }
        }

        #endregion Properties

        #region Methods (4)

        /// <summary>
        /// Derived classes can inherit connection strings and complete a detail in it
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        protected virtual string BuildConnectionString(string path){
            // Max Database Size is in megabytes. AutoShrink Threshold=60 compacts the file once 60
            // percent of its space is free.
            return string.Format(@"Data Source={0}; Max Database Size=4091; AutoShrink Threshold=60; Persist Security Info=False;", path);
        }


        /// <summary>
        /// Dispose the database closing the connection
        /// to it.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (null != _connection)
                    {
                        var connection = _connection;
                        // The field is cleared before Dispose, so a second dispose or an exception
                        // from Dispose never reuses the old connection.
                        _connection = null;
                        connection.Dispose();
                    }
                }
                catch (Exception e)
                {
                    LogProxy.Logger.Write(this, e, LogType.Error);
                }
            }
        }

        /// <summary>
        /// Get database statistics such as size and
        /// path.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="level"></param>
        public virtual void GetDiagnosticInfo(ref StringBuilder sb, DiagnosticInfoLevel level)
        {
            sb.AppendLine("Db File Path: " + _path);
            // Size is in bytes, and 0 also covers an unset path or an unreadable file.
            sb.AppendLine("Db File Size: " + Size);
        }

        #endregion Methods
    }
}
