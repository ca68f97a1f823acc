/*
 * ZipManager wraps a SharpZipLib ZipFile opened from a disk file or from a stream. The object
 * returned by zFile.UpdateMonitor() is the lock around entry lookups and reads. Reads copy an
 * entry into memory or hand out its live input stream. Writes (add, delete, replace) put the
 * archive into update mode, and the changes reach the archive only when CommitUpdates runs.
 * ZipStorage adapts one ZipManager to the Storage interface. Create or Open sets up the manager,
 * and Close disposes it, which closes the archive and can stamp the file's write time from
 * SetDate.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using amazon;
using amazon.lib;
using vim;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using MindTouch.IO;
using ralveto;



namespace ralveto
{
    public class ZipManager : IEnumerable<ZipEntry>, IDisposable
    {
        private MemoryStream zipStream;


        protected ZipFile zFile;
        public ZipFile zipFile
        {
            get { return zFile; }
        }
        protected string baseDir = null;
        /// <summary>
        /// Stored means no compression. Every Add in this class uses this method, except
        /// CreateNewZIPWithFile with compress false, which forces Stored.
        /// </summary>
        public CompressionMethod compressionMethod = CompressionMethod.Stored;
        /// <summary>
        /// Marker placed in ZIPFilename when the archive was opened from a stream. MemoryStorage
        /// tests for it.
        /// </summary>
        const string MemoryStorageid = "$memory";


        public ZipManager(string baseDir)
        {
            this.baseDir = baseDir;
        }

        public string ZIPFilename { get; private set; }
        public long ZipSize { get; private set; }


        #region BASIC

        /// <summary>
        /// Unless throwEx is true, the file is opened only if it exists. A missing file then still
        /// returns true with zFile null and ZIPFilename set. With throwEx true, a missing file
        /// makes File.Open throw. Only ZipException and MethodAccessException are turned into
        /// false.
        /// </summary>
        internal bool OpenZip(string fileZip, FileAccess access = FileAccess.ReadWrite, bool throwEx = false)
        {
            ZIPFilename = null;
            zFile = null;
            if ( throwEx || File.Exists(fileZip) ) {
                try {
                    // Opening for read-write lets other handles only read. Opening read-only lets
                    // others read and write.
                    FileShare fs = FileShare.Read;
                    if ( access == FileAccess.ReadWrite ) fs = FileShare.Read;
                    else if ( access == FileAccess.Read ) fs = FileShare.ReadWrite;
                    FileStream inStrm = File.Open(fileZip, FileMode.Open, access, fs);

                    zFile = new ZipFile(inStrm);
                    ZipSize = inStrm.Length;
                } catch ( ZipException e ) {
                    Log.Write("Error at OpenZip : {0} [{1}]", e, fileZip);
                    return false;
                } catch ( System.MethodAccessException e ) {
                    Log.Write("Error at OpenZip : {0} [{1}]", e, fileZip);
                    return false;
                }
            }
            ZIPFilename = fileZip;
            return true;
        }

        /// <summary>
        /// An IOException or ZipException leaves both zFile and ZIPFilename null. A
        /// NotSupportedException, for example from Length on an unseekable stream, falls through.
        /// The archive is then still marked as memory storage and keeps any zFile already built.
        /// </summary>
        protected void OpenZip(System.IO.Stream stream)
        {
            ZIPFilename = null;
            zFile = null;
            try {
                zFile = new ZipFile(stream);
                ZipSize = stream.Length;
            } catch ( System.IO.IOException ) {
                return;
            } catch ( ZipException ) {
                return;
            } catch ( System.NotSupportedException ) {
            }
            ZIPFilename = MemoryStorageid;
        }

        public bool MemoryStorage { get { return ZIPFilename == MemoryStorageid; } }
        /// <summary>
        /// For memory storage the size comes from zipStream, or from the archive's base stream when
        /// that is zero. For disk storage it is the file's length on disk.
        /// </summary>
        protected long getZipSize()
        {
            ZipSize = zipStream == null ? 0 : zipStream.Length;
            if ( MemoryStorage ) {
                if ( ZipSize == 0 && zFile != null ) ZipSize = zFile.BasedStreamLength();
                return ZipSize;
            } else {
                Console.WriteLine("before getZipSizeImpl, MemoryStorage: {0}", ZIPFilename);
                return getZipSizeImpl();
            }
        }
        private long getZipSizeImpl()
        {
            try {
                // If the file is missing or cannot be read, the previous ZipSize is returned
                // unchanged.
                if ( File.Exists(ZIPFilename) ) ZipSize = new FileInfo(ZIPFilename).Length;
            } catch ( Exception ex ) {
                Console.WriteLine("{0}", ex);
            }
            return ZipSize;
        }

        #endregion

        #region INQUIRY

        public bool IsOpened
        {
            get {
                // An archive with no entries that is not in update mode counts as not opened, even
                // when zFile exists.
                return zFile != null && (zFile.Count > 0 || zFile.IsUpdating);
            }
        }
        /// <summary>
        /// The enumerator enters the update monitor when it is created and leaves it on Dispose. A
        /// foreach over the manager therefore holds the lock for the whole loop.
        /// </summary>
        public IEnumerator<ZipEntry> GetEnumerator()
        {
            return new MyEnumerator(zFile);
        }

        public MemoryStream ExtractFileToStream(string fileName, out System.DateTime date, bool bOnlyDate = false)
        {
            return ExtractFileToStream(fileName, out date, out long zcrc, bOnlyDate);
        }



        public bool IsEntryExist(string entryName)
        {
            if ( zFile == null ) return false;
            lock ( zFile.UpdateMonitor() ) {
                return zFile.GetEntry(entryName) != null;
            }
        }
        public long GetEntrySize(string entryName)
        {
            if ( zFile == null ) return 0;
            lock ( zFile.UpdateMonitor() ) {
                var ze = zFile.GetEntry(entryName);
                // Returns the uncompressed size. Both a missing entry and an empty entry give 0.
                return ze != null ? ze.Size : 0;
            }
        }
        public bool GetEntryCrc(string entryName, out long crc)
        {
            crc = 0;
            if ( zFile == null ) return false;
            lock ( zFile.UpdateMonitor() ) {
                var ze = zFile.GetEntry(entryName);
                if ( ze == null ) return false;
                crc = ze.Crc;
                return true;
            }
        }
        public bool GetEntryDate(string entryName, out System.DateTime date)
        {
            date = new DateTime();
            if ( zFile == null ) return false;
            lock ( zFile.UpdateMonitor() ) {
                var ze = zFile.GetEntry(entryName);
                if ( ze == null ) return false;
                date = ze.DateTime;
                return true;
            }
        }

        /// <summary>
        /// A single 64 KiB copy buffer is shared by every ZipManager. tmpBufLock serializes its
        /// use, and it is always taken inside the update monitor, never the other way round.
        /// </summary>
        internal static object tmpBufLock = new object();
        internal static byte[] tmpReadBuf = new byte[65536];
        public MemoryStream ExtractFileToStream(string fileName, out System.DateTime date, out long zcrc, bool bOnlyDate = false)
        {
            // When the entry is missing, the out values stay at Now and 0.
            date = DateTime.Now;
            zcrc = 0;
            if ( zFile == null ) return null;
            lock ( zFile.UpdateMonitor() ) {
                var ze = zFile.GetEntry(fileName);
                if ( ze == null ) return null;
                zcrc = ze.Crc;
                date = ze.DateTime;
                // With bOnlyDate, date and CRC are filled but null is returned. Null alone
                // therefore does not mean the entry is missing.
                if ( bOnlyDate ) return null;
                MemoryStream outStream = new MemoryStream();
                lock ( tmpBufLock ) {        // avoid deadlock preventing lock ( using ) nest !!!
                    using ( Stream bufferstream = zFile.GetInputStream(ze) )
                        StreamUtils.Copy(bufferstream, outStream, tmpReadBuf);
                }
                outStream.Position = 0;
                return outStream;
            }
        }
        public Stream ExtractFileToChunkedStream(string fileName, out System.DateTime date, out long zcrc, bool bOnlyDate = false)
        {
            date = DateTime.Now;
            zcrc = 0;
            if ( zFile == null ) return null;
            lock ( zFile.UpdateMonitor() ) {
                var ze = zFile.GetEntry(fileName);
                if ( ze == null ) return null;
                zcrc = ze.Crc;
                date = ze.DateTime;
                if ( bOnlyDate ) return null;
                // Same as ExtractFileToStream, but the copy goes into a chunked stream instead of
                // one contiguous buffer.
                ChunkedMemoryStream outStream = new ChunkedMemoryStream();     // extension library by MindTouch
                lock ( tmpBufLock ) {        // avoid deadlock preventing lock ( using ) nest !!!
                    using ( Stream bufferstream = zFile.GetInputStream(ze) )
                        StreamUtils.Copy(bufferstream, outStream, tmpReadBuf);
                }
                outStream.Position = 0;
                return outStream;
            }
        }

        public Stream GetFileStream(string fileName, out System.DateTime date, bool bOnlyDate = false, long? zcrc = null)
        {
            date = DateTime.Now;
            if ( zFile == null ) return null;
            lock ( zFile.UpdateMonitor() ) {
                var ze = zFile.GetEntry(fileName);
                if ( ze == null ) return null;
                if ( zcrc != null ) zcrc = ze.Crc;
                date = ze.DateTime;
                if ( bOnlyDate ) return null;
                // Returns the archive's live input stream rather than a copy, so the caller must
                // dispose it.
                var strm = zFile.GetInputStream(ze);
                if ( strm.CanSeek && strm.Length > 0 )
                    strm.Position = 0;
                return strm;
            }
        }

        #endregion

        #region MODIFY

        private string EntryName(ZipFile zfile, string sourceFile)
        {
            // The source path is turned into entry form, and the transformed baseDir prefix is cut
            // off. For example, with baseDir "/p", "/p/a/b.txt" gives "a/b.txt".
            string entryName = zfile.NameTransform.TransformFile(sourceFile);
            if ( !string.IsNullOrEmpty(baseDir) ) {
                string directory = zfile.NameTransform.TransformDirectory(baseDir);
                if ( entryName.StartsWith(directory) )
                    entryName = entryName.Substring(directory.Length);
            }
            return entryName;
        }

        private void DeleteExistingFile(string destinationZIP)
        {
            // A memory archive has no file to delete. Failures deleting a disk file are ignored.
            if ( MemoryStorage ) return;
            try {
                if ( File.Exists(destinationZIP) )
                    File.Delete(destinationZIP);
            } catch {
            }
        }


        public bool CreateNewZIP(string destinationZIP, DateTime? date, bool compress = true)
        {
            try {
                // For memory storage the existing zFile is kept, and only the entry date below is
                // applied.
                if ( !MemoryStorage ) {
                    DeleteExistingFile(destinationZIP);
                    zFile = ZipFile.Create(destinationZIP);
                    zFile.BeginUpdate();    // SharpZipLib writes a new archive only on commit: an empty one is written now
                    zFile.CommitUpdate();
                    ZIPFilename = destinationZIP;
                }

                if ( date != null ) {
                    // With a fixed time, every entry added later through this factory gets this
                    // date, not only the next one.
                    if ( zFile.EntryFactory is ZipEntryFactory zefact ) {
                        zefact.Setting = ZipEntryFactory.TimeSetting.Fixed;
                        zefact.FixedDateTime = date.Value;
                    }
                }
            } catch ( System.IO.IOException e ) {
                Log.Write("ERROR at CreateNewZIP : {0}", e);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Leaves the archive in update mode with the entry queued. Nothing is written until
        /// CommitUpdates. Only an IOException is turned into false.
        /// </summary>
        public bool CreateNewZIPWithFile(string entryName, string destinationZIP
            , Stream stream, bool disposeStream, System.DateTime? date, bool compress = true)
        {
            try {

                // If the archive cannot be created, nothing is added and false is returned.
                if ( !CreateNewZIP(destinationZIP, date, compress) ) return false;

                zFile.BeginUpdate();
                zFile.Add( new MyStream(stream, disposeStream), entryName
                    , compress ? compressionMethod : CompressionMethod.Stored);
            } catch ( System.IO.IOException e ) {
				Console.WriteLine ("Ex: {0}", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// entryNames runs parallel to sourceFiles. A null array or an empty slot means the name is
        /// derived from the file path. The disk file is read when the update is committed, not
        /// here.
        /// </summary>
        public void AddFileToZIP(string[] sourceFiles, string[] entryNames = null)
        {
            zFile.TryBeginUpdate();
            int j = 0;
            foreach (var fileName in sourceFiles)
            {
                string entryName = entryNames == null || string.IsNullOrEmpty(entryNames[j]) ? EntryName(zFile, fileName) : entryNames[j];
                j++;
                zFile.Add(new StaticDiskDataSource(fileName), entryName, compressionMethod);
            }
        }

        public bool DeleteFileFromZIP(string del_file)
        {
            // Returns false for a missing entry or when the delete throws a ZipException.
            if ( !IsEntryExist(del_file) ) return false;
            zFile.TryBeginUpdate();
            try {
                zFile.Delete(del_file);
            } catch ( ZipException ) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// for update file which is already exist.
        /// </summary>
        /// <param name="entryName">entry name in zip</param>
        /// <param name="stream">stream from file</param>
        /// <param name="date">null if not change</param>
        /// <param name="disposeStream">true:to dispose source stream by zipManager, false:you must dispose by yourself at later.</param>
        /// <param name="writeFunc">with disposeStream, you can set external stream to write zip.</param>
        /// <param name="getLength">with writeFunc, you can confirm file size.</param>
        /// <returns></returns>
        public bool ReplaceFileInZIP(string entryName, Stream stream, System.DateTime? date, bool disposeStream = false, Action<Stream> writeFunc = null, Func<long> getLength = null)
        {
            Log.Write("ReplaceFileInZIP : {0}", entryName);

            // Seekable input is rewound so the whole stream is stored. Without a stream, a call
            // makes sense only with a date or a writeFunc.
            if ( stream != null ) {
                if ( stream.CanSeek )
                    stream.Seek(0, SeekOrigin.Begin);
            } else if ( date == null && writeFunc == null ) return false;

            if ( date != null ) {
                lock ( zFile.UpdateMonitor() ) {
                    if ( zFile.EntryFactory is ZipEntryFactory zefact ) {
                        zefact.Setting = ZipEntryFactory.TimeSetting.Fixed;
                        zefact.FixedDateTime = date.Value;
                    }
                }
            }
            lock ( zFile.UpdateMonitor() ) {
                // A matching entry is replaced by a delete plus an add under the same name. A
                // date-only call just sets the entry's DateTime. Either way the method returns
                // true.
                foreach ( ZipEntry e in zFile ) {
                    if ( e.Name == entryName ) {
                        zFile.TryBeginUpdate();
                        if ( stream != null || writeFunc != null ) {
                            zFile.Delete(e.Name);
                            zFile.Add(new MyStream(stream, disposeStream, writeFunc, getLength), entryName, compressionMethod);
                        } else if ( date != null ) {
                            e.DateTime = date.Value;
                        }
                        return true;
                    }
                }
            }
            // No matching entry and no data (date only) gives false. Otherwise the data is added
            // as a new entry.
            if ( stream == null && writeFunc == null ) return false;
            zFile.TryBeginUpdate();
            zFile.Add(new MyStream(stream, disposeStream, writeFunc, getLength), entryName, compressionMethod);
            return true;
        }

        public void ReplaceFileInZIP(string entryPath)  // for commit, not stream
        {
            // The path variant for committing files on disk. The entry name is derived through
            // EntryName, and the file is added if no entry has that name.
            string entryName = EntryName(zFile, entryPath);
            lock ( zFile.UpdateMonitor() ) {
                foreach ( ZipEntry e in zFile ) {
                    if ( e.Name == entryName ) {
                        zFile.TryBeginUpdate();
                        zFile.Delete(e.Name);
                        zFile.Add(new StaticDiskDataSource(entryPath), entryName, compressionMethod);
                        return;
                    }
                }
            }
            zFile.TryBeginUpdate();
            zFile.Add(new StaticDiskDataSource(entryPath), entryName, compressionMethod);
        }

        /// <summary>
        /// Raised just before the commit so subscribers can queue more changes on the same ZipFile.
        /// </summary>
        public event Action<ZipFile> OnWriteToProject;

        public void CommitUpdates()
        {
            if ( OnWriteToProject != null ) OnWriteToProject(zFile);
            zFile.TryCommitUpdate();
        }


        protected void Save()
        {
            // Only a disk archive whose path has a directory part is written. The contents of
            // zipStream replace the file.
            if ( MemoryStorage ) return;
            if ( !string.IsNullOrEmpty(Path.GetDirectoryName(ZIPFilename)) ) {
                if ( zipStream != null ) {
                    using ( FileStream fs = File.Create(ZIPFilename) ) {
                        var buffer = new byte[65536];
                        zipStream.Position = 0;
                        StreamUtils.Copy(zipStream, fs, buffer);
                        fs.Flush();
                    }
                }
            }
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void SetDate(DateTime date)
        {
            this.date = date;
        }

        /// <summary>
        /// Closes the archive and the buffer. For a disk archive with a date set through SetDate,
        /// it then stamps that date as the file's last write time.
        /// </summary>
        public virtual void Dispose()
        {
            if ( zFile != null ) {
                zFile.Close();
                zFile = null;
            }
            if ( zipStream != null ) {
                zipStream.Dispose();
                zipStream = null;
            }
            if ( !MemoryStorage && date != null ) UpdateTime();
        }
        DateTime? date;
        private void UpdateTime()
        {
            try {
                FileInfo f = new FileInfo(ZIPFilename);
                // Any failure in stamping is ignored.
                if ( !f.Exists ) return;
                f.LastWriteTime = date.Value;
                f.Refresh();    // for confirming
            } catch {
            }
        }
        #endregion

        // enumerator for zip entries

        class MyEnumerator : IEnumerator<ZipEntry>
        {
            public MyEnumerator(ZipFile zf)
            {
                if ( zf != null ) zf.UpdateMonitorEnter();
                this.zf = zf;
            }

            ZipFile zf;
            int position = -1;

            public bool MoveNext()
            {
                if ( zf == null ) return false;
                position++;
                return (position < zf.Count);
            }

            public void Reset()
            {
                position = -1;
            }

            public ZipEntry Current
            {
                get {
                    try {
                        // An index outside the range before MoveNext or after the end is reported
                        // as InvalidOperationException, as IEnumerator requires.
                        return zf[position];
                    } catch ( IndexOutOfRangeException ) {
                        throw new InvalidOperationException();
                    }
                }
            }
            void IDisposable.Dispose()
            {
                if ( zf != null ) zf.UpdateMonitorExit();
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }
        }

        /// <summary>
        /// The data source handed to ZipFile.Add. With no stream, data comes from writeFunc through
        /// a DelegateStream. With disposeStream false, the input is copied so the caller may
        /// dispose its own stream. With disposeStream true, the stream itself is handed over.
        /// </summary>
        public class MyStream : IStaticDataSource
        {
            private Stream stream;
            public MyStream(Stream stream, bool disposeStream, Action<Stream> writeFunc = null, Func<long> getLength = null)
            {
                if ( stream == null ) {
                    if ( writeFunc == null ) throw new ArgumentNullException("writeFunc");
                    this.stream = new DelegateStream(writeFunc, getLength);
                    return;
                }
                if ( !disposeStream ) {
                    int sisz = 0;
                    // The copy buffer is the stream length capped at 65536, with a minimum of 128.
                    // An unseekable stream, or one of int.MaxValue bytes or more, gives -1 and so
                    // 128. A 1000-byte stream gets 1000, a 10 MB stream 65536, a 50-byte stream
                    // 128.
                    if ( stream.CanSeek ) sisz = stream.Length < int.MaxValue ? (int)stream.Length : -1;
                    this.stream = new ChunkedMemoryStream();
                    int copysz = Math.Min(65536, sisz);
                    if ( copysz < 128 ) copysz = 128;
                    StreamUtils.Copy(stream, this.stream, new byte[copysz]);
                } else
                    this.stream = stream;
                if ( this.stream.CanSeek ) this.stream.Position = 0;
            }

            public Stream GetSource()
            {
                return stream;
            }
        }
    }

    public class ZipStorage : Storage
    {
        public ZipManager zipManager { get; protected set; }

        public override Stream OpenEntry(string path)
        {
            DateTime date;
            return zipManager.GetFileStream(path, out date, false, null);
        }

        public override object UpdateMonitor
        {
            get { return zipManager.zipFile.UpdateMonitor(); }
        }

        public override void AddUpdateEventHandler(UpdateEventHandler handler)
        {
            zipManager.zipFile.AddUpdateEventHandler(handler);
        }

        public override string GetEntryName(string path, bool showLog)
        {
            return path;
        }

        public override ProjectEntry GetEntry(string entryName)
        {
            ZipEntry ze = zipManager.zipFile.GetEntry(entryName);
            if ( ze == null ) return null;
            return new ProjectEntry() { Name = ze.Name, Crc = ze.Crc, DateTime = ze.DateTime, IsFile = true };
        }

        /// <summary>
        /// Returns the archive path and the offset of the entry's data. The result is true only
        /// when the entry was found and is stored uncompressed, so its bytes can be read directly
        /// from the file at that offset.
        /// </summary>
        public override bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
        {
            fullFileName = zipManager.ZIPFilename;
            long compressedSize, size;
            CompressionMethod method;
            offset = zipManager.zipFile.LocateEntry(path, out compressedSize, out size, out method);
            return offset >= 0 && method == CompressionMethod.Stored;
        }

        public override bool IsEntryExist(string entryName)
        {
            return zipManager.IsEntryExist(entryName);
        }

        /// <summary>
        /// A no-op, because ZipManager starts update mode itself before each change.
        /// </summary>
        public override void TryBeginUpdate()
        {
        }

        public override void CommitUpdates()
        {
            zipManager.CommitUpdates();
        }

        public override bool ReplaceFileInZIP(string entryName, Stream stream, DateTime? date, bool disposeStream = false, Action<Stream> writeFunc = null, Func<long> getLength = null)
        {
            return zipManager.ReplaceFileInZIP(entryName, stream, date, disposeStream, writeFunc, getLength);
        }

        public static ZipStorage Create(string destinationZIP, DateTime? date, bool compress = true)
        {
            ZipStorage storage = new ZipStorage();
            // The zip's own directory becomes baseDir, so entries added by path are named relative
            // to it.
            storage.zipManager = new ZipManager(Path.GetDirectoryName(destinationZIP));
            if ( !storage.zipManager.CreateNewZIP(destinationZIP, date, compress) ) return null;
            return storage;
        }

        /// <summary>
        /// Returns null only when OpenZip reports failure. A missing file still gives a storage,
        /// with its zipFile null.
        /// </summary>
        public static ZipStorage Open(Project project)
        {
            ZipStorage storage = new ZipStorage();
            storage.zipManager = new ZipManager(Path.GetDirectoryName(project.ProjectPath));
            if ( !storage.zipManager.OpenZip(project.ProjectPath, FileAccess.ReadWrite, false) ) return null;
            return storage;
        }

        public override void Close()
        {
            // Disposing the manager closes the archive and may stamp the file's date. It does not
            // commit pending updates.
            if ( zipManager != null ) {
                zipManager.Dispose();
                zipManager = null;
            }
        }

        private ZipStorage()
        {
        }
    }
}
