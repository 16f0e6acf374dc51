/*
 * Buffers log messages and writes them out in batches. Write only stamps an entry with
 * HighResTime.Now and queues it. Flush, run about once a second by a timer or called directly,
 * hands each queued entry to the trace listeners and to every LogWriter subscriber. The single
 * instance in Logger also owns one trace-file listener, which TraceFileName swaps at runtime. A
 * subscriber that throws is removed, so it cannot fail every later flush.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Timers;

namespace ValteMex.PelvaRen.Common
{
    public class LogProxy : MarshalByRefObject, ILogProxy
    {
        private static TextWriterTraceListener _traceWriter;

        private static string _traceFileName;

        private static string _defaultTraceFileName;

        /// <summary>
        /// Controls global syslog trace
        /// </summary>
        private static readonly TraceSwitch KiwiTraceSwitch = new TraceSwitch("KiwiTraceSwitch", "Switch to enable trace output in PelvaRen.", "Info");

        /// <summary>
        /// Created by the static initializer, so this field is still null while its constructor
        /// runs; that is why the TraceFileName setter checks it before logging.
        /// </summary>
        public static readonly LogProxy Logger = new LogProxy();

        /// <summary>
        /// Replaced wholesale on each flush rather than cleared, and guarded by locking _cacheTimer
        /// in both Write and Flush.
        /// </summary>
        private List<CacheEntry> _cache;
        private readonly Timer _cacheTimer;

        public bool AutoFlush
        {
            // With AutoFlush off, entries leave the queue only when Flush is called.
            get => _cacheTimer.Enabled;
            set => _cacheTimer.Enabled = value;
        }

        /// <summary>
        /// Should point to the exe or launching process trace file
        /// </summary>
        public static string DefaultTraceFileName => _defaultTraceFileName;

        public static string TraceFileName
        {
            get => _traceFileName;
            set
            {
                try
                {
                    // Setting the current name again, in any letter case, does nothing.
                    if (!value.Equals(_traceFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        // remove the old one and dispose it
                        if (_traceWriter != null)
                        {
                            try
                            {
                                Trace.Listeners.Remove(_traceWriter);
                                _traceWriter.Flush();
                                _traceWriter.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Logger.Write(Logger, ex, LogType.Error);
                            }
                            finally
                            {
                                // Cleared in finally so the old writer is dropped as current even
                                // if removing or disposing it throws.
                                _traceWriter = null;
                                _traceFileName = null;
                            }
                        }

                        // create the new one
                        _traceWriter = new TextWriterTraceListener(value);
                        // Trace.Listeners is shared by all Trace output in the application domain,
                        // so this file receives more than this class's entries.
                        Trace.Listeners.Add(_traceWriter);
                        _traceFileName = value;

                        if (Logger != null)
                            Logger.Write(Logger, string.Format("Trace file set: {0}. Level: {1}", value, KiwiTraceSwitch.Level), LogType.Verbose);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger != null)
                        Logger.Write(Logger, ex, LogType.Error);
                }
            }
        }

        private LogProxy()
        {
            // Default trace listener
            var proc = System.Diagnostics.Process.GetCurrentProcess();
            var mod = proc.MainModule;
            if (mod != null)
            {
                string fileName = mod.FileName;
                // For a process started from tool.exe, this gives tool.trace.log in the same
                // folder.
                _defaultTraceFileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".trace.log");
                TraceFileName = _defaultTraceFileName;
            }

            _cache = new List<CacheEntry>(100);
            // Uses a 999 ms interval. The Elapsed handler runs on a thread-pool thread, so Flush
            // can overlap with Write calls on other threads.
            _cacheTimer = new Timer(999);
            _cacheTimer.Elapsed += (sender, e) => Flush();
            _cacheTimer.Enabled = true;
        }

        private void ExecuteWrite(CacheEntry args)
        {
            // alist to avoid collection reallocation
            foreach (WriteToLog writeEntry in LogWriter.GetInvocationList())
            {
                try
                {
                    writeEntry(args.TimeStamp, args.Msg, args.Type);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Log Writer unassigned on exception in it: " + ex.Message);
                    // Removing inside the loop is allowed because the loop walks the array from
                    // GetInvocationList, not the live delegate.
                    LogWriter -= writeEntry;
                }
            }
        }

        // Serialized, so the timer's flush and an explicit one write their entries in order.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Flush()
        {
            try
            {
                List<CacheEntry> cache;
                lock (_cacheTimer)
                {
                    // Swapping lists under the lock keeps the lock brief. The slow writing below
                    // works on the detached list while Write keeps filling the new one.
                    if (_cache.Count > 0)
                    {
                        cache = _cache;
                        _cache = new List<CacheEntry>(100);
                    }
                    else
                        return;
                }

                foreach (CacheEntry args in cache)
                {
                    // Level > Off only gates the trace path; WriteTrace then filters each entry
                    // again by its own severity.
                    if (KiwiTraceSwitch.Level > TraceLevel.Off)
                        WriteTrace(args);

                    if (LogWriter != null)
                        ExecuteWrite(args);
                }

                if (_traceWriter != null)
                {
                    Trace.Flush();
                    _traceWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                // An error here is queued like any other entry and comes out on a later flush.
                Logger.Write(Logger, ex, LogType.Error);
            }
        }

        /// <summary>
        /// A null lease keeps the remoting object alive for the life of the process instead of
        /// letting it expire.
        /// </summary>
        public override object InitializeLifetimeService()
            => null;

        public void Write(object source, object message, LogType severity)
        {
            CacheEntry cache = new CacheEntry
            {
                TimeStamp = HighResTime.Now,
                Msg = message,
                Type = severity
            };
            lock (_cacheTimer)
                _cache.Add(cache);
        }

        private static void WriteTrace(CacheEntry args)
        {
            string ts = args.TimeStamp.ToString("yyyy/MM/dd HH:mm:ss.ffffffzzz");
            switch (args.Type)
            {
                case LogType.Error:
                    {
                        // The label is padded to 10 columns and the timestamp to 34, so messages
                        // line up in one column across all severities.
                        Trace.WriteLineIf(KiwiTraceSwitch.TraceError, string.Format("{0,-10}{1,-34}{2}", "Error:", ts, args.Msg));

                        break;
                    }
                case LogType.Warning:
                    {
                        Trace.WriteLineIf(KiwiTraceSwitch.TraceWarning, string.Format("{0,-10}{1,-34}{2}", "Warning:", ts, args.Msg));

                        break;
                    }
                case LogType.Info:
                    {
                        Trace.WriteLineIf(KiwiTraceSwitch.TraceInfo, string.Format("{0,-10}{1,-34}{2}", "Info:", ts, args.Msg));
                        break;
                    }
                case LogType.Verbose:
                    {
                        Trace.WriteLineIf(KiwiTraceSwitch.TraceVerbose, string.Format("{0,-10}{1,-34}{2}", "Verbose:", ts, args.Msg));
                        break;
                    }
            }
        }

        public event WriteToLog LogWriter;

        private class CacheEntry
        {
            public DateTime TimeStamp;
            public object Msg;
            public LogType Type;
        }
    }
}
