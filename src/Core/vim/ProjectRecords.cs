/*
 * Encodes and decodes the project records in the protocol buffers wire format through one generic
 * base, ProjectRecord<T>. Its Deserialize reads keys until the stream ends and passes each field
 * number to the subclass's Read, skipping any field Read rejects. Its SerializeToBytes runs the
 * subclass's Write into a memory buffer. Subclasses read and write their fields by number with the
 * base's helpers. Repeated fields are written as one key per element and read back by appending
 * through Add, so an absent repeated field stays null. Nested records travel as length-delimited
 * bytes of their own serialization and are parsed from a separate buffer.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    // Records that a project keeps in its database rows (Content/DocumentContent.location, ProjectProp
    // blobs) and hands to the service: where a document's files are, its import, its preferences.
    // They use the protocol buffers wire format like the other project messages.

    /// <summary>Reading and writing of one record in the protocol buffers wire format.</summary>
    public abstract class ProjectRecord<T> where T : ProjectRecord<T>, new()
    {
        /// <summary>Writes every field that has a value.</summary>
        protected abstract void Write(Stream stream);

        /// <summary>Reads the value of field; false for a field this record does not know, which is then skipped.</summary>
        protected abstract bool Read(int field, Stream stream);

        public static T Deserialize(byte[] buffer)
        {
            // The memory stream bounds the read to exactly this array; a null buffer makes the
            // MemoryStream constructor throw.
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms);
        }

        /// <summary>
        /// Reads until end of stream, so the stream must hold exactly one record, which is why
        /// nested records are first read out as bytes. A repeated occurrence of a single-valued
        /// field overwrites the earlier value, and an empty stream yields a new T with every
        /// default.
        /// </summary>
        public static T Deserialize(Stream stream)
        {
            var instance = new T();
            while (true) {
                // A -1 at a key boundary is the normal end of the record; otherwise the byte is
                // the start of the key and is handed to ReadKey to finish a multi-byte key.
                int keyByte = stream.ReadByte();
                if (keyByte == -1) break;
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                // Fields this record does not know are skipped by their wire type, so data holding
                // extra fields still loads.
                if (!instance.Read((int)key.Field, stream))
                    ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// The result is the bare concatenation of fields with no length prefix, which is the form
        /// Deserialize(byte[]) and the nested WriteBytes calls expect.
        /// </summary>
        public static byte[] SerializeToBytes(T instance)
        {
            using (var ms = new MemoryStream()) {
                instance.Write(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A null value writes nothing, so on read the field is absent and the member keeps its
        /// default; an empty array still writes a key and a zero length.
        /// </summary>
        protected static void WriteBytes(Stream stream, int field, byte[] value)
        {
            if (value == null) return;
            ProtocolParser.WriteKey(stream, new Key((uint)field, Wire.LengthDelimited));
            ProtocolParser.WriteBytes(stream, value);
        }

        /// <summary>
        /// Strings go out as UTF-8 length-delimited bytes; a null string is omitted just like a
        /// null byte array.
        /// </summary>
        protected static void WriteString(Stream stream, int field, string value)
        {
            if (value != null) WriteBytes(stream, field, Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// The value is cast to ulong and written as a varint, so a negative value such as -1
        /// becomes ulong.MaxValue and ReadInt's cast back restores it. Unlike strings, ints are
        /// written even when zero.
        /// </summary>
        protected static void WriteInt(Stream stream, int field, long value)
        {
            ProtocolParser.WriteKey(stream, new Key((uint)field, Wire.Varint));
            ProtocolParser.WriteUInt64(stream, (ulong)value);
        }

        /// <summary>
        /// Doubles use the Fixed64 wire type: BinaryWriter writes the eight bytes little-endian,
        /// which ReadDouble reverses. The writer is left undisposed because disposing a
        /// BinaryWriter closes its stream.
        /// </summary>
        protected static void WriteDouble(Stream stream, int field, double value)
        {
            ProtocolParser.WriteKey(stream, new Key((uint)field, Wire.Fixed64));
            new BinaryWriter(stream).Write(value);
        }

        /// <summary>
        /// Each element is its own occurrence of the field; a null element is written as an empty
        /// string so the list keeps its length and order on read.
        /// </summary>
        protected static void WriteStrings(Stream stream, int field, List<string> values)
        {
            if (values != null)
                foreach (var v in values) WriteString(stream, field, v ?? "");
        }

        /// <summary>
        /// A null location is written as a default ItemLocation, keeping the positions of the
        /// following slots aligned after reading.
        /// </summary>
        protected static void WriteLocations(Stream stream, int field, List<ItemLocation> values)
        {
            if (values != null)
                foreach (var v in values) WriteBytes(stream, field, ItemLocation.SerializeToBytes(v ?? new ItemLocation()));
        }

        protected static byte[] ReadBytes(Stream stream) { return ProtocolParser.ReadBytes(stream); }
        protected static string ReadString(Stream stream) { return ProtocolParser.ReadString(stream); }
        /// <summary>
        /// Reverses WriteInt: the varint is read as ulong and cast to long; callers narrow to int
        /// where the member is an int.
        /// </summary>
        protected static long ReadInt(Stream stream) { return (long)ProtocolParser.ReadUInt64(stream); }
        /// <summary>
        /// Reads exactly eight bytes after a Fixed64 key; the BinaryReader is not disposed so the
        /// stream stays open for the next key.
        /// </summary>
        protected static double ReadDouble(Stream stream) { return new BinaryReader(stream).ReadDouble(); }

        /// <summary>
        /// The list is created on the first element, so a repeated field with no occurrences stays
        /// null rather than empty; ref lets the call replace a null member in place.
        /// </summary>
        protected static void Add<V>(ref List<V> list, V value)
        {
            if (list == null) list = new List<V>();
            list.Add(value);
        }

        /// <summary>Two null lists are equal; otherwise each pair of locations must name the same file.</summary>
        protected static bool IsLocalEquals(List<ItemLocation> a, List<ItemLocation> b)
        {
            // A null list never equals an empty one, and lists of different length differ before
            // any pair is compared.
            if (a == null || b == null) return a == b;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; ++i)
                if (!ItemLocation.IsLocalEquals(a[i], b[i])) return false;
            return true;
        }

        /// <summary>
        /// The same walk as IsLocalEquals, but each pair is compared with
        /// ItemLocation.IsFilesEquals.
        /// </summary>
        protected static bool IsFilesEquals(List<ItemLocation> a, List<ItemLocation> b)
        {
            if (a == null || b == null) return a == b;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; ++i)
                if (!ItemLocation.IsFilesEquals(a[i], b[i])) return false;
            return true;
        }
    }

    /// <summary>Files of a content, one location per slot.</summary>
    public class ItemsLocation : ProjectRecord<ItemsLocation>
    {
        public List<ItemLocation> items;

        public static ItemsLocation CreateEmpty(int count)
        {
            return new ItemsLocation { items = ItemLocation.CreateEmptyList(count) };
        }

        public static bool IsLocalEquals(ItemsLocation a, ItemsLocation b)
        {
            if (a == null || b == null) return a == b;
            return IsLocalEquals(a.items, b.items);
        }

        /// <summary>
        /// Every location is written as one occurrence of field 1, and Read appends them back in
        /// the same order.
        /// </summary>
        protected override void Write(Stream stream) { WriteLocations(stream, 1, items); }

        protected override bool Read(int field, Stream stream)
        {
            if (field != 1) return false;
            Add(ref items, ItemLocation.Deserialize(ReadBytes(stream)));
            return true;
        }
    }

    /// <summary>A document's path in the project tree, with its tags and descriptions.</summary>
    public class PathLocation : ProjectRecord<PathLocation>
    {
        public List<string> items;
        public List<string> tags;
        public ObjectDescripData desc;

        /// <summary>
        /// items and tags are repeated string fields 1 and 2; desc is serialized into its own
        /// buffer by ObjectDescripDataSerializer and written as field 3, omitted when null.
        /// </summary>
        protected override void Write(Stream stream)
        {
            WriteStrings(stream, 1, items);
            WriteStrings(stream, 2, tags);
            if (desc != null) {
                using (var ms = new MemoryStream()) {
                    ObjectDescripDataSerializer.Serialize(ms, desc);
                    WriteBytes(stream, 3, ms.ToArray());
                }
            }
        }

        protected override bool Read(int field, Stream stream)
        {
            switch (field) {
                case 1: Add(ref items, ReadString(stream)); return true;
                case 2: Add(ref tags, ReadString(stream)); return true;
                // The desc bytes are read whole and parsed separately; a second field 3 replaces
                // the earlier desc.
                case 3: desc = ObjectDescripDataSerializer.Deserialize(ReadBytes(stream)); return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Files of a sheet (preview, then the sheet itself) with its page, recognised text, rotation and
    /// description. A file_name names the original file the slots derive from.
    /// </summary>
    public class SheetLocation : ProjectRecord<SheetLocation>
    {
        public string file_name;
        public List<ItemLocation> items;
        public int page_num;
        public string page_ocr;
        public int rotation;
        public SSheet sheet;

        /// <summary>
        /// Only file_name and the items lists take part; page, recognised text, rotation and sheet
        /// are ignored.
        /// </summary>
        public static bool IsLocalEquals(SheetLocation a, SheetLocation b)
        {
            if (a == null || b == null) return a == b;
            return a.file_name == b.file_name && IsLocalEquals(a.items, b.items);
        }

        /// <summary>
        /// The same fields as IsLocalEquals, but each location pair is compared with
        /// ItemLocation.IsFilesEquals.
        /// </summary>
        public static bool IsFilesEquals(SheetLocation a, SheetLocation b)
        {
            if (a == null || b == null) return a == b;
            return a.file_name == b.file_name && IsFilesEquals(a.items, b.items);
        }

        /// <summary>
        /// page_num and rotation are written even when zero; file_name, page_ocr and sheet are left
        /// out when null.
        /// </summary>
        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, file_name);
            WriteLocations(stream, 2, items);
            WriteInt(stream, 3, page_num);
            WriteString(stream, 4, page_ocr);
            WriteInt(stream, 5, rotation);
            if (sheet != null) WriteBytes(stream, 6, SSheet.SerializeToBytes(sheet));
        }

        protected override bool Read(int field, Stream stream)
        {
            switch (field) {
                case 1: file_name = ReadString(stream); return true;
                case 2: Add(ref items, ItemLocation.Deserialize(ReadBytes(stream))); return true;
                // The varint is narrowed to int; values that were written from an int round-trip
                // unchanged.
                case 3: page_num = (int)ReadInt(stream); return true;
                case 4: page_ocr = ReadString(stream); return true;
                case 5: rotation = (int)ReadInt(stream); return true;
                case 6: sheet = SSheet.Deserialize(ReadBytes(stream)); return true;
            }
            return false;
        }
    }

    /// <summary>Files of a video track (movie, preview, sound) with its length and first frame.</summary>
    public class TrackLocation : ProjectRecord<TrackLocation>
    {
        public string file_name;
        public List<ItemLocation> items;
        public int durationMS;
        public string firstFrame;

        /// <summary>
        /// Only file_name and items are compared; durationMS and firstFrame do not affect the
        /// result.
        /// </summary>
        public static bool IsLocalEquals(TrackLocation a, TrackLocation b)
        {
            if (a == null || b == null) return a == b;
            return a.file_name == b.file_name && IsLocalEquals(a.items, b.items);
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, file_name);
            WriteLocations(stream, 2, items);
            WriteInt(stream, 3, durationMS);
            WriteString(stream, 4, firstFrame);
        }

        protected override bool Read(int field, Stream stream)
        {
            switch (field) {
                case 1: file_name = ReadString(stream); return true;
                case 2: Add(ref items, ItemLocation.Deserialize(ReadBytes(stream))); return true;
                case 3: durationMS = (int)ReadInt(stream); return true;
                case 4: firstFrame = ReadString(stream); return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A CAD model exported into the project: host, document, file and the export settings, and its
    /// night-export schedule: days_of_week (bit 0 Sunday ... bit 6 Saturday, 128 active), time_of_day
    /// (ticks after midnight) and the days skipped (days_exclude, ticks of each day).
    /// </summary>
    public class ImportLocalLocation : ProjectRecord<ImportLocalLocation>
    {
        public int cad_host_app_id;
        public string cad_id;
        public string cad_file_path;
        public bool commit;
        public string product_ver;
        public ExportParams export_params;
        public CadMergeData scene_merge_params;
        public int days_of_week;
        public long time_of_day;
        public List<long> days_exclude;

        /// <summary>
        /// Scalars are always written, while strings and nested records are written only when
        /// non-null. commit goes out as varint 0 or 1, and each excluded day is a separate field
        /// 10.
        /// </summary>
        protected override void Write(Stream stream)
        {
            WriteInt(stream, 1, cad_host_app_id);
            WriteString(stream, 2, cad_id);
            WriteString(stream, 3, cad_file_path);
            WriteInt(stream, 4, commit ? 1 : 0);
            WriteString(stream, 5, product_ver);
            if (export_params != null) WriteBytes(stream, 6, ExportParams.SerializeToBytes(export_params));
            if (scene_merge_params != null) WriteBytes(stream, 7, CadMergeData.SerializeToBytes(scene_merge_params));
            WriteInt(stream, 8, days_of_week);
            WriteInt(stream, 9, time_of_day);
            if (days_exclude != null)
                foreach (var day in days_exclude)
                    WriteInt(stream, 10, day);
        }

        protected override bool Read(int field, Stream stream)
        {
            switch (field) {
                case 1: cad_host_app_id = (int)ReadInt(stream); return true;
                case 2: cad_id = ReadString(stream); return true;
                case 3: cad_file_path = ReadString(stream); return true;
                // Any nonzero varint reads as true, not just 1.
                case 4: commit = ReadInt(stream) != 0; return true;
                case 5: product_ver = ReadString(stream); return true;
                case 6: export_params = ExportParams.Deserialize(ReadBytes(stream)); return true;
                case 7: scene_merge_params = CadMergeData.Deserialize(ReadBytes(stream)); return true;
                case 8: days_of_week = (int)ReadInt(stream); return true;
                case 9: time_of_day = ReadInt(stream); return true;
                // Each occurrence of field 10 appends one excluded day in the order written;
                // without any, days_exclude stays null.
                case 10: Add(ref days_exclude, ReadInt(stream)); return true;
            }
            return false;
        }
    }

    /// <summary>Project settings content; no_sync_vimed 1 keeps the viewer scenes from being synchronised.</summary>
    public class ProjectSettingsLocation : ProjectRecord<ProjectSettingsLocation>
    {
        public int no_sync_vimed;

        /// <summary>
        /// The value is written even when zero, so field 1 is always present in the blob.
        /// </summary>
        protected override void Write(Stream stream) { WriteInt(stream, 1, no_sync_vimed); }

        protected override bool Read(int field, Stream stream)
        {
            if (field != 1) return false;
            no_sync_vimed = (int)ReadInt(stream);
            return true;
        }
    }

    /// <summary>How much issue content the local cache loads, and when files linked from other CDEs are removed from it.</summary>
    public class LoadFullCahceAndGCSettings : ProjectRecord<LoadFullCahceAndGCSettings>
    {
        public bool LoadClosedIssuesContent;
        public bool UnloadClosedIssuesContent;
        public ZENROVEXSettings zenrovex = new ZENROVEXSettings();

        /// <summary>The choices of the document-service settings, by name (the settings keep them as numbers).</summary>
        public static class ZENROVEX
        {
            public enum IssueFilterEnum { None, OnlyOpenIssues, OnlyCurrentIssue }
            /// <summary>Age of a document for RemoveBySyncOpenDate: from the later of its sync and open (NextSync), or from its open only.</summary>
            public enum RemoveBySyncOpenDateEnum { NextSync, LastOpen }
        }

        /// <summary>
        /// The nested document-service settings, stored as field 3 of the enclosing record and
        /// parsed from that field's bytes.
        /// </summary>
        public class ZENROVEXSettings : ProjectRecord<ZENROVEXSettings>
        {
            /// <summary>Values of IssueFilter: which issues' documents are loaded (ZENROVEX.IssueFilterEnum by name).</summary>
            public static class Filter
            {
                /// <summary>
                /// The constants take the enum's values so that IssueFilter, stored as a plain int,
                /// can be compared directly; None is 0, which is also the value when field 1 is
                /// absent.
                /// </summary>
                public const int None = (int)ZENROVEX.IssueFilterEnum.None;
                public const int OnlyOpenIssues = (int)ZENROVEX.IssueFilterEnum.OnlyOpenIssues;
                public const int OnlyCurrentIssue = (int)ZENROVEX.IssueFilterEnum.OnlyCurrentIssue;
            }

            public int IssueFilter;
            public int IssueMaxFileSizeMB;
            /// <summary>Whether IssueMaxFileSizeMB was stored (records written before it existed lack it).</summary>
            public bool existIssueMaxFileSize;
            public bool EnableMaxFileSize;
            public int MaxFileSizeMB;
            public bool EnableMaxTempSize;
            public int MaxTempSizeMB;
            public bool EnableRemoveBySyncOpenDate;
            public int RemoveBySyncOpenDate;
            public int RemoveBySyncOpenDateDays;

            protected override void Write(Stream stream)
            {
                WriteInt(stream, 1, IssueFilter);
                // Field 2 is written only when the flag is set, so a record without it reads back
                // with existIssueMaxFileSize false and IssueMaxFileSizeMB 0.
                if (existIssueMaxFileSize) WriteInt(stream, 2, IssueMaxFileSizeMB);
                WriteInt(stream, 3, EnableMaxFileSize ? 1 : 0);
                WriteInt(stream, 4, MaxFileSizeMB);
                WriteInt(stream, 5, EnableMaxTempSize ? 1 : 0);
                WriteInt(stream, 6, MaxTempSizeMB);
                WriteInt(stream, 7, EnableRemoveBySyncOpenDate ? 1 : 0);
                WriteInt(stream, 8, RemoveBySyncOpenDate);
                WriteInt(stream, 9, RemoveBySyncOpenDateDays);
            }

            protected override bool Read(int field, Stream stream)
            {
                switch (field) {
                    case 1: IssueFilter = (int)ReadInt(stream); return true;
                    // Seeing field 2 is what sets the presence flag, which keeps a stored zero
                    // apart from a missing value.
                    case 2: IssueMaxFileSizeMB = (int)ReadInt(stream); existIssueMaxFileSize = true; return true;
                    case 3: EnableMaxFileSize = ReadInt(stream) != 0; return true;
                    case 4: MaxFileSizeMB = (int)ReadInt(stream); return true;
                    case 5: EnableMaxTempSize = ReadInt(stream) != 0; return true;
                    case 6: MaxTempSizeMB = (int)ReadInt(stream); return true;
                    case 7: EnableRemoveBySyncOpenDate = ReadInt(stream) != 0; return true;
                    case 8: RemoveBySyncOpenDate = (int)ReadInt(stream); return true;
                    case 9: RemoveBySyncOpenDateDays = (int)ReadInt(stream); return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Clears both flags and replaces zenrovex with a fresh record: no issue filter, a 20 MB
        /// issue limit marked present, 100 MB file and 1024 MB temp limits and 30 days. Every
        /// Enable flag stays false, and RemoveBySyncOpenDate stays 0, which is NextSync.
        /// </summary>
        public void SetDefaults()
        {
            LoadClosedIssuesContent = false;
            UnloadClosedIssuesContent = false;
            zenrovex = new ZENROVEXSettings {
                IssueFilter = ZENROVEXSettings.Filter.None,
                IssueMaxFileSizeMB = 20, existIssueMaxFileSize = true,
                MaxFileSizeMB = 100, MaxTempSizeMB = 1024, RemoveBySyncOpenDateDays = 30
            };
        }

        protected override void Write(Stream stream)
        {
            WriteInt(stream, 1, LoadClosedIssuesContent ? 1 : 0);
            WriteInt(stream, 2, UnloadClosedIssuesContent ? 1 : 0);
            // A null zenrovex is written as an empty settings record, so field 3 is always present
            // in the output.
            WriteBytes(stream, 3, ZENROVEXSettings.SerializeToBytes(zenrovex ?? new ZENROVEXSettings()));
        }

        protected override bool Read(int field, Stream stream)
        {
            switch (field) {
                case 1: LoadClosedIssuesContent = ReadInt(stream) != 0; return true;
                case 2: UnloadClosedIssuesContent = ReadInt(stream) != 0; return true;
                // The read record replaces the instance created by the field initializer; with no
                // field 3, that initializer's empty settings remain.
                case 3: zenrovex = ZENROVEXSettings.Deserialize(ReadBytes(stream)); return true;
            }
            return false;
        }
    }

    /// <summary>Preferences of a project: values of several kinds by key.</summary>
    public class ProjectPrefsBlob : ProjectRecord<ProjectPrefsBlob>
    {
        public List<Slot> slots;

        /// <summary>
        /// A key paired with its value. Slots are repeated field 1 of the blob, so duplicate keys
        /// are kept as separate slots in the order written.
        /// </summary>
        public class Slot : ProjectRecord<Slot>
        {
            public string key;
            public Item item;

            protected override void Write(Stream stream)
            {
                WriteString(stream, 1, key);
                if (item != null) WriteBytes(stream, 2, Item.SerializeToBytes(item));
            }

            protected override bool Read(int field, Stream stream)
            {
                switch (field) {
                    case 1: key = ReadString(stream); return true;
                    case 2: item = Item.Deserialize(ReadBytes(stream)); return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Nothing records which member holds the value. Every scalar member is written, zero or
        /// not, while null bytes, strings and lists are left out.
        /// </summary>
        public class Item : ProjectRecord<Item>
        {
            public byte[] as_bytes;
            public string as_string;
            public int as_int;
            public long as_int64;
            public float as_float;
            public double as_double;
            public List<int> as_list_ints;
            public List<string> as_list_strings;

            protected override void Write(Stream stream)
            {
                WriteBytes(stream, 1, as_bytes);
                WriteString(stream, 2, as_string);
                WriteInt(stream, 3, as_int);
                WriteInt(stream, 4, as_int64);
                // as_float is widened to double and written as Fixed64, and Read narrows it back,
                // so the float round-trips exactly.
                WriteDouble(stream, 5, as_float);
                WriteDouble(stream, 6, as_double);
                if (as_list_ints != null)
                    foreach (var v in as_list_ints) WriteInt(stream, 7, v);
                WriteStrings(stream, 8, as_list_strings);
            }

            protected override bool Read(int field, Stream stream)
            {
                switch (field) {
                    case 1: as_bytes = ReadBytes(stream); return true;
                    case 2: as_string = ReadString(stream); return true;
                    case 3: as_int = (int)ReadInt(stream); return true;
                    case 4: as_int64 = ReadInt(stream); return true;
                    case 5: as_float = (float)ReadDouble(stream); return true;
                    case 6: as_double = ReadDouble(stream); return true;
                    // Each varint is narrowed to int and appended, rebuilding the list in written
                    // order.
                    case 7: Add(ref as_list_ints, (int)ReadInt(stream)); return true;
                    case 8: Add(ref as_list_strings, ReadString(stream)); return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Each slot is serialized to its own bytes and written as one occurrence of field 1.
        /// </summary>
        protected override void Write(Stream stream)
        {
            if (slots != null)
                foreach (var slot in slots) WriteBytes(stream, 1, Slot.SerializeToBytes(slot));
        }

        protected override bool Read(int field, Stream stream)
        {
            if (field != 1) return false;
            Add(ref slots, Slot.Deserialize(ReadBytes(stream)));
            return true;
        }
    }

    /// <summary>Which import revision to move into the viewer branch, and the CAD document it imported.</summary>
    public class MoveImportToViewerArgs : ProjectRecord<MoveImportToViewerArgs>
    {
        public int import_revision_id;
        public int imported_cad_id;
        public ImportLocalLocation import_local;

        /// <summary>
        /// Both ids are always written; import_local is nested as field 3 bytes only when present.
        /// </summary>
        protected override void Write(Stream stream)
        {
            WriteInt(stream, 1, import_revision_id);
            WriteInt(stream, 2, imported_cad_id);
            if (import_local != null) WriteBytes(stream, 3, ImportLocalLocation.SerializeToBytes(import_local));
        }

        protected override bool Read(int field, Stream stream)
        {
            switch (field) {
                case 1: import_revision_id = (int)ReadInt(stream); return true;
                case 2: imported_cad_id = (int)ReadInt(stream); return true;
                case 3: import_local = ImportLocalLocation.Deserialize(ReadBytes(stream)); return true;
            }
            return false;
        }
    }

    /// <summary>An object of a viewer scene whose properties are asked for: its ids and where its properties are.</summary>
    public class ObjectPropertyDef
    {
        /// <summary>
        /// A plain holder of ids with no ProjectRecord base, so it has no wire encoding here.
        /// </summary>
        public long evvirel_id;
        public long unique_evvirel_id;
        public string authoring_tool_id;
        public int DB_SceneIndex;
        public long DB_PropsId;
        public long DB_ParentPropsId;
    }
}
