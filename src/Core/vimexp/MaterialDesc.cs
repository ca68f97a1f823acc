/*
 * Reads and writes a material record in the protocol-buffers wire format, one key per field, with
 * GUIDs and vectors carried as length-delimited nested messages. Every Deserialize overload ends
 * in ReadFields, which decides where the message stops (stream end, a caller-given length or a
 * leading varint length) and hands each key byte to ReadField. ReadField matches the single-byte
 * keys of fields 1–15 directly and decodes the longer keys of fields 16–21, skipping unknown field
 * numbers. Serialize writes the fields in field-number order, buffering each nested value through
 * WriteLengthDelimited so its byte length can be written first.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public class MaterialDesc
    {
        /// <summary>
        /// These are fields rather than properties so ReadField can pass them by ref to the nested
        /// DeserializeLengthDelimited calls, which fill them in place.
        /// </summary>
        public Guid id;
        public Vector3 diffuse_color;
        public Vector3 specular_color;
        public Guid diffuse_map_id;
        public Guid bump_map_id;
        public Guid specular_map_id;
        public Vector3 tint_color;
        public Vector2 offset;
        public Vector2 scale;

        /// <summary>
        /// A property whose field is absent from the input keeps whatever value the instance
        /// already held; only normalmap_type is reset at the start of each read.
        /// </summary>
        public string name { get; set; }
        public string author_name { get; set; }
        public float glossness { get; set; }
        public float transparency { get; set; }
        public bool alpha_test { get; set; }
        public float alpha_test_value { get; set; }
        public float bumpamount { get; set; }
        public float roughness { get; set; }
        public NormalMapType normalmap_type { get; set; }
        public float angle { get; set; }
        public int material_type { get; set; }
        public bool backface_culling { get; set; }

        public MaterialDesc()
        {
        }

        public static MaterialDesc Deserialize(Stream stream)
        {
            MaterialDesc instance = new MaterialDesc();
            // Reads unbounded, so it consumes keys until the stream ends; the stream must contain
            // exactly this one message.
            Deserialize(stream, instance);
            return instance;
        }

        public static MaterialDesc DeserializeLengthDelimited(Stream stream)
        {
            MaterialDesc instance = new MaterialDesc();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MaterialDesc DeserializeLength(Stream stream, int length)
        {
            MaterialDesc instance = new MaterialDesc();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MaterialDesc Deserialize(byte[] buffer)
        {
            MaterialDesc instance = new MaterialDesc();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        /// <summary>
        /// Merges into the given instance: fields present in the buffer overwrite, absent ones keep
        /// their previous values.
        /// </summary>
        public static MaterialDesc Deserialize(byte[] buffer, MaterialDesc instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        public static MaterialDesc Deserialize(Stream stream, MaterialDesc instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static MaterialDesc DeserializeLengthDelimited(Stream stream, MaterialDesc instance)
        {
            // The varint length is read first, then added to the position just after it, e.g. a
            // prefix byte 20 at position 100 leaves the stream at 101 and gives limit 121.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadFields(stream, instance, true, limit);
        }

        public static MaterialDesc DeserializeLength(Stream stream, int length, MaterialDesc instance)
        {
            // The caller already knows the message size, so no prefix is read and the limit starts
            // at the current position.
            long limit = stream.Position + length;
            return ReadFields(stream, instance, true, limit);
        }

        private static MaterialDesc ReadFields(Stream stream, MaterialDesc instance, bool bounded, long limit)
        {
            BinaryReader reader = new BinaryReader(stream);
            // Default for when field 15 is absent, applied before the loop so a value in the
            // stream overrides it.
            instance.normalmap_type = NormalMapType.NMT_UNKNOWN;
            while (true)
            {
                // In bounded mode the loop must stop exactly on the limit; landing past it means a
                // field's length disagreed with the enclosing length.
                if (bounded && stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // End of stream is the normal finish for an unbounded read but a truncated message
                // when a limit was set.
                if (keyByte == -1)
                {
                    if (!bounded)
                        break;
                    throw new EndOfStreamException();
                }
                ReadField(stream, reader, keyByte, instance);
            }
            return instance;
        }

        private static void ReadField(Stream stream, BinaryReader reader, int keyByte, MaterialDesc instance)
        {
            switch (keyByte)
            {
                // Each key byte is field number shifted left by 3 plus the wire type, e.g. 10 =
                // field 1 with wire type 2 (length-delimited) and 53 = field 6 with wire type 5
                // (fixed 32-bit), read here as a little-endian float.
                case 10:
                    Guid.DeserializeLengthDelimited(stream, ref instance.id);
                    return;
                case 18:
                    instance.name = ProtocolParser.ReadString(stream);
                    return;
                case 26:
                    instance.author_name = ProtocolParser.ReadString(stream);
                    return;
                case 34:
                    Vector3.DeserializeLengthDelimited(stream, ref instance.diffuse_color);
                    return;
                case 42:
                    Vector3.DeserializeLengthDelimited(stream, ref instance.specular_color);
                    return;
                case 53:
                    instance.glossness = reader.ReadSingle();
                    return;
                case 61:
                    instance.transparency = reader.ReadSingle();
                    return;
                // 64 = field 8 with wire type 0, a varint holding the boolean.
                case 64:
                    instance.alpha_test = ProtocolParser.ReadBool(stream);
                    return;
                case 77:
                    instance.alpha_test_value = reader.ReadSingle();
                    return;
                case 85:
                    instance.bumpamount = reader.ReadSingle();
                    return;
                case 93:
                    instance.roughness = reader.ReadSingle();
                    return;
                case 98:
                    Guid.DeserializeLengthDelimited(stream, ref instance.diffuse_map_id);
                    return;
                case 106:
                    Guid.DeserializeLengthDelimited(stream, ref instance.bump_map_id);
                    return;
                case 114:
                    Guid.DeserializeLengthDelimited(stream, ref instance.specular_map_id);
                    return;
                // 120 = field 15, varint; this is the highest field number whose key fits in one
                // byte.
                case 120:
                    instance.normalmap_type = (NormalMapType)(int)ProtocolParser.ReadUInt64(stream);
                    return;
            }

            // Reached for multi-byte keys (fields 16 and up) and for fields 1–15 sent with a
            // different wire type; ReadKey consumes the remaining key bytes and splits out field
            // and wire type.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
                case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                // These cases match the decoded field number, so 18 here is field 18 (offset),
                // unrelated to key byte 18 (name) in the first switch.
                case 16:
                    if (key.WireType == Wire.LengthDelimited)
                        Vector3.DeserializeLengthDelimited(stream, ref instance.tint_color);
                    return;
                case 17:
                    if (key.WireType == Wire.Fixed32)
                        instance.angle = reader.ReadSingle();
                    return;
                case 18:
                    if (key.WireType == Wire.LengthDelimited)
                        Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                    return;
                case 19:
                    if (key.WireType == Wire.LengthDelimited)
                        Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                    return;
                case 20:
                    if (key.WireType == Wire.Varint)
                        instance.material_type = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 21:
                    if (key.WireType == Wire.Varint)
                        instance.backface_culling = ProtocolParser.ReadBool(stream);
                    return;
            }
            // Unknown field numbers are skipped according to their wire type, so newer writers can
            // add fields without breaking this reader.
            ProtocolParser.SkipKey(stream, key);
        }

        /// <summary>
        /// Every field is written, including zero values, except the two strings, which are left
        /// out when null.
        /// </summary>
        public static void Serialize(Stream stream, MaterialDesc instance)
        {
            BinaryWriter writer = new BinaryWriter(stream);

            stream.WriteByte(10);
            WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.id));
            if (instance.name != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            if (instance.author_name != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.author_name));
            }
            stream.WriteByte(34);
            WriteLengthDelimited(stream, ms => Vector3.Serialize(ms, instance.diffuse_color));
            stream.WriteByte(42);
            WriteLengthDelimited(stream, ms => Vector3.Serialize(ms, instance.specular_color));
            stream.WriteByte(53);
            writer.Write(instance.glossness);
            stream.WriteByte(61);
            writer.Write(instance.transparency);
            stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.alpha_test);
            stream.WriteByte(77);
            writer.Write(instance.alpha_test_value);
            stream.WriteByte(85);
            writer.Write(instance.bumpamount);
            stream.WriteByte(93);
            writer.Write(instance.roughness);
            stream.WriteByte(98);
            WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.diffuse_map_id));
            stream.WriteByte(106);
            WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.bump_map_id));
            stream.WriteByte(114);
            WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.specular_map_id));
            stream.WriteByte(120);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.normalmap_type);

            // A two-byte varint key: (130 & 127) + 1 × 128 = 130, which is field 16 (130 >> 3)
            // with wire type 2.
            WriteKey(stream, 130, 1);
            WriteLengthDelimited(stream, ms => Vector3.Serialize(ms, instance.tint_color));
            WriteKey(stream, 141, 1);
            writer.Write(instance.angle);
            WriteKey(stream, 146, 1);
            WriteLengthDelimited(stream, ms => Vector2.Serialize(ms, instance.offset));
            WriteKey(stream, 154, 1);
            WriteLengthDelimited(stream, ms => Vector2.Serialize(ms, instance.scale));
            // 160 + 128 encodes field 20 as a varint; a negative material_type is sign-extended to
            // a 10-byte varint and the int cast on read restores it, e.g. -1 round-trips to -1.
            WriteKey(stream, 160, 1);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.material_type);
            WriteKey(stream, 168, 1);
            ProtocolParser.WriteBool(stream, instance.backface_culling);
        }

        public static byte[] SerializeToBytes(MaterialDesc instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        private static void WriteKey(Stream stream, byte first, byte second)
        {
            // Both varint bytes come from the caller, so this only suits keys that need exactly
            // two bytes (values 128 to 16383).
            stream.Write(new byte[] { first, second }, 0, 2);
        }

        /// <summary>
        /// The nested value is written to a scratch buffer first because its length must precede it
        /// in the stream, e.g. a 12-byte body is emitted as the varint 12 followed by those 12
        /// bytes.
        /// </summary>
        private static void WriteLengthDelimited(Stream stream, Action<MemoryStream> write)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                write(buffer);
                uint length = (uint)buffer.Length;
                ProtocolParser.WriteUInt32(stream, length);
                // GetBuffer returns the whole backing array, which can be longer than the data, so
                // the count must be the measured length.
                stream.Write(buffer.GetBuffer(), 0, (int)length);
            }
        }

        public enum MaterialType
        {
            GENERIC = 0,
            CERAMIC = 1,
            CONCRETE = 2,
            DECAL = 3,
            GLAZING = 4,
            WOOD = 5,
            MASONRYCMU = 6,
            METAL = 7,
            MIRROR = 8,
            PLASTIC = 9,
            GLASS = 10,
            STONE = 11,
            PAINT = 12,
            WATER = 13,
            UNKNOWN = 14,
            GRASS_LOW = 15,
            GRASS_MID = 16,
            GRASS_HIGH = 17,
            VERT_SPRITE = 18,
            VERT_SPRITE16 = 19,
        }

        public enum NormalMapType
        {
            NMT_UNKNOWN = 0,
            NMT_HEIGHTMAP = 1,
            NMT_NORMALMAP = 2,
            /// <summary>
            /// These aliases carry the same numbers as the NMT_ members, so values read or written
            /// under either name are identical on the wire.
            /// </summary>
            None = NMT_UNKNOWN, NormalBump = NMT_HEIGHTMAP, NormalMap = NMT_NORMALMAP, // the Navisworks exporter's names (008)
        }

    }
}
