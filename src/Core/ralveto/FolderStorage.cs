using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using amazon.lib;
using vim;
using SQLite;
using ralveto.db;

namespace ralveto
{
    /// <summary>
    /// Provides FolderStorage<br />
    /// Binary frame to make folder for save processor<br />
    /// Provides access folder binary by unity <br />
    /// and SQLite3 which is same of unity and windows (and mac, iOS)<br />
    /// <code><h3>folder structure for vim project by Folder</h3>  
    /// ProjectDir                ⇚ passed by processor<br />
    /// ├  document1_name/        <br />
    /// │  ├ content_name1.ac     <br />
    /// │  ├ content_name2.en     <br />
    /// │  ├ document_file1.resX  <br />
    /// │  ├ document_file2.resX  <br />
    /// │  └  .db                 <br />
    /// ├  document2_name/        <br />
    /// │  ├ content_name1.ac     <br />
    /// │  ├ document_file3.ja    <br />
    /// │  ├ document_file4.ja    <br />
    /// │  └  .db                 <br />
    /// ├  document3_name/        <br />
    /// │  ├ document_file5.ja    <br />
    /// │  ├ document_file6.ja    <br />
    /// │  └  .db                 <br />
    /// ├  scene1_name/           <br />
    /// │  ├ content_name1.ac     <br />
    /// │  ├ scene_file1.json     <br />
    /// │  ├ scene_file2.png      <br />
    /// │  └  .db                 <br />
    /// ├  scene2_name/           <br />
    /// │  ├ content_name1.ac     <br />
    /// │  ├ content_name2.video  <br />
    /// │  ├ scene_file3.json     <br />
    /// │  ├ scene_file4.png      <br />
    /// │  └ .db                  <br />
    /// └ .db                     ⇚ project properties<br />
    /// </code>
    /// </summary>

    public partial class FolderStorage : Storage
    {

        /// <summary>
        /// Root directory of the project; entry paths are resolved relative to it.
        /// </summary>
        public String folderPath { get; protected set; }

        /// <summary>
        /// Connection to the ".db" file in the project root; set to null by Close, so callers must
        /// not cache it past Close.
        /// </summary>
        public SQLiteConnection dbc;

        /// <summary>Full file path of an entry in the folder</summary>
        /// <param name="path">entry path relative to the folder</param>
        public string EntryFullFileName(string path)
        {
            return Path.Combine(folderPath, path);
        }

        /// <summary>Entry name in a folder is the path itself</summary>
        public override string GetEntryName(String path, bool showLog)
        {
            return path; /* nop */
        }



        /// <summary>Provides access folder binary, ok for directory binary in folder, Stream.dispose() is needed</summary>
        /// <param name="path">entry path relative to the folder</param>
        /// <returns>null for empty entry name.</returns>
        public override Stream OpenEntry(string path)
        {
            // The entry name here is the relative path unchanged, so an empty path returns null
            // rather than opening the folder itself.
            string name = GetEntryName(path, true);
            if (string.IsNullOrEmpty(name)) return null;
            string fullPath = System.IO.Path.Combine(folderPath, name);
            // The caller owns the returned stream and must dispose it; a missing file throws
            // instead of returning null.
            return System.IO.File.OpenRead(fullPath);
        }



        /// <summary>
        /// A folder entry is a whole file on disk, so the data always starts at offset 0 and the
        /// call always succeeds.
        /// </summary>
        public override bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
        {
            fullFileName = EntryFullFileName(path);
            offset = 0L;
            return true;
        }

        /// <summary>The file at path in the folder, with the CRC-32 of its bytes; null when there is none.</summary>
        public override ProjectEntry GetEntry(string path)
        {
            string fullPath = EntryFullFileName(path);
            if (!File.Exists(fullPath)) return null;
            ICSharpCode.SharpZipLib.Checksum.Crc32 crc = null;
            using (var stream = File.OpenRead(fullPath))
                Project.UpdateCRC(ref crc, stream);
            return new ProjectEntry() { Name = path, Crc = crc.Value, DateTime = File.GetLastWriteTime(fullPath), IsFile = true };
        }

