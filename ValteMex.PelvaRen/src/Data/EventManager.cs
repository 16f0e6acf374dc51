using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Timers;
using System.Security.Permissions;
using ValteMex.PelvaRen.Common;
using ValteMex.PelvaRen.WebAccess.Shared;


namespace ValteMex.PelvaRen.Data
{
    /// <summary>
    /// `EventManager` provides the interface to the event database.
    /// 
    /// It initializes the database, forwards incoming events to it,
    /// executes searches against it and publishes its diagnostic
    /// information.
    /// </summary>
    // NOTE: This class is in need of a complete refactor or would at the very least benefit from
    // being partital to accommodate the diagnostic report function
    // (.i.e put the diagnositc report function in a partial)
    public class EventManager : DisposableBase, IEventManager
    {
        #region Fields (6)

        // EventManager singleton instance

        private static EventManager _instance = new EventManager();

        // ptr to event database context
        private static EventDbManager _eventDbManager;

        #endregion Fields

        #region Events (2)

        /// <summary>
        /// Notification event exposed to client applications.
        /// </summary>
        public event System.EventHandler Notify;

        #endregion Events

        #region Properties (3)

        /// <summary>
        /// Get the path of directory containing event database.
        /// <seealso cref="EventDb.Folder"/>
        /// </summary>
        internal string DbFolder
        {
            get { return (null == _eventDbManager ? string.Empty : _eventDbManager.Db.Folder); }
        }

        /// <summary>
        /// Get an instance of the unique `EventManager` instance.
        /// </summary>
        public static EventManager Instance
        {
            // Dispose sets _instance to null, so a later access builds a fresh instance; that
            // instance has no database until Init runs again.
            get { return _instance ?? (_instance = new EventManager()); }
        }

        /// <summary>
        /// Get an indication about wheter the event manager performed
        /// initialization.
        /// </summary>
        internal bool IsInitialized
        {
            get { return null != _eventDbManager; }
        }

        #endregion Properties

        #region Constructors (2)

        /// <summary>
        /// Statically initialize `EventManager` and *trace*
        /// its execution to "EventManager.log" if `TraceFileName`
        /// is null or the default trace file name.
        /// </summary>
        static EventManager()
        {
            if (LogProxy.TraceFileName == null || LogProxy.TraceFileName == LogProxy.DefaultTraceFileName)
            {
                try
                {
                    string modulePathName = Process.GetCurrentProcess().StartInfo.FileName;
                    if (string.IsNullOrEmpty(modulePathName)) {
                        var mainModule = Process.GetCurrentProcess().MainModule;
                        if (null != mainModule)
                            modulePathName = mainModule.FileName;
                    }
                    // The log goes beside the executable; when StartInfo.FileName is empty the
                    // main module's path is used instead, and without either no trace file name is
                    // set.
                    if (!string.IsNullOrEmpty(modulePathName))
                        LogProxy.TraceFileName = Path.Combine(Path.GetDirectoryName(modulePathName), "EventManager.log");
                }
                catch (Exception e)
                {
                    // Failing to resolve the process path must not abort the static constructor,
                    // or the type could never be used; the error is only logged.
                    LogProxy.Logger.Write(null, e, LogType.Error);
                }
            }


            AppDomain.CurrentDomain.UnhandledException += (sender, ex) =>
            {
                LogProxy.Logger.Write(AppDomain.CurrentDomain, String.Format(Resources.Err_AppDomainUnhandledEx, (ex.IsTerminating ? "Yes" : "No"), ex.ExceptionObject), LogType.Error);
                if (ex.IsTerminating)
                {
                    // On a terminating exception, auto-flush is turned off and one explicit flush
                    // is done so buffered entries reach the log before the process ends.
                    LogProxy.Logger.AutoFlush = false;
                    LogProxy.Logger.Flush();
                }
            };

            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                // Disposing on process exit closes the database connection even when no client
                // called Dispose.
                if (null != _instance) _instance.Dispose();
                LogProxy.Logger.AutoFlush = false;
                LogProxy.Logger.Flush();
            };
        }


