// Protocol buffers messages of the .vimexp scene format, in the generated SilentOrbit form of the
// messages beside them (MeshDesc.cs, MaterialDesc.cs, VimObj_Pb.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    /// <summary>A component of a scene object: placement (POS), properties (PROPS), materials (MATERIALS) or a light (LIGHT).</summary>
    public partial class Component
    {
        /// <summary>
        /// The members that ReadFields fills through ref (id, parent_id, prop_id, position, scale,
        /// light_source_pos, color) are plain fields, because C# cannot pass a property by ref.
        /// </summary>
        public Guid id;
        public ComponentType type { get; set; }
        public Guid parent_id;
        public Guid prop_id;
        public string authoring_tool_id { get; set; }
        public Vector3d position;
        public Matrix3x3d rotationD { get; set; }
        public Vector3 scale;
        public List<Guid> model_id;
        public List<Guid> materials;
        public List<vim.EntryUIntUInt> props { get; set; }
        public LightType light_type { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public float spot_angle { get; set; }
        public Vector3d light_source_pos;
        /// <summary>
        /// Starts non-null, so a fresh Component writes field 17, and a read fills this matrix
        /// rather than creating one.
        /// </summary>
        public Matrix3x3 rotation { get; set; } = new Matrix3x3();
        public Vector3 color;

        /// <summary>
        /// Several names share each value: 0 is a point light, 1 a spot and 2 directional.
        /// Enum.Parse accepts any of the aliases, but formatting an aliased value may print any of
        /// its names.
        /// </summary>
        public enum LightType
        {
            POINT = 0, POINT_LIGHT = POINT, Omni = POINT, Local = POINT, Interior = POINT,
            SPOT = 1, Spot = SPOT, SPOT_LIGHT = SPOT,
            DIRECTIONAL = 2, Directional = DIRECTIONAL, DIRECTIONAL_LIGHT = DIRECTIONAL,
        }

        /// <summary>
        /// The byte-array and plain-stream overloads read an unprefixed message up to the end of
        /// the stream (bounded is false).
        /// </summary>
        public static Component Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new Component());
        }

        public static Component Deserialize(byte[] buffer, Component instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static Component Deserialize(Stream stream, Component instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static Component DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new Component());
        }

        public static Component DeserializeLengthDelimited(Stream stream, Component instance)
        {
            // The varint prefix gives the body length, and adding the position after it gives the
            // end, e.g. prefix 120 ending at position 10 stops at 130.
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static Component ReadFields(Stream stream, Component instance, bool bounded, long limit)
        {
            // The repeated lists are created only when null and then appended to, so reading into
            // a used Component adds to its model ids, materials and props rather than replacing
            // them.
            if (instance.model_id == null)
                instance.model_id = new List<Guid>();
            if (instance.materials == null)
                instance.materials = new List<Guid>();
            if (instance.props == null)
                instance.props = new List<vim.EntryUIntUInt>();
            // One BinaryReader serves the fixed32 floats of fields 13 to 15, each read as 4
            // little-endian bytes straight after its key.
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                // Each case checks the wire type first; a mismatch or an unlisted field number
                // returns false, leaving that key to MessageReader.ReadFields. Fields may arrive
                // in any order, and a later copy of a scalar field overwrites the earlier value.
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The varint is cast straight to the enum, so a number with no named
                        // member is kept as that number rather than rejected; light_type at field
                        // 12 is read the same way.
                        instance.type = (ComponentType)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Guid.DeserializeLengthDelimited(stream, ref instance.parent_id);
                        return true;
                    case 4:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Guid.DeserializeLengthDelimited(stream, ref instance.prop_id);
                        return true;
                    case 5:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
                        return true;
                    case 7:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // A missing matrix is created by the reader; an existing one is passed in
                        // as the instance to fill rather than replaced.
                        if (instance.rotationD == null)
                            instance.rotationD = Matrix3x3d.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotationD);
                        return true;
                    case 8:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        return true;
                    case 9:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Fields 9, 10 and 11 are repeated, and each occurrence appends one
                        // element in stream order.
                        instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
                        return true;
                    case 10:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.materials.Add(Guid.DeserializeLengthDelimited(stream));
                        return true;
                    case 11:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.props.Add(vim.EntryUIntUInt.DeserializeLengthDelimited(stream));
                        return true;
                    case 12:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.light_type = (LightType)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 13:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.intensity = reader.ReadSingle();
                        return true;
                    case 14:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.range = reader.ReadSingle();
                        return true;
                    case 15:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.spot_angle = reader.ReadSingle();
                        return true;
                    case 16:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.light_source_pos);
                        return true;
                    case 17:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // rotation is non-null on a new Component, so a fresh read takes this
                        // branch and fills the default matrix.
                        if (instance.rotation == null)
                            instance.rotation = Matrix3x3.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3.DeserializeLengthDelimited(stream, instance.rotation);
                        return true;
                    case 18:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3.DeserializeLengthDelimited(stream, ref instance.color);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, Component instance)
        {
            // Fields are written in ascending number. Fields 1 to 4, 6, 8, 12 to 16 and 18 are
            // always written, even at default values. Fields 5, 7 and 17 are written only when
            // non-null, and 9 to 11 once per list item. There is no outer length prefix, and
            // instance must be non-null.
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
            // Each nested message is passed as a lambda that writes into ms, and
            // WriteLengthDelimited places the result after the key as a length-delimited value.
            MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.id));
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.parent_id));
            MessageWriter.WriteKey(stream, 4, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.prop_id));
            if (instance.authoring_tool_id != null)
            {
                MessageWriter.WriteKey(stream, 5, Wire.LengthDelimited);
                // The string goes out as its UTF-8 bytes behind a varint length, the form
                // ReadString decodes for field 5.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.authoring_tool_id));
            }
            MessageWriter.WriteKey(stream, 6, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Vector3d.Serialize(ms, instance.position));
            // rotationD (field 7, doubles) and rotation (field 17, floats) are independent, and
            // both are written when both are set.
            if (instance.rotationD != null)
            {
                MessageWriter.WriteKey(stream, 7, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Matrix3x3d.Serialize(ms, instance.rotationD));
            }
            MessageWriter.WriteKey(stream, 8, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Vector3.Serialize(ms, instance.scale));
            // A null list writes nothing; after a read the lists are never null, so an empty list
            // survives a read-write round trip as empty.
            if (instance.model_id != null)
                foreach (var item in instance.model_id)
                {
                    MessageWriter.WriteKey(stream, 9, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, item));
                }
            if (instance.materials != null)
                foreach (var item in instance.materials)
                {
                    MessageWriter.WriteKey(stream, 10, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, item));
                }
            if (instance.props != null)
                foreach (var item in instance.props)
                {
                    MessageWriter.WriteKey(stream, 11, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => vim.EntryUIntUInt.Serialize(ms, item));
                }
            MessageWriter.WriteKey(stream, 12, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.light_type);
            // Fixed32 floats go through writer as 4 little-endian bytes, the layout
            // reader.ReadSingle expects in ReadFields.
            MessageWriter.WriteKey(stream, 13, Wire.Fixed32);
            writer.Write(instance.intensity);
            MessageWriter.WriteKey(stream, 14, Wire.Fixed32);
            writer.Write(instance.range);
            MessageWriter.WriteKey(stream, 15, Wire.Fixed32);
            writer.Write(instance.spot_angle);
            MessageWriter.WriteKey(stream, 16, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Vector3d.Serialize(ms, instance.light_source_pos));
            if (instance.rotation != null)
            {
                MessageWriter.WriteKey(stream, 17, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Matrix3x3.Serialize(ms, instance.rotation));
            }
            MessageWriter.WriteKey(stream, 18, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Vector3.Serialize(ms, instance.color));
        }

        /// <summary>
        /// Returns the unprefixed message, which Deserialize(byte[]) reads back;
        /// DeserializeLengthDelimited would take its first bytes as a length.
        /// </summary>
        public static byte[] SerializeToBytes(Component instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}
