// Messages of a sheet viewport (SViewPort): links to other sheets, the plan view range, the user view
// range and far clipping.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SheetLink
    {
        /// <summary>
        /// Stored from varint field 1 by a plain cast, so a number with no named member still loads
        /// as an unnamed SymbolType value. Serialize writes it every time, None included, as the
        /// two bytes 0x08 0x00.
        /// </summary>
        public SymbolType symbol { get; set; }
        public string detailNumber { get; set; }
        public string sheetNumber { get; set; }
        /// <summary>
        /// Repeated field 4. Each occurrence read from the stream appends one Line2, so list order
        /// follows stream order.
        /// </summary>
        public List<Line2> lines { get; set; }
        public enum SymbolType { None = 0, Section = 1, Elevation = 2, Callout = 3, Detail = 4, LevelBubble = 5 }

        /// <summary>
        /// Builds a fresh SheetLink and reads to the end of the stream. Nothing marks where the
        /// message stops, so the stream must hold this message alone from its current position.
        /// </summary>
        public static SheetLink Deserialize(Stream stream)
        {
            var instance = new SheetLink();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix and then exactly that many bytes. This lets several
        /// messages share one stream.
        /// </summary>
        public static SheetLink DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SheetLink();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the byte count, so no prefix is read from the stream.
        /// </summary>
        public static SheetLink DeserializeLength(Stream stream, int length)
        {
            var instance = new SheetLink();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole buffer is taken as one message without a length prefix, which is the layout
        /// SerializeToBytes produces.
        /// </summary>
        public static SheetLink Deserialize(byte[] buffer)
        {
            var instance = new SheetLink();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing instance. Fields found in the buffer overwrite
        /// scalars and strings, lines are appended, and absent fields keep their old values.
        /// </summary>
        public static SheetLink Deserialize(byte[] buffer, SheetLink instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SheetLink Deserialize(Stream stream, SheetLink instance)
        {
            // A limit of -1 tells read to stop at end of stream instead of at a byte position.
            return read(stream, -1, instance);
        }

        public static SheetLink DeserializeLengthDelimited(Stream stream, SheetLink instance)
        {
            // Example: a prefix of 12, with Position at 40 after the prefix, gives limit 52. A
            // prefix larger than the bytes left ends in EndOfStreamException inside read. The
            // stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SheetLink DeserializeLength(Stream stream, int length, SheetLink instance)
        {
            // The limit counts from the current Position. A negative length gives a limit below
            // Position, so no field is read and the final check throws, unless the sum is below
            // zero, which read treats as no limit.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SheetLink read(Stream stream, long limit, SheetLink instance)
        {
            var br = new BinaryReader(stream);
            // The list is made non-null before any field is read, so every deserialized SheetLink
            // has lines, empty when field 4 is absent. A list already on the instance is kept and
            // appended to.
            if (instance.lines == null)
                instance.lines = new List<Line2>();
            // Without a limit, the loop runs until the key read hits end of stream. With a limit,
            // it stops once Position reaches the limit.
            while (limit < 0 || stream.Position < limit)
            {
                // The first key byte is read on its own so that a clean end of stream can be told
                // apart from other cases. Without a limit that ends the message. With a limit it
                // means the message was cut short, so EndOfStreamException is thrown.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                // ReadKey continues from the byte already taken and yields the field number and
                // wire type used by the switch and by SkipKey.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // A later field 1 in the same stream overwrites an earlier one, so the
                        // last value wins.
                        instance.symbol = (SymbolType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 2:
                        // ReadString takes a length-prefixed UTF-8 string, the form Serialize
                        // writes for field 2.
                        instance.detailNumber = ProtocolParser.ReadString(stream);
                        continue;
                    case 3:
                        instance.sheetNumber = ProtocolParser.ReadString(stream);
                        continue;
                    case 4:
                        // Each line is a nested length-prefixed message read under its own limit.
                        // If that read runs past its prefix, it throws before this loop continues.
                        instance.lines.Add(Line2.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Field number 0 never appears in a valid protobuf key, so it is treated
                        // as corruption instead of being skipped.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown field numbers are skipped according to their wire type, so extra
                        // fields from another writer do not stop the read.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A field or skip that ran over the limit leaves Position beyond it. The while check
            // alone would only stop the loop, so this check throws instead of accepting the
            // overrun.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SheetLink instance)
        {
            var bw = new BinaryWriter(stream);
            // Key 8 is field 1 shifted left by 3, combined with wire type 0 (varint).
            ProtocolParser.WriteUInt32(stream, 8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.symbol);
            if (instance.detailNumber != null)
            {
                // Key 18 is field 2 with wire type 2 (length-delimited). WriteBytes writes the
                // UTF-8 bytes in the form ReadString reads back.
                ProtocolParser.WriteUInt32(stream, 18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.detailNumber));
            }
            if (instance.sheetNumber != null)
            {
                // Key 26 is field 3 with wire type 2.
                ProtocolParser.WriteUInt32(stream, 26);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.sheetNumber));
            }
            // A null list and an empty list both write nothing, and both read back as an empty
            // list.
            if (instance.lines != null)
                foreach (var item in instance.lines)
                {
                    // Key 34 is field 4 with wire type 2. It is written once per item, so the
                    // items are repeated, not packed.
                    ProtocolParser.WriteUInt32(stream, 34);
                    // The nested Line2 is written to a temporary stream first, because its length
                    // prefix must come before its body and is only known once the body is written.
                    using (var ms = new MemoryStream())
                    {
                        Line2.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        // GetBuffer returns the internal array, which can be longer than the data,
                        // so only ms.Length bytes are copied out.
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        /// <summary>
        /// The result is the bare message with no outer length prefix. It matches
        /// Deserialize(byte[]), not DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(SheetLink instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class Line2
    {
        /// <summary>
        /// Field 1 holds start and field 2 holds end, each a nested Vector2d. A null point is left
        /// out when writing and stays null on a fresh read.
        /// </summary>
        public Vector2d start { get; set; }
        public Vector2d end { get; set; }

        public static Line2 Deserialize(Stream stream)
        {
            var instance = new Line2();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix and then the two point fields. This is how SheetLink.read
        /// loads each element of lines.
        /// </summary>
        public static Line2 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Line2();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Line2 DeserializeLength(Stream stream, int length)
        {
            var instance = new Line2();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Line2 Deserialize(byte[] buffer)
        {
            var instance = new Line2();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Line2 Deserialize(byte[] buffer, Line2 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static Line2 Deserialize(Stream stream, Line2 instance)
        {
            // The -1 limit reads until end of stream.
            return read(stream, -1, instance);
        }

        public static Line2 DeserializeLengthDelimited(Stream stream, Line2 instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The limit is Position after the prefix plus the prefix value. Reading must end
            // exactly there or read throws.
            return read(stream, stream.Position + limit, instance);
        }

        public static Line2 DeserializeLength(Stream stream, int length, Line2 instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static Line2 read(Stream stream, long limit, Line2 instance)
        {
            var br = new BinaryReader(stream);
            // The loop runs until end of stream when there is no limit, or until Position reaches
            // the limit.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream is fine without a limit, but a truncated message when a limit is
                // set.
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
                        // Each occurrence builds a new Vector2d from its own prefix, so a repeated
                        // field 1 replaces start instead of merging into it.
                        instance.start = Vector2d.DeserializeLengthDelimited(stream);
                        continue;
                    case 2:
                        instance.end = Vector2d.DeserializeLengthDelimited(stream);
                        continue;
                    default:
                        // Field 0 is invalid in any protobuf key and is rejected as stream
                        // corruption.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Other unknown fields are skipped by wire type.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Throws when a nested read or skip left Position past the limit.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, Line2 instance)
        {
            var bw = new BinaryWriter(stream);
            // A null start writes no key at all, so the reader leaves start untouched.
            if (instance.start != null)
            {
                // Key 10 is field 1 with wire type 2 (length-delimited).
                ProtocolParser.WriteUInt32(stream, 10);
                using (var ms = new MemoryStream())
                {
                    // The point is first written to a buffer so its byte length can be written
                    // before it.
                    Vector2d.Serialize(ms, instance.start);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.end != null)
            {
                // Key 18 is field 2 with wire type 2.
                ProtocolParser.WriteUInt32(stream, 18);
                using (var ms = new MemoryStream())
                {
                    Vector2d.Serialize(ms, instance.end);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Returns an exact-length copy with no outer prefix, so Deserialize(byte[]) can read it
        /// back.
        /// </summary>
        public static byte[] SerializeToBytes(Line2 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class LevelData
    {
        /// <summary>
        /// Name is field 1 and Id is field 2, both UTF-8 strings left out when null.
        /// </summary>
        public string Name { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Field 3 is a fixed 64-bit double, eight bytes in little-endian order.
        /// </summary>
        public double CutOffset { get; set; }
        /// <summary>
        /// Field 4 is a varint bool.
        /// </summary>
        public bool isUnlimited { get; set; }

        public static LevelData Deserialize(Stream stream)
        {
            var instance = new LevelData();
            Deserialize(stream, instance);
            return instance;
        }

        public static LevelData DeserializeLengthDelimited(Stream stream)
        {
            var instance = new LevelData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static LevelData DeserializeLength(Stream stream, int length)
        {
            var instance = new LevelData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static LevelData Deserialize(byte[] buffer)
        {
            var instance = new LevelData();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static LevelData Deserialize(byte[] buffer, LevelData instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static LevelData Deserialize(Stream stream, LevelData instance)
        {
            return read(stream, -1, instance);
        }

        public static LevelData DeserializeLengthDelimited(Stream stream, LevelData instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The limit ends this level's fields. A prefix that promises more bytes than remain
            // ends in EndOfStreamException.
            return read(stream, stream.Position + limit, instance);
        }

        public static LevelData DeserializeLength(Stream stream, int length, LevelData instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static LevelData read(Stream stream, long limit, LevelData instance)
        {
            var br = new BinaryReader(stream);
            // The loop reads until end of stream, or until Position reaches the limit.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream ends an unlimited read but means truncation when a limit was
                // given.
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
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        instance.Id = ProtocolParser.ReadString(stream);
                        continue;
                    case 3:
                        // BinaryReader.ReadDouble reads eight bytes little-endian, which is the
                        // protobuf fixed64 layout. This is why br is created over the same stream.
                        instance.CutOffset = br.ReadDouble();
                        continue;
                    case 4:
                        // ReadBool takes a varint, the form WriteBool writes for key 32.
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Field 0 cannot occur in a valid key, so it is treated as a corrupt
                        // stream.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped by wire type.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Rejects a read that ended beyond the limit.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, LevelData instance)
        {
            var bw = new BinaryWriter(stream);
            // A null Name writes nothing and reads back as null on a fresh instance.
            if (instance.Name != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Name));
            }
            if (instance.Id != null)
            {
                ProtocolParser.WriteUInt32(stream, 18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Id));
            }
            // Key 25 is field 3 with wire type 1 (fixed 64-bit), followed by bw.Write's eight
            // little-endian bytes.
            ProtocolParser.WriteUInt32(stream, 25);
            bw.Write(instance.CutOffset);
            // Key 32 is field 4 with wire type 0. Both scalars are always written, so a LevelData
            // with null strings is exactly 11 bytes: 1 key, 8 double, 1 key, 1 bool.
            ProtocolParser.WriteUInt32(stream, 32);
            ProtocolParser.WriteBool(stream, instance.isUnlimited);
        }

        /// <summary>
        /// The copy has no outer length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(LevelData instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class CutLevelData
    {
        /// <summary>
        /// Name is field 1 and Id is field 2, both length-delimited UTF-8 strings.
        /// </summary>
        public string Name { get; set; }
        public string Id { get; set; }

        public static CutLevelData Deserialize(Stream stream)
        {
            var instance = new CutLevelData();
            Deserialize(stream, instance);
            return instance;
        }

        public static CutLevelData DeserializeLengthDelimited(Stream stream)
        {
            var instance = new CutLevelData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static CutLevelData DeserializeLength(Stream stream, int length)
        {
            var instance = new CutLevelData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static CutLevelData Deserialize(byte[] buffer)
        {
            var instance = new CutLevelData();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static CutLevelData Deserialize(byte[] buffer, CutLevelData instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static CutLevelData Deserialize(Stream stream, CutLevelData instance)
        {
            return read(stream, -1, instance);
        }

        public static CutLevelData DeserializeLengthDelimited(Stream stream, CutLevelData instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // With a prefix of 0, the limit equals Position, so the loop does not run and an
            // empty, non-null CutLevelData is returned.
            return read(stream, stream.Position + limit, instance);
        }

        public static CutLevelData DeserializeLength(Stream stream, int length, CutLevelData instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static CutLevelData read(Stream stream, long limit, CutLevelData instance)
        {
            var br = new BinaryReader(stream);
            // Reading runs to end of stream without a limit, or to the limit otherwise.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream is only accepted when no limit was set.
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
                        // A repeated field 1 overwrites the earlier Name.
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        instance.Id = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Field 0 is invalid in protobuf keys and is rejected.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Other unknown fields are skipped.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Throws when reading went past the limit.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, CutLevelData instance)
        {
            var bw = new BinaryWriter(stream);
            // With both strings null nothing is written at all. ViewRange still writes key 26 and
            // a length of 0 for a non-null LevelCut.
            if (instance.Name != null)
            {
                // Key 10 is field 1 with wire type 2.
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Name));
            }
            if (instance.Id != null)
            {
                // Key 18 is field 2 with wire type 2.
                ProtocolParser.WriteUInt32(stream, 18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Id));
            }
        }

        public static byte[] SerializeToBytes(CutLevelData instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class ViewRange
    {
        /// <summary>
        /// LevelTop is field 1 and LevelBottom is field 2, both LevelData. LevelCut is field 3, a
        /// CutLevelData. Each is a nested length-delimited message, left out when null.
        /// </summary>
        public LevelData LevelTop { get; set; }
        public LevelData LevelBottom { get; set; }
        public CutLevelData LevelCut { get; set; }

        public static ViewRange Deserialize(Stream stream)
        {
            var instance = new ViewRange();
            Deserialize(stream, instance);
            return instance;
        }

        public static ViewRange DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ViewRange();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ViewRange DeserializeLength(Stream stream, int length)
        {
            var instance = new ViewRange();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ViewRange Deserialize(byte[] buffer)
        {
            var instance = new ViewRange();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ViewRange Deserialize(byte[] buffer, ViewRange instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static ViewRange Deserialize(Stream stream, ViewRange instance)
        {
            return read(stream, -1, instance);
        }

        public static ViewRange DeserializeLengthDelimited(Stream stream, ViewRange instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The prefix bounds the whole range, including its nested levels, and each nested
            // level checks its own limit inside it.
            return read(stream, stream.Position + limit, instance);
        }

        public static ViewRange DeserializeLength(Stream stream, int length, ViewRange instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static ViewRange read(Stream stream, long limit, ViewRange instance)
        {
            var br = new BinaryReader(stream);
            // The loop stops at the limit, or at end of stream when the limit is -1.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream is an error only when a limit was set.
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
                        // A fresh LevelData is built for each occurrence, so a repeated field
                        // replaces the earlier level instead of merging into it.
                        instance.LevelTop = LevelData.DeserializeLengthDelimited(stream);
                        continue;
                    case 2:
                        instance.LevelBottom = LevelData.DeserializeLengthDelimited(stream);
                        continue;
                    case 3:
                        // Field 3 uses the smaller CutLevelData type, which carries only Name and
                        // Id.
                        instance.LevelCut = CutLevelData.DeserializeLengthDelimited(stream);
                        continue;
                    default:
                        // Field 0 is rejected as corruption.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped by wire type.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Throws when a nested read ran beyond this range's limit.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, ViewRange instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.LevelTop != null)
            {
                // Key 10 is field 1 with wire type 2. Example: a LevelTop with null strings has an
                // 11-byte body, so this writes 0x0A, 0x0B and the 11 bytes, 13 bytes in total.
                ProtocolParser.WriteUInt32(stream, 10);
                using (var ms = new MemoryStream())
                {
                    // The level is written to a buffer first so its length can go before it.
                    LevelData.Serialize(ms, instance.LevelTop);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.LevelBottom != null)
            {
                // Key 18 is field 2 with wire type 2.
                ProtocolParser.WriteUInt32(stream, 18);
                using (var ms = new MemoryStream())
                {
                    LevelData.Serialize(ms, instance.LevelBottom);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.LevelCut != null)
            {
                // Key 26 is field 3 with wire type 2. An empty CutLevelData still produces a key
                // and a zero length.
                ProtocolParser.WriteUInt32(stream, 26);
                using (var ms = new MemoryStream())
                {
                    CutLevelData.Serialize(ms, instance.LevelCut);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Returns the range with no outer length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(ViewRange instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class UserRangeData
    {
        /// <summary>
        /// These are the same encodings as fields 3 and 4 of LevelData, numbered 1 and 2 here: a
        /// fixed64 double and a varint bool.
        /// </summary>
        public double CutOffset { get; set; }
        public bool isUnlimited { get; set; }

        public static UserRangeData Deserialize(Stream stream)
        {
            var instance = new UserRangeData();
            Deserialize(stream, instance);
            return instance;
        }

        public static UserRangeData DeserializeLengthDelimited(Stream stream)
        {
            var instance = new UserRangeData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static UserRangeData DeserializeLength(Stream stream, int length)
        {
            var instance = new UserRangeData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static UserRangeData Deserialize(byte[] buffer)
        {
            var instance = new UserRangeData();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static UserRangeData Deserialize(byte[] buffer, UserRangeData instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static UserRangeData Deserialize(Stream stream, UserRangeData instance)
        {
            return read(stream, -1, instance);
        }

        public static UserRangeData DeserializeLengthDelimited(Stream stream, UserRangeData instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The limit covers both scalars. Since Serialize always writes 11 bytes, a prefix of
            // 11 is expected from this writer.
            return read(stream, stream.Position + limit, instance);
        }

        public static UserRangeData DeserializeLength(Stream stream, int length, UserRangeData instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static UserRangeData read(Stream stream, long limit, UserRangeData instance)
        {
            var br = new BinaryReader(stream);
            // Reading runs to the limit, or to end of stream without one.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream before the limit raises EndOfStreamException.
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
                        // Eight little-endian bytes are read as the double, matching the fixed64
                        // wire type of key 9.
                        instance.CutOffset = br.ReadDouble();
                        continue;
                    case 2:
                        // The bool is read as a varint.
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Field 0 is treated as stream corruption.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Throws when reading overran the limit.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, UserRangeData instance)
        {
            var bw = new BinaryWriter(stream);
            // Key 9 is field 1 with wire type 1 (fixed 64-bit).
            ProtocolParser.WriteUInt32(stream, 9);
            bw.Write(instance.CutOffset);
            // Key 16 is field 2 with wire type 0. Both fields are always written, so the output is
            // always 11 bytes.
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteBool(stream, instance.isUnlimited);
        }

        /// <summary>
        /// The copy has no outer length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(UserRangeData instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class UserViewRange
    {
        /// <summary>
        /// Top and bottom are fields 1 and 2, each a nested UserRangeData. A null side is left out.
        /// </summary>
        public UserRangeData LevelTop { get; set; }
        public UserRangeData LevelBottom { get; set; }

        public static UserViewRange Deserialize(Stream stream)
        {
            var instance = new UserViewRange();
            Deserialize(stream, instance);
            return instance;
        }

        public static UserViewRange DeserializeLengthDelimited(Stream stream)
        {
            var instance = new UserViewRange();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static UserViewRange DeserializeLength(Stream stream, int length)
        {
            var instance = new UserViewRange();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static UserViewRange Deserialize(byte[] buffer)
        {
            var instance = new UserViewRange();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static UserViewRange Deserialize(byte[] buffer, UserViewRange instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static UserViewRange Deserialize(Stream stream, UserViewRange instance)
        {
            return read(stream, -1, instance);
        }

        public static UserViewRange DeserializeLengthDelimited(Stream stream, UserViewRange instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The prefix bounds both nested levels together.
            return read(stream, stream.Position + limit, instance);
        }

        public static UserViewRange DeserializeLength(Stream stream, int length, UserViewRange instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static UserViewRange read(Stream stream, long limit, UserViewRange instance)
        {
            var br = new BinaryReader(stream);
            // The loop stops at the limit, or at end of stream when there is none.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream is accepted only without a limit.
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
                        // Each occurrence builds a new UserRangeData, so a repeated field replaces
                        // the earlier one.
                        instance.LevelTop = UserRangeData.DeserializeLengthDelimited(stream);
                        continue;
                    case 2:
                        instance.LevelBottom = UserRangeData.DeserializeLengthDelimited(stream);
                        continue;
                    default:
                        // Field 0 is rejected.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped by wire type.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Throws when Position ended past the limit.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, UserViewRange instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.LevelTop != null)
            {
                // Key 10 is field 1 with wire type 2. With the fixed 11-byte body, each present
                // side takes 13 bytes: key, length 11, then the body.
                ProtocolParser.WriteUInt32(stream, 10);
                using (var ms = new MemoryStream())
                {
                    UserRangeData.Serialize(ms, instance.LevelTop);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.LevelBottom != null)
            {
                // Key 18 is field 2 with wire type 2.
                ProtocolParser.WriteUInt32(stream, 18);
                using (var ms = new MemoryStream())
                {
                    UserRangeData.Serialize(ms, instance.LevelBottom);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Returns the bare message without an outer prefix.
        /// </summary>
        public static byte[] SerializeToBytes(UserViewRange instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class FarClipping
    {
        /// <summary>
        /// Enabled is field 1, a varint bool. Offset is field 2, a fixed64 double.
        /// </summary>
        public bool Enabled { get; set; }
        public double Offset { get; set; }

        public static FarClipping Deserialize(Stream stream)
        {
            var instance = new FarClipping();
            Deserialize(stream, instance);
            return instance;
        }

        public static FarClipping DeserializeLengthDelimited(Stream stream)
        {
            var instance = new FarClipping();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static FarClipping DeserializeLength(Stream stream, int length)
        {
            var instance = new FarClipping();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static FarClipping Deserialize(byte[] buffer)
        {
            var instance = new FarClipping();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static FarClipping Deserialize(byte[] buffer, FarClipping instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static FarClipping Deserialize(Stream stream, FarClipping instance)
        {
            return read(stream, -1, instance);
        }

        public static FarClipping DeserializeLengthDelimited(Stream stream, FarClipping instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The prefix value plus Position marks where this message must end.
            return read(stream, stream.Position + limit, instance);
        }

        public static FarClipping DeserializeLength(Stream stream, int length, FarClipping instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static FarClipping read(Stream stream, long limit, FarClipping instance)
        {
            var br = new BinaryReader(stream);
            // The loop reads to the limit, or to end of stream when the limit is -1.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream with a limit set means the message was truncated.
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
                        // Enabled is read as a varint.
                        instance.Enabled = ProtocolParser.ReadBool(stream);
                        continue;
                    case 2:
                        // Offset is read as eight little-endian bytes, matching key 17's fixed64
                        // type.
                        instance.Offset = br.ReadDouble();
                        continue;
                    default:
                        // Field 0 is rejected as corruption.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Throws when reading went beyond the limit.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, FarClipping instance)
        {
            var bw = new BinaryWriter(stream);
            // Key 8 is field 1 with wire type 0. Example: Enabled true and Offset 0 give 0x08 0x01
            // 0x11 followed by eight zero bytes.
            ProtocolParser.WriteUInt32(stream, 8);
            ProtocolParser.WriteBool(stream, instance.Enabled);
            // Key 17 is field 2 with wire type 1. Both fields are always written, so the body is
            // always 11 bytes.
            ProtocolParser.WriteUInt32(stream, 17);
            bw.Write(instance.Offset);
        }

        /// <summary>
        /// The result has no outer length prefix, matching Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(FarClipping instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