        /// <summary>
        /// Create a new `EventManager`.
        /// </summary>
        public EventManager() { }

        #endregion Constructors

        #region Methods (5)

        /// <summary>
        /// Dispose the {EventManager} freeing the resources
        /// it allocated and closing the database connection
        /// it has opened.
        /// 
        /// A log message is posted upon succesful execution
        /// of the method.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The database manager is disposed only on an explicit Dispose call; in every case
                // both statics are cleared, so the manager reads as uninitialized afterwards.
                if (disposing && null != _eventDbManager) _eventDbManager.Dispose();
            }
            catch (Exception e)
            {
                LogProxy.Logger.Write(null, e, LogType.Error);
            }
            finally
            {
                _instance = null;
                _eventDbManager = null;
            }


            LogProxy.Logger.Write(this, "EventManager: disposed.", LogType.Verbose);
            LogProxy.Logger.AutoFlush = false;
            LogProxy.Logger.Flush();
        }
        
        /// <summary>
        /// Get the diagnostic information published
        /// by {EventDb}.
        /// </summary>
        /// <returns></returns>
        public string GetDiagnosticReport()
        {
            if (!IsInitialized)
            {
                return Resources.Err_EventMgrNotInitialized;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Resources.Report_EventMgrTopLine + "\r\n" + Resources.Report_Separator);
            _eventDbManager.GetDiagnosticInfo(ref sb, DiagnosticInfoLevel.Basic);
            return sb.ToString();
        }

        /// <summary>
        /// Initialize {EventManager} with the parameters passed
        /// as input. 
        /// 
        /// Return 0 upon successful initialization.
        /// </summary>
        /// <exception cref="System.ArgumentException">
        /// Raised if key "DbFolder" is not found in the _args_ dictionary
        /// </exception>
        /// <param name="args"></param>
        public int Init(IDictionary<string, object> args)
        {
            if (!IsInitialized)
            {
                // The check lets the call through when DbFolder is non-empty, but that needs a
                // database manager, which cannot exist while uninitialized; in practice args must
                // hold "DbFolder".
                if ((args == null || !args.ContainsKey("DbFolder")) && DbFolder == string.Empty) throw new System.ArgumentException(Resources.Err_DbFolderPathEmpty);

                LogProxy.Logger.Write(this, String.Format("EventManager.Init(): DbFolder: {0}", args["DbFolder"]), LogType.Verbose);

                // The value is read with "as string", so a non-string value passes null to Create.
                _eventDbManager = EventDbManager.Create(args["DbFolder"] as string);
            }
            
            // A second Init while initialized ignores args and keeps the current database folder.
            return 0;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Infrastructure=true)]
        public override object InitializeLifetimeService()
        {            
            // Returning null gives this remoted object an unlimited lease, so the singleton is not
            // collected while clients hold proxies.
            return null;
        }

        /// <summary>
        /// Execute a search onto database using the filter specified in
        /// `args`.
        /// 
        /// Return the input parameter upon successful execution or `args`
        /// with the "Status" key set to "Skipped" if {EventManager} didn't
        /// perform initialization.
        /// 
        /// </summary>
        /// <param name="args"></param>
        public IDictionary<string, object> Query(IDictionary<string, object> args)
        {
            if (IsInitialized)
            {
                // Results are written into args itself; the same dictionary is returned.
                _eventDbManager.Query(args);
                return args;
            }
            else
            {
                // args must not be null here, and it must be writable, since the "Status" key is
                // added or overwritten.
                args["Status"] = "Skipped";
                return args;
            }
        }
        
        /// <summary>
        /// Send an event to {EventDb}. This events represent the input
        /// stream of log messages before being persisted to database.
        /// 
        /// </summary>
        /// <param name="message"></param>
        public void WriteEvent(IDictionary<string, object> message)
        {
            // Events arriving before Init or after Dispose are dropped without notice.
            if (IsInitialized)
                _eventDbManager.WriteEvent(message);
        }

        #endregion Methods

    }

}
