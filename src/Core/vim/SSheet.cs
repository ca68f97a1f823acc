// A sheet of a project (SSheet): its name, number, descriptions, viewports, outline and source, with the
// 2D box message (BoundingBox2).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SSheet
    {
        /// <summary>
        /// Field 1 is a varint written from (ulong)id, so a negative id takes ten bytes on the
        /// wire. read() casts it back to int, which restores the value: -1 goes out as
        /// 0xFFFFFFFFFFFFFFFF and comes back as -1.
        /// </summary>
        public int id { get; set; }
        public string name { get; set; }
        public string number { get; set; }
        public string guid { get; set; }
        public ObjectDescripData desc { get; set; }
        /// <summary>
        /// Field 6 is repeated. Serialize writes each viewport as its own key-and-length entry, and
        /// read() appends each entry it meets, so the list order survives a round trip.
        /// </summary>
        public List<SViewPort> viewPorts { get; set; }
        public string owningSourceId { get; set; }
        public bool existBind { get; set; }
        public ulong sceneBind { get; set; }
        public bool sendToViewer { get; set; }
        public BoundingBox2 outline { get; set; }
        public BoundingBox2 titleBlocksExtents { get; set; }
        /// <summary>
        /// Field 13 goes out as its number. read() casts the raw number back with no range check,
        /// so a number with no name below is kept as an unnamed SheetType.
        /// </summary>
        public SheetType type { get; set; }
        /// <summary>The page size of sheets of old scenes; not sent any more.</summary>
        public Vector2d deprecatedDocExtents { get; set; }
        public string filePath { get; set; }
        public string srcTileDescPath { get; set; }
        public const string IMAGE_EXT = ".png";
        public const string SHEETS_DESC_FILE = "sheets.desc";
        public const string TILES_FOLDER = "tiles";
        const string RevisionKey = "revision";

        /// <summary>
        /// Some names share a value: pdf and Pdf are both 2, and dwfx and Dwf are both 3. Either
        /// spelling therefore names the same type. On .NET, ToString of a value with several names
        /// may return any of them, so compare values, not strings.
        /// </summary>
        public enum SheetType
        {
            UNKNOWN = 0,
            Tiles = 1,
            Pdf = 2,
            pdf = Pdf,
            Dwf = 3,
            dwfx = Dwf,
            png = 4,
        }

        /// <summary>The file the sheet image was exported to, before it goes into the project.</summary>
        public string TempFilePath;
        /// <summary>The document the sheet belongs to, once loaded.</summary>
        public SheetDocument document;

        /// <summary>
        /// Leaves viewPorts and desc null. read() creates the viewport list itself, but a sheet
        /// built here and serialized before they are set writes no desc or viewport entries.
        /// </summary>
        public SSheet() { }

        /// <summary>
        /// Starts with an empty viewport list and an empty description list, so callers can add to
        /// both at once.
        /// </summary>
        public SSheet(string name, int id)
        {
            this.name = name;
            this.id = id;
            viewPorts = new List<SViewPort>();
            desc = new ObjectDescripData { descriptions = new List<EntryStringString>() };
        }

        /// <summary>A new sheet description for a document page: named, keyed by guid, shown in the viewer.</summary>
        public static SSheet Create(string name, string guid)
        {
            // The int id is taken from the guid through Hash.Int. The object initializer then sets
            // guid and sendToViewer on the sheet the constructor built.
            return new SSheet(name, (int)Hash.Int(guid)) { guid = guid, sendToViewer = true };
        }

        public string GetName()
        {
            // With number "A101" and name "Plan" this gives "A101 - Plan". With a null or empty
            // number it gives just the name.
            return string.IsNullOrEmpty(number) ? name : number + " - " + name;
        }

        /// <summary>The descriptions as key and value (the last of a repeated key wins).</summary>
        public Dictionary<string, string> GetDesc()
        {
            var res = new Dictionary<string, string>();
            // If desc or its list is null, the result is an empty dictionary, never null. Entries
            // with a null key are skipped because a Dictionary cannot hold a null key.
            if (desc != null && desc.descriptions != null)
                foreach (var e in desc.descriptions)
                    if (e.key != null) res[e.key] = e.value;
            return res;
        }

        public string GetRevision()
        {
            string value;
            // Goes through GetDesc, so if several revision entries exist the last one is returned;
            // with none, the result is null.
            return GetDesc().TryGetValue(RevisionKey, out value) ? value : null;
        }

        public void SetRevision(string revision)
        {
            // SSheet() leaves desc null, and new ObjectDescripData() may leave descriptions null,
            // so both levels are created here before the list is touched.
            if (desc == null) desc = new ObjectDescripData();
            if (desc.descriptions == null) desc.descriptions = new List<EntryStringString>();
            // Every old revision entry is removed before the new one is added, which leaves at
            // most one. Example: entries [revision=A, revision=B] plus SetRevision("C") become
            // [revision=C]; SetRevision(null) leaves none.
            desc.descriptions.RemoveAll(e => e.key == RevisionKey);
            if (revision != null) desc.descriptions.Add(new EntryStringString { key = RevisionKey, value = revision });
        }

        /// <summary>
        /// The overloads that take no instance start from a new SSheet. Those that take one read
        /// into it, so a field absent from the data keeps the instance's old value, and viewports
        /// are appended to its existing list.
        /// </summary>
        public static SSheet Deserialize(Stream stream)
        {
            var instance = new SSheet();
            Deserialize(stream, instance);
            return instance;
        }

        public static SSheet DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SSheet();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SSheet DeserializeLength(Stream stream, int length)
        {
            var instance = new SSheet();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole buffer is one message, read until the MemoryStream runs out.
        /// </summary>
        public static SSheet Deserialize(byte[] buffer)
        {
            var instance = new SSheet();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SSheet Deserialize(byte[] buffer, SSheet instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SSheet Deserialize(Stream stream, SSheet instance)
        {
            // A limit of -1 tells read() to stop only at the end of the stream.
            return read(stream, -1, instance);
        }

        public static SSheet DeserializeLengthDelimited(Stream stream, SSheet instance)
        {
            // The varint length prefix is turned into an absolute end position. This uses
            // stream.Position, so the stream must support it.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SSheet DeserializeLength(Stream stream, int length, SSheet instance)
        {
            // Same as the length-delimited form, but the caller supplies the length instead of it
            // being read from the stream.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SSheet read(Stream stream, long limit, SSheet instance)
        {
            var br = new BinaryReader(stream);
            // The list is created only when missing, so reading into an instance that already
            // holds viewports adds to them rather than replacing them.
            if (instance.viewPorts == null)
                instance.viewPorts = new List<SViewPort>();
            // Unbounded reads loop until end of stream. Bounded reads stop once Position reaches
            // limit.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    // Running out of data is a normal end only for an unbounded read. Inside a
                    // length-prefixed message it means the data was cut short.
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                // The low three bits of the key are the wire type and the rest is the field
                // number; 18, for example, is field 2 with wire type 2 (length-delimited). A key
                // above 127 spans more than one byte, and ReadKey reads the rest after this first
                // byte.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Varints are read as 64 bits and cast to int, which undoes the ulong cast
                        // Serialize uses.
                        instance.id = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 2:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 3:
                        instance.number = ProtocolParser.ReadString(stream);
                        continue;
                    case 4:
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 5:
                        // Nested messages carry their own length prefix, which their
                        // DeserializeLengthDelimited reads.
                        instance.desc = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
                        continue;
                    case 6:
                        instance.viewPorts.Add(SViewPort.DeserializeLengthDelimited(stream));
                        continue;
                    case 7:
                        instance.owningSourceId = ProtocolParser.ReadString(stream);
                        continue;
                    case 8:
                        instance.existBind = ProtocolParser.ReadBool(stream);
                        continue;
                    case 9:
                        instance.sceneBind = ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 10:
                        instance.sendToViewer = ProtocolParser.ReadBool(stream);
                        continue;
                    case 11:
                        instance.outline = BoundingBox2.DeserializeLengthDelimited(stream);
                        continue;
                    case 12:
                        instance.titleBlocksExtents = BoundingBox2.DeserializeLengthDelimited(stream);
                        continue;
                    case 13:
                        instance.type = (SheetType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 14:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        continue;
                    case 15:
                        instance.srcTileDescPath = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Protocol Buffers never uses field number 0, so a zero key means the
                        // reader is out of step with the data.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // SkipKey uses the key's wire type to pass over fields this reader does
                        // not know, so data with extra fields still loads.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Reaching exactly the limit is required. A nested read or skip that ran across the
            // limit leaves Position beyond it and ends here.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SSheet instance)
        {
            var bw = new BinaryWriter(stream);
            // 8 is field 1 shifted left by 3 with wire type 0 (varint). The id is written even
            // when it is 0.
            ProtocolParser.WriteUInt32(stream, 8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
            if (instance.name != null)
            {
                // 18 is field 2 with wire type 2. WriteBytes writes the byte count and then the
                // UTF-8 bytes, so an empty name is still written; only null is left out.
                ProtocolParser.WriteUInt32(stream, 18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            if (instance.number != null)
            {
                ProtocolParser.WriteUInt32(stream, 26);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.number));
            }
            if (instance.guid != null)
            {
                ProtocolParser.WriteUInt32(stream, 34);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
            }
            if (instance.desc != null)
            {
                // 42 is field 5 with wire type 2. The nested message is written to a MemoryStream
                // first because its length must come before its bytes.
                ProtocolParser.WriteUInt32(stream, 42);
                using (var ms = new MemoryStream())
                {
                    ObjectDescripDataSerializer.Serialize(ms, instance.desc);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    // GetBuffer can return an array longer than the data, so only ms.Length bytes
                    // are copied.
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.viewPorts != null)
                foreach (var item in instance.viewPorts)
                {
                    // 50 is field 6 with wire type 2, written once for each viewport.
                    ProtocolParser.WriteUInt32(stream, 50);
                    using (var ms = new MemoryStream())
                    {
                        SViewPort.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            if (instance.owningSourceId != null)
            {
                ProtocolParser.WriteUInt32(stream, 58);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.owningSourceId));
            }
            // 64, 72 and 80 are fields 8, 9 and 10 as varints. The three are always written, even
            // when false or 0.
            ProtocolParser.WriteUInt32(stream, 64);
            ProtocolParser.WriteBool(stream, instance.existBind);
            ProtocolParser.WriteUInt32(stream, 72);
            ProtocolParser.WriteUInt64(stream, instance.sceneBind);
            ProtocolParser.WriteUInt32(stream, 80);
            ProtocolParser.WriteBool(stream, instance.sendToViewer);
            if (instance.outline != null)
            {
                // 90 and 98 are fields 11 and 12 with wire type 2. Both boxes go through the same
                // write-then-copy steps as desc.
                ProtocolParser.WriteUInt32(stream, 90);
                using (var ms = new MemoryStream())
                {
                    BoundingBox2.Serialize(ms, instance.outline);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.titleBlocksExtents != null)
            {
                ProtocolParser.WriteUInt32(stream, 98);
                using (var ms = new MemoryStream())
                {
                    BoundingBox2.Serialize(ms, instance.titleBlocksExtents);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            // 104 is field 13 as a varint; the enum is written by its number.
            ProtocolParser.WriteUInt32(stream, 104);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            if (instance.filePath != null)
            {
                // 114 and 122 are fields 14 and 15 with wire type 2.
                ProtocolParser.WriteUInt32(stream, 114);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.filePath));
            }
            if (instance.srcTileDescPath != null)
            {
                ProtocolParser.WriteUInt32(stream, 122);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.srcTileDescPath));
            }
        }

        /// <summary>
        /// ToArray copies only the written bytes, not the MemoryStream's whole internal buffer.
        /// </summary>
        public static byte[] SerializeToBytes(SSheet instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class BoundingBox2
    {
        /// <summary>
        /// minPt is field 1 (key 10) and maxPt is field 2 (key 18). A point that is null is not
        /// written, and a box read from data that lacks it keeps null.
        /// </summary>
        public Vector2d minPt { get; set; }
        public Vector2d maxPt { get; set; }

        public static BoundingBox2 Deserialize(Stream stream)
        {
            var instance = new BoundingBox2();
            Deserialize(stream, instance);
            return instance;
        }

        public static BoundingBox2 DeserializeLengthDelimited(Stream stream)
        {
            // The length prefix sets the limit, as in SSheet, so reading the box stops at its own
            // end inside the parent message.
            var instance = new BoundingBox2();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static BoundingBox2 DeserializeLength(Stream stream, int length)
        {
            var instance = new BoundingBox2();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static BoundingBox2 Deserialize(byte[] buffer)
        {
            var instance = new BoundingBox2();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static BoundingBox2 Deserialize(byte[] buffer, BoundingBox2 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static BoundingBox2 Deserialize(Stream stream, BoundingBox2 instance)
        {
            return read(stream, -1, instance);
        }

        public static BoundingBox2 DeserializeLengthDelimited(Stream stream, BoundingBox2 instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static BoundingBox2 DeserializeLength(Stream stream, int length, BoundingBox2 instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static BoundingBox2 read(Stream stream, long limit, BoundingBox2 instance)
        {
            var br = new BinaryReader(stream);
            // Same loop as SSheet.read, with only two known fields; any other field number except
            // 0 is skipped.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        instance.minPt = Vector2d.DeserializeLengthDelimited(stream);
                        continue;
                    case 2:
                        instance.maxPt = Vector2d.DeserializeLengthDelimited(stream);
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A point message that ran past the box's limit makes Position miss the limit, and the
            // read fails here.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, BoundingBox2 instance)
        {
            var bw = new BinaryWriter(stream);
            // A box has no scalar fields, so with both points null it writes nothing. Its parent
            // still writes a key and a length of 0.
            if (instance.minPt != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                using (var ms = new MemoryStream())
                {
                    Vector2d.Serialize(ms, instance.minPt);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.maxPt != null)
            {
                ProtocolParser.WriteUInt32(stream, 18);
                using (var ms = new MemoryStream())
                {
                    Vector2d.Serialize(ms, instance.maxPt);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Returns only the bytes Serialize wrote to the MemoryStream.
        /// </summary>
        public static byte[] SerializeToBytes(BoundingBox2 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
