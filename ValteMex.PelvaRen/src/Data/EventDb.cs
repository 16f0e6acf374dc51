/*
 * Keeps an ordered set of SQL Server Compact event database files from one folder, newest first,
 * and treats them as one store in which the first entry is the only writable file and older ones
 * are marked read-only. Setting Folder loads and sorts the list. DoMaintenance then rereads limits
 * from System.sdf and web.config, rolls over to a new file when the writable one grows past the
 * size limit, and drops or purges the oldest file by total size or by age. Loading, sizing,
 * rollover, deletion, maintenance and disposal re-run themselves through Sync when called from
 * another thread, and loading, rollover and deletion change the list under MaintenanceLock. Event
 * counts are summed across all files from each file's cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlServerCe;
using System.IO;
using System.Threading;
using System.Xml;

using ValteMex.PelvaRen.Common;
using ValteMex.PelvaRen.WebAccess.Shared;

namespace ValteMex.PelvaRen.Data
{
    /// <summary>
    /// Pairs one event database file with the range of event IDs it holds; for a freshly created
    /// file both bounds equal its seed.
    /// </summary>
    internal class EventDbEntry
    {
        public long MinEID;
        /// <summary>
        /// Copied from the file when the folder is loaded, and refreshed from DbFile.MaxEID only
        /// when the file stops being the writable one during rollover.
        /// </summary>
        public long MaxEID;
        public EventDbFile DbFile;
    }

    internal class EventDb : DisposableBase, IEnumerable<EventDbEntry>
    {
        /// <summary>
        /// Entered through Monitor, which is reentrant, so DoMaintenance can hold it and still call
        /// AddNewFile or DeleteOldestFile, which lock it again on the same thread.
        /// </summary>
        internal readonly object MaintenanceLock = new object();

        /// <summary>
        /// Ordered newest first: index 0 is the writable file and the last index is the oldest,
        /// which the deletion methods remove.
        /// </summary>
        readonly List<EventDbEntry> _entries;
        private string _folder;
        /// <summary>
        /// Scratch total written by GetSize and returned by Size.
        /// </summary>
        private long _size;


        public EventDb()
        {
            _entries = new List<EventDbEntry>();
            Params = new EventDbParam();
        }


        public int Count => _entries.Count;

        /// <summary>
        /// Assigning a path that matches the current folder, ignoring case, does nothing, because
        /// Load compares it first.
        /// </summary>
        public string Folder
        {
            get => _folder;
            set
            {
                if (Sync == null || !Sync.InvokeRequired)
                {
                    Load(value);
                }
                else
                {
                    Sync.Invoke(new Action<string>(Load), new object[] { value });
                }
            }
        }

        public EventDbEntry this[int index]
        {
            get
            {


                // A non-empty list with an out-of-range index still throws from List<T>; only an
                // empty list yields null.
                lock (MaintenanceLock)
                {
                    if (_entries.Count != 0)
                    {
                        return _entries[index];
                    }
                }

                return null;
            }
        }

        internal EventDbParam Params { get; set; }

        public long Size
        {
            get
            {
                if (Sync == null || !Sync.InvokeRequired)
                {
                    GetSize();
                }
                else
                {
                    Sync.Invoke(new ThreadStart(GetSize), null);
                }

                return _size;
            }
        }

        /// <summary>
        /// When set and the caller is on another thread, the marshalling members call themselves
        /// again through Sync.Invoke, which waits for the call to finish.
        /// </summary>
        public ISynchronizeInvoke Sync { get; set; }

        /// <summary>
        /// With no entries the indexer returns null, so this throws a NullReferenceException.
        /// </summary>
        public EventDbFile WritableFile => this[0].DbFile;


        /// <summary>
        /// Rollover example: writable Event3.sdf with MaxEID 12000 freezes at 12000 and a new
        /// Event4.sdf is inserted at index 0 with Seed, MinEID and MaxEID all 12001.
        /// </summary>
        public void AddNewFile()
        {
            if (Sync == null || !Sync.InvokeRequired)
            {
                lock (MaintenanceLock)
                {
                    if (_entries.Count != 0)
                    {
                        // The outgoing file's last ID is stored on its entry so its range is fixed
                        // before it turns read-only.
                        long maxElementID = _entries[0].DbFile.MaxEID;
                        _entries[0].MaxEID = maxElementID;

                        var file = new EventDbFile
                        {
                            Seed = maxElementID + 1,
                            Path = GetNameForNewFile(_entries[0].DbFile.Path)
                        };

                        _entries.Insert(0, new EventDbEntry { DbFile = file, MinEID = maxElementID + 1, MaxEID = maxElementID + 1 });
                        _entries[0].DbFile.ReadOnly = false;
                        // Only the new head stays writable; the file it replaces becomes
                        // read-only.
                        _entries[1].DbFile.ReadOnly = true;

                        LogProxy.Logger.Write(this, string.Format(Resources.Info_NewEventDbFileAdded, _entries[0].DbFile.FileName), LogType.Info);
                    }
                    else
                    {
                        // An empty list starts IDs at 1 in Event1.sdf under Folder.
                        var file = new EventDbFile
                        {
                            Seed = 1,
                            Path = GetNameForNewFile(null)
                        };
                        _entries.Add(new EventDbEntry { DbFile = file, MinEID = 1, MaxEID = 1 });
                        _entries[0].DbFile.ReadOnly = false;
                    }
                }
            }
            else
            {
                Sync.Invoke(new ThreadStart(AddNewFile), null);
            }
        }

        /// <summary>
        /// Each file's cache is locked while it is cleared.
        /// </summary>
        private void ClearEventCountCache()
        {
            LogProxy.Logger.Write(this, @"Clearing event count cache", LogType.Verbose);
            foreach (EventDbEntry entry in _entries)
            {
                lock (entry.DbFile.Cache)
                {
                    entry.DbFile.Cache.Clear();
                }
            }
        }

        /// <summary>
        /// Removes or trims only the oldest entry; a single call never touches more than one file.
        /// </summary>
        public void DeleteAgedFile()
        {
            if (Sync == null || !Sync.InvokeRequired)
            {
                if (_entries.Count >= 1)
                {
                    try
                    {
                        lock (MaintenanceLock)
                        {
                            EventDbEntry entry = _entries[_entries.Count - 1];
                            // The only file, and the base "Event.sdf" file while it is younger than
                            // the retention period, are never deleted. In those cases only their
                            // expired rows are purged, so the folder keeps a database.
                            if (_entries.Count == 1 || entry.DbFile.Path.EndsWith("Event.sdf", StringComparison.OrdinalIgnoreCase))
                            {
                                int age = entry.DbFile.Age;
                                if (_entries.Count == 1)
                                {
                                    // Rows older than now minus MaxUserSetDataRetention days are
                                    // purged, e.g. a 30-day limit keeps only the last 30 days of
                                    // that file.
                                    var fileagetodelete = DateTime.Now;
                                    fileagetodelete = fileagetodelete.Subtract(
                                        TimeSpan.FromDays(Params.MaxUserSetDataRetention));
                                    entry.DbFile.DeleteAgedData(fileagetodelete);
                                    return;
                                }

                                // A base Event.sdf whose age reaches the limit falls through and
                                // is deleted like any other oldest file.
                                if (age < Params.MaxUserSetDataRetention)
                                {
                                    var fileagetodelete = DateTime.Now;
                                    fileagetodelete = fileagetodelete.Subtract(
                                        TimeSpan.FromDays(Params.MaxUserSetDataRetention));
                                    entry.DbFile.DeleteAgedData(fileagetodelete);
                                    return;
                                }
                            }

                            // The entry leaves the list before the file is closed and deleted, so
                            // if disposal or deletion throws, the exception is logged and the
                            // entry stays out of the list.
                            _entries.Remove(entry);
                            LogProxy.Logger.Write(this, string.Format(Resources.Info_EventDbFileDeleted,
                                entry.DbFile.FileName), LogType.Info);
                            entry.DbFile.Dispose();
                            File.Delete(entry.DbFile.Path);
                        }
                    }
                    catch (SqlCeException sqlCeEx)
                    {
                        Shared.LogSqlCeException(this, sqlCeEx, Resources.Err_DeleteDbFile);
                    }
                    catch (Exception ex)
                    {
                        LogProxy.Logger.Write(this, ex, LogType.Error);
                    }
                }
            }
            else
            {
                Sync.Invoke(new ThreadStart(DeleteAgedFile), null);
            }
        }

        /// <summary>
        /// Does nothing unless more than two files exist, so the writable file and at least one
        /// older file always remain.
        /// </summary>
        public void DeleteOldestFile()
        {
            if (Sync == null || !Sync.InvokeRequired)
            {
                if (_entries.Count > 2)
                {
                    try
                    {
                        lock (MaintenanceLock)
                        {
                            EventDbEntry entry = _entries[_entries.Count - 1];
                            if (entry.DbFile.Path.EndsWith(@"Event.sdf", StringComparison.OrdinalIgnoreCase))
                            {
                                long size = entry.DbFile.Size;
                                // Example: MaxFiles 10 and MaxFileSize 100 MB give a 1000 MB cap,
                                // but a MaxUserSetSize of 500 MB exceeds twice 100 MB and replaces
                                // it; a 520 MB total with a 40 MB Event.sdf leaves 480 MB, under
                                // 500, so Event.sdf is kept.
                                long maxsize = (Params.MaxFiles * Params.MaxFileSize);
                                if (Params.MaxUserSetSize > (Params.MaxFileSize * 2)) maxsize = Params.MaxUserSetSize;
                                // Size recomputes the total across all files, so the base file's
                                // own size is taken off before comparing.
                                if ((Size - size) < maxsize) return;
                            }
                            
                            _entries.Remove(entry);
                            LogProxy.Logger.Write(this, string.Format(Resources.Info_EventDbFileDeleted, entry.DbFile.FileName), LogType.Info);
                            entry.DbFile.Dispose();
                            File.Delete(entry.DbFile.Path);
                        }
                    }
                    catch (SqlCeException sqlCeEx)
                    {
                        Shared.LogSqlCeException(this, sqlCeEx, Resources.Err_DeleteDbFile);
                    }
                    catch (Exception ex)
                    {
                        LogProxy.Logger.Write(this, ex, LogType.Error);
                    }
                }
            }
            else
            {
                Sync.Invoke(new ThreadStart(DeleteOldestFile), null);
            }
        }

        /// <summary>
        /// Each file is disposed on its own, so one failure is logged and the rest are still
        /// closed; the list is emptied even if the loop throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Sync == null || !Sync.InvokeRequired)
                {
                    try
                    {
                        foreach (EventDbEntry entry in _entries)
                        {
                            try
                            {
                                entry.DbFile.Dispose();
                            }
                            catch (Exception ex)
                            {
                                LogProxy.Logger.Write(this, ex, LogType.Error);
                            }
                        }
                    }
                    finally
                    {
                        _entries.Clear();
                    }
                }
                else
                {
                    Sync.Invoke(new Action<bool>(Dispose), new object[] { disposing });
                }
            }
        }

        /// <summary>
        /// TryEnter makes a concurrent run skip with a verbose log instead of blocking behind
        /// maintenance already in progress.
        /// </summary>
        public void DoMaintenance()
        {
            if (Sync == null || !Sync.InvokeRequired)
            {
                if (Monitor.TryEnter(MaintenanceLock))
                {
                    try
                    {
                        if (Count != 0)
                        {
                            // Limits are refreshed each run; ReadSettings sets either a size limit
                            // or an age limit and zeroes the other.
                            ReadSettings();
                            // Rollover happens first, so the size and age checks below already
                            // include the new empty file.
                            if (WritableFile.Size > Params.MaxFileSize) AddNewFile();
                            // Size mode: at most one oldest file is deleted per run, and only when
                            // more than two files exist.
                            if (Params.MaxUserSetSize > Params.MaxFileSize && Size > Params.MaxUserSetSize && Count > 2)
                            {
                                DeleteOldestFile();
                            }
                            else
                            {
                                LogProxy.Logger.Write(this, Params.MaxUserSetDataRetention.ToString(), LogType.Verbose);
                                // Age mode; with a size limit set, MaxUserSetDataRetention is zero
                                // and this branch is skipped.
                                if (Params.MaxUserSetDataRetention > 0 && Count > 0)
                                {
                                    // The whole oldest file is dropped once it is older than the
                                    // limit, unless it is the only one; otherwise only its expired
                                    // rows are purged.
                                    if (_entries[_entries.Count - 1].DbFile.Age> Params.MaxUserSetDataRetention)
                                    {
                                        DeleteAgedFile();
                                    }
                                    else
                                    {
                                        var fileagetodelete = DateTime.Now;
                                        fileagetodelete = fileagetodelete.Subtract(TimeSpan.FromDays(Params.MaxUserSetDataRetention));
                                        _entries[_entries.Count - 1].DbFile.DeleteAgedData(fileagetodelete);
                                    }
                                }
                                else
                                {
                                    // With no age limit, the default cap of MaxFiles times
                                    // MaxFileSize still applies; event count caches are written
                                    // back to their files only in this branch.
                                    if (Size> (Params.MaxFiles * Params.MaxFileSize) && Count > 2) DeleteOldestFile();
                                    
                                    foreach (EventDbEntry entry in _entries)
                                    {
                                        entry.DbFile.FlushEventCountCacheToDb();
                                    }
                                } 
                            }
                        }
                    }
                    catch (SqlCeException sqlCeEx)
                    {
                        Shared.LogSqlCeException(this, sqlCeEx, Resources.Err_Maintenance);
                    }
                    catch (Exception ex)
                    {
                        LogProxy.Logger.Write(this, string.Format(Resources.Err_Unexpected, ex), LogType.Error);
                    }
                    finally
                    {
                        if (Shared.TraceLogging.Enabled || Shared.TraceQueries.Enabled)
                        {
                            LogProxy.Logger.Write(this,
                                string.Format(@"Maintenance completed. ({0})", Thread.CurrentThread.Name),
                                LogType.Verbose);
                        }

                        // Released in finally so an exception during maintenance cannot leave
                        // later runs skipping forever.
                        Monitor.Exit(MaintenanceLock);
                    }
                }
                else
                {
                    LogProxy.Logger.Write(this, @"Maintenance skipped.", LogType.Verbose);
                }
            }
            else
            {
                Sync.Invoke(new ThreadStart(DoMaintenance), null);
            }
        }

        /// <summary>
        /// The cache key doubles as the SQL text passed to each file under "Sql".
        /// </summary>
        internal long GetEventCount(string cacheKey)
        {
            double start = 0.0;

            if (Shared.TraceQueries.Enabled)
            {
                start = HighResTime.GetTime();
                LogProxy.Logger.Write(this, string.Format(Shared.TraceQueryFormat, string.Empty, string.Empty, "GetEventCount()", string.Empty), LogType.Verbose);
            }

            long totalCount = 0;
            // Held across all files so the list cannot be rolled over or trimmed between the
            // per-file counts.
            lock (MaintenanceLock)
            {
                foreach (EventDbEntry entry in _entries)
                {
                    var spec = new Dictionary<string, object>
                    {
                        {"Sql", cacheKey}
                    };
                    entry.DbFile.GetEventCount(spec);
                    // Reads the count back from the file's cache under the same key, so it expects
                    // GetEventCount to have stored an EventDbFile.CacheEntry there.
                    totalCount += ((EventDbFile.CacheEntry)entry.DbFile.Cache[cacheKey]).Count;
                }
            }

            if (Shared.TraceQueries.Enabled)
            {
                LogProxy.Logger.Write(this, string.Format(@"{0,-3}{1,-8}{2,-15}{3} : Time spent: {4:0.000000}s", string.Empty, string.Empty, "TotalCount", totalCount, HighResTime.GetTime() - start), LogType.Verbose);
            }

            return totalCount;
        }

        /// <summary>
        /// Examples: "Event3.sdf" gives "Event4.sdf"; "Event.sdf" or a null prev gives
        /// "Event1.sdf"; a suffix that fails to parse is logged and also gives "Event1.sdf".
        /// </summary>
        private string GetNameForNewFile(string prev)
        {
            if (prev != null)
            {
                string name = Path.GetFileNameWithoutExtension(prev);
                if (!name.Equals("Event", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Callers pass names that passed the "event" prefix filter in Load, so the
                    // name is at least five characters long.
                    if (!int.TryParse( name.Substring("Event".Length), out int n))
                    {
                        n = 0;
                        LogProxy.Logger.Write(this, Resources.Err_GetNewEventDbFileName + name, LogType.Error);
                    }

                    return Path.Combine(Folder, string.Concat("Event", n + 1, ".sdf"));
                }

                return Path.Combine(Folder, "Event1.sdf");
            } else
            {
                return Path.Combine(Folder, "Event1.sdf");
            }

        }

        /// <summary>
        /// Runs without MaintenanceLock and adds up each file's current size.
        /// </summary>
        private void GetSize()
        {
            _size = 0;
            foreach (EventDbEntry entry in _entries)
            {
                _size += entry.DbFile.Size;
            }
        }
        /// <summary>
        /// The folder is recorded before scanning so GetNameForNewFile can build paths from it.
        /// </summary>
        private void Load(string path)
        {
            if (!path.Equals(_folder, StringComparison.CurrentCultureIgnoreCase))
            {
                _folder = path;

                try
                {
                    lock (MaintenanceLock)
                    {
                        foreach (string file in Directory.GetFiles(path))
                        {
                            if (file.EndsWith("sdf", StringComparison.CurrentCultureIgnoreCase))
                            {
                                string name = Path.GetFileNameWithoutExtension(file).ToLower();
                                // Accepts "event.sdf" (empty suffix) and "eventN.sdf" with an
                                // integer N; other names, such as "events.sdf", are ignored.
                                if (name.StartsWith("event"))
                                {
                                    string n = name.Substring(5);
                                    if (n.Length <= 0 || int.TryParse(n, out int i))
                                    {
                                        var eventdbfile = new EventDbFile { Path = file };
                                        _entries.Add(new EventDbEntry { DbFile = eventdbfile, MinEID = eventdbfile.MinEID, MaxEID = eventdbfile.MaxEID });
                                    }
                                }
                            }
                        }

                        // An empty folder gets Event1.sdf, so the list is never empty past this
                        // point.
                        if (_entries.Count == 0) AddNewFile();

                        // Descending by MinEID, with an entry whose MinEID is -1 placed ahead of
                        // the others; example: MinEIDs 1, 5001, -1 become -1, 5001, 1, so index 0
                        // is the file holding the newest IDs.
                        _entries.Sort((o1, o2) => o1.MinEID != o2.MinEID ? o1.MinEID != -1 ? o2.MinEID != -1 ? o1.MinEID > o2.MinEID ? -1 : 1 : 1 : -1 : 0);

                        // Uses whatever Params hold at load time, since ReadSettings has not run
                        // yet here.
                        if (_entries[0].DbFile.Size > Params.MaxFileSize) AddNewFile();
                        WritableFile.ReadOnly = false;

                        if (Shared.CleanEventCountCache.Enabled) ClearEventCountCache();
                    }
                }
                catch (Exception ex)
                {
                    // Clearing the folder lets a later assignment of the same path retry the load.
                    _folder = null;
                    LogProxy.Logger.Write(this, Resources.Err_DbLoad + path + "\r\n" + ex, LogType.Error);
                    throw;
                }
            }
        }



        /// <summary>
        /// Reads DBM_Restriction, DBM_SizeLimit and DBM_AgeLimit from the WebSettings table; a
        /// missing row or a database null keeps the default.
        /// </summary>
        public void ReadSettings()
        {
            string[] settingNames = new string[]
                {
                "DBM_Restriction",
                "DBM_SizeLimit",
                "DBM_AgeLimit" 
            };

            // Indexes match settingNames; slot 3 only carries the query timeout in seconds for the
            // trace line.
            string[] results = new string[] { "Size", "4096", "0", "300" };
            try
            {
                using (var connection = new SqlCeConnection($@"Data Source={Path.Combine(Folder, @"System.sdf")};Max Database Size=4091; Persist Security Info=False;"))
                {
                    connection.Open();
                    using (var command = new SqlCeCommand() { Connection = connection })
                    {
                    for (int i = 0; i < settingNames.Length; i++)
                    {
                        command.CommandText = @"SELECT [Value] From [WebSettings] WHERE [Name]=@name";
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@name", settingNames[i]);
                        object v = command.ExecuteScalar();
                        if (v != null)
                        {
                            if (v != DBNull.Value) results[i] = v as string;
                        }
                    }

                        if (results[0] == "Size")
                        {
                            // Megabytes to bytes: the default 4096 becomes 4,294,967,296.
                            Params.MaxUserSetSize = long.Parse(results[1]) * 1024L * 1024L;
                            Params.MaxUserSetDataRetention = 0; 
                        }
                        else
                        {
                            Params.MaxUserSetSize = 0; 
                            Params.MaxUserSetDataRetention = int.Parse(results[2]);
                        }
                    }

               


                    // Params are already set here, so if web.config fails to load or parse, the
                    // new limits stay while QueryTimeout keeps its previous value.
                    var webDoc = new XmlDocument();
                    // With no resolver, external entities and DTDs referenced by web.config are
                    // not fetched.
                    webDoc.XmlResolver = null;
                    // web.config is looked up one directory above the database folder.
                    webDoc.Load(Path.Combine(Folder, @"..\web.config"));
                    XmlNode httpRuntimeNode = webDoc.SelectSingleNode("/configuration/system.web/httpRuntime");
                    // executionTimeout is in seconds; 300 becomes a 300000 ms query timeout.
                    Intervals.QueryTimeout = 1000 * int.Parse(httpRuntimeNode.Attributes["executionTimeout"].Value);
                }

                if (Shared.TraceLogging.Enabled || Shared.TraceQueries.Enabled)
                {
                    results[3] = (Intervals.QueryTimeout/1000).ToString();
                    // The string array fills the format's four arguments, e.g. "ReadSettings():
                    // Size; 4096 MB; 0 days; 300 s".
                    LogProxy.Logger.Write(this, string.Format(@"ReadSettings(): {0}; {1} MB; {2} days; {3} s", results), LogType.Verbose);
                }
            }
            catch (SqlCeException sqlCeEx)
            {
                Shared.LogSqlCeException(this, sqlCeEx, Resources.Err_ReadingSetting);
            }
            catch (Exception ex)
            {
                LogProxy.Logger.Write(this, string.Format(Resources.Err_ReadingSetting + " Detailes: {0}", ex), LogType.Error );
            }
        }

        /// <summary>
        /// Enumerates the live list without taking MaintenanceLock, so a rollover or deletion
        /// during enumeration makes the List&lt;T&gt; enumerator throw InvalidOperationException.
        /// </summary>
        IEnumerator<EventDbEntry> IEnumerable<EventDbEntry>.GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _entries.GetEnumerator();

    }
}
