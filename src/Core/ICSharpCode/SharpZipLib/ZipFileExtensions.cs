// Members of the older SharpZipLib ZipFile that the suite was written against and that the served
// SharpZipLib 1.4.2 lacks: the update monitor (the archive object itself is the lock), TryBeginUpdate /
// TryCommitUpdate with their update event, BasedStreamLength and LocateEntry. Calls written as
// properties in the old API (zipFile.UpdateMonitor, .BasedStreamLength, .updateEvent) are mended in place
// to these methods; ZipFile.UpdateEventHandler is UpdateEventHandler here.
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ICSharpCode.SharpZipLib.Zip
{
    /// <summary>Told when an update of the archive begins (true) and when it has been committed (false).</summary>
    public delegate void UpdateEventHandler(bool begin);

    public static class ZipFileExtensions
    {
        class Handlers
        {
            public UpdateEventHandler updateEvent;
        }

        static readonly ConditionalWeakTable<ZipFile, Handlers> handlers = new ConditionalWeakTable<ZipFile, Handlers>();

        /// <summary>The object to lock while reading or updating the archive.</summary>
        public static object UpdateMonitor(this ZipFile zf)
        {
            return zf;
        }

        public static void UpdateMonitorEnter(this ZipFile zf)
        {
            Monitor.Enter(zf);
        }

        public static void UpdateMonitorExit(this ZipFile zf)
        {
            Monitor.Exit(zf);
        }

        public static void AddUpdateEventHandler(this ZipFile zf, UpdateEventHandler handler)
        {
            handlers.GetOrCreateValue(zf).updateEvent += handler;
        }

        static void Notify(ZipFile zf, bool begin)
        {
            Handlers h;
            if (handlers.TryGetValue(zf, out h) && h.updateEvent != null)
                h.updateEvent(begin);
        }

        /// <summary>Begins an update unless one is already open, so updates made since are kept.</summary>
        public static void TryBeginUpdate(this ZipFile zf)
        {
            lock (zf)
            {
                if (zf.IsUpdating) return;
                zf.BeginUpdate();
            }
            Notify(zf, true);
        }

        /// <summary>Writes the open update out; does nothing when none is open.</summary>
        public static void TryCommitUpdate(this ZipFile zf)
        {
            lock (zf)
            {
                if (!zf.IsUpdating) return;
                zf.CommitUpdate();
            }
            Notify(zf, false);
        }

        static readonly FieldInfo baseStreamField = typeof(ZipFile).GetField("baseStream_", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Length of the stream the archive is read from.</summary>
        public static long BasedStreamLength(this ZipFile zf)
        {
            var stream = (Stream)baseStreamField.GetValue(zf);
            return stream != null && stream.CanSeek ? stream.Length : 0;
        }

        /// <summary>
        /// Offset of the entry's data in the archive file, read from its local header; -1 when the
        /// entry is missing or the archive is not a file.
        /// </summary>
        public static long LocateEntry(this ZipFile zf, string name, out long compressedSize, out long size, out CompressionMethod method)
        {
            compressedSize = size = 0;
            method = CompressionMethod.Stored;
            ZipEntry entry = zf.GetEntry(name);
            if (entry == null || string.IsNullOrEmpty(zf.Name) || !File.Exists(zf.Name)) return -1;
            compressedSize = entry.CompressedSize;
            size = entry.Size;
            method = entry.CompressionMethod;
            using (var file = new FileStream(zf.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new BinaryReader(file))
            {
                file.Position = entry.Offset;
                if (reader.ReadUInt32() != ZipConstants.LocalHeaderSignature) return -1;
                file.Position = entry.Offset + 26;
                int nameLength = reader.ReadUInt16();
                int extraLength = reader.ReadUInt16();
                return entry.Offset + ZipConstants.LocalHeaderBaseSize + nameLength + extraLength;
            }
        }
    }
}
