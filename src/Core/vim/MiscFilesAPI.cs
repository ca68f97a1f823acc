/*
 * Keeps a project's miscellaneous items (screenshots, tracks, sheets and views) in two layers and
 * moves changes between them and a remote service. The outer singleton holds Project.MiscFileItem
 * wrappers for callers. Its nested Cache holds the serialized SMiscFileItem records, a log of
 * pending operations and the sheets description, and persists them through a Storage backend: an
 * inert base, a project-archive store or a folder store. Each local edit goes through
 * beginOperation, where the Cache applies and logs it, the Web object sends it, and endOperation
 * updates both layers, answers the caller and raises events. UploadChanges replays the log, and
 * SyncList merges server lists per file type, queueing requests while one runs; OpenProject must
 * come first and CloseProject clears everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

using ralveto;
using amazon.lib;
using FileType = ralveto.Project.FileType;

namespace vim
{
    /// <summary>
    /// Process-wide entry point reached through Instance. It owns one Cache and one Web object and
    /// keeps its own wrapper list in step with the cache records by Key.
    /// </summary>
    public class MiscFilesAPI
    {
        /// <summary>
        /// Default remote layer with no connection. Every request reports NoConnections and
        /// MiscfileOperationEnabled reports Offline, so uploads stop at once and syncs are queued
        /// until SetWebAPI installs a subclass that overrides these virtual methods.
        /// </summary>
        public class Web
        {
            /// <summary>
            /// Answers synchronously, so RequestItem's completion code runs before
            /// Request_DownloadFile returns.
            /// </summary>
            public virtual void Request_DownloadFile(string url, string outputFileName, Action<Result> answer)
            {
                if (answer != null)
                    answer(Result.NoConnections);
            }

            public virtual Result MiscfileOperationEnabled()
            {
                return Result.Offline;
            }
            /// <summary>
            /// Answers synchronously with the same operation object, so with this class
            /// endOperation runs inside beginOperation.
            /// </summary>
            public virtual void MiscFileOperationExec(SMiscFileOperation op, Action<Result, SMiscFileOperation> answer)
            {
                if (answer != null)
                    answer(Result.NoConnections, op);
            }
        }
        private Web web = new Web();
        /// <summary>
        /// The single live cache. GetItemsCacheCopy and SetItemsCache copy item lists into and out
        /// of it rather than replacing the object.
        /// </summary>
        private Cache cache = new Cache();

        /// <summary>
        /// Local record of a project's items, pending log and sheets description, together with the
        /// storage it reads and writes. The changed bit mask decides whether save does anything,
        /// and SetCacheChanged reports each bit that flips to the singleton's OnCacheChanged.
        /// </summary>
        public class Cache
        {
            private const string prefix = ".files";

            /// <summary>
            /// Sheets description. checkSheets loads it from the project archive, OperationComplete
            /// replaces it with newer server data, and save writes it to folder storage. It is null
            /// when the project has none.
            /// </summary>
            public SSheets sheets;

            /// <summary>
            /// Base backend whose methods do nothing and return null. OpenProject uses it as is
            /// when no working folder is set, and Flush then returns before saving.
            /// </summary>
            public class Storage
            {
                /// <summary>
                /// Lock that load and GetItemFile hold while reading entries; ZipStorage overrides
                /// it with the project storage's lock.
                /// </summary>
                public virtual object UpdateMonitor { get { return updateMonitor; } }
                public virtual List<string> GetItemsDirs() { return null; }
                public virtual Stream OpenEntry(string path, bool item = false) { return null; }
                public virtual Stream OpenEntry(string path, out DateTime dt, bool item = false) { dt = default(DateTime); return null; }
                public virtual void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null) { }
                public virtual void DeleteDir(string path) { }
                public virtual void CommitUpdates() { }

                protected object updateMonitor = new object();
            }
            /// <summary>
            /// Keeps entries as plain files under folder_path/bucketName/. OpenProject and
            /// MoveToCloud make it the active store for cloud projects.
            /// </summary>
            public class FolderStorage : Storage
            {
                /// <summary>
                /// Root of all folder caches, shared by every instance. When it is empty,
                /// OpenProject, Flush, GetItemFile and SaveItem treat the cache as disabled.
                /// </summary>
                public static string folder_path { get; set; }
                public static void SetWorkingFolder(string projectsWorkingFolder)
                {
                    // For example, a working folder of /work gives /work/.files_cache.
                    folder_path = System.IO.Path.Combine(projectsWorkingFolder, ".files_cache");
                }

                /// <summary>
                /// Ends with the directory separator, as set in the constructor, so callers append
                /// relative paths by plain concatenation.
                /// </summary>
                public string project_folder_path;
                public override List<string> GetItemsDirs() { return null; }
                /// <summary>
                /// Delegates to the dated overload and discards the date.
                /// </summary>
                public override Stream OpenEntry(string path, bool item = false)
                {
                    DateTime dt;
                    return OpenEntry(path, out dt, item);
                }
                public override Stream OpenEntry(string path, out DateTime date, bool item = false)
                {
                    Stream result = null;
                    date = default(DateTime);
                    try
                    {
                        // An item is stored as a file named item inside its own directory.
                        string file_path = item ? Path.Combine(path, "item") : path;
                        // A path that already exists as given, or is rooted, is used directly;
                        // otherwise it is resolved under the bucket folder. For example, log
                        // becomes project_folder_path + log. The existence check is made against
                        // the process's current directory.
                        string full_path = (File.Exists(file_path) || Path.IsPathRooted(path)) ? file_path : Path.GetFullPath(project_folder_path + file_path);
                        if (File.Exists(full_path))
                        {
                            // Opened read-only; the caller owns and disposes the returned stream.
                            result = new FileStream(full_path, FileMode.Open, FileAccess.Read);
                            date = new FileInfo(full_path).LastWriteTime;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error is logged and yields null, the same result as a missing file.
                        Log.Write("Failed FolderStorage.OpenEntry : '{0}'", ex.Message);
                    }
                    return result;
                }
                /// <summary>
                /// Overwrites the file at full_path, creating its directory first. The file gets
                /// the whole of stream and then whatever writeFunc writes. Either may be null; with
                /// both null the file is left empty, because FileMode.Create truncates it. Failures
                /// are only logged.
                /// </summary>
                static public void DoReplaceEntry(string full_path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null)
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(full_path);
                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);
                        using (FileStream fileStream = new System.IO.FileStream(full_path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            if (stream != null)
                            {
                                // Rewinds so that a MemoryStream just filled by a serializer is
                                // copied from its start; addViewpoint relies on this.
                                if (stream.CanSeek)
                                    stream.Seek(0, SeekOrigin.Begin);
                                StreamUtils.Copy(stream, fileStream, new byte[56636]);
                                // The source stream is closed only when asked. save passes true
                                // together with a null stream, so there it has no effect.
                                if (disposeStream)
                                    stream.Dispose();
                            }
                            if (writeFunc != null)
                                writeFunc(fileStream);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Failed FolderStorage.DoReplaceEntry : '{0}'", ex.Message);
                    }
                }
                public override void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null)
                {
                    // Paths are relative to the bucket folder. Because project_folder_path ends in
                    // a separator, no Path.Combine is needed.
                    DoReplaceEntry(project_folder_path + path, stream, disposeStream, writeFunc);
                }
                /// <summary>
                /// Removes whatever is at the path, a single file or a whole directory tree. An
                /// empty path names the bucket folder itself, so that folder is removed.
                /// </summary>
                public override void DeleteDir(string path)
                {
                    try
                    {
                        string full_path = project_folder_path + path;
                        if (File.Exists(full_path))
                            File.Delete(full_path);
                        if (Directory.Exists(full_path))
                            Directory.Delete(full_path, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Failed FolderStorage.DeleteDir : '{0}'", ex.Message);
                    }
                }
                /// <summary>
                /// folder_path must already be set through SetWorkingFolder. For example, bucket b1
                /// under /work/.files_cache gives /work/.files_cache/b1/.
                /// </summary>
                public FolderStorage(string bucketName)
                {
                    project_folder_path = Path.Combine(folder_path, bucketName) + Path.DirectorySeparatorChar;
                }
            }
            /// <summary>
            /// Store backed by the project archive. Entries other than items live under the
            /// markers_folder prefix. Items are not read as files: OpenEntry builds them from the
            /// project's item info.
            /// </summary>
            public class ZipStorage : Storage
            {
                public ralveto.Project project;
                /// <summary>
                /// Returns the lock of the project's own storage, so project must be set while this
                /// is read.
                /// </summary>
                public override object UpdateMonitor
                {
                    get
                    {
                        return project.storage.UpdateMonitor;
                    }
                }
                /// <summary>
                /// Builds a random file name in a fixed subfolder of the system temp directory,
                /// creating that folder if needed, and records the name in tmpFilePaths for
                /// CleanupTempFiles.
                /// </summary>
                private string RegisterTempFilePath()
                {
                    string tmpFilespath = Path.GetTempPath();
                    tmpFilespath = Path.Combine(tmpFilespath, "Daltalia");
                    tmpFilespath = Path.Combine(tmpFilespath, "Cloud");
                    DirectoryInfo dirInfo = new DirectoryInfo(tmpFilespath);
                    if (!dirInfo.Exists)
                        dirInfo.Create();
                    tmpFilespath = Path.Combine(tmpFilespath, Path.GetRandomFileName());
                    tmpFilePaths.Add(tmpFilespath);
                    return tmpFilespath;
                }
                /// <summary>
                /// Deletes each recorded temp file. Any exception ends the loop and is swallowed,
                /// and the recorded list is kept.
                /// </summary>
                private void CleanupTempFiles()
                {
                    try
                    {
                        foreach (string tmpPath in tmpFilePaths)
                        {
                            File.Delete(tmpPath);
                        }
                    }
                    catch { }
                }

                /// <summary>
                /// Prefix for every entry ReplaceEntry writes and for bare names read by OpenEntry;
                /// for example, log is stored as ..files/log in the archive.
                /// </summary>
                private string markers_folder = "..files/";
                private List<string> tmpFilePaths = new List<string>();

                public ZipStorage(ralveto.Project project)
                {
                    this.project = project;
                }

                /// <summary>
                /// Lists one item path for each file the project reports for four file types, in
                /// type order. The dictionary only filters out repeated paths. load then opens each
                /// path with the item flag set.
                /// </summary>
                public override List<string> GetItemsDirs()
                {
                    List<string> lst = new List<string>();
                    Dictionary<string, string> added = new Dictionary<string, string>();
                    var types = new FileType[] { FileType.Screenshot, FileType.Track, FileType.Sheets, FileType.Views };
                    foreach (var typ in types)
                    {
                        var lst2 = project.GetFilesList(typ);
                        foreach (var s in lst2)
                        {
                            var p = Project.MakeItemPath(typ, s, Project.IsNeedThumb(typ));
                            if (!added.ContainsKey(p))
                            {
                                lst.Add(p);
                                added.Add(p, p);
                            }
                        }
                    }
                    return lst;
                }
                public bool ExistEntry(string path)
                {
                    return project.IsEntryExist(markers_folder + path);
                }
                public override Stream OpenEntry(string path, bool isItem = false)
                {
                    DateTime dt;
                    return OpenEntry(path, out dt, isItem);
                }
                /// <summary>
                /// For an item, the last path segment is taken as the guid and the type is read
                /// from the path. The project's info for that item is serialized into a fresh,
                /// rewound MemoryStream and dated with the archive entry's time, or with the
                /// default date when no such entry exists. Null is returned when the project knows
                /// no such item.
                /// </summary>
                public override Stream OpenEntry(string path, out DateTime date, bool isItem = false)
                {
                    date = default(DateTime);
                    if (isItem)
                    {
                        string entryPath = path;

                        string guid = Path.GetFileName(entryPath);
                        Project.MiscFileItem it;
                        var typ = Project.GetTypeFromPath(entryPath);
                        project.getItemInfoByGuid(guid, typ, out it);
                        if (it != null)
                        {
                            var entry = project.GetEntry(entryPath);
                            DateTime dateTime;
                            if (entry == null)
                                dateTime = default(DateTime);
                            else
                                dateTime = entry.DateTime;
                            var si = it.create(dateTime);
                            date = dateTime;
                            MemoryStream memoryStream = new MemoryStream();
                            SMiscFileItem.Serialize(memoryStream, si);
                            memoryStream.Position = 0;
                            return memoryStream;
                        }
                        else
                            return null;
                    }
                    else
                    {
                        // A bare name such as id or log is looked up under markers_folder. A path
                        // with a directory part is read from the archive as given.
                        if (String.IsNullOrEmpty(Path.GetDirectoryName(path)))
                            path = markers_folder + path;
                        return project.GetFileStream(path, out date);
                    }
                }
                public override void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null)
                {
                    // Every write goes under markers_folder, whatever the path.
                    project.ReplaceFileInZIP(markers_folder + path, stream, null, disposeStream, writeFunc);
                }
                /// <summary>
                /// Does nothing; save still calls it for each deleted item.
                /// </summary>
                public override void DeleteDir(string path)
                {
                }
                public override void CommitUpdates()
                {
                    project.FlushAndSave();
                }
            }

            /// <summary>
            /// Replaces this cache's items and pending deletions with those of _other, sharing the
            /// same SMiscFileItem objects, and marks the cache changed so the next save runs. The
            /// log, sheets, storage and cacheId are left unchanged. A key that appears twice in
            /// _other's list makes itemsMap.Add throw.
            /// </summary>
            public void CopyItemsFrom(Cache _other)
            {
                itemsDeleted.Clear();
                itemsList.Clear();
                itemsMap.Clear();
                foreach (var item in _other.itemsDeleted)
                {
                    itemsDeleted.Add(item);
                }
                foreach (var item in _other.itemsList)
                {
                    itemsList.Add(item);
                    itemsMap.Add(item.Key, item);
                }
                // Any nonzero value makes Changed report true until save clears it.
                changed = 192;
            }
            /// <summary>
            /// Identity of a local project's folder cache. When the archive is the active store,
            /// its guid names the subfolder of folder_path that holds extracted item and view
            /// files.
            /// </summary>
            public SMarkerCacheId cacheId { get; private set; }

            public bool Changed { get { return changed > 0; } }
            private void ClearChanged()
            {
                changed = 0;
            }
            /// <summary>
            /// Keeps one bit per file type in changed, with the bit number equal to the type's enum
            /// value. OnCacheChanged is raised only when a bit actually flips, so two calls with b
            /// true for the same type raise it once. While projectSavingInProcess is set, every
            /// call is ignored.
            /// </summary>
            public void SetCacheChanged(SMiscFileOperation.FileType typ, bool b, String msg = null)
            {
                if (projectSavingInProcess)
                    return;

                int type = (1 << (int)typ);
                bool fired = false;
                if (b)
                {
                    if ((changed & type) == 0)
                    {
                        changed |= type;
                        fired = true;
                    }
                }
                else
                {
                    if ((changed & type) != 0)
                    {
                        changed &= ~type;
                        fired = true;
                    }
                }
                if (fired)
                {
                    // Goes through the singleton Instance, so a cache made by GetItemsCacheCopy
                    // also raises the singleton's event.
                    if (MiscFilesAPI.Instance.OnCacheChanged != null)
                        MiscFilesAPI.Instance.OnCacheChanged(b, typ, msg);
                }
            }

            /// <summary>
            /// Only sheets and viewpoints map to a specific type; every other value maps to
            /// Unknown.
            /// </summary>
            private SMiscFileOperation.FileType TypeEnumToSFileType(SMiscFileItem.TypeEnum t)
            {
                switch (t)
                {
                    case SMiscFileItem.TypeEnum.Sheet:
                        return SMiscFileOperation.FileType.Sheets;
                    case SMiscFileItem.TypeEnum.Viewpoint:
                        return SMiscFileOperation.FileType.Views;
                    default:
                        break;
                }
                return SMiscFileOperation.FileType.Unknown;
            }

            private void SetCacheChanged(SMiscFileItem.TypeEnum typ, bool b, String msg = null)
            {
                SetCacheChanged(TypeEnumToSFileType(typ), b, msg);
            }

            /// <summary>
            /// Local id of the home view. It is read from the project parameters on open, and
            /// updated by SetHomeViewpoint operations and by GetChanges replies that name a
            /// belbevik_id.
            /// </summary>
            public String HomeViewPointId { get; private set; }

            /// <summary>
            /// Null unless the active store is a FolderStorage.
            /// </summary>
            public Storage folderStorage { get { return storage as FolderStorage; } }

            /// <summary>
            /// itemsMap and itemsList always hold the same records, keyed by Key; every add and
            /// remove in this class updates both.
            /// </summary>
            private Dictionary<string, SMiscFileItem> itemsMap = new Dictionary<string, SMiscFileItem>();
            private List<SMiscFileItem> itemsList = new List<SMiscFileItem>();
            /// <summary>
            /// Records removed since the last save. save passes them to the project, deletes their
            /// files and then clears the list.
            /// </summary>
            private List<SMiscFileItem> itemsDeleted = new List<SMiscFileItem>();
            /// <summary>
            /// Local operations not yet confirmed by the server, persisted as the log entry.
            /// UploadChanges replays them and OperationComplete removes each one that finishes.
            /// </summary>
            private SMiscFileOperations log = new SMiscFileOperations();

            /// <summary>
            /// The active store. For a cloud project it becomes a FolderStorage, while storageZip
            /// keeps the archive for reading views, sheets and the id.
            /// </summary>
            private Storage storage;
            private ZipStorage storageZip;
            private ProjectReference projectReference = null;

            private int changed = 0;

            /// <summary>
            /// Public flag; while true, SetCacheChanged ignores all calls.
            /// </summary>
            public bool projectSavingInProcess = false;

            /// <summary>
            /// Makes the next save write the id entry even when no type bit is set.
            /// </summary>
            private bool bSaveCacheId;

            /// <summary>
            /// Reads every item the store lists and then the log entry, holding the store's lock
            /// throughout. An item that fails to deserialize, or whose key is already present, is
            /// logged and skipped. A log that fails to load leaves the previous log in place.
            /// FolderStorage lists no items, so for it only the log is read.
            /// </summary>
            private void load()
            {
                lock (storage.UpdateMonitor)
                {
                    List<string> lst = storage.GetItemsDirs();
                    if (lst != null)
                        foreach (string s in lst)
                        {
                            try
                            {
                                using (Stream item = storage.OpenEntry(s, true))
                                {
                                    if (item != null)
                                    {
                                        SMiscFileItem si = SMiscFileItem.Deserialize(item);
                                        itemsMap.Add(si.Key, si);
                                        itemsList.Add(si);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write("FAILED MiscFilesCache.OpenEntry {0}", ex.ToString());
                            }
                        }
                    Log.Write("load {0}, total items : {1}", storage, itemsList.Count);
                    try
                    {
                        Stream log_in = storage.OpenEntry("log");
                        if (log_in != null)
                        {
                            using (log_in)
                                log = SMiscFileOperations.Deserialize(log_in);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Open log failed : {0}", ex.Message);
                    }
                }
            }

            /// <summary>
            /// Runs only when a type bit is set or the id must be written. The steps are: push
            /// items and deletions to the open project, delete files of removed items, write the
            /// sheets description (folder store only), the log and the id, then commit. The archive
            /// is committed separately only when it is not the active store and the project
            /// accepted the items with Ok. The changed bits are cleared last.
            /// </summary>
            private void save(bool bCommit)
            {
                if (Changed || bSaveCacheId)
                {
                    var remote_result = Result.NoChanges;

                    // The archive's project must still be attached and open. After OpenProject
                    // with keepProjectPtr false it stays null until Flush supplies one.
                    if (storageZip != null && storageZip.project != null && storageZip.project.IsOpened)
                    {
                        remote_result = storageZip.project.UpdateMiscItem(itemsList, itemsDeleted, this);
                    }

                    if (itemsDeleted.Count > 0)
                    {
                        foreach (SMiscFileItem s in itemsDeleted)
                        {
                            var fileType = Project.getFileType(s.type);
                            string path = Project.MakePath(fileType, s.Id);
                            storage.DeleteDir(path);
                        }

                        // For a local project, extracted item files live under
                        // folder_path/cacheId.guid/, so those directories are removed too; errors
                        // there are ignored.
                        if (storage is ZipStorage)
                        {
                            string folder_path = Cache.FolderStorage.folder_path + "/" + cacheId.guid + "/";
                            foreach (SMiscFileItem s in itemsDeleted)
                            {
                                string path = folder_path + s.Id;
                                try
                                {
                                    if (Directory.Exists(path))
                                        Directory.Delete(path, true);
                                }
                                catch (Exception ex)
                                {
                                    ex.ToString();
                                }
                            }
                        }
                        itemsDeleted.Clear();
                    }


                    if (sheets != null && storage is FolderStorage)
                    {
                        // With a null stream and a writeFunc, DoReplaceEntry writes only the
                        // serialized sheets.
                        storage.ReplaceEntry(Project.MakePath(Project.FileType.Sheets, SSheet.SHEETS_DESC_FILE), null, true, (stream) => { SSheets.Serialize(stream, sheets); });
                    }

                    if (log.changed)
                    {
                        // The flag is reset only after the write call, which logs its own failures
                        // rather than throwing.
                        storage.ReplaceEntry("log", null, true, (stream) => { SMiscFileOperations.Serialize(stream, log); });
                        log.changed = false;
                    }

                    if (bSaveCacheId)
                    {
                        storage.ReplaceEntry("id", null, true, (stream) => { SMarkerCacheId.Serialize(stream, cacheId); });
                        bSaveCacheId = false;
                    }

                    if (bCommit)
                    {
                        storage.CommitUpdates();

                        // The archive needs its own commit only for a cloud project, where it is
                        // not the active store.
                        if (storageZip != null && remote_result == Result.Ok && storageZip != storage)
                            storageZip.CommitUpdates();
                    }
                    ClearChanged();
                }
            }

            /// <summary>
            /// Loads the sheets description from the archive when it is present. A missing
            /// modification date falls back to the entry's time converted to UTC, which
            /// sheetDescUpdated later compares with the server's date.
            /// </summary>
            private void checkSheets()
            {
                DateTime dt;
                string entryPath = Project.MakePath(FileType.Sheets, SSheet.SHEETS_DESC_FILE);
                using (Stream stream = storageZip.OpenEntry(entryPath, out dt))
                {
                    if (stream != null)
                    {
                        sheets = SSheets.Deserialize(stream);
                        if (sheets.dateModifiedUTC == default(DateTime))
                            sheets.dateModifiedUTC = dt.ToUniversalTime();
                        sheets.synced = storageZip.project.IsSheetsSynced();
                        Log.Write("MiscFiles.Cache.checkSheets: {0} sheets at sheetDesc", sheets.sheets == null ? "NULL" : "synced:" + sheets.synced.ToString() + ", " + sheets.sheets.Count.ToString());
                        printSheet(sheets, "open project");
                    }
                }
            }

            /// <summary>
            /// Resets all state, then chooses the stores. With no working folder only the inert
            /// base Storage is used. Otherwise items are loaded from the archive when a project is
            /// given, and for a cloud project a FolderStorage for its bucket becomes active and its
            /// log is loaded. When an archive is present, the sheets, the id for local projects,
            /// and every view are read from it.
            /// </summary>
            public void OpenProject(ProjectReference projectReference, Project project, bool keepProjectPtr, double[] offset = null)
            {
                CloseProject();

                this.projectReference = projectReference;

                if (String.IsNullOrEmpty(Cache.FolderStorage.folder_path))
                    storage = new Storage();
                else
                {
                    storage = new ZipStorage(project);

                    if (project != null)
                    {
                        load();
                        storageZip = storage as ZipStorage;
                    }

                    // projectReference is dereferenced here, so it must not be null when a working
                    // folder is set.
                    if (projectReference.IsCloudProject())
                    {
                        storage = new FolderStorage(projectReference.BucketName);
                        load();
                    }

                    if (storageZip != null)
                    {
                        checkSheets();

                        // Only a local project keeps a cache id. When the archive has none, a new
                        // one is generated and written by the next save.
                        if (storage is ZipStorage)
                        {
                            using (Stream id_stream = storageZip.OpenEntry("id"))
                            {
                                if (id_stream != null)
                                    cacheId = SMarkerCacheId.Deserialize(id_stream);
                            }
                            if (cacheId == null)
                            {
                                cacheId = new SMarkerCacheId();
                                cacheId.GUID = Guid.NewGuid();
                                cacheId.update_guid();
                                bSaveCacheId = true;
                            }
                        }

                        // Each view record gets its SViewPoint from the archive, is shifted by
                        // offset, and has its view file written to the folder cache. A failure
                        // affects only that item.
                        foreach (SMiscFileItem s in itemsList)
                        {
                            try
                            {
                                var itemType = Project.getFileType(s.type);

                                if (s.type == SMiscFileItem.TypeEnum.Viewpoint)
                                {
                                    using (Stream path_in = storageZip.OpenEntry(Project.MakePath(Project.FileType.Views, s.Key)))
                                    {
                                        s.viewpoint = SViewPoint.Deserialize(path_in);
                                        // The shift is applied only when the squared length of
                                        // offset exceeds 0.0001, that is, a length above 0.01. For
                                        // example, (0.005, 0.005, 0) gives 0.00005 and is skipped,
                                        // while (1, 0, 0) moves a camera at x 5 to x 4 and marks
                                        // views changed. offset needs at least three elements.
                                        if (offset != null && (offset[0] * offset[0] + offset[1] * offset[1] + offset[2] * offset[2]) > 0.0001)
                                        {
                                            s.viewpoint.camera.position.x = (float)(s.viewpoint.camera.position.x - offset[0]);
                                            s.viewpoint.camera.position.y = (float)(s.viewpoint.camera.position.y - offset[1]);
                                            s.viewpoint.camera.position.z = (float)(s.viewpoint.camera.position.z - offset[2]);
                                            SetCacheChanged(SMiscFileOperation.FileType.Views, true, "viewpoint offset");
                                        }
                                        addViewpoint(s);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write("ERROR at MiscFileCache: load {1} : {0}", ex, s.type);
                            }
                        }

                        // Without keepProjectPtr the archive's project is detached, and later
                        // saves skip UpdateMiscItem until Flush attaches one again.
                        if (!keepProjectPtr)
                            storageZip.project = null;
                    }
                }

                if (project != null)
                    HomeViewPointId = project.Params.homeViewpointId;
                else
                    HomeViewPointId = null;
            }

            /// <summary>
            /// Saves only when a working folder is set and a store exists. When the active store is
            /// the archive, it needs a project and takes the given one. The separate storageZip is
            /// also pointed at a non-null project. bCommit is passed on to save.
            /// </summary>
            public void Flush(Project project, bool bCommit)
            {
                if (storage == null)
                    return;

                if (String.IsNullOrEmpty(Cache.FolderStorage.folder_path))
                    return;

                if (storage is ZipStorage)
                {
                    if (project == null)
                        return;
                    (storage as ZipStorage).project = project;
                }

                if (storageZip != null && project != null)
                    storageZip.project = project;

                save(bCommit);
            }

            /// <summary>
            /// Drops all records, the log, the sheets and both stores without saving, so call Flush
            /// first to keep unsaved changes. cacheId and projectSavingInProcess are left as they
            /// are.
            /// </summary>
            public void CloseProject()
            {
                itemsList.Clear();
                itemsMap.Clear();
                itemsDeleted.Clear();
                log = new SMiscFileOperations();
                ClearChanged();

                storage = null;
                storageZip = null;

                HomeViewPointId = null;
                projectReference = null;

                sheets = null;
            }

            /// <summary>
            /// Marks each record that has a server id as local again: the id is reset to -1, every
            /// pending request slot is cleared to null, and the type is flagged changed so the next
            /// save rewrites the record.
            /// </summary>
            public void DetachFromCloud()
            {
                foreach (var item in this.itemsList)
                {
                    if (item.belbevik_id != -1)
                    {
                        item.belbevik_id = -1;
                        item.changed = true;
                        for (int i = 0; i < item.requests.GetLength(0); i++)
                            item.requests.SetValue(null, i);
                        SetCacheChanged(item.type, true, "DetachFromCloud");
                    }
                }
            }

            public SMiscFileItem Get(string guid)
            {
                if (itemsMap.ContainsKey(guid))
                    return itemsMap[guid];
                return null;
            }

            /// <summary>
            /// Returns the live list itself, so callers see later changes to it.
            /// </summary>
            public List<SMiscFileItem> All()
            {
                return itemsList;
            }

            /// <summary>
            /// The live log list, or null when nothing is pending.
            /// </summary>
            public List<SMiscFileOperation> getLogChanges()
            {
                return log.operations;
            }
            /// <summary>
            /// Drops the whole pending log. The Unknown type bit makes the next save write the
            /// emptied log.
            /// </summary>
            public void clearLogChanges()
            {
                if (log.operations != null)
                {
                    log.operations = null;
                    log.changed = true;
                    SetCacheChanged(SMiscFileOperation.FileType.Unknown, true, "clearLogChanges");
                }
            }
            /// <summary>
            /// Removes every pending SetHomeViewpoint entry and reports whether any was found.
            /// While an upload is in progress it changes nothing and returns false.
            /// </summary>
            private bool clearLogSetHome(MiscFilesAPI api, SMiscFileItem s)
            {
                if (api.IsUploadingChanges())
                    return false;

                if (log.operations == null)
                    return false;

                bool res = false;
                int size = log.operations.Count;
                int i = 0;
                // The index advances only when nothing was removed, because RemoveAt shifts the
                // next entry into position i. For example, [SetHome, Add, SetHome] ends as [Add]
                // and the method returns true.
                while (i < size)
                {
                    var l = log.operations[i];
                    if (l.code == SMiscFileOperation.Code.SetHomeViewpoint)
                    {
                        res = true;
                        log.operations.RemoveAt(i);
                        size--;
                    }
                    else
                    {
                        i++;
                    }
                }
                return res;
            }
            /// <summary>
            /// Removes every pending entry whose marker has the same Id as s, and returns true only
            /// if one of them was an Add. For example, [Add s, Change s, Add t] becomes [Add t] and
            /// the result is true. Batch entries, whose in_marker is null, never match. While an
            /// upload is in progress it changes nothing.
            /// </summary>
            private bool clearLogDeletedItem(MiscFilesAPI api, SMiscFileItem s)
            {
                if (api.IsUploadingChanges())
                    return false;

                if (log.operations == null)
                    return false;

                bool res = false;
                int size = log.operations.Count;
                int i = 0;
                while (i < size)
                {
                    var l = log.operations[i];
                    if (l.in_marker != null && l.in_marker.Id == s.Id)
                    {
                        if (l.code == SMiscFileOperation.Code.Add) res = true;
                        log.operations.RemoveAt(i);
                        size--;
                    }
                    else
                    {
                        i++;
                    }
                }
                return res;
            }

            /// <summary>
            /// Creates a fresh id without scheduling it for saving, unlike the branch in
            /// OpenProject.
            /// </summary>
            protected internal void makeCacheId()
            {
                cacheId = new SMarkerCacheId();
                cacheId.GUID = Guid.NewGuid();
                cacheId.update_guid();
                bSaveCacheId = false;
            }

            /// <summary>
            /// A key already present makes itemsMap.Add throw before either collection changes.
            /// </summary>
            protected internal void add(SMiscFileItem s)
            {
                itemsMap.Add(s.Key, s);
                itemsList.Add(s);
                SetCacheChanged(s.type, true, "add SMiscFileItem");
            }

            /// <summary>
            /// Path of the item's file inside the archive, used to extract it. Items without a
            /// valid preview URL use the project's item path, with the preview flag set for the
            /// Preview subtype. Other items use their own name for the subtype.
            /// </summary>
            static private string getLocalPath(SMiscFileItem s, ItemSubtype subtype)
            {
                var fileType = Project.getFileType(s.type);

                if (!SMiscFileItem.IsValidPreviewUrl(s.previewImageLink))
                    return Project.MakeItemPath(fileType, s.Id, subtype == ItemSubtype.Preview ? true : false);
                else
                    return s.getName(subtype);
            }
            /// <summary>
            /// Path of the item's file in the folder cache: the item id, then the subtype name,
            /// under the type's folder. For example, a view with id v1 uses v1/View. Sheets also
            /// get their creation time, as ToBinary digits, appended to the name, so a sheet
            /// created at another time gets a different file.
            /// </summary>
            static private string getLocalPath2(SMiscFileItem s, ItemSubtype subtype)
            {
                var fileType = Project.getFileType(s.type);
                string name = Path.Combine(s.Id, subtype.ToString());
                if (s.type == SMiscFileItem.TypeEnum.Sheet)
                {
                    name = name + s.created.ToBinary();
                }
                return Project.MakePath(Project.getFileType(s.type), name);
            }
            /// <summary>
            /// Absolute path of that file: under the bucket folder for a folder store, under
            /// folder_path/cacheId.guid/ for the archive, and null for the base store.
            /// </summary>
            internal string getItemFullPath(SMiscFileItem s, ItemSubtype subtype)
            {
                string local_path = getLocalPath2(s, subtype);

                if (String.IsNullOrEmpty(local_path))
                    return null;
                else if (storage is FolderStorage)
                {
                    return Path.Combine((storage as FolderStorage).project_folder_path, local_path);
                }
                else if (storage is ZipStorage)
                {
                    return FolderStorage.folder_path + "/" + cacheId.guid + "/" + local_path;
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Stamps the file with the sheet's creation time, then moves it to the name
            /// getItemFullPath gives now if that differs, updating full_path to match. RequestItem
            /// compares this stamp with dateCreated to decide whether the copy is current.
            /// </summary>
            internal void updateSheetCacheFileDate(SMiscFileItem s, ItemSubtype subtype, ref string full_path)
            {
                FileInfo fi = new FileInfo(full_path);
                MiscFilesAPI.setCacheFileTime(full_path, s.created);
                string newfname = getItemFullPath(s, subtype);
                newfname = Path.GetFullPath(newfname);
                if (full_path != newfname)
                {
                    full_path = newfname;
                    fi.MoveTo(newfname);
                }
                fi.Refresh();
            }

            /// <summary>
            /// Finds or makes a local file for the item. An existing file in the folder cache is
            /// used at once. Otherwise, only when the source is the archive, its entry is copied
            /// out while the store's lock is held. Items without a valid preview URL always use the
            /// archive. Others use the active store, which for a cloud project is a folder and so
            /// yields false, leaving RequestItem to download the file.
            /// </summary>
            internal bool GetItemFile(SMiscFileItem s, ItemSubtype subtype, out string full_path)
            {
                if (String.IsNullOrEmpty(Cache.FolderStorage.folder_path))
                {
                    full_path = null;
                    return false;
                }
                full_path = getItemFullPath(s, subtype);
                if (full_path == null)
                    return false;
                full_path = Path.GetFullPath(full_path);
                if (File.Exists(full_path))
                    return true;

                bool res = false;

                Storage st = storage;
                if (!SMiscFileItem.IsValidPreviewUrl(s.previewImageLink))
                    st = storageZip;

                if (st is ZipStorage)
                {
                    var st_ = st as ZipStorage;
                    try
                    {
                        lock (storage.UpdateMonitor)
                        {
                            var local_path = getLocalPath(s, subtype);
                            using (Stream stream = st_.OpenEntry(local_path))
                            {
                                if (stream != null)
                                {
                                    string dir = Path.GetDirectoryName(full_path);
                                    if (!Directory.Exists(dir))
                                        Directory.CreateDirectory(dir);
                                    using (FileStream fileStream = new System.IO.FileStream(full_path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                                    {
                                        if (stream.CanSeek)
                                            stream.Seek(0, SeekOrigin.Begin);
                                        StreamUtils.Copy(stream, fileStream, new byte[64 * 1024]);
                                    }
                                    // Sheets are stamped and possibly renamed, so full_path can
                                    // change here.
                                    if (s.type == SMiscFileItem.TypeEnum.Sheet)
                                        updateSheetCacheFileDate(s, subtype, ref full_path);
                                    res = true;
                                }
                                else
                                {
                                    Log.Write("GetItemFile : can't load '{0}'", local_path);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("GetSnapshotFile : {0}", e);
                    }
                }

                return res;
            }
            
            /// <summary>
            /// Writes an Image stream for a known record into the active store at its archive path.
            /// When the folder-cache file already exists it returns true without writing. It
            /// returns false for an unknown guid or when no working folder is set.
            /// </summary>
            public bool SaveItem(string guid, Stream stream)
            {
                SMiscFileItem s = Get(guid);
                if (s == null)
                    return false;
                String full_path;
                if (String.IsNullOrEmpty(Cache.FolderStorage.folder_path))
                {
                    full_path = null;
                    return false;
                }
                var subtype = ItemSubtype.Image;
                full_path = getItemFullPath(s, subtype);
                full_path = Path.GetFullPath(full_path);
                if (full_path == null)
                    return false;
                if (File.Exists(full_path))
                    return true;

                string local_path = getLocalPath(s, subtype);
                storage.ReplaceEntry(local_path, stream);
                return true;
            }

            /// <summary>
            /// Serializes the record's view and writes it to the folder cache: inside the bucket
            /// folder for a folder store, or under folder_path/cacheId.guid/ for the archive.
            /// Nothing is written for the base store or a null view.
            /// </summary>
            protected internal void addViewpoint(SMiscFileItem s)
            {
                if (s.viewpoint == null)
                    return;
                var stream = new MemoryStream();
                SViewPoint.Serialize(stream, s.viewpoint);
                if (storage is FolderStorage)
                {
                    string path = getLocalPath2(s, ItemSubtype.View);
                    storage.ReplaceEntry(path, stream);
                }
                else if (storage is ZipStorage)
                {
                    string path = getLocalPath2(s, ItemSubtype.View);
                    path = FolderStorage.folder_path + "/" + cacheId.guid + "/" + path;
                    FolderStorage.DoReplaceEntry(path, stream);
                }
            }
            /// <summary>
            /// For the folder store it deletes the view path itself. Otherwise it deletes the view
            /// file and then its whole parent directory, which is the item's id folder.
            /// </summary>
            protected internal void deleteViewpoint(SMiscFileItem s)
            {
                if (s.type != SMiscFileItem.TypeEnum.Viewpoint)
                    return;
                string path = getLocalPath2(s, ItemSubtype.View);
                if (storage is FolderStorage)
                {
                    storage.DeleteDir(path);
                }
                else
                {
                    path = Path.Combine(Path.Combine(FolderStorage.folder_path, cacheId.guid), path);
                    try
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                        string dir = Path.GetDirectoryName(path);
                        if (Directory.Exists(dir))
                            Directory.Delete(dir, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("ERROR deleteing viewpoint file : {0}", ex.Message);
                    }
                }
            }

            /// <summary>
            /// Moves a cached record to the deleted list and removes its view file; unknown keys
            /// are ignored. If a pending Add was dropped from the log, the log and the type are
            /// marked changed. Otherwise a sheets operation takes the current description along.
            /// </summary>
            private void doDeleteItem(SMiscFileItem s2, MiscFilesAPI api, SMiscFileOperation op)
            {
                SMiscFileItem s = Get(s2.Key);
                if (s != null)
                {
                    itemsMap.Remove(s.Key);
                    itemsList.Remove(s);
                    itemsDeleted.Add(s);
                    if (s.viewpoint != null)
                        deleteViewpoint(s);
                    if (clearLogDeletedItem(api, s))
                    {
                        log.changed = true;
                        SetCacheChanged(op.type, true, "doDeleteItem");
                    }
                    else if (op.fileType == FileType.Sheets)
                        op.sheets = sheets;
                }
            }

            /// <summary>
            /// Applies a local operation to the cache before it is sent, then records it in the
            /// log. Adds create new records with changed set, changes replace only views, deletions
            /// go through doDeleteItem, and hiding sheets clears sendToViewer on matching sheets. A
            /// HideBatch with no effect, and a SetHomeViewpoint for the view that is already home,
            /// return early and are not logged.
            /// </summary>
            public void OperationExec(MiscFilesAPI api, SMiscFileOperation op)
            {
                Log.Write("MiscFile.Cache.OperationExec '{0}'", op);
                switch (op.code)
                {
                    case SMiscFileOperation.Code.Add:
                        {
                            SMiscFileItem item = new SMiscFileItem();
                            item.from(op.in_marker);
                            item.changed = true;

                            if (op.in_marker.viewpoint != null)
                            {
                                addViewpoint(item);
                            }

                            // A key already present makes itemsMap.Add throw.
                            itemsMap.Add(item.Key, item);
                            itemsList.Add(item);
                        }
                        break;
                    case SMiscFileOperation.Code.AddBatch:
                        // Batch adds and changes touch the cache only for views. For other types
                        // this branch does nothing, but the operation is still logged below.
                        if (op.fileType == ralveto.Project.FileType.Views)
                        {
                            foreach (var in_item in op.in_items)
                            {
                                SMiscFileItem item = new SMiscFileItem();
                                item.from(in_item);
                                item.changed = true;
                                if (in_item.viewpoint != null)
                                    addViewpoint(item);
                                
                                itemsMap.Add(item.Key, item);
                                itemsList.Add(item);
                            }
                        }
                        break;
                    case SMiscFileOperation.Code.Change:
                        if (op.fileType == ralveto.Project.FileType.Views)
                        {
                            SMiscFileItem s = Get(op.in_marker.Key);
                            if (s != null)
                            {
                                s.viewpoint = op.in_marker.viewpoint;
                                if (op.in_marker.viewpoint != null)
                                    addViewpoint(s);
                                s.changed = true;
                            }
                        }
                        break;
                    case SMiscFileOperation.Code.ChangeBatch:
                        if (op.fileType == ralveto.Project.FileType.Views)
                        {
                            foreach (var in_item in op.in_items)
                            {
                                SMiscFileItem s = Get(in_item.Key);
                                if (s != null)
                                {
                                    s.viewpoint = in_item.viewpoint;
                                    if (in_item.viewpoint != null)
                                        addViewpoint(s);
                                    s.changed = true;
                                }
                            }
                        }
                        break;

                    case SMiscFileOperation.Code.Delete:
                        doDeleteItem(op.in_marker, api, op);
                        break;

                    case SMiscFileOperation.Code.DeleteBatch:
                        foreach (var in_item in op.in_items)
                        {
                            doDeleteItem(in_item, api, op);
                        }
                        break;
                    case SMiscFileOperation.Code.HideBatch:
                        if (op.fileType == FileType.Sheets)
                        {
                            op.sheets = sheets;
                            bool changed = false;
                            foreach (var marker in op.in_items)
                            {
                                int id;
                                // Sheet markers carry numeric ids as text, and an id that does not
                                // parse is skipped. For example, marker id 12 matches the sheet
                                // whose id is 12.
                                if (sheets != null && sheets.sheets != null && int.TryParse(marker.Id, out id))
                                {
                                    foreach (var sheet in sheets.sheets)
                                    {
                                        if (sheet.id == id)
                                        {
                                            if (sheet.sendToViewer)
                                            {
                                                sheet.sendToViewer = false;
                                                changed = true;
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            if (changed)
                            {
                                // The new date and synced false tell the next sync that the local
                                // description is the newer one.
                                sheets.dateModifiedUTC = DateTime.UtcNow;
                                sheets.synced = false;
                                SetCacheChanged(op.type, true, "HideBatch");
                            }
                            else
                                return;
                        }
                        break;
                    case SMiscFileOperation.Code.SetHomeViewpoint:
                        if (op.fileType == FileType.Views)
                        {
                            if (HomeViewPointId != op.in_marker.Id)
                            {
                                SetCacheChanged(op.type, true, "SetHomeViewpoint");
                                HomeViewPointId = op.in_marker.Id;
                            }
                            else
                                return;
                        }
                        else if (op.fileType == FileType.Screenshot)
                            SetCacheChanged(op.type, true, "SetHomeViewpoint");
                        else
                            Log.Write("MiscFileCache:OperationExec : Unexpected fileType : {0} for SetHomeViewpoint");
                        // When no upload is running, earlier SetHomeViewpoint entries are dropped,
                        // so the log keeps only the one appended below.
                        if (clearLogSetHome(api, op.in_marker))
                            log.changed = true;
                        break;
                }
                // Flags the type even when a branch above already did; a repeated flag does not
                // raise the event again.
                SetCacheChanged(op.type, true, "OperationExec");
                
                // Remote operations are applied but not logged, so UploadChanges never sends them.
                if (op.remote)
                    return;
                
                // Tracks and screenshots are never logged. Single view changes are not logged
                // either, because uploads read the current belbevik_id from the cache at send time.
                if (op.fileType != FileType.Track && op.fileType != FileType.Screenshot && (op.code != SMiscFileOperation.Code.Change || op.fileType != FileType.Views))
                {
                    log.changed = true;
                    if (log.operations == null)
                        log.operations = new List<SMiscFileOperation>();
                    log.operations.Add(op);
                }
            }

            /// <summary>
            /// Creates a record from the sent item and takes the server's belbevik_id from the
            /// reply when there is one. It is used when a confirmed Add finds no local record.
            /// </summary>
            private void addNewItem(SMiscFileItem in_item, SMiscFileItem out_item, SViewPoint viewpoint)
            {
                SMiscFileItem item = new SMiscFileItem();
                item.from(in_item);
                if (out_item != null)
                    item.belbevik_id = out_item.belbevik_id;
                if (viewpoint != null)
                {
                    item.viewpoint = viewpoint;
                    addViewpoint(item);
                }
                itemsMap.Add(item.Key, item);
                itemsList.Add(item);
                item.changed = true;
                SetCacheChanged(item.type, true, "addNewItem");
            }

            public static void printSheet(SSheets ss, string msg = "")
            {
            }

            /// <summary>
            /// Decides whether the server description replaces the local one. The answer is no when
            /// both are the same object or the server sent none, and yes when there is no local
            /// one. Otherwise it is yes when the local copy forces an update or the server date is
            /// newer; for example, local 10:00 and server 10:05 replace, while equal times keep the
            /// local copy.
            /// </summary>
            private static bool sheetDescUpdated(SSheets local, SSheets cloud)
            {
                if (local == cloud)
                    return false;

                if (local == null)
                    return true;

                if (cloud == null)
                    return false;

                return local.forceUpdate || (cloud.dateModifiedUTC > local.dateModifiedUTC);
            }

            /// <summary>
            /// Brings the cache in line with a finished operation and removes it from the log. For
            /// GetChanges it merges the server list and returns Ok only when something counted as
            /// changed, NoChanges otherwise. Other successful operations record server ids and
            /// views. Unless a branch returns early, an operation that ended with one of the listed
            /// results leaves the log; other results, such as connection failures, keep it for a
            /// later upload.
            /// </summary>
            public Result OperationComplete(MiscFilesAPI api, Result res, SMiscFileOperation op)
            {
                Log.Write("MiscFile.Cache.OperationComplete {2}'{0}', res = {1}", op, res, op.remote ? "remoted " : "");
                if (res == Result.Ok)
                {
                    if (op.code == SMiscFileOperation.Code.GetChanges)
                    {
                        bool changed = false;
                        if (op.fileType == FileType.Sheets)
                        {
                            if (sheetDescUpdated(sheets, op.sheets))
                            {
                                Log.Write("Sheet desc updated; sheets:{0}, op.sheets:{1}", sheets == null ? "null" : sheets.dateModifiedUTC.ToString(),
                                    op.sheets == null ? "null" : op.sheets.dateModifiedUTC.ToString());

                                sheets = op.sheets;
                                if (sheets != null)
                                {
                                    sheets.synced = true;
                                    printSheet(sheets);
                                }
                                changed = true;
                                SetCacheChanged(op.type, true, "GetChanges");
                            }
                            else
                            {
                                Log.Write("skip Sheet desc update : sheets:{0}, op.sheets:{1}", sheets == null ? "null" : sheets.dateModifiedUTC.ToString(),
                                                    op.sheets == null ? "null" : op.sheets.dateModifiedUTC.ToString());
                            }
                        }

                        // Keys the server listed, used below to find records it no longer has.
                        Dictionary<string, SMiscFileItem> lst = new Dictionary<string, SMiscFileItem>();
                        if (op.out_items != null)
                            foreach (var out_item in op.out_items)
                            {
                                if (out_item == null)
                                    continue;
                                SMiscFileItem item = Get(out_item.Key);
                                if (item != null)
                                {
                                    // A nonzero result means the record changed. Its view is
                                    // rewritten, and for sheets the folder-cache directory is
                                    // removed so the next request downloads the file again.
                                    var flags = item.from(out_item);
                                    if (flags != 0)
                                    {
                                        if (out_item.viewpoint != null)
                                            addViewpoint(out_item);
                                        if (folderStorage != null)
                                            if (out_item.type == SMiscFileItem.TypeEnum.Sheet)
                                                folderStorage.DeleteDir(Project.MakePath(Project.getFileType(out_item.type), out_item.Id));
                                    }
                                }
                                else
                                {
                                    item = new SMiscFileItem();
                                    item.from(out_item);
                                    itemsMap.Add(item.Key, item);
                                    itemsList.Add(item);
                                    if (out_item.viewpoint != null)
                                        addViewpoint(out_item);
                                    item.changed = true;
                                }
                                if (item.changed)
                                {
                                    if (HostApp.runtime == HostApp.Runtime.PC && item.type == SMiscFileItem.TypeEnum.Sheet)
                                    {
                                        // skip sheets, there can be always PROGRESS state
                                    }
                                    else
                                    {
                                        changed = true;
                                        SetCacheChanged(item.type, true, "GetChanges");
                                    }
                                }
                                // A key listed twice is recorded once.
                                if (!lst.ContainsKey(item.Key))
                                    lst.Add(item.Key, item);
                            }

                        // The server reports the home view by belbevik id. It is mapped back to the
                        // local item id here.
                        if (op.fileType == FileType.Views && op.out_marker != null && op.out_marker.belbevik_id >= 0)
                        {
                            foreach (var item in itemsList)
                            {
                                if (item.belbevik_id == op.out_marker.belbevik_id)
                                {
                                    if (HomeViewPointId != item.Id)
                                    {
                                        HomeViewPointId = item.Id;
                                        SetCacheChanged(op.type, true, "HomeViewPointId");
                                        changed = true;
                                    }
                                    break;
                                }
                            }
                        }

                        // Records of this type that the server did not list, and that IsCloudItem
                        // accepts for the project, are treated as deleted on the server.
                        List<SMiscFileItem> rmList = new List<SMiscFileItem>();                        

                        foreach (var item in itemsList)
                        {                            
                            var isCloudItem = item.IsCloudItem(op.project);
                            if (op.fileType == Project.getFileType(item.type) && !lst.ContainsKey(item.Key) && isCloudItem)
                                rmList.Add(item);
                        }

                        foreach (var item in rmList)
                        {
                            itemsMap.Remove(item.Key);
                            itemsList.Remove(item);
                            itemsDeleted.Add(item);
                            if (item.viewpoint != null)
                                deleteViewpoint(item);
                            // Removal alone does not flag the cache; only dropping a pending Add
                            // from the log does.
                            if (clearLogDeletedItem(api, item))
                            {
                                log.changed = true;
                                changed = true;
                                SetCacheChanged(op.type, true, "GetChanged");
                            }
                        }

                        return changed ? Result.Ok : Result.NoChanges;
                    }

                    if (op.code == SMiscFileOperation.Code.Delete)
                    {
                        // not need due to delete before actual operation marked as completed
                    }
                    else if (op.code == SMiscFileOperation.Code.AddBatch)
                    {
                        if (op.in_items != null)
                        {
                            // Replies are matched to requests by index, so out_items, when
                            // present, must be at least as long as in_items.
                            for (int i = 0; i < op.in_items.Count; i++)
                            {
                                SMiscFileItem in_item = op.in_items[i];
                                SMiscFileItem out_item = op.out_items == null ? null : op.out_items[i];
                                SMiscFileItem item = Get(in_item.Key);
                                if (item == null)
                                {
                                    addNewItem(in_item, out_item, in_item.viewpoint);
                                }
                                else if (out_item != null)
                                {
                                    item.belbevik_id = out_item.belbevik_id;
                                    item.changed = true;
                                    SetCacheChanged(op.type, true, "AddBatch");
                                }
                            }
                        }
                    }
                    else if (op.code == SMiscFileOperation.Code.ChangeBatch)
                    {
                        if (op.in_items != null)
                        {
                            for (int i = 0; i < op.in_items.Count; i++)
                            {
                                SMiscFileItem in_item = op.in_items[i];
                                SMiscFileItem out_item = op.out_items == null ? null : op.out_items[i];
                                SMiscFileItem item = Get(in_item.Key);
                                if (item == null)
                                    continue;
                                // A reply may carry a view the record lacks; either way the view
                                // file is rewritten.
                                if (item.viewpoint == null && in_item.viewpoint != null)
                                    item.viewpoint = in_item.viewpoint;
                                if (item.viewpoint != null)
                                {
                                    addViewpoint(item);
                                    SetCacheChanged(op.type, true, "ChangeBatch");
                                }
                                if (out_item != null)
                                {
                                    item.belbevik_id = out_item.belbevik_id;
                                    item.changed = true;
                                    SetCacheChanged(op.type, true, "belbevik_id");
                                }
                            }
                        }
                    }
                    else
                    {
                        SMiscFileItem s = null;
                        if (op.in_marker != null)
                            s = Get(op.in_marker.Key);

                        // An Add whose record is not in the cache, as after a remote operation,
                        // creates it now.
                        if (s == null && op.code == SMiscFileOperation.Code.Add)
                            addNewItem(op.in_marker, op.out_marker, op.viewpoint);
                        else if (s != null)
                        {
                            switch (op.code)
                            {
                                case SMiscFileOperation.Code.Add:
                                case SMiscFileOperation.Code.Change:
                                case SMiscFileOperation.Code.SetHomeViewpoint:

                                    if (s.viewpoint == null && op.viewpoint != null)
                                        s.viewpoint = op.viewpoint;
                                    // SetHomeViewpoint may fill in a missing view but does not
                                    // rewrite the view file.
                                    if (s.viewpoint != null && op.code != SMiscFileOperation.Code.SetHomeViewpoint)
                                    {
                                        addViewpoint(s);
                                        SetCacheChanged(op.type, true, op.code.ToString());
                                    }

                                    if (op.out_marker != null)
                                    {
                                        s.belbevik_id = op.out_marker.belbevik_id;
                                        s.changed = true;
                                        SetCacheChanged(op.type, true, "belbevik_id");
                                    }

                                    if (op.code == SMiscFileOperation.Code.SetHomeViewpoint)
                                    {
                                        if (HomeViewPointId != op.in_marker.Id)
                                        {
                                            SetCacheChanged(op.type, true, "SetHomeViewpoint");
                                            HomeViewPointId = op.in_marker.Id;
                                        }
                                        // Returning here skips the log cleanup at the end; this
                                        // operation was itself a SetHomeViewpoint entry, so it has
                                        // already been removed.
                                        if (clearLogSetHome(api, s))
                                        {
                                            log.changed = true;
                                            return Result.Ok;
                                        }
                                    }
                                    break;
                                case SMiscFileOperation.Code.Delete:
                                    itemsMap.Remove(s.Key);
                                    itemsList.Remove(s);
                                    itemsDeleted.Add(s);
                                    if (s.viewpoint != null)
                                        deleteViewpoint(s);
                                    SetCacheChanged(op.type, true, "Delete item");
                                    // The early return is safe for the same reason:
                                    // clearLogDeletedItem removes every entry for this Id, this
                                    // operation included.
                                    if (clearLogDeletedItem(api, s))
                                    {
                                        log.changed = true;
                                        return Result.Ok;
                                    }
                                    break;
                            }
                        }
                    }
                }
                // These results are final, so retrying cannot change them. Any other result keeps
                // the operation in the log.
                if (res == Result.Ok || res == Result.NoChanges ||
                    res == Result.WrongParameters || res == Result.MissingObject || res == Result.AccessDenied ||
                    res == Result.RequestEntityTooLarge)
                {
                    if (log.operations != null)
                    {
                        // Finds this exact operation object in the log.
                        int index = log.operations.IndexOf(op);
                        if (index >= 0)
                        {
                            log.operations.RemoveAt(index);
                            log.changed = true;
                            SetCacheChanged(op.type, true, "log.changed");
                        }
                    }
                }
                return res;
            }

            /// <summary>
            /// True when the sheet should be hidden: there is no description, the id is unknown, or
            /// sendToViewer is false.
            /// </summary>
            public bool SheetFiltered(string sheetId)
            {
                if (sheets == null || sheets.sheets == null)
                    return true;
                var s = sheets.sheets.Find((sheet) => { return sheet.id.ToString() == sheetId; });
                if (s == null)
                {
                    Log.Write("SheetFiltered : sheet with id '{0}' not found", sheetId);
                    return true;
                }
                return !s.sendToViewer;
            }
            // can be null
            public SSheet FindSheetById(string sheetId)
            {
                if (sheets == null || sheets.sheets == null)
                    return null;
                return sheets.sheets.Find((sheet) => { return sheet.id.ToString() == sheetId; });
            }
            public SSheet FindSheetByGuid(string guid)
            {
                if (sheets == null || sheets.sheets == null)
                    return null;
                return sheets.sheets.Find((sheet) => { return sheet.guid.ToString() == guid; });
            }

            /// <summary>
            /// Returns descriptions only for sheets sent to the viewer. A hidden sheet gets null
            /// and the same not-found log line as a missing one.
            /// </summary>
            public Dictionary<string, string> GetSheetDescriptions(string sheetId)
            {
                if (sheets == null || sheets.sheets == null)
                    return null;
                var s = sheets.sheets.Find((sheet) => { return sheet.id.ToString() == sheetId; });
                if (s != null)
                {
                    if (s.sendToViewer)
                        return s.GetDesc();
                }
                Log.Write("GetSheetDescriptions : sheet with id '{0}' not found", sheetId);
                return null;
            }
            /// <summary>
            /// Turns a local project's cache into a cloud one. Every view is extracted to the
            /// folder cache and marked changed, the folder named by cacheId.guid is renamed to the
            /// bucket name, and then a FolderStorage for that bucket becomes active and is saved
            /// without committing. It does nothing unless the active store is the archive.
            /// </summary>
            public void MoveToCloud(Project project, string bucketName)
            {
                if (storage as ZipStorage == null)
                    return;

                foreach (var s in itemsList)
                {
                    if (s.type != SMiscFileItem.TypeEnum.Viewpoint)
                        continue;
                    s.changed = true;
                    string full_path;
                    // Makes sure each view file exists on disk before the folder is renamed.
                    GetItemFile(s, ItemSubtype.View, out full_path);
                }

                SetCacheChanged(SMiscFileOperation.FileType.Unknown, true, "MoveToCloud");

                // The save below writes no id entry, since a cloud project has none.
                bSaveCacheId = false;

                try
                {
                    if (Directory.Exists(FolderStorage.folder_path + "/" + cacheId.guid))
                    {
                        // A failed rename, for example when a folder with the bucket name already
                        // exists, is logged and the switch continues.
                        Directory.Move(FolderStorage.folder_path + "/" + cacheId.guid, FolderStorage.folder_path + "/" + bucketName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("ERROR at MoveToCloud : {0}", ex.ToString());
                }

                cacheId = null;
                (storage as ZipStorage).project = project;
                // Runs on the archive store, whose DeleteDir does nothing.
                storage.DeleteDir("");

                storage = new FolderStorage(bucketName);
                // The Unknown bit set above guarantees that this save runs.
                save(false);
            }
            /// <summary>
            /// Deletes the current project's folder cache: the bucket folder for a cloud project,
            /// the cacheId folder for a local one, and nothing when neither is known.
            /// </summary>
            public void RemoveDirectory()
            {
                if (projectReference == null)
                    return;
                try
                {
                    string name;
                    if (projectReference.IsCloudProject())
                        name = projectReference.BucketName;
                    else if (cacheId != null)
                        name = cacheId.guid;
                    else
                        return;
                    string path = Path.Combine(FolderStorage.folder_path, name);
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("ERROR at RemoveDirectory : {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Created once, when the type is initialized, and returned by Instance.
        /// </summary>
        private static MiscFilesAPI _miscFilesAPI = new MiscFilesAPI();
        public static MiscFilesAPI Instance
        {
            get
            {
                return _miscFilesAPI;
            }
        }

        /// <summary>
        /// Item events fire for operations that arrive through RemoteOperation and for changes
        /// SyncList finds. The public edit methods and uploads set noInvokeListeners, so these
        /// events do not fire for them.
        /// </summary>
        public event Action<ralveto.Project.MiscFileItem> OnMiscFileAdded;
        public event Action<ralveto.Project.MiscFileItem> OnMiscFileDeleted;
        public event Action<ralveto.Project.MiscFileItem> OnMiscFileChanged;
        public event Action<string> OnChangeHomeViewpoint;
        public event Action OnSheetsUpdated;
        /// <summary>
        /// Receives a length-prefixed encoding of each confirmed local view operation whose item
        /// has a server id; see performEvents.
        /// </summary>
        public event Action<Byte[]> OnMiscFileOperation;

        private ProjectReference projectReference;
        /// <summary>
        /// Set while an upload run is in progress and null otherwise; IsUploadingChanges reads it.
        /// </summary>
        private LinkedList<SMiscFileOperation> uploadList;
        private Project project;

        /// <summary>
        /// Read from the cache, which is the only place the home view is kept.
        /// </summary>
        public String HomeViewpointId { get { return cache.HomeViewPointId; } }

        public Cache getCache()
        {
            return cache;
        }

        public void SetWebAPI(Web web)
        {
            this.web = web;
        }

        public void OpenProject(Project project, bool keepProjectPtr = true)
        {
            OpenProject(project.GetProjectReference(), project, keepProjectPtr);
        }
        /// <summary>
        /// Resets the server id on every wrapper and then on the cache records.
        /// </summary>
        public void DetachFromCloud()
        {
            foreach (var item in this.itemsList)
            {
                item.id = -1;
            }
            cache.DetachFromCloud();
        }
        /// <summary>
        /// Closes any open project, opens the cache, then builds one wrapper for each cached
        /// record. Callers see the wrappers; the cache records are what is stored and logged.
        /// </summary>
        public void OpenProject(ProjectReference projectReference, Project project, bool keepProjectPtr = true, double[] offset = null)
        {            
            CloseProject();

            this.projectReference = projectReference;
            this.project = project;

            cache.OpenProject(projectReference, project, keepProjectPtr, offset);

            List<SMiscFileItem> lst = cache.All();

            foreach (var s in lst)
            {
                var wrapper = new ralveto.Project.MiscFileItem(s);
                itemsMap.Add(wrapper.Key, wrapper);
                itemsList.Add(wrapper);
            }
        }

        public ProjectReference CurrentProjectReference()
        {
            return projectReference;
        }
        /// <summary>
        /// Saves the cache for the open project. A null project means the one given at open. A
        /// project other than the open one is refused with false, and so is any exception from
        /// saving.
        /// </summary>
        public bool FlushCache(Project project, bool bCommit)
        {
            using (new ralveto.Utils.LogStopwatch("MiscFiles.FlushCache"))
            try
            {
                if (project == null)
                    project = this.project;
                if (project != null && !Object.Equals(projectReference, project.GetProjectReference()))
                {
                    Log.Write("SKIPPED : MiscFiles.FlushCache : project:[{0}], expected [{1}]", project.GetProjectReference(), projectReference);
                    return false;
                }

                cache.Flush(project, bCommit);
            }
            catch (Exception ex)
            {
                Log.Write("FAILED FlushCache : {0}", ex.ToString());
                return false;
            }
            return true;
        }

        private Dictionary<string, Project.MiscFileItem> itemsMap = new Dictionary<string, Project.MiscFileItem>();
        private List<Project.MiscFileItem> itemsList = new List<Project.MiscFileItem>();        

        /// <summary>
        /// Does nothing when no project is open. Under the static project lock it clears the cache
        /// and the wrappers, ends any upload run and drops queued sync requests without answering
        /// them. A running sync's callback then sees a different projectReference and returns.
        /// </summary>
        public void CloseProject()
        {
            if (projectReference != null)
                lock (projectLock)
                {
                    cache.CloseProject();

                    itemsMap.Clear();
                    itemsList.Clear();

                    projectReference = null;
                    project = null;
                    uploadList = null;

                    ClearSyncListQueue();
                    syncList_in_process = Project.FileType.Unknown;
                    syncList_executed = false;
                }
        }

        /// <summary>
        /// Null when no project is open, the guid is empty or the key is unknown.
        /// </summary>
        public Project.MiscFileItem GetLoaded(string guid)
        {
            if (projectReference == null)
                return null;

            if (String.IsNullOrEmpty(guid))
                return null;

            if (itemsMap.ContainsKey(guid))
                return itemsMap[guid];

            return null;
        }

        /// <summary>
        /// Returns a new list filtered by type, or null when no project is open.
        /// </summary>
        public List<Project.MiscFileItem> GetAllLoaded(Project.FileType type)
        {
            if (projectReference == null)
                return null;
            List<Project.MiscFileItem> lst = new List<Project.MiscFileItem>();
            foreach (var item in itemsList)
            {
                if (item.type == type)
                    lst.Add(item);
            }
            return lst;
        }

        public bool IsUploadingChanges()
        {
            return uploadList != null;
        }

        /// <summary>
        /// In this class only CloseProject takes this lock.
        /// </summary>
        private static object projectLock = new object();
        private static object syncListAnswerLock = new object();

        /// <summary>
        /// Waiting sync requests, at most one per file type, each with the answer to call. Guarded
        /// by syncListAnswerLock.
        /// </summary>
        private Queue<KeyValuePair<Project.FileType, Action<Result, int>>> syncListAnswer = new Queue<KeyValuePair<Project.FileType, Action<Result, int>>>();

        /// <summary>
        /// Resumes syncing for a cloud project when no sync is running and either a request is
        /// queued or a sync has run before. It pops the next request and runs SyncList
        /// asynchronously through the delegate's BeginInvoke.
        /// </summary>
        public void OnConnectionEstablished()
        {
            if (projectReference == null || !projectReference.IsCloudProject())
                return;
            // For example, after an offline SyncList for views the queue holds views, so that
            // request is popped and run.
            if (syncList_in_process != Project.FileType.Unknown || (!HasSyncListAnswer() && !syncList_executed))
                return;

            Log.Write("OnConnectionEstablished : MiscFilesAPI.SyncList called");
            
            var answer = PopSyncListAnswer();
            if(answer.Key == Project.FileType.Unknown)
            {
                // Sheets go first and views second. The views entry waits in the queue until the
                // sheets sync finishes and pops it.
                AddSyncListAnswer(Project.FileType.Sheets, null);
                AddSyncListAnswer(Project.FileType.Views, null);
                answer = PopSyncListAnswer();
            }
            if (answer.Key != Project.FileType.Unknown)
            {
                Delegate_SyncMiscFiles d = new Delegate_SyncMiscFiles(this.SyncList);
                d.BeginInvoke(answer.Key, (res, progress) =>
                {
                    if (answer.Value != null)
                        answer.Value(res, progress);
                }, false, null, null);
            }
        }
        
        /// <summary>
        /// Starts replaying the pending log for one file type unless the service is offline, an
        /// upload is already running or the log is empty. Entries are taken from the front until
        /// one is still executing or has another type; single view changes are skipped. For
        /// example, [Views Add, Views Change, Sheets Hide, Views Add] for Views gives just [Views
        /// Add].
        /// </summary>
        public void UploadChanges(Project.FileType fileType)
        {
            if (web.MiscfileOperationEnabled() != Result.Ok)
                return;
            if (uploadList != null)
                return;

            var log = cache.getLogChanges();
            if (log == null ||log.Count == 0)
                return;

            uploadList = new LinkedList<SMiscFileOperation>();
            foreach (var op in log)
            {
                if (op.execute || op.fileType != fileType)
                {
                    break;
                }
                else if (op.code == SMiscFileOperation.Code.Change && op.fileType == ralveto.Project.FileType.Views)
                    continue;
                op.projectReference = projectReference;
                op.project = project;
                uploadList.AddLast(op);
            }
            if (uploadList.Count == 0)
            {
                uploadList = null;
            }
            else
                uploadStep(false);
        }

        /// <summary>
        /// Sends the first queued operation, and its callback sends the next. The run ends,
        /// clearing uploadList, when the list is empty, the service goes offline (unless called
        /// from check-in), the open project changes, or the reply is not Ok, WrongParameters or
        /// MissingObject. Operations that did not complete stay in the log for a later run.
        /// </summary>
        private void uploadStep(bool fromCheckin)
        {
            if ((!fromCheckin && web.MiscfileOperationEnabled() != Result.Ok) || uploadList == null || uploadList.Count == 0)
            {
                uploadList = null;
                return;
            }

            SMiscFileOperation op = uploadList.First.Value;
            uploadList.RemoveFirst();

            if (!Object.Equals(op.projectReference, projectReference))
            {
                uploadList = null;
                return;
            }

            Log.Write("starting uploadStep : {0} '{1}'", op.code, op.in_marker == null ? "" : op.in_marker.Title);

            if (op.code == SMiscFileOperation.Code.Add)
            {
                // A logged view Add may lack its view data, so it is loaded through GetView, which
                // can block for up to two seconds. A view that is not 3D is skipped and the next
                // operation is sent.
                if (op.in_marker.type == SMiscFileItem.TypeEnum.Viewpoint && op.in_marker.viewpoint == null)
                {
                    Project.MiscFileItem it = GetLoaded(op.in_marker.Key);
                    SViewPoint vp = GetView(it);
                    op.in_marker.viewpoint = vp;
                    if (vp != null && vp.viewType != SViewPoint.ViewType.ThreeD)
                    {
                        uploadStep(fromCheckin);
                        return;
                    }
                }
            }

            if (op.type == SMiscFileOperation.FileType.Sheets)
                op.sheets = getCache().sheets;

            if (op.in_marker != null && op.fileType == Project.FileType.Views && op.code == SMiscFileOperation.Code.Change)
            {
                var c = cache.Get(op.in_marker.Key);
                if (c != null)
                    op.in_marker.belbevik_id = c.belbevik_id;
            }

            web.MiscFileOperationExec(op, (res, op_) =>
            {
                if (!Object.Equals(projectReference, op_.projectReference))
                {
                    uploadList = null;
                    return;
                }

                Log.Write("complete uploadStep : {0} '{1}', {2}", op.code, op.in_marker == null ? "" : op.in_marker.Title, res);
                if (res != Result.Ok && res != Result.WrongParameters && res != Result.MissingObject)
                {
                    uploadList = null;
                    return;
                }

                // endOperation then raises no item events for the replayed operation.
                op_.noInvokeListeners = true;
                endOperation(res, op_);

                uploadStep(fromCheckin);
            });
        }

        private bool HasSyncListAnswer()
        {
            return syncListAnswer != null && syncListAnswer.Count > 0;
        }
        /// <summary>
        /// An empty queue yields default(KeyValuePair), which callers treat as nothing queued.
        /// </summary>
        private KeyValuePair<Project.FileType, Action<Result, int>> PopSyncListAnswer()
        {
            lock(syncListAnswerLock)
            {
                if (syncListAnswer.Count == 0)
                {
                    return new KeyValuePair<Project.FileType, Action<Result, int>>();
                }
                return syncListAnswer.Dequeue();
            }
        }
        /// <summary>
        /// True when no request for fileType is queued. SyncList's waiting loop uses it to see
        /// whether its type has been taken off the queue.
        /// </summary>
        private bool CheckSyncListAnswer(Project.FileType fileType)
        {
            lock (syncListAnswerLock)
            {
                foreach (var i in syncListAnswer)
                {
                    if (i.Key == fileType)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Queues a request unless one for the same type is already waiting; in that case the new
        /// answer is dropped and false is returned.
        /// </summary>
        private bool AddSyncListAnswer(Project.FileType fileType, Action<Result, int> answer)
        {
            lock (syncListAnswerLock)
            {
                foreach (var i in syncListAnswer)
                {
                    if (i.Key == fileType)
                    {
                        return false;
                    }
                }
                syncListAnswer.Enqueue(new KeyValuePair<Project.FileType, Action<Result, int>>(fileType, answer));
                Log.Write("{1} : AddSyncListAnswer {0}", syncListAnswer.Count, fileType);
                return true;
            }
        }
        /// <summary>
        /// Runs the next queued request only if it has an answer; an entry without an answer is
        /// removed and not run.
        /// </summary>
        private void ProcessQueuedTask()
        {
            var answer = PopSyncListAnswer();
            if (answer.Value != null)
                SyncList(answer.Key, answer.Value);
        }
        private void ClearSyncListQueue()
        {
            lock (syncListAnswerLock)
            {
                syncListAnswer.Clear();
            }
        }

        /// <summary>
        /// Set once any SyncList gets past the busy check, so OnConnectionEstablished resyncs after
        /// reconnecting even with an empty queue.
        /// </summary>
        private bool syncList_executed = false;
        /// <summary>
        /// File type of the running sync, or Unknown when idle.
        /// </summary>
        private Project.FileType syncList_in_process = Project.FileType.Unknown;


        /// <summary>
        /// A throwing answer is logged, so SyncList's completion still clears the busy flag and
        /// starts the next request.
        /// </summary>
        static private void trySyncListAnswer(Action<Result, int> answer, Result res, int progress)
        {
            if (answer == null)
                return;
            try
            {
                answer(res, progress);
            }
            catch (Exception ex)
            {
                Log.Write("Error at MiscFilesAPI.SyncList.answer : {0}", ex);
            }
        }
        /// <summary>
        /// Fetches the server's list for one file type and merges it into the wrappers and the
        /// cache. Local projects get NoRemoteProject and the queue is cleared. Otherwise the answer
        /// gets progress 50 when the request is sent and 100 with the result when it completes,
        /// after which the busy flag is cleared and the next queued request starts.
        /// </summary>
        public void SyncList(Project.FileType fileType, Action<Result, int> answer, bool fromCheckin = false)
        {
            if (projectReference == null || !projectReference.IsCloudProject())
            {
                trySyncListAnswer(answer, Result.NoRemoteProject, 100);
                ClearSyncListQueue();
                return;
            }

            // While another sync runs, a request for a different type that is not yet queued is
            // queued and returns. Otherwise this thread polls every 1000 ms for up to 30000 ms and
            // returns, without calling answer, once its type is neither running nor queued; if
            // that never happens it answers Conflict.
            if (syncList_in_process != Project.FileType.Unknown)
            {
                if (syncList_in_process != fileType && AddSyncListAnswer(fileType, answer))
                    return;              

                Log.Write("{0} : MiscFiles.SyncList : syncList_in_process", fileType);
                
                int timeout = 30000;//milliseconds
                int acc = 0;
                while (acc < timeout)
                {
                    int interval = 1000;
                    Log.Write("{0} : MiscFiles.SyncList : waiting {1} ms", fileType, acc);
                    Thread.Sleep(interval);
                    acc += interval;

                    if (syncList_in_process != fileType && CheckSyncListAnswer(fileType))
                    {
                        Log.Write("{0} : MiscFiles.SyncList : CheckSyncListAnswer = true, syncListAnswer.Count = {1}", fileType, syncListAnswer.Count);
                        return;
                    }
                }

                trySyncListAnswer(answer, Result.Conflict, 100);
                return;
            }
            syncList_executed = true;
            Result enabledRes = web.MiscfileOperationEnabled();
            // Offline requests are queued for OnConnectionEstablished; a check-in call goes ahead
            // regardless.
            if (!fromCheckin && enabledRes != Result.Ok)
            {
                Log.Write("{0} : MiscFilesAPI.SyncList deferred..", fileType);
                AddSyncListAnswer(fileType, answer);
                return;
            }

            syncList_in_process = fileType;
            trySyncListAnswer(answer, Result.Ok, 50);
            
            SMiscFileOperation op = new SMiscFileOperation();
            op.projectReference = projectReference;
            op.code = SMiscFileOperation.Code.GetChanges;
            op.fileType = fileType;
            op.project = project;

            // Check-in syncs merge silently, without item events.
            bool invokeListener = !fromCheckin;

            web.MiscFileOperationExec(op, (res_, op_) =>
            {
                if (!Object.Equals(projectReference, op_.projectReference))
                    return;
                Result res = res_;

                if (res_ == Result.Ok)
                {
                    // The result starts as NoChanges and becomes Ok when any wrapper is added or
                    // changed.
                    res = Result.NoChanges;

                    Dictionary<string, Project.MiscFileItem> lst = new Dictionary<string, Project.MiscFileItem>();
                    List<Project.MiscFileItem> invokeLst = new List<Project.MiscFileItem>();

                    if (op_.out_items != null)
                        foreach (SMiscFileItem out_item in op_.out_items)
                        {
                            Project.MiscFileItem item = GetLoaded(out_item.Key);
                            if (item != null)
                            {
                                bool changed = item.from(out_item);
                                if (changed)
                                {
                                    res = Result.Ok;
                                    if (invokeListener && OnMiscFileChanged != null)
                                    {
                                        invokeLst.Add(item);
                                    }
                                }
                            }
                            else
                            {
                                item = new Project.MiscFileItem(out_item);
                                itemsMap.Add(item.Key, item);
                                itemsList.Add(item);
                                res = Result.Ok;
                            }

                            if (!lst.ContainsKey(item.Key))
                                lst.Add(item.Key, item);
                        }

                    // Saved before the cache merge, which may move the home view, so the change
                    // can be detected below.
                    String homeVpId = HomeViewpointId;
                    var change_cache_res = cache.OperationComplete(this, res_, op_);
                    // For sheets the wrapper result follows the cache. When the cache changed,
                    // wrappers are refreshed again and counted as changed. When the cache saw no
                    // change on PC, a wrapper-only change is reported as NoChanges.
                    if (op_.fileType == Project.FileType.Sheets)
                    {
                        if (change_cache_res == Result.Ok)
                        {
                            if (op_.out_items != null)
                            foreach (var out_item in op_.out_items)
                            {
                                Project.MiscFileItem item = GetLoaded(out_item.Key);
                                if (item != null)
                                {
                                    bool changed = item.from(out_item);
                                    res = Result.Ok;
                                    if (invokeListener && OnMiscFileChanged != null)
                                    {
                                        invokeLst.Add(item);
                                    }
                                }
                            }
                        }
                        else if (change_cache_res == Result.NoChanges && res == Result.Ok)
                        {
                            if (HostApp.runtime == HostApp.Runtime.PC)
                                res = Result.NoChanges;
                        }
                    }

                    if (OnMiscFileChanged != null && invokeLst.Count > 0)
                    {
                        foreach (Project.MiscFileItem item in invokeLst)
                        {
                            try
                            {
                                OnMiscFileChanged(item);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("{0}", ex.ToString());
                            }
                        }
                    }

                    bool result = false;
                    List<Project.MiscFileItem> rmList = new List<Project.MiscFileItem>();
                    // delete all local items, that not mapped
                    if (change_cache_res == Result.Ok || fileType != Project.FileType.Sheets)
                    {
                        // For sheets, wrappers are removed only when the cache merge returned Ok.
                        foreach (var item in itemsList)
                        {
                            if (item.type == fileType && !lst.ContainsKey(item.Key) && item.IsCloudItem(project))
                            {
                                rmList.Add(item);
                            }
                        }
                        foreach (var item in rmList)
                        {
                            itemsMap.Remove(item.Key);
                            itemsList.Remove(item);
                            // A successful project deletion counts as a change even if nothing
                            // else did.
                            if (project.DeleteItemAndPreview(item, (res_d) => { }, true, true))
                                result = true;
                            if (invokeListener && OnMiscFileDeleted != null)
                                OnMiscFileDeleted(item);
                        }
                    }

                    if (op_.fileType == Project.FileType.Sheets)
                    {
                        // sheets were deleted on server
                        if (rmList.Count > 0)
                        {
                            // When no sheet wrapper remains, the description entry is also deleted
                            // from the archive.
                            bool hasSheets = false;
                            foreach (var itm in itemsList)
                            {
                                if (itm.type == Project.FileType.Sheets)
                                {                                    
                                    hasSheets = true;
                                    break;
                                }
                            }
                            if (!hasSheets)
                            {
                                string path = Project.MakePath(Project.FileType.Sheets, SSheet.SHEETS_DESC_FILE);
                                if (project.DeleteFileFromZIP(path))
                                    result = true;
                            }
                        }
                        if (change_cache_res == Result.Ok)
                        {
                            if (OnSheetsUpdated != null)
                                OnSheetsUpdated();
                        }
                    }
                    if (result)
                        res = Result.Ok;

                    // A moved home view makes the sync report Ok and notifies listeners unless
                    // this is a check-in.
                    if (homeVpId != HomeViewpointId)
                    {
                        res = Result.Ok;
                        if (invokeListener && OnChangeHomeViewpoint != null)
                            OnChangeHomeViewpoint(HomeViewpointId);
                    }
                }

                // The answer is called before the busy flag is cleared, and the next queued type
                // starts only after that.
                trySyncListAnswer(answer, res, 100);

                syncList_in_process = Project.FileType.Unknown;
                var nextTask = PopSyncListAnswer();
                if (nextTask.Key != Project.FileType.Unknown)
                    SyncList(nextTask.Key, nextTask.Value);
            });
        }

        /// <summary>
        /// Lists the wrapper at once, before the service replies; op.in_marker is a snapshot taken
        /// now. endOperation later calls answer and records the server id on the wrapper. A key
        /// already listed makes itemsMap.Add throw.
        /// </summary>
        public void Add(Project.MiscFileItem item, Action<Result, Project.MiscFileItem> answer)
        {
            if (projectReference == null)
            {
                if (answer != null)
                    answer(Result.UnexpectedError, null);
                return;
            }
            SMiscFileOperation op = new SMiscFileOperation();
            op.projectReference = projectReference;
            op.answer = answer;
            op.code = SMiscFileOperation.Code.Add;
            op.in_marker = item.create(DateTime.Now);
            op.fileType = item.type;
            op.project = project;
            op.noInvokeListeners = true;

            itemsMap.Add(item.Key, item);
            itemsList.Add(item);

            beginOperation(op);
        }

        /// <summary>
        /// The wrapper is not touched here. Its data travels as a snapshot, and endOperation merges
        /// the reply back.
        /// </summary>
        public void Change(Project.MiscFileItem item, Action<Result, Project.MiscFileItem> answer)
        {
            if (projectReference == null)
            {
                if (answer != null)
                    answer(Result.UnexpectedError, null);
                return;
            }
            SMiscFileOperation op = new SMiscFileOperation();
            op.projectReference = projectReference;
            op.answer = answer;
            op.code = SMiscFileOperation.Code.Change;
            op.fileType = item.type;
            op.in_marker = item.create(DateTime.Now);
            op.project = project;
            op.noInvokeListeners = true;

            beginOperation(op);
        }

        /// <summary>
        /// Only the first item's type is checked, and it must be views or sheets; an empty list
        /// throws on items[0].
        /// </summary>
        public void ChangeBatch(List<Project.MiscFileItem> items, Action<ResultInfo, List<Project.MiscFileItem>> answer)
        {
            if (projectReference == null)
            {
                if (answer != null)
                    answer(new ResultInfo(Result.UnexpectedError, "projectReference == null", null), null);
                return;
            }

            var typ = items[0].type;
            if (typ != Project.FileType.Views && typ != Project.FileType.Sheets)
            {
                if (answer != null)
                    answer(new ResultInfo(Result.WrongParameters, String.Format("ChangeBatch for '{0}'", typ), null), null);
                return;
            }

            SMiscFileOperation op = new SMiscFileOperation();
            op.projectReference = projectReference;
            op.answerBatch = answer;
            op.code = SMiscFileOperation.Code.ChangeBatch;
            op.fileType = typ;
            op.in_items = new System.Collections.Generic.List<SMiscFileItem>();
            op.project = project;
            op.noInvokeListeners = true;

            foreach (var i in items)
            {
                SMiscFileItem s = i.create(DateTime.Now);
                op.in_items.Add(s);
            }

            beginOperation(op);
        }

        /// <summary>
        /// Sheets are hidden rather than deleted, through DeleteBatch with one item, and answer
        /// gets the first item of the batch reply. Other types are removed from the wrapper list at
        /// once.
        /// </summary>
        public void Delete(Project.MiscFileItem item, Action<Result, Project.MiscFileItem> answer)
        {
            if (projectReference == null)
            {
                if (answer != null)
                    answer(Result.UnexpectedError, null);
                return;
            }

            if (item.type == Project.FileType.Sheets)
            {
                DeleteBatch(new List<Project.MiscFileItem> { item }, (res, lst) =>
                {
                    if (answer != null)
                        answer(res.res, (lst != null && lst.Count > 0) ? lst[0] : null);
                });
                return;
            }

            SMiscFileItem s = item.create(DateTime.Now);
            SMiscFileOperation op = new SMiscFileOperation();
            op.projectReference = projectReference;
            op.answer = answer;
            op.code = SMiscFileOperation.Code.Delete;
            op.in_marker = s;
            op.fileType = item.type;
            op.project = project;
            op.noInvokeListeners = true;

            itemsMap.Remove(item.Key);
            itemsList.Remove(item);

            beginOperation(op);
        }

        /// <summary>
        /// Identical to DeleteBatch, where the item type chooses between hiding and deleting.
        /// </summary>
        public void HideBatch(List<Project.MiscFileItem> items, Action<ResultInfo, List<Project.MiscFileItem>> answer)
        {
            DeleteBatch(items, answer);
        }

        /// <summary>
        /// For sheets the code becomes HideBatch and the wrappers stay listed; for views they are
        /// removed at once. Only the first item's type is checked, and an empty list throws.
        /// </summary>
        public void DeleteBatch(List<Project.MiscFileItem> items, Action<ResultInfo, List<Project.MiscFileItem>> answer)
        {
            if (projectReference == null)
            {
                if (answer != null)
                    answer(new ResultInfo(Result.UnexpectedError, "projectReference == null", null), null);
                return;
            }

            var typ = items[0].type;
            if (typ != Project.FileType.Views && typ != Project.FileType.Sheets)
            {
                if (answer != null)
                    answer(new ResultInfo(Result.WrongParameters, String.Format("DeleteBatch for '{0}'", typ), null), null);
                return;
            }

            SMiscFileOperation op = new SMiscFileOperation();
            op.projectReference = projectReference;
            op.answerBatch = answer;
            op.code = (typ == Project.FileType.Sheets) ? SMiscFileOperation.Code.HideBatch : SMiscFileOperation.Code.DeleteBatch;
            op.in_items = new System.Collections.Generic.List<SMiscFileItem>();
            op.fileType = typ;
            op.project = project;
            op.noInvokeListeners = true;

            foreach (var i in items)
            {
                if (op.code == SMiscFileOperation.Code.DeleteBatch)
                {
                    itemsMap.Remove(i.Key);
                    itemsList.Remove(i);
                }
                SMiscFileItem s = i.create(DateTime.Now);
                op.in_items.Add(s);
            }

            beginOperation(op);
        }

        /// <summary>
        /// Values are used as indexes into each record's requests array, which holds one list of
        /// waiting answers per subtype.
        /// </summary>
        public enum ItemSubtype
        {
            Preview,
            Image,
            Track,
            Sound,
            Sheet,
            View,
            NumElems,
        };

        private delegate void Delegate_SyncMiscFiles(Project.FileType fileType, Action<Result, int> answer, bool fromCheckin);

        /// <summary>
        /// Each answer is guarded, so one that throws does not stop the others in RequestItem's
        /// loop.
        /// </summary>
        static private void tryRequestItemAnswer(Action<Result, string, Project.MiscFileItem> answer, Result res, string filePath, Project.MiscFileItem item)
        {
            if (answer == null)
                return;
            try
            {
                answer(res, filePath, item);
            }
            catch (Exception ex)
            {
                Log.Write("Error at MiscFilesAPI.RequestItem.answer : {0}", ex);
            }
        }
        /// <summary>
        /// On Android the time is read from a sidecar file with the data extension, which holds
        /// LastWriteTimeUtc as JSON. If that file is missing or unreadable, or on other runtimes,
        /// the file's own UTC write time is used.
        /// </summary>
        static private DateTime getCacheFileTime(string full_path)
        {
            if((HostApp.runtime == HostApp.Runtime.Android))
            {
                try
                {
                    string dt_path = ralveto.Utils.ChangeExtension(full_path, "data");
                    using (var reader = new StreamReader(dt_path))
                    {
                        LitJson.JsonReader jonReader = new LitJson.JsonReader(reader);                        
                        LitJson.JsonData json = LitJson.JsonMapper.ToObject(jonReader);
                        string dt_s;
                        if (json.TryGetValue("LastWriteTimeUtc", out dt_s))
                        {
                            DateTime dt;
                            if (DateTime.TryParse(dt_s, out dt))
                                return dt;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Error getting datetime for '{0}' : {1}", full_path, ex);
                }
            }

            FileInfo fileInfo = new FileInfo(full_path);            
            return fileInfo.LastWriteTimeUtc;
        }
        /// <summary>
        /// On Android the time goes into the sidecar, in the sortable s format, and errors are
        /// logged. Other runtimes set the file's UTC write time directly, and errors there
        /// propagate.
        /// </summary>
        static internal void setCacheFileTime(string full_path, DateTime utcDate)
        {
            if ((HostApp.runtime == HostApp.Runtime.Android))
            {
                try
                {
                    string dt_path = ralveto.Utils.ChangeExtension(full_path, "data");
                    using (var writer = new StreamWriter(dt_path))
                    {                        
                        LitJson.JsonWriter jsonWriter = new LitJson.JsonWriter(writer);
                        LitJson.JsonData json = new LitJson.JsonData();
                        json["LastWriteTimeUtc"] = utcDate.ToString("s");
                        LitJson.JsonMapper.ToJson(json, jsonWriter);
                        writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Error setting datetime for '{0}' : {1}", full_path, ex);
                }
            }
            else
            {
                FileInfo fileInfo = new FileInfo(full_path);
                fileInfo.LastWriteTimeUtc = utcDate;
                fileInfo.Refresh();
            }
        }

        /// <summary>
        /// Gives answer a local path for one subtype of an item. A cached file is returned at once,
        /// unless it is a sheet whose stamped time is older than dateCreated. Otherwise the request
        /// joins that subtype's waiting list, and only the first request starts the work: views are
        /// fetched with GetInfo and serialized to the path, and other subtypes are downloaded from
        /// the item's link. When the work finishes, every waiting answer gets the same result and
        /// path, and the list is reset.
        /// </summary>
        public void RequestItem(Project.MiscFileItem item, ItemSubtype subtype, Action<Result, string, Project.MiscFileItem> answer)
        {
            if (projectReference == null)
            {
                tryRequestItemAnswer(answer, Result.UnexpectedError, null, null);
                return;
            }

            SMiscFileItem s = cache.Get(item.Key);
            string full_path;
            if (cache.GetItemFile(s, subtype, out full_path))
            {
                // For example, a sheet created at 12:00 whose file is stamped 11:00 is downloaded
                // again.
                bool cache_valid = true;
                if (item.type == Project.FileType.Sheets)
                {
                    if (item.dateCreated > getCacheFileTime(full_path))
                        cache_valid = false;
                }
                if (cache_valid)
                {
                    tryRequestItemAnswer(answer, Result.Ok, full_path, item);
                    return;
                }
            }

            
            string url = null;
            switch (subtype)
            {
                case ItemSubtype.Preview:
                    url = s.previewImageLink;
                    break;
                case ItemSubtype.Image:
                case ItemSubtype.Track:
                case ItemSubtype.Sheet:
                    url = s.fullImageLink;
                    break;
                case ItemSubtype.Sound:
                    if (!item.hasSound)
                    {
                        Log.Write("No sound file for track '{0}'", item.title);
                        tryRequestItemAnswer(answer, Result.MissingObject, null, item);
                        return;
                    }
                    url = s.soundLink;
                    break;
                // Views have no link; they are fetched through a GetInfo operation below.
                case ItemSubtype.View:
                    break;
                default:
                    Log.Write("");
                    return;
            }

            // A request is already running for this subtype, so this answer just waits for its
            // result.
            if (s.requests[(int)subtype] != null)
            {
                s.requests[(int)subtype].Add(answer);
            }
            else
            {
                s.requests[(int)subtype] = new List<Action<Result, string, Project.MiscFileItem>>();
                s.requests[(int)subtype].Add(answer);

                if (subtype == ItemSubtype.View)
                {
                    SMiscFileOperation op = new SMiscFileOperation();
                    op.projectReference = projectReference;
                    op.answer = null;
                    op.code = SMiscFileOperation.Code.GetInfo;
                    op.in_marker = s;
                    op.fileType = item.type;
                    op.project = project;

                    web.MiscFileOperationExec(op, (res, op1) =>
                    {
                        if (!Object.Equals(projectReference, op1.projectReference))
                            return;
                        if (res == Result.Ok)
                        {
                            try
                            {
                                string dir = System.IO.Path.GetDirectoryName(full_path);
                                if (!Directory.Exists(dir))
                                    Directory.CreateDirectory(dir);
                                using (System.IO.FileStream fileStream = System.IO.File.Create(full_path))
                                {
                                    SViewPoint.Serialize(fileStream, op1.out_marker.viewpoint);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Request Viewpoint: Saving failed : {0}", ex.Message);
                                res = Result.UnexpectedError;
                            }
                        }

                        if (answer != null)
                        {
                            var lst = s.requests[(int)subtype];
                            foreach (var ans in lst)
                            {
                                tryRequestItemAnswer(ans, res, full_path, item);
                            }
                            s.requests[(int)subtype] = null;
                        }
                    });
                }
                else
                {
                    web.Request_DownloadFile(url, full_path, (res) =>
                    {
                        // Passing full_path by ref lets the rename reach the path given to every
                        // waiting answer.
                        if (res == Result.Ok && item.type == Project.FileType.Sheets)
                            cache.updateSheetCacheFileDate(s, subtype, ref full_path);

                        if (answer != null)
                        {
                            var lst = s.requests[(int)subtype];
                            foreach (var ans in lst)
                            {
                                tryRequestItemAnswer(ans, res, full_path, item);
                            }
                            s.requests[(int)subtype] = null;
                        }
                    }
                    );
                }
            }
        }
        /// <summary>
        /// Marks the operation as executing, applies it to the cache (which also logs it), and
        /// sends it unless it is remote. While execute is set, UploadChanges stops at this entry,
        /// so it is not sent twice; endOperation clears the flag.
        /// </summary>
        private void beginOperation(SMiscFileOperation op)
        {
            op.execute = true;
            cache.OperationExec(this, op);

            if (!op.remote)
                web.MiscFileOperationExec(op, endOperation);
        }
        /// <summary>
        /// Applies an operation that happened elsewhere. It skips OperationExec and the service and
        /// completes directly with Ok, so it is neither sent nor logged, and listeners fire unless
        /// the operation says otherwise.
        /// </summary>
        public void RemoteOperation(SMiscFileOperation op)
        {
            if (projectReference == null)
                return;
            op.projectReference = projectReference;
            op.remote = true;
            endOperation(Result.Ok, op);
        }

        /// <summary>
        /// Item events fire only when the operation allows listeners. The encoded broadcast below
        /// is separate from them.
        /// </summary>
        private void performEvents(Project.MiscFileItem item, SMiscFileOperation op)
        {
            if (item != null && !op.noInvokeListeners)
            {
                switch (op.code)
                {
                    case SMiscFileOperation.Code.Add:
                        if (OnMiscFileAdded != null) OnMiscFileAdded(item);
                        break;
                    case SMiscFileOperation.Code.Delete:
                        if (OnMiscFileDeleted != null) OnMiscFileDeleted(item);
                        break;
                    case SMiscFileOperation.Code.Change:
                        if (OnMiscFileChanged != null) OnMiscFileChanged(item);
                        break;
                    case SMiscFileOperation.Code.SetHomeViewpoint:
                        if (OnChangeHomeViewpoint != null) OnChangeHomeViewpoint(item.guid);
                        break;
                }
            }

            // Operations marked remote are never passed to OnMiscFileOperation.
            if (OnMiscFileOperation != null && op.fileType == Project.FileType.Views && !op.remote)
            {
                try
                {
                    bool b = (op.out_marker != null && op.out_marker.belbevik_id >= 0) || (op.in_marker != null && op.in_marker.belbevik_id >= 0);
                    if (!b)
                        return;
                    switch (op.code)
                    {
                        case SMiscFileOperation.Code.Add:
                        case SMiscFileOperation.Code.Change:
                        case SMiscFileOperation.Code.SetHomeViewpoint:
                        case SMiscFileOperation.Code.Delete:
                            break;
                        default:
                            return;
                    }

                    // The message is the operation, prefixed with its length as a varint. When a
                    // view is known, a second length-prefixed view follows. Views not yet
                    // uploaded, with belbevik id below zero on both markers, are not broadcast.
                    using (MemoryStream messageStream = new MemoryStream())
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            SMiscFileOperation.Serialize(stream, op);
                            // The length is read first because GetBuffer may return a longer array
                            // than the data, so only sz1 bytes are copied.
                            uint sz1 = (uint)stream.Length;
                            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(messageStream, sz1);
                            messageStream.Write(stream.GetBuffer(), 0, (int)sz1);
                        }

                        if (item != null)
                        {
                            // GetView may block for up to two seconds while loading a missing
                            // view.
                            SViewPoint vp = GetView(item);
                            if (vp != null)
                            {
                                using (MemoryStream stream = new MemoryStream())
                                {
                                    SViewPoint.Serialize(stream, vp);
                                    uint sz2 = (uint)stream.Length;
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(messageStream, sz2);
                                    messageStream.Write(stream.GetBuffer(), 0, (int)sz2);
                                }
                            }
                            else
                                Log.Write("OnMiscFileOperation : null vp");
                        }
                        OnMiscFileOperation(messageStream.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("ERROR at MiscFileApi.endOperation : {0}", ex.ToString());
                }
            }

        }

        /// <summary>
        /// Creates a wrapper for an operation whose item was not listed, taking the server id from
        /// the reply when there is one.
        /// </summary>
        private Project.MiscFileItem addRemotedItem(SMiscFileItem in_item, SMiscFileItem out_item, SViewPoint viewpoint)
        {
            Project.MiscFileItem item = new Project.MiscFileItem(in_item);
            if (out_item != null)
                item.id = out_item.belbevik_id;
            if (viewpoint != null)
                item.viewpoint = viewpoint;

            itemsMap.Add(item.Key, item);
            itemsList.Add(item);

            return item;
        }

        /// <summary>
        /// Completes an operation for both layers: the cache first, then the wrappers, then the
        /// caller's answer and the events. Completions for a project that is no longer open are
        /// ignored. Wrappers change only on Ok, while answers are called for any result.
        /// </summary>
        private void endOperation(Result res, SMiscFileOperation op)
        {
            if (!Object.Equals(projectReference, op.projectReference))
                return;
            op.execute = false;
            cache.OperationComplete(this, res, op);
            Project.MiscFileItem item = op.in_marker == null ? null : GetLoaded(op.in_marker.Key);

            if (res == Result.Ok)
            {
                if (item == null && op.code == SMiscFileOperation.Code.Add)
                {
                    item = addRemotedItem(op.in_marker, op.out_marker, op.viewpoint);
                }
                else if (item != null)
                {
                    switch (op.code)
                    {
                        case SMiscFileOperation.Code.Add:
                            if (op.out_marker != null)
                                item.id = op.out_marker.belbevik_id;
                            break;
                        case SMiscFileOperation.Code.Change:
                            // A remote change brings the whole marker; a local one only merges the
                            // server reply.
                            if (op.remote)
                                item.from(op.in_marker);
                            if (op.out_marker != null)
                                item.from(op.out_marker);
                            if (op.viewpoint != null)
                                item.viewpoint = op.viewpoint;
                            break;
                        case SMiscFileOperation.Code.Delete:
                            itemsMap.Remove(item.Key);
                            itemsList.Remove(item);
                            break;
                    }
                }
                else if (op.in_items != null)
                {
                    if (op.code == SMiscFileOperation.Code.AddBatch)
                    {
                        for (int i = 0; i < op.in_items.Count; i++)
                        {
                            SMiscFileItem in_item = op.in_items[i];
                            SMiscFileItem out_item = op.out_items == null ? null : op.out_items[i];
                            Project.MiscFileItem it = GetLoaded(in_item.Key);
                            if (it == null)
                            {
                                addRemotedItem(in_item, out_item, in_item.viewpoint);
                            }
                            else if (out_item != null)
                                it.id = out_item.belbevik_id;
                        }
                    }
                    else if (op.code == SMiscFileOperation.Code.ChangeBatch)
                    {
                        for (int i = 0; i < op.in_items.Count; i++)
                        {
                            SMiscFileItem in_item = op.in_items[i];
                            SMiscFileItem out_item = op.out_items == null ? null : op.out_items[i];
                            Project.MiscFileItem it = GetLoaded(in_item.Key);
                            if (op.remote)
                                it.from(in_item);
                            if (out_item != null)
                                it.from(out_item);
                            if (in_item.viewpoint != null)
                                it.viewpoint = in_item.viewpoint;
                        }
                    }
                    else if (op.code == SMiscFileOperation.Code.DeleteBatch)
                    {
                        foreach (var in_item in op.in_items)
                        {
                            Project.MiscFileItem it = GetLoaded(in_item.Key);
                            if (it == null)
                            {

                            }
                            else
                            {
                                itemsMap.Remove(it.Key);
                                itemsList.Remove(it);
                            }
                        }
                    }
                }

            }

            // A batch is answered once with the affected wrappers, and on Ok each item raises its
            // own single event through a per-item copy of the operation. Deleted items no longer
            // have wrappers, so new ones are built from the sent data.
            if (op.code == SMiscFileOperation.Code.AddBatch || op.code == SMiscFileOperation.Code.DeleteBatch || op.code == SMiscFileOperation.Code.ChangeBatch)
            {
                if (op.in_items != null)
                {
                    List<Project.MiscFileItem> lst = new List<Project.MiscFileItem>();
                    foreach (var in_item in op.in_items)
                    {
                        Project.MiscFileItem it = op.code == SMiscFileOperation.Code.DeleteBatch ? new Project.MiscFileItem(in_item) : GetLoaded(in_item.Key);
                        if (it == null)
                            continue;
                        lst.Add(it);
                        if (res == Result.Ok)
                        {
                            SMiscFileOperation op1 = new SMiscFileOperation();
                            op1.in_marker = in_item;
                            op1.remote = op.remote;
                            op1.type = op.type;
                            op1.noInvokeListeners = op.noInvokeListeners;
                            op1.fileType = op.fileType;
                            op1.project = op.project;
                            if (op.code == SMiscFileOperation.Code.DeleteBatch)
                                op1.code = SMiscFileOperation.Code.Delete;
                            else if (op.code == SMiscFileOperation.Code.AddBatch)
                                op1.code = SMiscFileOperation.Code.Add;
                            else
                                op1.code = SMiscFileOperation.Code.Change;
                            performEvents(it, op1);
                        }
                    }
                    if (op.answerBatch != null)
                    {
                        try
                        {
                            op.answerBatch(new ResultInfo(res, null, null), lst);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("MiscFiles.endOperation : Exception in answerBatch : {1} : {0}", ex, op);
                        }
                    }
                }
            }
            else
            {
                if (op.answer != null)
                {
                    // When the operation named an item, the caller gets one even if its wrapper is
                    // gone.
                    if (item == null && op.in_marker != null)
                        item = new Project.MiscFileItem(op.in_marker);
                    try
                    {
                        op.answer(res, item);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("MiscFiles.endOperation : Exception in answer : {1} : {0}", ex, op);
                    }
                }
            }
            if (res == Result.Ok)
            {
                performEvents(item, op);
            }

            // Sheets listeners are refreshed after Ok and also after Offline.
            if (res == Result.Ok || res == Result.Offline)
            {
                if (OnSheetsUpdated != null && op.fileType == Project.FileType.Sheets)
                {
                    OnSheetsUpdated();
                }
            }
        }

        /// <summary>
        /// Refuses a view whose guid is already listed. A missing guid is generated before the
        /// wrapper is built, and changedByUser is set on the view itself.
        /// </summary>
        public void AddView(SViewPoint vp, Action<Result, Project.MiscFileItem> answer = null)
        {
            if (projectReference == null)
            {
                if (answer != null)
                {
                    answer(Result.UnexpectedError, null);
                }
                return;
            }
            if (GetLoaded(vp.guid) != null)
            {
                Log.Write("Already contain vp {0}", vp.name);
                if (answer != null)
                {
                    answer(Result.UnexpectedError, null);
                }
                return;
            }

            if (String.IsNullOrEmpty(vp.guid))
                vp.guid = Guid.NewGuid().ToString();

            vp.changedByUser = true;

            Project.MiscFileItem item = new Project.MiscFileItem();
            item.guid = vp.guid;
            item.title = vp.name;
            item.type = Project.FileType.Views;
            item.viewpoint = vp;

            Add(item, answer);
        }
        /// <summary>
        /// Unlike AddView, views are neither checked for existing guids nor given new ones.
        /// </summary>
        public void AddViews(List<SViewPoint> views, Action<ResultInfo, List<Project.MiscFileItem>> answer = null)
        {
            if (projectReference == null)
            {
                if (answer != null)
                {
                    answer(new ResultInfo(Result.UnexpectedError, "projectReference == null", null), null);
                }
                return;
            }

            List<SMiscFileItem> lst = new List<SMiscFileItem>();
            foreach (var vp in views)
            {
                Project.MiscFileItem item = new Project.MiscFileItem();
                item.guid = vp.guid;
                item.title = vp.name;
                item.type = Project.FileType.Views;
                item.viewpoint = vp;
                lst.Add(item.create(DateTime.Now));

                itemsMap.Add(item.Key, item);
                itemsList.Add(item);
            }

            SMiscFileOperation op = new SMiscFileOperation();
            op.projectReference = projectReference;
            op.answerBatch = answer;
            op.code = SMiscFileOperation.Code.AddBatch;
            op.in_items = lst;
            op.fileType = Project.FileType.Views;
            op.project = project;
            op.noInvokeListeners = true;

            beginOperation(op);
        }
        /// <summary>
        /// The wrapper's view is replaced before Change takes its snapshot.
        /// </summary>
        public void ChangeView(SViewPoint vp, Action<Result, Project.MiscFileItem> answer = null)
        {
            if (projectReference == null)
            {
                if (answer != null)
                {
                    answer(Result.UnexpectedError, null);
                }
                return;
            }
            Project.MiscFileItem item;
            if (!itemsMap.TryGetValue(vp.guid, out item))
            {
                Log.Write("MiscFilesAPI.ChangeView : item '{0}' not found", vp.name);
                if (answer != null)
                {
                    answer(Result.MissingObject, null);
                }
                return;
            }
            item.viewpoint = vp;
            Change(item, answer);
        }
        /// <summary>
        /// Each unknown view is skipped and answer is called with MissingObject for it. The batch
        /// then answers again for the rest, so answer can be called several times.
        /// </summary>
        public void ChangeViews(List<SViewPoint> views, Action<ResultInfo, List<Project.MiscFileItem>> answer = null)
        {
            if (projectReference == null)
            {
                if (answer != null)
                {
                    answer(new ResultInfo(Result.UnexpectedError, "projectReference == null", null), null);
                }
                return;
            }
            List<Project.MiscFileItem> lst = new List<Project.MiscFileItem>();
            foreach (var vp in views)
            {
                Project.MiscFileItem item;
                if (!itemsMap.TryGetValue(vp.guid, out item))
                {
                    Log.Write("MiscFilesAPI.ChangeViews : item '{0}' not found", vp.name);
                    if (answer != null)
                    {
                        answer(new ResultInfo(Result.MissingObject, String.Format("item '{0}' not found", vp.name), null), null);
                    }
                    continue;
                }
                item.viewpoint = vp;
                lst.Add(item);
            }
            if (lst.Count > 0)
                ChangeBatch(lst, answer);
        }

        public void DeleteView(SViewPoint vp, Action<Result, Project.MiscFileItem> answer = null)
        {
            if (projectReference == null)
            {
                if (answer != null)
                {
                    answer(Result.UnexpectedError, null);
                }
                return;
            }
            Project.MiscFileItem item;
            if (!itemsMap.TryGetValue(vp.guid, out item))
            {
                Log.Write("MiscFilesAPI.DeleteView : item '{0}' not found", vp.name);
                if (answer != null)
                {
                    answer(Result.MissingObject, null);
                }
                return;
            }
            Delete(item, answer);
        }
        /// <summary>
        /// As with ChangeViews, each unknown view gets its own MissingObject answer before the
        /// batch answer.
        /// </summary>
        public void DeleteViews(List<SViewPoint> views, Action<ResultInfo, List<Project.MiscFileItem>> answer = null)
        {
            if (projectReference == null)
            {
                if (answer != null)
                {
                    answer(new ResultInfo(Result.UnexpectedError, "projectReference == null", null), null);
                }
                return;
            }
            List<Project.MiscFileItem> lst = new List<Project.MiscFileItem>();
            foreach (var vp in views)
            {
                Project.MiscFileItem item;
                if (!itemsMap.TryGetValue(vp.guid, out item))
                {
                    Log.Write("MiscFilesAPI.DeleteViews : item '{0}' not found", vp.name);
                    if (answer != null)
                    {
                        answer(new ResultInfo(Result.MissingObject, String.Format("item '{0}' not found", vp.name), null), null);
                    }
                    continue;
                }
                lst.Add(item);
            }
            if (lst.Count > 0)
                DeleteBatch(lst, answer);
        }

        /// <summary>
        /// Returns the wrapper's view, loading it through RequestItem when it is missing. The
        /// calling thread waits up to 2000 ms, and if no answer arrives in that time, null is
        /// stored and returned.
        /// </summary>
        public SViewPoint GetView(Project.MiscFileItem item)
        {
            if (projectReference == null || item == null || item.type != Project.FileType.Views)
            {
                return null;
            }

            if (item.viewpoint == null)
            {
                SViewPoint vp = null;
                System.Threading.ManualResetEvent eventVP = new System.Threading.ManualResetEvent(false);
                Instance.RequestItem(item, ItemSubtype.View, (res3, path, item2) =>
                {
                    if (res3 == Result.Ok)
                    {
                        using (FileStream fs = File.OpenRead(path))
                        {
                            vp = SViewPoint.Deserialize(fs);
                        }
                    }
                    eventVP.Set();
                });
                if (eventVP != null)
                {
                    eventVP.WaitOne(2000);
                    eventVP = null;
                }
                item.viewpoint = vp;
            }
            return item.viewpoint;
        }

        /// <summary>
        /// Sends the cache record itself as in_marker, not a snapshot, and fills in its view if it
        /// has none. A view that is already home gets NoChanges. With remote true the cache applies
        /// the operation, but nothing is sent and endOperation is not reached from here.
        /// </summary>
        public void SetHomeViewpoint(SViewPoint vp, Action<Result, Project.MiscFileItem> answer = null, bool remote = false)
        {
            if (projectReference == null)
            {
                if (answer != null)
                {
                    answer(Result.UnexpectedError, null);
                }
                return;
            }
            Project.MiscFileItem item;
            if (!itemsMap.TryGetValue(vp.guid, out item))
            {
                Log.Write("MiscFilesAPI.SetHomeViewpoint : item not found (name = '{0}')", vp.name);
                if (answer != null)
                {
                    answer(Result.UnexpectedError, null);
                }
                return;
            }
            if (HomeViewpointId == vp.guid)
            {
                Log.Write("SetHomeViewpoint for '{0}' {1} : No changes", item.title, item.id);
                if (answer != null)
                {
                    answer(Result.NoChanges, null);
                }
                return;
            }
            Log.Write("SetHomeViewpoint for '{0}' {1}", item.title, item.id);
            SMiscFileOperation op = new SMiscFileOperation();
            op.projectReference = projectReference;
            op.answer = answer;
            op.code = SMiscFileOperation.Code.SetHomeViewpoint;
            op.in_marker = cache.Get(vp.guid);
            op.fileType = item.type;
            op.project = project;
            op.remote = remote;
            op.noInvokeListeners = true;
            if (op.in_marker.viewpoint == null)
                op.in_marker.viewpoint = vp;
            beginOperation(op);
        }
        /// <summary>
        /// Raised by Cache.SetCacheChanged when a type's bit flips, with true when the bit is set
        /// and false when it is cleared. ClearChanged resets the bits without raising it.
        /// </summary>
        public event Action<bool, SMiscFileOperation.FileType, String> OnCacheChanged;
        /// <summary>
        /// The copy shares item objects with the live cache and has no store, log or sheets.
        /// </summary>
        public Cache GetItemsCacheCopy()
        {
            Cache other = new Cache();
            other.CopyItemsFrom(this.cache);
            return other;
        }
        /// <summary>
        /// Restores items into the live cache and marks it changed; its store, log and sheets are
        /// kept.
        /// </summary>
        public void SetItemsCache(Cache _cache)
        {
            this.cache.CopyItemsFrom(_cache);
        }
    }
}
