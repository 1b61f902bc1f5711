/*
 * Keeps the program's data in two in-memory typed data sets, both loaded from one XML file whose
 * folder comes from the registry, and writes the working set back to that file. The working set db
 * receives every insert, update, delete and commit, while dbStorage is a second copy of the same
 * file that readers use whenever the list field is 0. Rows carry a list value: on RestoreDB or
 * Dispose, rows tagged 0 or -1 are deleted, rows tagged 1 are retagged 0, and the current-list
 * entries replace the stored-list entries before the file is written. All data set access is
 * serialized on thisLock, and nearly every change ends with Commit, which accepts all pending
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using Microsoft.Win32;

namespace LorveLin.Model
{
    /// <summary>
    /// Dispose() promotes the current list, commits and writes the file; the finalizer path only
    /// marks the object disposed and saves nothing.
    /// </summary>
    public class AlvebexModel :Repository, IDisposable 
    {
        /// <summary>
        /// Set last in Dispose(bool); once true, Commit, both StoreTableData overloads and
        /// StoreSSVRData return false without touching the data.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// When true, RemoveNotCurrentListData returns at once; that method sets it to true after
        /// its first full run, so its deletion happens at most once while the flag stays true.
        /// </summary>
        public bool removedStorageListInfo;
        /// <summary>
        /// Working data set: every write method targets it, and it is the set saved to dbPath.
        /// </summary>
        public AlvebexDataSet db;
        /// <summary>
        /// Second copy of the file contents, read by LoadAppSettings, GetElementCount and
        /// GetImageData when list is 0; this class never writes it back to the file.
        /// </summary>
        public AlvebexDataSet dbStorage;
        /// <summary>
        /// Chooses the data set readers use: 0 means dbStorage, any other value means db;
        /// GetImageData also matches image rows whose list column equals it.
        /// </summary>
        public int list = 0;
        /// <summary>
        /// Absolute path of the XML file in the data directory; RestoreDB recomputes it from the
        /// registry.
        /// </summary>
        public string dbPath; 

       /// <summary>
       /// Monitor locks are re-entrant for one thread, so methods already holding this lock can
       /// still call Commit, which takes it again.
       /// </summary>
       public object thisLock = new Object();
             

        /// <summary>
        /// Reads DataDir from the settings key; the plain key is tried only if the Wow6432Node read
        /// threw or gave null or empty.
        /// </summary>
        public static string GetDataPath()
        {
            string dataPath = "";
            string dataProductName = "Alvebex Livecam Global";
            // Registry.GetValue returns null when the key is absent and the given default, the
            // current directory, when the key exists without the value; Wow6432Node is where a
            // 32-bit program's keys sit on 64-bit Windows.
            try
            {
                //64 Bit
                dataPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Alvebex\\" + dataProductName + "\\Settings", "DataDir", Directory.GetCurrentDirectory()); 
            }
            catch (Exception e)
            {
                // A failure on the first key, such as a security exception, is only traced before
                // the plain key is read; an exception from that second read propagates to the
                // caller.
                System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                if (e.InnerException != null)
                    System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);

                //32 Bit
                dataPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Alvebex\\" + dataProductName + "\\Settings", "DataDir", Directory.GetCurrentDirectory()); 
            }
            // Covers a missing first key (null) or an empty value: the plain key is read, and if
            // it is missing too the ?? falls back to the current directory, so the result is never
            // null.
            if (string.IsNullOrEmpty(dataPath))
                dataPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Alvebex\\" + dataProductName + "\\Settings", "DataDir", Directory.GetCurrentDirectory()) ?? Directory.GetCurrentDirectory(); 
            
            // No trailing separator, so callers append paths that begin with a backslash.
            return dataPath;
        }

        /// <summary>
        /// Same lookup order as GetDataPath, but for the MainDir value.
        /// </summary>
        public static string GetImagesPath()
        {
            string dataProductName = "Alvebex Livecam Global";
            string installPath = "";
            try
            {
                //64 Bit
                installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Alvebex\\" + dataProductName + "\\Settings", "MainDir", Directory.GetCurrentDirectory()); 
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                if (e.InnerException != null)
                    System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);

                //32 Bit
                installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Alvebex\\" + dataProductName + "\\Settings", "MainDir", Directory.GetCurrentDirectory()); 
            }
            // As in GetDataPath, a null or empty first result falls back to the plain key and then
            // the current directory.
            if (string.IsNullOrEmpty(installPath))
                installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Alvebex\\" + dataProductName + "\\Settings", "MainDir", Directory.GetCurrentDirectory()) ?? Directory.GetCurrentDirectory(); 


            // Ends with a separator so FileExists can append a bare file name, e.g. a MainDir of
            // D:\X gives D:\X\Images\.
            return installPath + "\\Images\\";
        }


        public string GetDefaultHotspotPath()
        {
            // Built on the data directory, not on MainDir, so this folder differs from the one
            // GetImagesPath returns.
            return GetDataPath() + "\\Images\\Hotspot";
        }

        /// <summary>
        /// The flag is kept because RemoveNotCurrentListData decides from it whether to delete the
        /// old-list rows.
        /// </summary>
        public AlvebexModel(bool removedStorageListInfo)
        {
            this.removedStorageListInfo = removedStorageListInfo; 
            db = new AlvebexDataSet();
            dbStorage = new AlvebexDataSet();
            // GetFullPath makes a relative registry value or the current-directory fallback
            // absolute, so later writes hit the same file even if the working directory changes.
            dbPath = Path.GetFullPath(GetDataPath() + "\\AlveBexDB.xml");

            // On first run an empty data set is written so the ReadXml calls below find a file.
            if (!System.IO.File.Exists(dbPath))
                db.WriteXml(dbPath); 

            // A read failure is traced and swallowed; the object stays usable with whatever the
            // sets held when the error came.
            try
            {
                // Both sets start as copies of the same file: dbStorage keeps the loaded state for
                // list 0 reads, db becomes the working copy.
                dbStorage.ReadXml(dbPath);
                db.ReadXml(dbPath);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                if (e.InnerException != null)
                    System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
            }



        }

        /// <summary>
        /// Runs only if the object is still reachable for finalization; with disposing false it
        /// just sets the flag.
        /// </summary>
        ~AlvebexModel()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        /// <summary>
        /// Runs the full shutdown in Dispose(bool): promotion, commit, file write and disposal of
        /// both sets.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        //remove all data that is not in the current list
        public void RemoveNotCurrentListData()
        {
            // Skipped once it has already run (flag true) or when there is no working set.
            if (removedStorageListInfo || db == null)
                return;

            lock (thisLock)
            {
                // ToList collects the matches first, because Delete while enumerating the table
                // can change the collection being walked.
                var images = (from i in this.db.Image
                              where i.list == 0 || i.list == -1
                              select i)
                        .ToList();
                foreach (var image in images)
                    image.Delete();

                // AcceptChanges removes the deleted rows for good; the Image rows are committed on
                // their own before the other tables are handled.
                Commit();

                // The same deletion of list 0 and -1 rows is applied to the ticker, sponsor logo,
                // distributor logo, hotspot and position tables, with one commit at the end.
                var lts = (from i in this.db.LiveTicker
                           where i.list == 0 || i.list == -1
                           select i)
                        .ToList();
                foreach (var ticker in lts)
                    ticker.Delete();

                var sps = (from i in this.db.Sponsor_logo
                           where i.list == 0 || i.list == -1
                           select i)
                        .ToList();
                foreach (var sponsor in sps)
                    sponsor.Delete();

                var dis = (from i in this.db.Distributor_Logo
                           where i.list == 0 || i.list == -1
                           select i)
                        .ToList();
                foreach (var distributor in dis)
                    distributor.Delete();

                var hot = (from i in this.db.Hotspots
                           where i.list == 0 || i.list == -1
                           select i)
                        .ToList();
                foreach (var hotspot in hot)
                    hotspot.Delete();

                var pos = (from i in this.db.Position
                           where i.list == 0 || i.list == -1
                           select i)
                        .ToList();
                foreach (var position in pos)
                    position.Delete();

                Commit();
            }

            // Set after the lock is released; while it stays true, later calls return at once.
            removedStorageListInfo = true;
        }

        //move all data from the current list
        protected void MoveDataFromCurrentList()
        {
            // Retags list 1 rows as list 0 in the six tables; called after
            // RemoveNotCurrentListData, so the old list 0 rows are already gone.
            if (db == null)
                return;

            lock (thisLock)
            {
                // Only a column value changes, no rows are added or removed, so the query can be
                // enumerated lazily while its rows are edited.
                var images = from i in this.db.Image
                             where i.list == 1
                             select i;
                foreach (var image in images)
                    image.list = 0;

                var lts = from i in this.db.LiveTicker
                          where i.list == 1
                          select i;
                foreach (var ticker in lts)
                    ticker.list = 0;

                var sps = from i in this.db.Sponsor_logo
                          where i.list == 1
                          select i;
                foreach (var sponsor in sps)
                    sponsor.list = 0;

                var dis = from i in this.db.Distributor_Logo
                          where i.list == 1
                          select i;
                foreach (var distributor in dis)
                    distributor.list = 0;

                var hot = from i in this.db.Hotspots
                          where i.list == 1
                          select i;
                foreach (var hotspot in hot)
                    hotspot.list = 0;

                var pos = from i in this.db.Position
                          where i.list == 1
                          select i;
                foreach (var position in pos)
                    position.list = 0;

                // One AcceptChanges commits the retagging in every table.
                Commit();
            }
        }

        /// <summary>
        /// Saves the working set to the XML file as it stands, without any list promotion.
        /// </summary>
        public void SaveDBCurrentState()
        {
            lock (thisLock)
            {
                if (dbStorage != null)
                    dbStorage.Dispose();

                if (db != null)
                {
                    // Pending changes are accepted first so nothing is left marked added, modified
                    // or deleted in db once it is on disk.
                    Commit();
                    db.WriteXml(dbPath);
                }
            }
        }

        /// <summary>
        /// Promotes the current list to the stored list, writes the file, then reloads dbStorage
        /// from it, all under one lock so no other caller sees the tables mid-change.
        /// </summary>
        public void RestoreDB()
        {
            lock (thisLock)
            {
                // stored false reads CurrentListData, and ignore_exit true keeps
                // ImageViewer.doExit from cutting the read short.
                var storedListData = this.GetSSVRData(null, false, true);
                System.Diagnostics.Trace.TraceInformation("Restoring DB", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());

                // Needs at least two current-list entries; with zero or one, the tables and file
                // are left as they are and only dbStorage is reloaded.
                if (db != null && storedListData != null && storedListData.Count > 1)
                {
                    // Step order: empty the stored list, delete old list 0 and -1 rows, retag list
                    // 1 rows to 0, append the saved current entries as stored entries, empty the
                    // current list. Example: 3 current and 5 stored entries end as 3 stored and 0
                    // current.
                    this.db.StoredListData.Clear();
                    // Does nothing if removedStorageListInfo is already true, e.g. after an
                    // earlier RestoreDB; the retagging below still runs, and rows already at 0
                    // stay beside the retagged ones.
                    RemoveNotCurrentListData();
                    Commit();
                    this.MoveDataFromCurrentList();
                    // id null appends every entry, and ignore_exit true keeps the exit flag from
                    // stopping the copy partway.
                    this.StoreSSVRData(null, storedListData, true);
                    this.db.CurrentListData.Clear();
                    Commit();
                    // The file is written here only when the promotion ran.
                    this.db.WriteXml(dbPath); 


                    System.Diagnostics.Trace.TraceInformation("DB Restored", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
                }

                // dbStorage is rebuilt from the file on disk, so after a promotion readers using
                // list 0 see the new stored list.
                if (dbStorage != null)
                {
                    dbStorage.Dispose();
                    dbStorage = new AlvebexDataSet();

                    // Recomputed from the registry, so a changed DataDir value moves later saves
                    // to the new location.
                    dbPath = Path.GetFullPath(GetDataPath() + "\\AlveBexDB.xml");

                    try
                    {
                        dbStorage.ReadXml(dbPath);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                        if (e.InnerException != null)
                            System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
                    }
                }
            }
        }


        /// <summary>
        /// With disposing true, repeats RestoreDB's promotion, then saves and releases both data
        /// sets; with false only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                System.Diagnostics.Trace.TraceInformation("END {0} {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());

                lock (thisLock)
                {
                    var storedListData = this.GetSSVRData(null, false, true);

                    // Same two-entry threshold and step order as RestoreDB, but the file is
                    // written once below whether or not the promotion ran.
                    if (db != null && storedListData != null && storedListData.Count > 1)
                    {
                        this.db.StoredListData.Clear();

                        RemoveNotCurrentListData();
                        Commit();

                        this.MoveDataFromCurrentList();
                        this.StoreSSVRData(null, storedListData, true);
                        this.db.CurrentListData.Clear();
                        Commit();

                        System.Diagnostics.Trace.TraceInformation("END_2{0} {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
                    }

                    if (db != null)
                    {
                        Commit();
                        db.WriteXml(dbPath);
                        db.Dispose();
                    }

                    if (dbStorage != null)
                        dbStorage.Dispose();
                }
            }
            // Set only after saving, because Commit returns false once disposed is true and would
            // skip the commits above.
            disposed = true;
        }

        //function for storing the Application settings in the DB
        public bool StoreAppSettings(int version, ApplicationSettings appSettings)
        {
            // Starts true, so a null appSettings or db returns true with nothing stored; only a
            // thrown exception gives false.
            bool res = true;

            if (appSettings != null && db != null)
            {
                try
                {
                    lock (thisLock)
                    {
                        // The typed finder looks the row up by its key, the Version column.
                        var appRow = db.ApplicationSettings.FindByVersion(version);

                        if (appRow != null)
                        {
                            // The existing row is filled from appSettings, then its values are
                            // loaded back with OverwriteChanges, which replaces both current and
                            // original values of the row with the same key.
                            var tableData = CustomMapper.AutoMapperCustom.MapAppTypes<ApplicationSettings>(appRow, appSettings);

                            // BeginLoadData suspends notifications, index upkeep and constraints
                            // during the load; EndLoadData turns them back on.
                            db.ApplicationSettings.BeginLoadData();
                            db.ApplicationSettings.LoadDataRow(tableData.ItemArray, LoadOption.OverwriteChanges);
                            db.ApplicationSettings.EndLoadData();
                        }
                        else
                        {
                            var newRow = db.ApplicationSettings.NewRow();
                            var tableData = CustomMapper.AutoMapperCustom.MapAppTypes<ApplicationSettings>(newRow, appSettings);

                            // Version is set after mapping, so the key is the version argument
                            // whatever the mapper put in that column.
                            tableData["Version"] = version;
                            db.ApplicationSettings.Rows.Add(tableData);
                        }
                        Commit();
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                    if (e.InnerException != null)
                        System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);

                    res = false;
                }
            }

            return res;
        }


        //function for loading the Application settings from the DB
        public ApplicationSettings LoadAppSettings(int version)
        {
            ApplicationSettings AppData = null;
            AlvebexDataSet.ApplicationSettingsRow appRow = null;
            AlvebexDataSet dbCurrent = null;


            // list 0 reads dbStorage, the loaded copy, so settings stored into db afterwards are
            // not seen until dbStorage is reloaded.
            if (this.list == 0)
                dbCurrent = this.dbStorage;
            else
                dbCurrent = this.db;

            if (dbCurrent == null)
                return null;

            try
            {
                lock (thisLock)
                {
                    appRow = dbCurrent.ApplicationSettings.FindByVersion(version);

                    if (appRow != null)
                        AppData = CustomMapper.AutoMapperCustom.MapAppTypes<AlvebexDataSet.ApplicationSettingsRow, ApplicationSettings>(appRow);
                }

                // With no row for this version, a default object is returned: Duration true,
                // CameraMode 0, empty activation code, CameraDurationTime 20, StorageLimit 4,
                // TransitionTime 1.
                if (appRow == null)
                {
                    AppData = new ApplicationSettings();
                    AppData.Duration = true;
                    AppData.CameraMode = 0;
                    AppData.ActivationCode = "";
                    AppData.CameraDurationTime = 20;
                    AppData.StorageLimit = 4;
                    AppData.TransitionTime = 1;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                if (e.InnerException != null)
                    System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);
            }

            // Null after an exception, since AppData is only set by the mapping or by the
            // defaults.
            return AppData;
        }


        //insert a table row in the DB
        public bool StoreTableData<TTableClass>( ref long id, TTableClass tableData, DataTable dbTable, string colName = "")
        {
            DataRow tableRow = null;
            bool res = true;

            // Returns false with nothing stored when disposed, without a working set, or given a
            // null table or data.
            if (this.disposed || db == null || dbTable == null || tableData == null)
                return false;


            // long.MaxValue marks that no id was supplied; otherwise the given id is written into
            // colName before the row is added.
            if (id != long.MaxValue)
            {
                lock (thisLock)
                {
                    // NewRow only makes a detached row with the table's schema and defaults;
                    // nothing is in the table until Rows.Add.
                    tableRow = dbTable.NewRow();
                }
                try
                {
                    tableRow = CustomMapper.AutoMapperCustom.MapAppTypes<TTableClass>(tableRow, tableData, true);

                    //Insert Into Table                                              
                    lock (thisLock)
                    {
                        if (!string.IsNullOrEmpty(colName))
                            tableRow[colName] = id;
                        dbTable.Rows.Add(tableRow);

                        // Read back after Add so the caller sees the value the column holds once
                        // inserted; the cast needs an Int64 column, otherwise the exception is
                        // caught and false returned.
                        if (!string.IsNullOrEmpty(colName))
                            id = (long)tableRow[colName];

                        Commit();
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                    if (e.InnerException != null)
                        System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);

                    // Errors are traced and reported to the caller only through the false result.
                    res = false;
                }
            }
            else
            {
                lock (thisLock)
                {
                    tableRow = dbTable.NewRow();
                }
                try
                {
                    // Here colName also goes to the mapper, and after Add the value the row ended
                    // up with, for example one the column generates on insert, is returned through
                    // ref id.
                    tableRow = CustomMapper.AutoMapperCustom.MapAppTypes<TTableClass>(tableRow, tableData, true, colName);

                    //Insert Into Table
                    lock (thisLock)
                    {
                        dbTable.Rows.Add(tableRow);

                        if (!string.IsNullOrEmpty(colName))
                            id = (long)tableRow[colName];

                        Commit();
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                    if (e.InnerException != null)
                        System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);

                    res = false;
                }

            }


            return res;
        }

        //insert or update a table row in the DB
        public bool StoreTableData<TTable, TTableRow, TTableClass>(System.Nullable<long> id, TTableClass tableData, TTable dbTable, string lookupMethod = "ID")
            where TTable : DataTable
            where TTableRow : DataRow
        {
            // Updates the row whose key equals id, or inserts one if none matches; a null id does
            // nothing and returns true.
            bool res = true;

            if (this.disposed || db == null || tableData == null || dbTable == null)
                return false;

            if (id != null)
            {
                System.Reflection.MethodInfo findMethod;

                // The typed table's finder is looked up by name: lookupMethod "ID" finds FindByID;
                // an empty string uses the first primary key column instead, so a key column
                // Version gives FindByVersion.
                if (lookupMethod != "")
                    findMethod = dbTable.GetType().GetMethod("FindBy" + lookupMethod);
                else
                {
                    lookupMethod = dbTable.PrimaryKey[0].ColumnName;
                    findMethod = dbTable.GetType().GetMethod("FindBy" + lookupMethod);
                }

                // If no such method exists nothing is stored and the result is still true.
                if (findMethod != null)
                {
                    // Boxing a nullable that has a value gives a boxed long, which fits a finder
                    // taking a long.
                    object[] toLookup = { id };

                    TTableRow tableRow;
                    lock (thisLock)
                    {
                        tableRow = (TTableRow)findMethod.Invoke(dbTable, toLookup);
                    }

                    try
                    {
                        lock (thisLock)
                        {
                            // lookupMethod doubles as the key column name; the new row stays
                            // detached and only supplies values for LoadDataRow.
                            if (tableRow == null)
                            {
                                tableRow = (TTableRow)dbTable.NewRow();
                                tableRow[lookupMethod] = id;
                            }
                        }

                        var newRow = CustomMapper.AutoMapperCustom.MapAppTypes<TTableClass>(tableRow, tableData, true, lookupMethod);
                        lock (thisLock)
                        {
                            dbTable.BeginLoadData();
                            // LoadDataRow finds the row whose primary key matches ItemArray and
                            // overwrites it, or adds a new row when none matches, so one call
                            // covers update and insert.
                            dbTable.LoadDataRow(newRow.ItemArray, LoadOption.OverwriteChanges);
                            dbTable.EndLoadData();
                            Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                        if (e.InnerException != null)
                            System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);

                        res = false;
                    }
                }
            }

            return res;
        }


        //Get the Camera List
        public List<Data> GetSSVRData(System.Nullable<long> id, bool stored = true, bool ignore_exit = false)
        {
            List<Data> dataList = new List<Data>();


            // Null only without a working set; a non-null id returns an empty list, since only the
            // id == null case is handled.
            if (db == null)
                return null;

            if (id == null)
            {
                // stored true reads StoredListData, false reads CurrentListData; each row is
                // mapped to a Data object.
                if (stored)
                {
                    lock (thisLock)
                    {
                        foreach (var sv in db.StoredListData)
                        {
                            // Unless ignore_exit is set, a raised ImageViewer.doExit stops the
                            // loop and returns only the rows read so far.
                            if (!ignore_exit && LorveLin.Controls.ImageViewer.doExit)
                                break;

                            var data = CustomMapper.AutoMapperCustom.MapAppTypes<AlvebexDataSet.StoredListDataRow, Data>(sv);
                            // ID is copied from the ID column after mapping, so it always equals
                            // the row's own value.
                            data.ID = (long)sv["ID"];

                            dataList.Add(data);
                        }
                    }
                }
                else
                {
                    lock (thisLock)
                    {
                        foreach (var sv in db.CurrentListData)
                        {
                            if (!ignore_exit && LorveLin.Controls.ImageViewer.doExit)
                                break;

                            var data = CustomMapper.AutoMapperCustom.MapAppTypes<AlvebexDataSet.CurrentListDataRow, Data>(sv);
                            data.ID = (long)sv["ID"];

                            dataList.Add(data);
                        }
                    }
                }
            }
            return dataList;
        }

        //Get the camera list count
        private int GetElementCount()
        {
            AlvebexDataSet dbCurrent = null;
            int elemCount;

            // Counts the list the list field points at: StoredListData of dbStorage for 0,
            // CurrentListData of db otherwise; -1 when that set is null.
            if (this.list == 0)
                dbCurrent = this.dbStorage;
            else
                dbCurrent = this.db;


            if (dbCurrent != null)
            {
                lock (thisLock)
                {
                    if (this.list == 0)
                        elemCount = dbCurrent.StoredListData.Count;
                    else
                        elemCount = dbCurrent.CurrentListData.Count;
                }
            }
            else
                return -1;


            return elemCount;
        }

        public bool StoreSSVRData(System.Nullable<long> id, List<Data> listData, bool ignore_exit = false)
        {

            bool res = true;
            System.Data.DataRow newRow;

            // Returns false when disposed, without a working set, or with a null list.
            if (disposed || db == null || listData == null)
                return false;

            // Only id null is handled; any other id returns true with nothing stored.
            if (id == null)
            {
                foreach (var sp in listData)
                {
                    // A raised exit flag ends the loop early, and the result stays true unless an
                    // earlier entry failed.
                    if (!ignore_exit && LorveLin.Controls.ImageViewer.doExit)
                        break;

                    newRow = null;
                    lock (thisLock)
                    {
                        newRow = db.StoredListData.NewRow();
                    }

                    try
                    {

                        // "ID" is passed to the mapper; this method never sets the ID column
                        // itself.
                        newRow = CustomMapper.AutoMapperCustom.MapAppTypes<Data>(newRow, sp, true, "ID");
                        lock (thisLock)
                        {
                            db.StoredListData.Rows.Add(newRow);

                            // Each row is committed on its own, so when one entry fails the rows
                            // added before it stay and the loop goes on.
                            Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                        if (e.InnerException != null)
                            System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);

                        res = false;
                    }
                }
            }
            return res;
        }

        //commit the new data table
        public bool Commit()
        {
            bool res = true;

            // Returns false without committing once disposed or with no working set.
            if (this.disposed || db == null)
                return false;

            try
            {
                lock (thisLock)
                {
                    // AcceptChanges marks every added and modified row of db unchanged and drops
                    // deleted rows for good; dbStorage is not touched.
                    db.AcceptChanges();
                }

            }
            catch (Exception e)
            {
                // Failures are traced and turned into a false result.
                System.Diagnostics.Trace.TraceError("Exception =  {0}  {1}\n", e.Message, e.StackTrace);

                if (e.InnerException != null)
                    System.Diagnostics.Trace.TraceError("Inner Exception =  {0} {1}\n", e.InnerException.Message, e.InnerException.StackTrace);

                res = false;
            }
            return res;
        }

        /// <summary>
        /// Returns the first image row whose WebImageID matches and whose list column equals the
        /// chosen list, or null when none does.
        /// </summary>
        public ImageData GetImageData(long imageID, int param_list = -1)
        {
            var imageData = default(ImageData);
            AlvebexDataSet dbCurrent = null;
            List<AlvebexDataSet.ImageRow> imageRow = null;

            // -1 means use the list field: with list 1, db is searched for rows with list 1; an
            // explicit 0 searches dbStorage for rows with list 0.
            if (param_list != -1)
            {
                if (param_list == 0)
                    dbCurrent = this.dbStorage;
                else
                    dbCurrent = this.db;
            }
            else
            {
                if (this.list == 0)
                    dbCurrent = this.dbStorage;
                else
                    dbCurrent = this.db;

                // Replaced so the query filters on the same list the data set was chosen by.
                param_list = this.list;
            }

            if (dbCurrent == null)
                return null;


            lock (thisLock)
            {
                imageRow = (from i in dbCurrent.Image
                            where i.WebImageID == imageID && i.list == param_list
                            select i)
                    .ToList();

                // With several matches only the first in table order is mapped.
                if (imageRow != null && imageRow.Count > 0)
                    imageData = CustomMapper.AutoMapperCustom.MapAppTypes<AlvebexDataSet.ImageRow, ImageData>(imageRow[0]);
            }

            return imageData;
        }

        /// <summary>
        /// Looks in the images folder for a file named by the id alone with no extension, e.g. id
        /// 42 gives MainDir\Images\42; the registry is read on each call.
        /// </summary>
        protected bool FileExists(long id)
        {
            string dataPath = GetImagesPath();
            string localPath = dataPath + id.ToString();

            return System.IO.File.Exists(localPath);
        }
    }
}
