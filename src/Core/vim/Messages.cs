// Protocol buffers messages of the scene tree, in the generated SilentOrbit form of the messages
// beside them (VimedTreeNode.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using MessageReader = vimexp.MessageReader;
using MessageWriter = vimexp.MessageWriter;

namespace vim
{
    /// <summary>Counts of a scene kept on its tree node: faces, meshes, mesh objects.</summary>
    public partial class SceneStats
    {
        /// <summary>
        /// Field 1, a varint. All three counts are written on every Serialize, so zeros appear on
        /// the wire too.
        /// </summary>
        public ulong faces { get; set; }
        /// <summary>
        /// faces is 64-bit while meshes and objects are 32-bit, and each is read and written with
        /// the varint method of its width.
        /// </summary>
        public uint meshes { get; set; }
        public uint objects { get; set; }

        /// <summary>
        /// Returns from inside the using block, so the stream is disposed after the fields are read
        /// into the new instance.
        /// </summary>
        public static SceneStats Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SceneStats());
        }

        public static SceneStats Deserialize(byte[] buffer, SceneStats instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// false and 0 mean no byte limit, so MessageReader.ReadFields is asked to read until the
        /// stream ends.
        /// </summary>
        public static SceneStats Deserialize(Stream stream, SceneStats instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static SceneStats DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SceneStats());
        }

        public static SceneStats DeserializeLengthDelimited(Stream stream, SceneStats instance)
        {
            // limit + stream.Position is the absolute end. For example, a prefix of 6 that leaves
            // Position at 20 bounds the read at 26.
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static SceneStats ReadFields(Stream stream, SceneStats instance, bool bounded, long limit)
        {
            // The callback receives one key at a time, after that key has been read. It returns
            // true only once it has consumed the field's value. It returns false for an unknown
            // field number or an unexpected wire type, leaving that field to
            // MessageReader.ReadFields.
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        // A field with the right number but a different wire type is not read
                        // here, so its bytes are never taken as a count.
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.faces = ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.meshes = ProtocolParser.ReadUInt32(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.objects = ProtocolParser.ReadUInt32(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, SceneStats instance)
        {
            // Keys here go through MessageWriter.WriteKey, with field number and wire type given
            // separately rather than as precomputed key bytes.
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, instance.faces);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.meshes);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.objects);
        }

        public static byte[] SerializeToBytes(SceneStats instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A level of a scene as the props database keeps it (LevelData); its name and elevations read back as a vimexp.Level too.</summary>
    public partial class LevelDef
    {
        /// <summary>
        /// Field 1, a varint. A negative id is written sign-extended to 64 bits and cast back to
        /// int on read.
        /// </summary>
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Held as a float but carried on the wire as a Fixed64 double. Widening to double is
        /// exact, so a float round-trips unchanged: 3.1f goes out as 3.0999999046325684 and reads
        /// back as 3.1f.
        /// </summary>
        public float elevation { get; set; }
        /// <summary>
        /// Unlike elevation, this is kept at full double precision both in memory and on the wire.
        /// </summary>
        public double project_elevation { get; set; }
        public string original_name { get; set; }
        /// <summary>
        /// offsetToBase and offsetToSurvey follow the same float-in-memory, double-on-the-wire rule
        /// as elevation.
        /// </summary>
        public float offsetToBase { get; set; }
        public float offsetToSurvey { get; set; }

        public static LevelDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new LevelDef());
        }

        public static LevelDef Deserialize(byte[] buffer, LevelDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static LevelDef Deserialize(Stream stream, LevelDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static LevelDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new LevelDef());
        }

        public static LevelDef DeserializeLengthDelimited(Stream stream, LevelDef instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static LevelDef ReadFields(Stream stream, LevelDef instance, bool bounded, long limit)
        {
            // One BinaryReader serves every Fixed64 field. It reads eight little-endian bytes at
            // the stream's current position, which is the fixed-width protocol buffers encoding.
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.id = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.name = ProtocolParser.ReadString(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        // The double is narrowed to float, so a value carrying more precision than
                        // a float holds loses it here.
                        instance.elevation = (float)reader.ReadDouble();
                        return true;
                    case 4:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        // Read without narrowing, so project_elevation keeps all 64 bits.
                        instance.project_elevation = reader.ReadDouble();
                        return true;
                    case 5:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.original_name = ProtocolParser.ReadString(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.offsetToBase = (float)reader.ReadDouble();
                        return true;
                    case 7:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.offsetToSurvey = (float)reader.ReadDouble();
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, LevelDef instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
            // name and original_name are left out when null. After a round trip, null stays null
            // and an empty string comes back empty.
            if (instance.name != null)
            {
                MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            MessageWriter.WriteKey(stream, 3, Wire.Fixed64);
            // Fixed64 values are written as eight little-endian bytes by BinaryWriter, with no
            // length prefix.
            writer.Write((double)instance.elevation);
            MessageWriter.WriteKey(stream, 4, Wire.Fixed64);
            writer.Write(instance.project_elevation);
            if (instance.original_name != null)
            {
                MessageWriter.WriteKey(stream, 5, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.original_name));
            }
            MessageWriter.WriteKey(stream, 6, Wire.Fixed64);
            writer.Write((double)instance.offsetToBase);
            MessageWriter.WriteKey(stream, 7, Wire.Fixed64);
            writer.Write((double)instance.offsetToSurvey);
        }

        public static byte[] SerializeToBytes(LevelDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A grid line of a scene as the props database keeps it (GridData).</summary>
    public partial class GridDef
    {
        public string name { get; set; }
        /// <summary>
        /// start and dir are fields rather than properties because the reader fills them through
        /// ref, which a property cannot be passed as.
        /// </summary>
        public Vector3 start;
        public Vector3 dir;
        /// <summary>
        /// Field 4 uses Fixed32, so unlike LevelDef's floats it stays four bytes on the wire.
        /// </summary>
        public float length { get; set; }

        public static GridDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new GridDef());
        }

        public static GridDef Deserialize(byte[] buffer, GridDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static GridDef Deserialize(Stream stream, GridDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static GridDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new GridDef());
        }

        public static GridDef DeserializeLengthDelimited(Stream stream, GridDef instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static GridDef ReadFields(Stream stream, GridDef instance, bool bounded, long limit)
        {
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.name = ProtocolParser.ReadString(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Field 2 is a length-prefixed nested message, which Vector3Serializer
                        // reads into start in place.
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.start);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.dir);
                        return true;
                    case 4:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        // ReadSingle takes the four little-endian bytes of the Fixed32 value.
                        instance.length = reader.ReadSingle();
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, GridDef instance)
        {
            var writer = new BinaryWriter(stream);
            if (instance.name != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            if (instance.start != null)
            {
                MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                // The vector is written through a callback that receives its own stream ms, in the
                // length-delimited form that field 2's key announces.
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3Serializer.Serialize(ms, instance.start));
            }
            if (instance.dir != null)
            {
                MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3Serializer.Serialize(ms, instance.dir));
            }
            MessageWriter.WriteKey(stream, 4, Wire.Fixed32);
            // length is written even at 0, so it is present in every serialized grid.
            writer.Write(instance.length);
        }

        public static byte[] SerializeToBytes(GridDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A pair of string-dictionary indexes (property key and value).</summary>
    public partial class EntryUIntUInt
    {
        /// <summary>
        /// Fields 1 and 2 are varints and both are always written. With single-byte keys 8 and 16,
        /// an entry of two zeros takes four bytes.
        /// </summary>
        public uint key { get; set; }
        public uint value { get; set; }

        public static EntryUIntUInt Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new EntryUIntUInt());
        }

        public static EntryUIntUInt Deserialize(byte[] buffer, EntryUIntUInt instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static EntryUIntUInt Deserialize(Stream stream, EntryUIntUInt instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static EntryUIntUInt DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new EntryUIntUInt());
        }

        public static EntryUIntUInt DeserializeLengthDelimited(Stream stream, EntryUIntUInt instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static EntryUIntUInt ReadFields(Stream stream, EntryUIntUInt instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // If field 1 or 2 repeats, the later value overwrites the earlier one.
                        instance.key = ProtocolParser.ReadUInt32(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.value = ProtocolParser.ReadUInt32(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// No null checks are needed because both members are value types.
        /// </summary>
        public static void Serialize(Stream stream, EntryUIntUInt instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.key);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.value);
        }

        public static byte[] SerializeToBytes(EntryUIntUInt instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}