        public override bool IsEntryExist(string entryName)
        {
            return GetEntry(entryName) != null;
        }

        public override void Close()
        {
            // The field is copied to a local and cleared under the lock, so a second Close finds
            // null and does not close twice.
            if ( dbc  != null ) {
                SQLite.SQLiteConnection tmpc = dbc;
                lock ( tmpc ) {
                    dbc = null;
                    tmpc.Close();
                }
            }
        }

        /// <summary>make folder instance for processor to folder path</summary>
        public static FolderStorage Open(String folderPath)
        {
            FolderStorage storage = new FolderStorage();
            storage.folderPath = folderPath;
            try {
                // The project database always lives in a file named ".db" directly inside the
                // project folder.
                String dbpath = Path.Combine(folderPath, ".db");
                storage.dbc = new SQLite.SQLiteConnection(dbpath, true);
            } catch ( Exception e ) {
                Log.Write("ERROR at FolderStorage.Open : {0} [{1}]", e, folderPath);
                // The error is logged with the folder path and then rethrown, so Open never
                // returns a storage without a connection.
                throw;
            }
            return storage;
        }

        /// <summary>
        /// Creates every content, document, cloud and import table; ProjectProp is left out and
        /// only created by Create.
        /// </summary>
        public void createDbTables()
        {
            dbc.CreateTable<ProjectRev>(CreateFlags.None);
            dbc.CreateTable<Content>(CreateFlags.None);
            dbc.CreateTable<Document>(CreateFlags.None);
            dbc.CreateTable<DocumentContent>(CreateFlags.None);
            dbc.CreateTable<DocumentPart>(CreateFlags.None);
            dbc.CreateTable<DocumentPartContent>(CreateFlags.None);
            dbc.CreateTable<CloudFileFingerprint>(CreateFlags.None);
            dbc.CreateTable<CloudContent>(CreateFlags.None);
            dbc.CreateTable<ImportLocal>(CreateFlags.None);
            dbc.CreateTable<ProjectInfo>(CreateFlags.None);
        }

        /// <summary>
        /// Drops the same tables createDbTables makes, leaving ProjectProp and its rows in place.
        /// </summary>
        public void deleteDbTables()
        {
            dbc.DropTable<ProjectRev>();
            dbc.DropTable<Content>();
            dbc.DropTable<Document>();
            dbc.DropTable<DocumentContent>();
            dbc.DropTable<DocumentPart>();
            dbc.DropTable<DocumentPartContent>();
            dbc.DropTable<CloudFileFingerprint>();
            dbc.DropTable<CloudContent>();
            dbc.DropTable<ImportLocal>();
        }

        /// <summary>
        /// Create is destructive: any existing folder at this path is deleted recursively before a
        /// fresh one is made.
        /// </summary>
        public static FolderStorage Create(String folderPath)
        {
            // always destroy existing folder which is same name
            if ( Directory.Exists(folderPath) ) {
                Directory.Delete(folderPath, true); // recurve
            }
            Directory.CreateDirectory(folderPath);

            FolderStorage storage = Open(folderPath);
            // The journal mode is set only when no runtime is selected or the runtime is Unity.
            if ( HostApp.runtime == default(HostApp.Runtime) || HostApp.runtime == HostApp.Runtime.Unity )
                Utils.GlobalConfig.SQLite3SetJournalMode(storage.dbc);
        
            // Table creation and the property rows run in one transaction, so they are committed
            // together.
            storage.dbc.BeginTransaction();

            storage.dbc.CreateTable<ProjectProp>(CreateFlags.None);
            ProjectProp prop = new ProjectProp();
            // Inserts one ProjectProp row for each id from 0 to 31; the same object is reused and
            // only its id changes.
            for (int i = 0; i < 32; i++)
            {
                prop.id = (ProjectPropType)i;
                storage.dbc.Insert(prop);
            }

            storage.createDbTables();

            storage.dbc.Commit();

            return storage;
        }

        private FolderStorage()
        {
        }
    } //.. end class FolderStorage
} //..model
