/*
 * Adds protocol-buffers reading, writing and comparison to the partial Sheet class, and defines
 * CompareSheet with the same set of read and write routines. Sheet has three readers that share
 * one field dispatch: read to end of stream, read a varint length prefix first, or take the length
 * from the caller. Each reader merges into the instance passed in. Serialize writes fields in
 * ascending field-number order and buffers each nested message in a temporary MemoryStream so its
 * length can precede its bytes. IsEquals compares two sheets field by field, with a small
 * tolerance on vectors, and CompareSheet repeats the same pattern for its four fields.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;

namespace vim
{
    public partial class SMarker
    {
        public partial class Sheet
        {
            /// <summary>
            /// Merges fields into instance until ReadByte returns -1, so any bytes after the
            /// message would be read as more Sheet fields. Fields missing from the stream keep
            /// their previous values.
            /// </summary>
            public static Sheet Deserialize(Stream stream, Sheet instance)
            {
                var br = new BinaryReader(stream);
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        return instance;
                    }
                    // A key byte is (field number << 3) | wire type. This chain picks off field 8
                    // (66 = 8<<3|2, string), 9 (74, nested vector), 10 (80, varint bool), 11 (93 =
                    // 11<<3|5, four-byte float) and 14 (114, nested vector) before the switch
                    // handles the rest. Each branch then falls through to the next loop pass.
                    if (keyByte != 66)
                    {
                        if (keyByte != 74)
                        {
                            if (keyByte != 80)
                            {
                                if (keyByte != 93)
                                {
                                    if (keyByte != 114)
                                    {
                                        switch (keyByte)
                                        {
                                            // Fields 1, 2, 4 and 12 (98 = 12<<3|2) are UTF-8
                                            // strings, and 3 (24) and 13 (104 = 13<<3|0) are
                                            // varints. Fields 5 and 7 are nested Vector2 messages,
                                            // 6 (53 = 6<<3|5) is a raw float, and 15 (122 =
                                            // 15<<3|2) is a nested SheetRevision.
                                            case 10: instance.name = ProtocolParser.ReadString(stream); continue; // 1
                                            case 18: instance.number = ProtocolParser.ReadString(stream); continue; // 2
                                            // The varint is read as 64 bits and truncated to int.
                                            // A negative id that was written sign-extended comes
                                            // back unchanged: -1 travels as 0xFFFFFFFFFFFFFFFF and
                                            // casts back to -1.
                                            case 24: instance.id = (int)ProtocolParser.ReadUInt64(stream); continue; //3
                                            case 34: instance.guid = ProtocolParser.ReadString(stream); continue; // 4
                                            // viewCenter is passed by ref so the Vector2 reader
                                            // can fill it in place, which requires it to be a
                                            // field rather than a property.
                                            case 42: Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter); continue; // 5
                                            case 53: instance.viewScale = br.ReadSingle(); continue; // 6
                                            case 58: Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker); continue; // 7
                                            case 104: instance.exist_bind = ProtocolParser.ReadBool(stream); continue;
                                            case 98: instance.uuid = ProtocolParser.ReadString(stream); continue;
                                            // A revision already present is filled in place,
                                            // keeping the same object reference; a new one is
                                            // created only when the field is null.
                                            case 122: if (instance.revision == null) instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
                                                else SheetRevision.DeserializeLengthDelimited(stream, instance.revision); continue;
                                        }
                                        // Unrecognised keys are completed by ReadKey and their
                                        // values skipped, so they do not stop parsing. This covers
                                        // multi-byte keys for field numbers above 15 and known
                                        // fields arriving with another wire type, such as field 1
                                        // sent as a varint with key byte 8.
                                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                        // Field 0 cannot occur in a valid key, so it signals a
                                        // corrupt or misaligned stream.
                                        if (key.Field == 0u)
                                        {
                                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                        }
                                        ProtocolParser.SkipKey(stream, key);
                                    }
                                    else
                                        Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
                                }
                                else
                                    instance.aspect = br.ReadSingle();
                            }
                            else
                                instance.is3d = ProtocolParser.ReadBool(stream);
                        }
                        else
                            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position3d); //9
                    }
                    else
                        instance.portId = ProtocolParser.ReadString(stream); // 8
                }
            }

            /// <summary>
            /// Uses the same dispatch as the plain reader, but bounded by a varint length prefix
            /// read first. The caller must position the stream at that prefix.
            /// </summary>
            public static Sheet DeserializeLengthDelimited(Stream stream, Sheet instance)
            {
                var br = new BinaryReader(stream);
                long limit = (long)ProtocolParser.ReadUInt32(stream);
                // limit becomes the absolute end offset. If the prefix ends at position 101 and
                // reads 20, the fields must end exactly at 121.
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of bytes before the limit is an error here, unlike the plain
                    // reader, where end of stream means done.
                    if (keyByte == -1)
                    {
                        throw new EndOfStreamException();
                    }
                    if (keyByte != 66)
                    {
                        if (keyByte != 74)
                        {
                            if (keyByte != 80)
                            {
                                if (keyByte != 93)
                                {
                                    if (keyByte != 114)
                                    {
                                        switch (keyByte)
                                        {
                                            case 10: instance.name = ProtocolParser.ReadString(stream); continue; // 1
                                            case 18: instance.number = ProtocolParser.ReadString(stream); continue; // 2
                                            case 24: instance.id = (int)ProtocolParser.ReadUInt64(stream); continue; //3
                                            case 34: instance.guid = ProtocolParser.ReadString(stream); continue; // 4
                                            case 42: Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter); continue; // 5
                                            case 53: instance.viewScale = br.ReadSingle(); continue; // 6
                                            case 58: Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker); continue; // 7
                                            case 104: instance.exist_bind = ProtocolParser.ReadBool(stream); continue;
                                            case 98: instance.uuid = ProtocolParser.ReadString(stream); continue;
                                            case 122:
                                                if (instance.revision == null)
                                                    instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
                                                else
                                                    SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                                                continue;
                                        }
                                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                        uint field = key.Field;
                                        if (field == 0u)
                                         throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                        ProtocolParser.SkipKey(stream, key);
                                    }
                                    else
                                    {
                                        Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
                                    }
                                }
                                else
                                    instance.aspect = br.ReadSingle();
                            }
                            else
                                instance.is3d = ProtocolParser.ReadBool(stream);
                        }
                        else
                            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position3d); //9
                    }
                    else
                        instance.portId = ProtocolParser.ReadString(stream); // 8
                }
                // If a field's value runs over the declared end, Position ends up past limit. That
                // is rejected rather than silently consuming bytes of whatever follows.
                if (stream.Position != limit)
                {
                    throw new InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            /// <summary>
            /// Bounded like the length-delimited reader, but the caller supplies the byte count and
            /// no prefix is read. For example, starting at position 50 with length 30, the fields
            /// must end exactly at 80.
            /// </summary>
            public static Sheet DeserializeLength(Stream stream, int length, Sheet instance)
            {
                var br = new BinaryReader(stream);
                long limit = stream.Position + (long)length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        throw new EndOfStreamException();
                    }
                    if (keyByte != 66)
                    {
                        if (keyByte != 74)
                        {
                            if (keyByte != 80)
                            {
                                if (keyByte != 93)
                                {
                                    if (keyByte != 114)
                                    {
                                        switch (keyByte)
                                        {
                                            case 10: instance.name = ProtocolParser.ReadString(stream); continue; // 1
                                            case 18: instance.number = ProtocolParser.ReadString(stream); continue; // 2
                                            case 24: instance.id = (int)ProtocolParser.ReadUInt64(stream); continue; //3
                                            case 34: instance.guid = ProtocolParser.ReadString(stream); continue; // 4
                                            case 42: Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter); continue; // 5
                                            case 53: instance.viewScale = br.ReadSingle(); continue; // 6
                                            case 58: Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker); continue; // 7
                                            case 104: instance.exist_bind = ProtocolParser.ReadBool(stream); continue;
                                            case 98: instance.uuid = ProtocolParser.ReadString(stream); continue;
                                            case 122:
                                                if (instance.revision == null)
                                                    instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
                                                else
                                                    SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
                                                continue;
                                        }
                                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                        uint field = key.Field;
                                        if (field == 0u)
                                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                        ProtocolParser.SkipKey(stream, key);
                                    }
                                    else
                                    {
                                        Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
                                    }
                                }
                                else
                                    instance.aspect = br.ReadSingle();
                            }
                            else
                                instance.is3d = ProtocolParser.ReadBool(stream);
                        }
                        else
                            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position3d); //9
                    }
                    else
                        instance.portId = ProtocolParser.ReadString(stream); // 8
                }
                // A length that ends partway through a field's value lets the last read run past
                // limit, which is caught here.
                if (stream.Position != limit)
                {
                    throw new InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            /// <summary>
            /// Writes in ascending field-number order. Null strings and a null revision are
            /// omitted, while id, viewScale, both Vector2 fields, position3d, is3d, aspect,
            /// exist_bind and position3d_bind are always written, so even a default Sheet produces
            /// output.
            /// </summary>
            public static void Serialize(Stream stream, Sheet instance)
            {
                var bw = new BinaryWriter(stream);
                if (instance.name != null)
                {
                    stream.WriteByte(10);
                    // Strings are encoded as UTF-8 and written with a length prefix, as wire type
                    // 2 requires; ReadString reverses this on the read side.
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
                }
                if (instance.number != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.number));
                }
                stream.WriteByte(24);
                // Sign-extends id to 64 bits, so a negative id takes the full ten-byte varint and
                // the reader's int cast recovers it.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
                if (instance.guid != null)
                {
                    stream.WriteByte(34);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
                }
                stream.WriteByte(42);
                // The nested Vector2 is first serialized to a scratch stream, because its byte
                // length has to be written before its bytes.
                using (var memoryStream = new MemoryStream())
                {
                    Vector2.Serialize(memoryStream, instance.viewCenter);
                    uint val = (uint)memoryStream.Length;
                    ProtocolParser.WriteUInt32(stream, val);
                    // GetBuffer returns the whole internal array, which is usually larger than the
                    // data, so only the first val bytes are copied after the length prefix.
                    stream.Write(memoryStream.GetBuffer(), 0, (int)val);
                }
                stream.WriteByte(53);
                // viewScale goes out as four raw little-endian bytes, matching br.ReadSingle under
                // key 53 on the read side.
                bw.Write(instance.viewScale);
                stream.WriteByte(58);
                using (var memoryStream2 = new MemoryStream())
                {
                    Vector2.Serialize(memoryStream2, instance.viewMarker);
                    uint val2 = (uint)memoryStream2.Length;
                    ProtocolParser.WriteUInt32(stream, val2);
                    stream.Write(memoryStream2.GetBuffer(), 0, (int)val2);
                }
                if (instance.portId != null)
                {
                    stream.WriteByte(66);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.portId));
                }

                // position3d is written through Vector3Serializer and position3d_bind further down
                // through Vector3d; the readers use the same two types for keys 74 and 114, so
                // each pair must stay matched.
                stream.WriteByte(74);
                using (var memoryStream2 = new MemoryStream())
                {
                    Vector3Serializer.Serialize(memoryStream2, instance.position3d);
                    uint val2 = (uint)memoryStream2.Length;
                    ProtocolParser.WriteUInt32(stream, val2);
                    stream.Write(memoryStream2.GetBuffer(), 0, (int)val2);
                }

                stream.WriteByte(80);
                ProtocolParser.WriteBool(stream, instance.is3d);

                stream.WriteByte(93);
                // aspect is a raw four-byte float under key 93, read back with br.ReadSingle.
                bw.Write(instance.aspect);

                if (instance.uuid != null)
                {
                    stream.WriteByte(98);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.uuid));
                }

                //bind
                stream.WriteByte(104);
                // exist_bind is written even when false, so a reader always sets it explicitly
                // rather than keeping an older value.
                ProtocolParser.WriteBool(stream, instance.exist_bind);

                stream.WriteByte(114);
                using (var memoryStream2 = new MemoryStream())
                {
                    Vector3d.Serialize(memoryStream2, instance.position3d_bind);
                    uint val2 = (uint)memoryStream2.Length;
                    ProtocolParser.WriteUInt32(stream, val2);
                    stream.Write(memoryStream2.GetBuffer(), 0, (int)val2);
                }

                // revision is the only optional nested message. Without it no key 122 is written,
                // and a reader merging into an existing Sheet leaves that Sheet's revision
                // untouched.
                if (instance.revision != null)
                {
                    stream.WriteByte(122);
                    using (var memoryStream = new MemoryStream())
                    {
                        SheetRevision.Serialize(memoryStream, instance.revision);
                        uint val = (uint)memoryStream.Length;
                        ProtocolParser.WriteUInt32(stream, val);
                        stream.Write(memoryStream.GetBuffer(), 0, (int)val);
                    }
                }
            }

            /// <summary>
            /// ToArray copies just the written bytes out of the scratch stream.
            /// </summary>
            public static byte[] SerializeToBytes(Sheet instance)
            {
                using (var memoryStream = new MemoryStream())
                {
                    Serialize(memoryStream, instance);
                    return memoryStream.ToArray();
                }
            }

            /// <summary>
            /// Returns true when both are null and false when exactly one is null.
            /// </summary>
            public static Boolean IsEquals(Sheet s0, Sheet s1)
            {
                if (s0 == null)
                    return s1 == null;
                else if (s1 == null)
                    return s0 == null;

                // EPS = 0.001 applies only to the vector comparisons. viewScale and aspect are
                // compared exactly, so 1.0f and 1.0001f count as different.
                var EPS = .001f;
                if (!String.Equals(s0.name, s1.name)) return false;
                if (!String.Equals(s0.number, s1.number)) return false;
                if (s0.id != s1.id) return false;
                if (!String.Equals(s0.guid, s1.guid)) return false;
                if (!SMarker.Vector2.IsEquals(s0.viewCenter, s1.viewCenter, EPS)) return false;
                if (s0.viewScale != s1.viewScale) return false;
                if (!SMarker.Vector2.IsEquals(s0.viewMarker, s1.viewMarker, EPS)) return false;
                if (!String.Equals(s0.portId, s1.portId)) return false;
                if (s0.is3d != s1.is3d) return false;
                // position3d counts only for 3D sheets, so two 2D sheets with different position3d
                // values still compare equal.
                if (s0.is3d)
                {
                    if (!Vector3.IsEquals(s0.position3d, s1.position3d, EPS)) return false;
                }
                if (s0.aspect != s1.aspect) return false;
                if (!String.Equals(s0.uuid, s1.uuid)) return false;
                if (s0.exist_bind != s1.exist_bind) return false;
                // position3d_bind is checked only when exist_bind and is3d are both true. Both
                // flags are already known to match between the sheets at this point, so a bound 2D
                // sheet ignores the value.
                if (s0.exist_bind)
                {
                    if (s0.is3d)
                    {
                        if (!Vector3d.IsEquals(s0.position3d_bind, s1.position3d_bind, EPS)) return false;
                    }
                }

                // Reached when every compared field matches. revision is not among them, so sheets
                // that differ only in revision compare equal.
                return true;
            }
        }

        /// <summary>
        /// Holds a sheet revision plus mode, mode_param1 and an offset. Its readers and writer
        /// mirror Sheet's, but with only four known keys.
        /// </summary>
        public class CompareSheet
        {
            public SheetRevision revision { get; set; }

            public int mode { get; set; }

            public int mode_param1 { get; set; }

            /// <summary>
            /// offset is a field rather than a property because the Vector2 reader fills it through
            /// ref.
            /// </summary>
            public SMarker.Vector2 offset; // 5

            public static CompareSheet Deserialize(Stream stream)
            {
                var instance = new CompareSheet();
                Deserialize(stream, instance);
                return instance;
            }

            public static CompareSheet DeserializeLengthDelimited(Stream stream)
            {
                var instance = new CompareSheet();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static CompareSheet DeserializeLength(Stream stream, int length)
            {
                var instance = new CompareSheet();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static CompareSheet Deserialize(byte[] buffer)
            {
                var instance = new CompareSheet();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static CompareSheet Deserialize(byte[] buffer, CompareSheet instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Loops until end of stream, merging fields into instance; it leaves the loop with
            /// break and then returns, which ends the same way as Sheet's reader.
            /// </summary>
            public static CompareSheet Deserialize(Stream stream, CompareSheet instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        break;
                    }
                    switch (keyByte)
                    {
                        // Key 10 is field 1, a length-delimited SheetRevision, filled in place
                        // when one already exists.
                        case 10: if (instance.revision == null) instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
                            else SheetRevision.DeserializeLengthDelimited(stream, instance.revision); continue;
                        // Keys 16 and 24 are varint fields 2 and 3, truncated to int. Field 4 has
                        // no case, so key 32 would be skipped as unknown.
                        case 16: instance.mode = (int)ProtocolParser.ReadUInt64(stream); continue; // 2
                        case 24: instance.mode_param1 = (int)ProtocolParser.ReadUInt64(stream); continue; // 3
                        // Key 42 is field 5, the nested offset vector, read in place via ref.
                        case 42: Vector2.DeserializeLengthDelimited(stream, ref instance.offset); continue; // 5
                    }
                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    if (field == 0u)
                    {
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                    ProtocolParser.SkipKey(stream, key);
                }
                return instance;
            }

            public static CompareSheet DeserializeLengthDelimited(Stream stream, CompareSheet instance)
            {
                // The prefix plus the current position gives the absolute end. For example, a
                // prefix of 12 that finishes at position 40 puts the end at 52.
                long limit = (long)ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        throw new EndOfStreamException();
                    }
                    switch (keyByte)
                    {
                        case 10:
                            if (instance.revision == null) instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
                            else SheetRevision.DeserializeLengthDelimited(stream, instance.revision); continue;
                        case 16: instance.mode = (int)ProtocolParser.ReadUInt64(stream); continue; // 2
                        case 24: instance.mode_param1 = (int)ProtocolParser.ReadUInt64(stream); continue; // 3
                        case 42: Vector2.DeserializeLengthDelimited(stream, ref instance.offset); continue; // 5
                    }
                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    if (field == 0u)
                    {
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                    ProtocolParser.SkipKey(stream, key);
                }
                // Rejects a last field that ran past the declared end rather than returning with
                // following bytes consumed.
                if (stream.Position != limit)
                {
                    throw new InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            public static CompareSheet DeserializeLength(Stream stream, int length, CompareSheet instance)
            {
                // Takes a caller-supplied length and reads no prefix; otherwise it is identical to
                // the length-delimited reader.
                long limit = stream.Position + (long)length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        throw new EndOfStreamException();
                    }
                    switch (keyByte)
                    {
                        case 10:
                            if (instance.revision == null) instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
                            else SheetRevision.DeserializeLengthDelimited(stream, instance.revision); continue;
                        case 16: instance.mode = (int)ProtocolParser.ReadUInt64(stream); continue; // 2
                        case 24: instance.mode_param1 = (int)ProtocolParser.ReadUInt64(stream); continue; // 3
                        case 42: Vector2.DeserializeLengthDelimited(stream, ref instance.offset); continue; // 5
                    }
                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    if (field == 0u)
                    {
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                    ProtocolParser.SkipKey(stream, key);
                }
                if (stream.Position != limit)
                {
                    throw new InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            /// <summary>
            /// Writes revision only when it is non-null, then always writes mode, mode_param1 and
            /// offset, in ascending field order.
            /// </summary>
            public static void Serialize(Stream stream, CompareSheet instance)
            {
                if (instance.revision != null)
                {
                    stream.WriteByte(10);
                    using (var memoryStream = new MemoryStream())
                    {
                        SheetRevision.Serialize(memoryStream, instance.revision);
                        uint val = (uint)memoryStream.Length;
                        ProtocolParser.WriteUInt32(stream, val);
                        stream.Write(memoryStream.GetBuffer(), 0, (int)val);
                    }
                }
                stream.WriteByte(16);
                // Negative mode values are sign-extended to 64 bits, and the reader's int cast
                // restores them.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.mode);
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.mode_param1);
                stream.WriteByte(42);
                // The offset is buffered so its length can be written before its bytes; only the
                // first val2 bytes of GetBuffer are copied.
                using (var memoryStream2 = new MemoryStream())
                {
                    Vector2.Serialize(memoryStream2, instance.offset);
                    uint val2 = (uint)memoryStream2.Length;
                    ProtocolParser.WriteUInt32(stream, val2);
                    stream.Write(memoryStream2.GetBuffer(), 0, (int)val2);
                }
            }

            /// <summary>
            /// ToArray copies just the written bytes, not the larger internal buffer.
            /// </summary>
            public static byte[] SerializeToBytes(CompareSheet instance)
            {
                using (var memoryStream = new MemoryStream())
                {
                    Serialize(memoryStream, instance);
                    return memoryStream.ToArray();
                }
            }

        }
    }
}
