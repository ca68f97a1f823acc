// Protocol buffers messages of the viewer scene definition (SceneDef.cs), in the generated
// SilentOrbit form of the messages beside them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using MessageReader = vimexp.MessageReader;
using MessageWriter = vimexp.MessageWriter;

namespace vim
{
    /// <summary>A colour of a viewer scene (material colours, ambient cube sides), components 0..1.</summary>
    public partial struct Color
    {
        /// <summary>
        /// Red component. It is field 1 with a Fixed32 payload. Nothing here clamps it to 0..1, so
        /// a value such as 1.5 is written and read back unchanged.
        /// </summary>
        public float r;
        /// <summary>
        /// Green component, field 2. It uses the same 4-byte float encoding as r.
        /// </summary>
        public float g;
        /// <summary>
        /// Blue component, field 3. It is stored as a raw 4-byte float, like the other components.
        /// </summary>
        public float b;
        /// <summary>
        /// Alpha component, field 4. A message without field 4 leaves a at whatever the struct
        /// already held, which is 0 for a freshly created Color.
        /// </summary>
        public float a;

        /// <summary>
        /// Decodes a whole buffer as one Color with no length prefix. ReadFields gets bounded=false
        /// and limit 0, so no end position is imposed. It starts from a zeroed struct, so any of
        /// the four fields missing from the buffer come back as 0.
        /// </summary>
        public static Color Deserialize(byte[] buffer)
        {
            // A new struct has all four components at 0. Those zeros survive for every field the
            // data does not contain.
            var instance = new Color();
            // The using disposes only this temporary MemoryStream wrapped around the caller's
            // array.
            using (var ms = new MemoryStream(buffer))
                return ReadFields(ms, ref instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed Color into a zeroed struct. This is the form used for
        /// ObjectDef.ambientCube entries, where each field-7 occurrence yields a new Color.
        /// </summary>
        public static Color DeserializeLengthDelimited(Stream stream)
        {
            // Zeroed start value. The ref overload below fills it and returns the result.
            var instance = new Color();
            // Delegates so the length handling lives in one place.
            return DeserializeLengthDelimited(stream, ref instance);
        }

        /// <summary>
        /// Fills a caller's Color in place through ref, so MaterialDef can decode straight into its
        /// diffuse and specular fields. Components absent from the nested message keep the values
        /// the struct already had, rather than being reset to 0.
        /// </summary>
        public static Color DeserializeLengthDelimited(Stream stream, ref Color instance)
        {
            // The varint prefix holds the byte length of the message body only. The prefix's own
            // bytes are not counted.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Turns the relative length into an absolute end position. For example, a 20-byte body
            // whose prefix ends at stream position 37 gives limit 57. That value is passed with
            // bounded=true as the place where this Color ends inside the outer message.
            return ReadFields(stream, ref instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Shared decoder for every entry point. MessageReader.ReadFields walks the keys and hands
        /// each one to the callback, which stores recognised floats into a local copy of the
        /// struct.
        /// </summary>
        static Color ReadFields(Stream stream, ref Color instance, bool bounded, long limit)
        {
            // Fixed32 payloads are raw 4-byte little-endian floats, which BinaryReader.ReadSingle
            // decodes directly. The reader is deliberately left undisposed, because disposing a
            // BinaryReader also closes the stream it wraps, and that stream belongs to the caller.
            var reader = new BinaryReader(stream);
            // C# forbids a lambda from capturing a ref parameter. So the callback fills this local
            // copy, and the copy is written back to instance once all fields are read.
            var value = instance;
            // The callback returns true only after it has consumed a recognised field's payload.
            // It returns false for a wrong wire type or an unknown field number, leaving that key
            // to MessageReader.ReadFields.
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                // Field numbers 1 to 4 map to r, g, b and a in that order, the same order
                // Serialize writes them.
                switch (key.Field)
                {
                    case 1:
                        // A field 1 whose wire type is not Fixed32 is refused instead of being
                        // misread as 4 float bytes.
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        // Consumes exactly the 4 payload bytes, leaving the stream at the next
                        // key.
                        value.r = reader.ReadSingle();
                        return true;
                    case 2:
                        // Same wire-type guard for green. A varint-encoded field 2 would otherwise
                        // shift every later read by the wrong number of bytes.
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        value.g = reader.ReadSingle();
                        return true;
                    case 3:
                        // Blue accepts only Fixed32, matching how Serialize writes it.
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        value.b = reader.ReadSingle();
                        return true;
                    case 4:
                        // Alpha accepts only Fixed32, like the other three components.
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        value.a = reader.ReadSingle();
                        return true;
                }
                // Any other field number is refused, for example a field 5 that this struct has no
                // member for.
                return false;
            });
            // Copies the decoded local back through the ref parameter. This is how a MaterialDef
            // field passed by ref sees the new values.
            instance = value;
            // The return value and the ref parameter now hold equal copies.
            return instance;
        }

        /// <summary>
        /// Writes all four components unconditionally, even when they are 0. The body is therefore
        /// always four keys plus 16 bytes of float data. No length prefix is written here; nested
        /// users wrap this call in MessageWriter.WriteLengthDelimited.
        /// </summary>
        public static void Serialize(Stream stream, Color instance)
        {
            // BinaryWriter.Write(float) emits the 4-byte little-endian form that ReadSingle reads
            // back. It is not disposed, so the caller's stream stays open.
            var writer = new BinaryWriter(stream);
            // Field 1 is keyed as Fixed32, the only wire type ReadFields accepts for r.
            MessageWriter.WriteKey(stream, 1, Wire.Fixed32);
            writer.Write(instance.r);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed32);
            writer.Write(instance.g);
            MessageWriter.WriteKey(stream, 3, Wire.Fixed32);
            writer.Write(instance.b);
            MessageWriter.WriteKey(stream, 4, Wire.Fixed32);
            // Alpha is written last, so the output order is r, g, b, a, matching the field numbers
            // 1 to 4.
            writer.Write(instance.a);
        }

        /// <summary>
        /// Produces an unprefixed byte array. It pairs with Deserialize(byte[]), not with
        /// DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(Color instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray copies every byte written, whatever the stream's current position.
                return ms.ToArray();
            }
        }
    }

    /// <summary>Lighting, sun (latitude, date and time, rotation in degrees), skybox and watermark textures, sketch mode and site of a viewer scene.</summary>
    public partial class EnvironmentDef
    {
        /// <summary>
        /// Field 1, varint. Any number is cast to LightingType without a check, so an undefined
        /// value such as 9 is kept as is.
        /// </summary>
        public LightingType type { get; set; }
        /// <summary>
        /// An int, so fractions are lost, unlike the double SiteLocation.Latitude. A negative value
        /// round-trips through the sign-extending ulong cast on write and the truncating int cast
        /// on read.
        /// </summary>
        public int latitude { get; set; }
        /// <summary>
        /// Field 3. No range is checked on read or write, so a month of 13 is stored and read back
        /// unchanged.
        /// </summary>
        public int month { get; set; }
        /// <summary>
        /// Field 4. It is stored as a plain varint with no calendar validation.
        /// </summary>
        public int day { get; set; }
        /// <summary>
        /// Field 5, written and read like the other date and time fields.
        /// </summary>
        public int hour { get; set; }
        /// <summary>
        /// Field 6. Nothing limits it to 0..59.
        /// </summary>
        public int minutes { get; set; }
        /// <summary>
        /// Field 7. A negative value such as -90 becomes a sign-extended 64-bit varint on write,
        /// and the (int) cast on read returns -90.
        /// </summary>
        public int rotation { get; set; }
        /// <summary>
        /// Repeated field 8, one key per entry. List order equals the order of the entries in the
        /// data, and skybox_name positions index into that order.
        /// </summary>
        public List<int> skyBoxTextures_index { get; set; }
        /// <summary>
        /// Field 9. It is always written, whatever its value.
        /// </summary>
        public int watermarkTexture_index { get; set; }
        /// <summary>
        /// Field 10, a varint decoded with ProtocolParser.ReadBool.
        /// </summary>
        public bool sketchMode { get; set; }
        /// <summary>
        /// Field 11, encoded the same way as sketchMode.
        /// </summary>
        public bool sketchThickLine { get; set; }
        /// <summary>
        /// Nested field 12. It is omitted on write when null, and on read it is created only if it
        /// is still null.
        /// </summary>
        public SiteLocation siteLocation { get; set; }

        /// <summary>
        /// Stored through the (ulong) and enum casts of field 1. The numbering below is what
        /// appears in the data.
        /// </summary>
        public enum LightingType
        {
            /// <summary>
            /// Value 0, so a fresh EnvironmentDef whose data lacks field 1 reads as NoLighting.
            /// </summary>
            NoLighting = 0,
            FlatColors = 1,
            Advanced = 2,
            LightMaps = 3,
            Baked = 4,
            Batched = 5,
        }

        /// <summary>Index of each skybox side in skyBoxTextures_index.</summary>
        public enum skybox_name
        {
            /// <summary>
            /// Position 0 of skyBoxTextures_index. LightCube.Orientation puts left before right,
            /// the reverse of this order, so the two enums cannot be used for each other.
            /// </summary>
            SkyBox_RIGHT = 0,
            SkyBox_LEFT = 1,
            SkyBox_UP = 2,
            SkyBox_DOWN = 3,
            SkyBox_FRONT = 4,
            SkyBox_BACK = 5,
        }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new EnvironmentDef. Fields absent from the
        /// buffer keep their defaults.
        /// </summary>
        public static EnvironmentDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new EnvironmentDef());
        }

        /// <summary>
        /// Decodes into an existing instance, merging rather than replacing. Scalar fields present
        /// in the buffer overwrite, skybox indexes are appended after entries already in the list,
        /// and an existing siteLocation object is reused.
        /// </summary>
        public static EnvironmentDef Deserialize(byte[] buffer, EnvironmentDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Stream form without a length prefix. ReadFields is given bounded=false and limit 0, so
        /// no end position is set for this message.
        /// </summary>
        public static EnvironmentDef Deserialize(Stream stream, EnvironmentDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Entry point for an EnvironmentDef nested behind a varint length prefix.
        /// </summary>
        public static EnvironmentDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new EnvironmentDef());
        }

        public static EnvironmentDef DeserializeLengthDelimited(Stream stream, EnvironmentDef instance)
        {
            // Body length in bytes, excluding the prefix itself.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end position. For example, a prefix of 40 read with the stream left at 100
            // gives limit 140.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Shared decoder. It makes sure the list exists, then dispatches each key on its field
        /// number and checks the wire type before reading.
        /// </summary>
        static EnvironmentDef ReadFields(Stream stream, EnvironmentDef instance, bool bounded, long limit)
        {
            // The list is created only when missing. An existing list keeps its entries and gets
            // new ones appended, and data with no field 8 still leaves a non-null empty list.
            if (instance.skyBoxTextures_index == null)
                instance.skyBoxTextures_index = new List<int>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Raw varint cast straight to the enum, with no check that the value names
                        // a defined LightingType.
                        instance.type = (LightingType)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The (int) cast keeps the low 32 bits. A value written as (ulong)(-5)
                        // therefore comes back as -5.
                        instance.latitude = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.month = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.day = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 5:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.hour = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 7:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 8:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Each field-8 occurrence appends exactly one index. skybox_name names six
                        // positions, but nothing here checks the count, so a list of any length,
                        // including zero, can result.
                        instance.skyBoxTextures_index.Add((int)ProtocolParser.ReadUInt64(stream));
                        return true;
                    case 9:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.watermarkTexture_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 10:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // ReadBool decodes the varint payload as true or false.
                        instance.sketchMode = ProtocolParser.ReadBool(stream);
                        return true;
                    case 11:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.sketchThickLine = ProtocolParser.ReadBool(stream);
                        return true;
                    case 12:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // When a SiteLocation already exists, it is passed to the filling overload
                        // and that overload's return value is not stored, so instance.siteLocation
                        // keeps its original reference.
                        if (instance.siteLocation == null)
                            instance.siteLocation = SiteLocationSerializer.DeserializeLengthDelimited(stream);
                        else
                            SiteLocationSerializer.DeserializeLengthDelimited(stream, instance.siteLocation);
                        return true;
                }
                // Field numbers above 12 or wrong wire types are refused here.
                return false;
            });
            // Returns the same object it was given, now filled.
            return instance;
        }

        /// <summary>
        /// Writes fields in number order, 1 to 12. Every scalar is always written, even at 0, while
        /// the skybox list and siteLocation are written only when non-null.
        /// </summary>
        public static void Serialize(Stream stream, EnvironmentDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            // Enum to ulong. The enum's underlying value is what goes on the wire.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            // A negative latitude is sign-extended to a large ulong, giving a ten-byte varint. The
            // reader's (int) cast restores it.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.latitude);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.month);
            MessageWriter.WriteKey(stream, 4, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.day);
            MessageWriter.WriteKey(stream, 5, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.hour);
            MessageWriter.WriteKey(stream, 6, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.minutes);
            MessageWriter.WriteKey(stream, 7, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.rotation);
            // A null list writes nothing, and an empty list writes nothing too. Both read back as
            // an empty list, because ReadFields always creates one.
            if (instance.skyBoxTextures_index != null)
                foreach (var item in instance.skyBoxTextures_index)
                {
                    // Each entry gets its own key, the unpacked repeated form that the reader
                    // handles as one append per key.
                    MessageWriter.WriteKey(stream, 8, Wire.Varint);
                    ProtocolParser.WriteUInt64(stream, (ulong)item);
                }
            MessageWriter.WriteKey(stream, 9, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.watermarkTexture_index);
            MessageWriter.WriteKey(stream, 10, Wire.Varint);
            // Booleans are written as varints, which ReadBool turns back into true or false.
            ProtocolParser.WriteBool(stream, instance.sketchMode);
            MessageWriter.WriteKey(stream, 11, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.sketchThickLine);
            // A null siteLocation omits field 12 entirely. Reading such data into a fresh instance
            // leaves siteLocation null.
            if (instance.siteLocation != null)
            {
                MessageWriter.WriteKey(stream, 12, Wire.LengthDelimited);
                // WriteLengthDelimited receives a callback that writes the nested body. The body
                // ends up behind a length prefix, which is the form DeserializeLengthDelimited
                // expects on read.
                MessageWriter.WriteLengthDelimited(stream, ms => SiteLocationSerializer.Serialize(ms, instance.siteLocation));
            }
        }

        /// <summary>
        /// Unprefixed bytes of the whole EnvironmentDef, to be read back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(EnvironmentDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A bounding volume tree of a viewer scene, stored in a blob.</summary>
    public partial class TreeDef
    {
        /// <summary>
        /// Location of the tree bytes as a StorageDef. It is field 1 and is omitted on write when
        /// null.
        /// </summary>
        public StorageDef storage { get; set; }
        /// <summary>
        /// Field 2, always written.
        /// </summary>
        public Format format { get; set; }

        public enum Format
        {
            /// <summary>
            /// The only defined format. Being 0, it is also what a fresh TreeDef holds when field 2
            /// is absent.
            /// </summary>
            RT = 0,
        }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new TreeDef.
        /// </summary>
        public static TreeDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new TreeDef());
        }

        /// <summary>
        /// Merges a buffer into an existing TreeDef. An existing storage object is kept and
        /// refilled, not replaced.
        /// </summary>
        public static TreeDef Deserialize(byte[] buffer, TreeDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form: no end position is given to ReadFields.
        /// </summary>
        public static TreeDef Deserialize(Stream stream, TreeDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads a length-prefixed TreeDef into a new instance.
        /// </summary>
        public static TreeDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new TreeDef());
        }

        public static TreeDef DeserializeLengthDelimited(Stream stream, TreeDef instance)
        {
            // Byte length of the body that follows.
            long limit = ProtocolParser.ReadUInt32(stream);
            // For example, length 12 with the stream at 200 after the prefix gives limit 212.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Two-field decoder: a nested StorageDef and a varint format.
        /// </summary>
        static TreeDef ReadFields(Stream stream, TreeDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // A fresh StorageDef is created only when none exists. Otherwise the
                        // existing object is filled in place and keeps its reference.
                        if (instance.storage == null)
                            instance.storage = StorageDefSerializer.DeserializeLengthDelimited(stream);
                        else
                            StorageDefSerializer.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Cast without validation, so formats other than RT pass through as
                        // undefined enum values.
                        instance.format = (Format)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// storage is optional on write, while format is always written, even as RT (0).
        /// </summary>
        public static void Serialize(Stream stream, TreeDef instance)
        {
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                // The nested StorageDef goes behind a length prefix, matching
                // StorageDefSerializer.DeserializeLengthDelimited on read.
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDefSerializer.Serialize(ms, instance.storage));
            }
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
        }

        /// <summary>
        /// Unprefixed bytes of one TreeDef.
        /// </summary>
        public static byte[] SerializeToBytes(TreeDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A part of a lod or collider drawn with one material: its count of 16-bit indices, which follow the vertex data in the blob.</summary>
    public partial class SurfaceDef
    {
        /// <summary>
        /// Field 1. Negative values survive the ulong write and int read pair unchanged.
        /// </summary>
        public int material_index { get; set; }
        /// <summary>
        /// Count of 16-bit indices, field 2. With triangle topology, a count of 36 describes 12
        /// triangles.
        /// </summary>
        public int indicesCount { get; set; }
        /// <summary>
        /// Field 3, written and read like material_index.
        /// </summary>
        public int lightmap_index { get; set; }

        /// <summary>
        /// Decodes a whole buffer into a new SurfaceDef.
        /// </summary>
        public static SurfaceDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SurfaceDef());
        }

        /// <summary>
        /// Overwrites in an existing SurfaceDef only the fields present in the buffer.
        /// </summary>
        public static SurfaceDef Deserialize(byte[] buffer, SurfaceDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static SurfaceDef Deserialize(Stream stream, SurfaceDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed SurfaceDef. LodDef and ColliderDef use it for every surface
        /// entry.
        /// </summary>
        public static SurfaceDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SurfaceDef());
        }

        public static SurfaceDef DeserializeLengthDelimited(Stream stream, SurfaceDef instance)
        {
            // Length of the nested body in bytes.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of this surface inside the enclosing lod or collider message.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Three varint fields, each guarded by a wire-type check.
        /// </summary>
        static SurfaceDef ReadFields(Stream stream, SurfaceDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.material_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The (int) cast truncates a value above int.MaxValue rather than failing.
                        instance.indicesCount = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.lightmap_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                // Unknown field numbers are refused.
                return false;
            });
            return instance;
        }

        /// <summary>
        /// All three fields are always written, even at 0, as keyed varints with no length prefix.
        /// </summary>
        public static void Serialize(Stream stream, SurfaceDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.material_index);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.indicesCount);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.lightmap_index);
        }

        /// <summary>
        /// Unprefixed bytes of one surface.
        /// </summary>
        public static byte[] SerializeToBytes(SurfaceDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A level of detail of a mesh: vertex streams (exist bits) and surfaces in a blob.</summary>
    public partial class LodDef
    {
        /// <summary>
        /// Where the lod's bytes sit in a blob. It is field 1, omitted when null and reused on read
        /// when present.
        /// </summary>
        public StorageDef storage { get; set; }
        /// <summary>
        /// Field 2. Quantized and SCENEDEF_MD1Q are the same value 1, so either name matches data
        /// holding 1.
        /// </summary>
        public Format format { get; set; }
        /// <summary>A Topology value (the viewer compares it as a number).</summary>
        public int topology { get; set; }
        /// <summary>
        /// Vertex count, field 4. Nothing ties it to the surfaces' index counts here.
        /// </summary>
        public int verticesCount { get; set; }
        /// <summary>
        /// Bitmask of Exist flags, field 5. For example, 9 means Colors (1) plus Normals (8).
        /// </summary>
        public int exist { get; set; }
        /// <summary>
        /// Repeated field 6. Each occurrence appends one SurfaceDef in data order.
        /// </summary>
        public List<SurfaceDef> surfaces { get; set; }

        /// <summary>
        /// Encoding of the lod's stored vertex data, selected by field 2.
        /// </summary>
        public enum Format
        {
            Full = 0,
            Quantized = 1,
            /// <summary>
            /// An alias of Quantized, so it converts to the same 1 on write.
            /// </summary>
            SCENEDEF_MD1Q = Quantized,
            /// <summary>
            /// Value 2.
            /// </summary>
            SCENEDEF_MD3 = 2,
        }

        /// <summary>
        /// LodDef.topology stores these values as plain ints.
        /// </summary>
        public enum Topology
        {
            Triangles = 0,
            Points = 1,
        }

        /// <summary>Bits of exist: the vertex streams stored after the positions, in this order.</summary>
        [Flags]
        public enum Exist
        {
            /// <summary>
            /// Lowest bit. exist_colors tests it.
            /// </summary>
            Colors = 1,
            Uv1 = 2,
            Uv2 = 4,
            Normals = 8,
            Tangents = 16,
            /// <summary>
            /// Highest defined bit, 32. Bits above it are ignored by all six accessors.
            /// </summary>
            Lights = 32,
        }

        /// <summary>
        /// Masks bit 1. With exist 9 (1 + 8) the result is true.
        /// </summary>
        public bool exist_colors { get { return (exist & (int)Exist.Colors) != 0; } }
        /// <summary>
        /// Masks bit 2. With exist 9 the result is false.
        /// </summary>
        public bool exist_uv1 { get { return (exist & (int)Exist.Uv1) != 0; } }
        /// <summary>
        /// Masks bit 4. A lod with exist 6 has both uv sets.
        /// </summary>
        public bool exist_uv2 { get { return (exist & (int)Exist.Uv2) != 0; } }
        /// <summary>
        /// Masks bit 8. With exist 9 the result is true.
        /// </summary>
        public bool exist_normals { get { return (exist & (int)Exist.Normals) != 0; } }
        /// <summary>
        /// Masks bit 16, so exist 24 means both normals and tangents.
        /// </summary>
        public bool exist_tangents { get { return (exist & (int)Exist.Tangents) != 0; } }
        /// <summary>
        /// Masks bit 32. Like the other accessors it is read-only and derived from exist each time
        /// it is called.
        /// </summary>
        public bool exist_lights { get { return (exist & (int)Exist.Lights) != 0; } }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new LodDef with an empty surfaces list.
        /// </summary>
        public static LodDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new LodDef());
        }

        /// <summary>
        /// Merges into an existing LodDef: decoded surfaces are appended after any it already
        /// holds.
        /// </summary>
        public static LodDef Deserialize(byte[] buffer, LodDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static LodDef Deserialize(Stream stream, LodDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed lod, the form used for each MeshDef.lods entry.
        /// </summary>
        public static LodDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new LodDef());
        }

        public static LodDef DeserializeLengthDelimited(Stream stream, LodDef instance)
        {
            // Length prefix of the nested lod body.
            long limit = ProtocolParser.ReadUInt32(stream);
            // End position of this lod. Surfaces nested inside it end at or before it.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Six-field decoder. Nested messages use the length-delimited wire type, and counts and
        /// bits use varints.
        /// </summary>
        static LodDef ReadFields(Stream stream, LodDef instance, bool bounded, long limit)
        {
            // Ensures appends have a list to go into. An existing list is extended, not cleared.
            if (instance.surfaces == null)
                instance.surfaces = new List<SurfaceDef>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // An existing storage object is refilled in place, so references to it
                        // stay valid.
                        if (instance.storage == null)
                            instance.storage = StorageDefSerializer.DeserializeLengthDelimited(stream);
                        else
                            StorageDefSerializer.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Cast without validation, so an undefined format number is kept.
                        instance.format = (Format)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Stored as a plain int. Callers compare it against MeshDef.MeshTopology,
                        // where Triangles is 0 and Points is 1.
                        instance.topology = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Truncates to 32 bits on read.
                        instance.verticesCount = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 5:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Bits above 32 are kept in the int, but no accessor reads them.
                        instance.exist = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each field-6 occurrence adds a new SurfaceDef. Unlike storage, existing
                        // surfaces are never reused or overwritten.
                        instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
                        return true;
                }
                // Refused: field numbers other than 1 to 6, or wrong wire types.
                return false;
            });
            return instance;
        }

        /// <summary>
        /// storage and each surface are nested behind length prefixes, while the four scalars are
        /// always written.
        /// </summary>
        public static void Serialize(Stream stream, LodDef instance)
        {
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDefSerializer.Serialize(ms, instance.storage));
            }
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.topology);
            MessageWriter.WriteKey(stream, 4, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.verticesCount);
            MessageWriter.WriteKey(stream, 5, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.exist);
            // A null or empty surfaces list writes no field 6. Reading back then gives an empty
            // list.
            if (instance.surfaces != null)
                foreach (var item in instance.surfaces)
                {
                    MessageWriter.WriteKey(stream, 6, Wire.LengthDelimited);
                    // Each surface becomes its own length-prefixed field-6 entry, the form
                    // SurfaceDef.DeserializeLengthDelimited reads.
                    MessageWriter.WriteLengthDelimited(stream, ms => SurfaceDef.Serialize(ms, item));
                }
        }

        /// <summary>
        /// Unprefixed bytes of one lod.
        /// </summary>
        public static byte[] SerializeToBytes(LodDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A mesh of a viewer scene: its levels of detail.</summary>
    public partial class MeshDef
    {
        /// <summary>
        /// Repeated field 1, kept in the order the lods appear in the data.
        /// </summary>
        public List<LodDef> lods { get; set; }

        /// <summary>The viewer's names of LodDef.Topology, as the numbers LodDef.topology holds.</summary>
        public static class MeshTopology
        {
            /// <summary>
            /// An enum cast to int is a compile-time constant, so this is 0, usable in switch cases
            /// against LodDef.topology.
            /// </summary>
            public const int Triangles = (int)LodDef.Topology.Triangles;
            /// <summary>
            /// Constant 1, the numeric value of LodDef.Topology.Points.
            /// </summary>
            public const int Points = (int)LodDef.Topology.Points;
        }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new MeshDef.
        /// </summary>
        public static MeshDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new MeshDef());
        }

        /// <summary>
        /// Appends the buffer's lods after those already in instance.lods.
        /// </summary>
        public static MeshDef Deserialize(byte[] buffer, MeshDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static MeshDef Deserialize(Stream stream, MeshDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed MeshDef.
        /// </summary>
        public static MeshDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new MeshDef());
        }

        public static MeshDef DeserializeLengthDelimited(Stream stream, MeshDef instance)
        {
            // Byte length of the mesh body.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the mesh. Each nested lod carries its own, smaller limit.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Single-field decoder: every field-1 entry is a nested LodDef.
        /// </summary>
        static MeshDef ReadFields(Stream stream, MeshDef instance, bool bounded, long limit)
        {
            // An empty mesh message still yields a non-null, empty lods list.
            if (instance.lods == null)
                instance.lods = new List<LodDef>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each occurrence adds one new LodDef at the end of the list.
                        instance.lods.Add(LodDef.DeserializeLengthDelimited(stream));
                        return true;
                }
                // Anything other than a length-delimited field 1 is refused.
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes only the lods. A MeshDef with a null or empty list serializes to zero bytes,
        /// which read back as an empty lods list.
        /// </summary>
        public static void Serialize(Stream stream, MeshDef instance)
        {
            if (instance.lods != null)
                foreach (var item in instance.lods)
                {
                    MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                    // Each lod goes behind its own length prefix.
                    MessageWriter.WriteLengthDelimited(stream, ms => LodDef.Serialize(ms, item));
                }
        }

        /// <summary>
        /// Unprefixed bytes of one mesh. An empty array results when there are no lods.
        /// </summary>
        public static byte[] SerializeToBytes(MeshDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A collision mesh of a viewer scene, stored in a blob.</summary>
    public partial class ColliderDef
    {
        /// <summary>
        /// Field 1, the location of the collider data in a blob. It is written only when non-null.
        /// </summary>
        public StorageDef storage { get; set; }
        /// <summary>
        /// Field 2. Cast without range checks on read.
        /// </summary>
        public Format format { get; set; }
        /// <summary>
        /// Field 3, a varint truncated to int on read.
        /// </summary>
        public int verticesCount { get; set; }
        /// <summary>
        /// Repeated field 4. LodDef keeps its surfaces in field 6, so the two messages do not share
        /// field numbers.
        /// </summary>
        public List<SurfaceDef> surfaces { get; set; }

        public enum Format
        {
            /// <summary>
            /// Value 0, which a fresh ColliderDef holds when field 2 is absent.
            /// </summary>
            SCENEDEF_MD1_COLLIDER = 0,
            SCENEDEF_MD2_COLLIDER = 1,
        }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new ColliderDef.
        /// </summary>
        public static ColliderDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ColliderDef());
        }

        /// <summary>
        /// Merges into an existing ColliderDef, appending surfaces and refilling storage in place.
        /// </summary>
        public static ColliderDef Deserialize(byte[] buffer, ColliderDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static ColliderDef Deserialize(Stream stream, ColliderDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed ColliderDef.
        /// </summary>
        public static ColliderDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ColliderDef());
        }

        public static ColliderDef DeserializeLengthDelimited(Stream stream, ColliderDef instance)
        {
            // Body length of the nested collider.
            long limit = ProtocolParser.ReadUInt32(stream);
            // End position used as the bound of this collider's fields.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Four-field decoder, with the same storage and surface handling as LodDef but different
        /// field numbers.
        /// </summary>
        static ColliderDef ReadFields(Stream stream, ColliderDef instance, bool bounded, long limit)
        {
            // The list is created once and then only appended to.
            if (instance.surfaces == null)
                instance.surfaces = new List<SurfaceDef>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // An existing StorageDef keeps its identity and is refilled.
                        if (instance.storage == null)
                            instance.storage = StorageDefSerializer.DeserializeLengthDelimited(stream);
                        else
                            StorageDefSerializer.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.format = (Format)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.verticesCount = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Field 4 appends a new SurfaceDef for each occurrence.
                        instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// format and verticesCount are always written. storage and the surfaces are written only
        /// when present.
        /// </summary>
        public static void Serialize(Stream stream, ColliderDef instance)
        {
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDefSerializer.Serialize(ms, instance.storage));
            }
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.verticesCount);
            if (instance.surfaces != null)
                foreach (var item in instance.surfaces)
                {
                    // Surfaces are keyed as field 4, matching the reader's case 4.
                    MessageWriter.WriteKey(stream, 4, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => SurfaceDef.Serialize(ms, item));
                }
        }

        /// <summary>
        /// Unprefixed bytes of one collider.
        /// </summary>
        public static byte[] SerializeToBytes(ColliderDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A material of a viewer scene; flags: 1 alpha test, 2 transparency. Texture indexes are -1 when absent.</summary>
    public partial class MaterialDef
    {
        /// <summary>
        /// Field 1, cast without validation.
        /// </summary>
        public MaterialType materialType { get; set; }
        /// <summary>
        /// Field 2, a bitmask. For example, 3 sets both alpha test (1) and transparency (2).
        /// </summary>
        public int flags { get; set; }
        /// <summary>
        /// A field rather than a property, because ReadFields passes it by ref to
        /// Color.DeserializeLengthDelimited, and C# cannot pass a property by ref. As a struct it
        /// starts at all zeros.
        /// </summary>
        public Color diffuse;
        /// <summary>
        /// Field for the same ref reason as diffuse. It is field 4 on the wire.
        /// </summary>
        public Color specular;
        /// <summary>
        /// Field 5, a raw 4-byte float.
        /// </summary>
        public float glossness { get; set; }
        /// <summary>
        /// Field 6, a raw 4-byte float.
        /// </summary>
        public float transparency { get; set; }
        /// <summary>
        /// Field 7, a Fixed32 float.
        /// </summary>
        public float alphaTestValue { get; set; }
        /// <summary>
        /// Field 8, a Fixed32 float.
        /// </summary>
        public float bumpAmount { get; set; }
        /// <summary>
        /// Field 9. The absent value -1 is written as a sign-extended ten-byte varint, and the
        /// (int) cast on read turns it back into -1.
        /// </summary>
        public int diffuseMap_index { get; set; }
        /// <summary>
        /// Field 10, encoded like diffuseMap_index, so -1 survives the round trip.
        /// </summary>
        public int normalMap_index { get; set; }
        /// <summary>
        /// Field 11, a Fixed32 float.
        /// </summary>
        public float angle { get; set; }
        /// <summary>
        /// A field so it can be decoded in place by ref. It is nested field 12.
        /// </summary>
        public vimexp.Vector2 offset;
        /// <summary>
        /// Nested field 13, a field for the same ref reason as offset.
        /// </summary>
        public vimexp.Vector2 scale;
        /// <summary>
        /// Field 14, the last Fixed32 float.
        /// </summary>
        public float emission { get; set; }

        /// <summary>
        /// Stored in field 1 through the enum's numeric value.
        /// </summary>
        public enum MaterialType
        {
            Opaque = 0,
            CutoutMaterial = 1,
            CutoutMaterial2T = 2,
            IGTriangleTransparent = 3,
            IGTriangleTransparentTextured = 4,
            water = 5,
            /// <summary>
            /// Alias of water, so both names convert to and from 5.
            /// </summary>
            Water = water,
            billboard = 6,
            billboard16 = 7,
            /// <summary>
            /// Value 8.
            /// </summary>
            VIM_NATIVE = 8,
        }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new MaterialDef.
        /// </summary>
        public static MaterialDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new MaterialDef());
        }

        /// <summary>
        /// Overwrites only the fields the buffer contains. Colours and vectors are updated in place
        /// component by component.
        /// </summary>
        public static MaterialDef Deserialize(byte[] buffer, MaterialDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static MaterialDef Deserialize(Stream stream, MaterialDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed MaterialDef.
        /// </summary>
        public static MaterialDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new MaterialDef());
        }

        public static MaterialDef DeserializeLengthDelimited(Stream stream, MaterialDef instance)
        {
            // Length of the nested material body.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the material. The nested colours and vectors are read within it.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Fourteen-field decoder. Varints carry enums, flags and indexes, Fixed32 carries floats,
        /// and nested messages carry colours and vectors.
        /// </summary>
        static MaterialDef ReadFields(Stream stream, MaterialDef instance, bool bounded, long limit)
        {
            // Needed for the Fixed32 fields 5 to 8, 11 and 14. It is left undisposed so the shared
            // stream stays open.
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.materialType = (MaterialType)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.flags = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Decodes into the existing diffuse struct through ref. Colour components
                        // missing from the nested message keep their previous values.
                        Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
                        return true;
                    case 4:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Specular is filled in place in the same way.
                        Color.DeserializeLengthDelimited(stream, ref instance.specular);
                        return true;
                    case 5:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        // Reads exactly 4 bytes, the Fixed32 payload.
                        instance.glossness = reader.ReadSingle();
                        return true;
                    case 6:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.transparency = reader.ReadSingle();
                        return true;
                    case 7:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.alphaTestValue = reader.ReadSingle();
                        return true;
                    case 8:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.bumpAmount = reader.ReadSingle();
                        return true;
                    case 9:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The (int) truncation restores -1 written as (ulong)(-1).
                        instance.diffuseMap_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 10:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.normalMap_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 11:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.angle = reader.ReadSingle();
                        return true;
                    case 12:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Fills the existing offset struct in place through ref.
                        vimexp.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                        return true;
                    case 13:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Fills scale in place. A fresh MaterialDef without field 13 keeps the
                        // struct's default value.
                        vimexp.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                        return true;
                    case 14:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.emission = reader.ReadSingle();
                        return true;
                }
                // Field numbers above 14 or wrong wire types are refused.
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes all fourteen fields every time, in number order. Colours and vectors are always
        /// emitted as nested length-prefixed messages, even when zero.
        /// </summary>
        public static void Serialize(Stream stream, MaterialDef instance)
        {
            // Used for the Fixed32 float fields. It is left undisposed so the caller's stream is
            // not closed.
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.materialType);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
            MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
            // The colour is serialized through a callback, so WriteLengthDelimited can put the
            // length prefix in front of it.
            MessageWriter.WriteLengthDelimited(stream, ms => Color.Serialize(ms, instance.diffuse));
            MessageWriter.WriteKey(stream, 4, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Color.Serialize(ms, instance.specular));
            MessageWriter.WriteKey(stream, 5, Wire.Fixed32);
            // A 4-byte little-endian float, the payload a Fixed32 key announces.
            writer.Write(instance.glossness);
            MessageWriter.WriteKey(stream, 6, Wire.Fixed32);
            writer.Write(instance.transparency);
            MessageWriter.WriteKey(stream, 7, Wire.Fixed32);
            writer.Write(instance.alphaTestValue);
            MessageWriter.WriteKey(stream, 8, Wire.Fixed32);
            writer.Write(instance.bumpAmount);
            MessageWriter.WriteKey(stream, 9, Wire.Varint);
            // Negative indexes become ten-byte varints here.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.diffuseMap_index);
            MessageWriter.WriteKey(stream, 10, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.normalMap_index);
            MessageWriter.WriteKey(stream, 11, Wire.Fixed32);
            writer.Write(instance.angle);
            MessageWriter.WriteKey(stream, 12, Wire.LengthDelimited);
            // The offset vector is nested behind its own length prefix.
            MessageWriter.WriteLengthDelimited(stream, ms => vimexp.Vector2.Serialize(ms, instance.offset));
            MessageWriter.WriteKey(stream, 13, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => vimexp.Vector2.Serialize(ms, instance.scale));
            MessageWriter.WriteKey(stream, 14, Wire.Fixed32);
            writer.Write(instance.emission);
        }

        /// <summary>
        /// Unprefixed bytes of one material.
        /// </summary>
        public static byte[] SerializeToBytes(MaterialDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A texture of a viewer scene, stored in a blob as an image file (jpg, png) or in a GPU format.</summary>
    public partial class TextureDef
    {
        /// <summary>
        /// Field 1, where the texture's bytes sit. It is omitted when null.
        /// </summary>
        public StorageDef storage { get; set; }
        /// <summary>
        /// Field 2, selecting between image file and GPU encodings. Cast without validation on
        /// read.
        /// </summary>
        public ImageFormat format { get; set; }
        /// <summary>
        /// Field 3, a varint truncated to int on read.
        /// </summary>
        public int width { get; set; }
        /// <summary>
        /// Field 4, read and written like width.
        /// </summary>
        public int height { get; set; }

        public enum ImageFormat
        {
            /// <summary>
            /// Value 0, the format a fresh TextureDef holds when field 2 is absent.
            /// </summary>
            jpg = 0,
            png = 1,
            dxt1 = 2,
            dxt5 = 3,
            pvrtc_rgb2 = 4,
            pvrtc_rgba2 = 5,
            pvrtc_rgb4 = 6,
            pvrtc_rgba4 = 7,
        }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new TextureDef.
        /// </summary>
        public static TextureDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new TextureDef());
        }

        /// <summary>
        /// Merges into an existing TextureDef, refilling storage in place.
        /// </summary>
        public static TextureDef Deserialize(byte[] buffer, TextureDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static TextureDef Deserialize(Stream stream, TextureDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed TextureDef.
        /// </summary>
        public static TextureDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new TextureDef());
        }

        public static TextureDef DeserializeLengthDelimited(Stream stream, TextureDef instance)
        {
            // Byte length of the texture message body.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the texture message.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Four-field decoder: nested storage plus three varints.
        /// </summary>
        static TextureDef ReadFields(Stream stream, TextureDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Existing storage is refilled, not replaced.
                        if (instance.storage == null)
                            instance.storage = StorageDefSerializer.DeserializeLengthDelimited(stream);
                        else
                            StorageDefSerializer.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Undefined numbers are kept as undefined enum values.
                        instance.format = (ImageFormat)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.width = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.height = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// storage is optional. format, width and height are always written.
        /// </summary>
        public static void Serialize(Stream stream, TextureDef instance)
        {
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDefSerializer.Serialize(ms, instance.storage));
            }
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.width);
            MessageWriter.WriteKey(stream, 4, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.height);
        }

        /// <summary>
        /// Unprefixed bytes of one texture.
        /// </summary>
        public static byte[] SerializeToBytes(TextureDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>The part of a lightmap texture that an object uses.</summary>
    public partial class LightMapDef
    {
        /// <summary>
        /// Field 1, a varint. Negative values round-trip through the casts.
        /// </summary>
        public int texture_index { get; set; }
        /// <summary>
        /// A field so ReadFields can decode it in place by ref. It is nested field 2.
        /// </summary>
        public vimexp.Vector2 offset;
        /// <summary>
        /// Nested field 3, also a field for the by-ref decode.
        /// </summary>
        public vimexp.Vector2 scale;

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new LightMapDef.
        /// </summary>
        public static LightMapDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new LightMapDef());
        }

        /// <summary>
        /// Overwrites the fields present in the buffer. The vectors are updated in place.
        /// </summary>
        public static LightMapDef Deserialize(byte[] buffer, LightMapDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static LightMapDef Deserialize(Stream stream, LightMapDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed LightMapDef, the form stored in each ObjectDef.lightMaps
        /// entry.
        /// </summary>
        public static LightMapDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new LightMapDef());
        }

        public static LightMapDef DeserializeLengthDelimited(Stream stream, LightMapDef instance)
        {
            // Body length of the light map message.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of this light map inside the object.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Three-field decoder.
        /// </summary>
        static LightMapDef ReadFields(Stream stream, LightMapDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.texture_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Fills offset in place through ref.
                        vimexp.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        vimexp.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// All three fields are always written. The vectors go behind length prefixes.
        /// </summary>
        public static void Serialize(Stream stream, LightMapDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.texture_index);
            MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => vimexp.Vector2.Serialize(ms, instance.offset));
            MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => vimexp.Vector2.Serialize(ms, instance.scale));
        }

        /// <summary>
        /// Unprefixed bytes of one light map.
        /// </summary>
        public static byte[] SerializeToBytes(LightMapDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A placed mesh of a viewer scene: transform, lightmaps or ambient cube (six colours, LightCube.Orientation order), phases, scene, level, category and discipline indexes.</summary>
    public partial class ObjectDef
    {
        /// <summary>
        /// Field 1, a varint truncated to int.
        /// </summary>
        public int mesh_index { get; set; }
        /// <summary>
        /// Field 2. Being a uint, it uses ReadUInt32 and WriteUInt32 instead of the 64-bit casts
        /// the int fields use.
        /// </summary>
        public uint objectType { get; set; }
        /// <summary>
        /// A class, so it can be null. It is created on demand when field 3 is read and omitted on
        /// write while null.
        /// </summary>
        public Matrix3x3 rotation { get; set; }
        /// <summary>
        /// A field so ReadFields can pass it by ref. It is nested field 4.
        /// </summary>
        public Vector3 position;
        /// <summary>
        /// Nested field 5, a field for the same by-ref decode.
        /// </summary>
        public Vector3 scale;
        /// <summary>
        /// Repeated field 6, in data order.
        /// </summary>
        public List<LightMapDef> lightMaps { get; set; }
        /// <summary>
        /// Repeated field 7, one Color per side in LightCube.Orientation order. Colors are structs,
        /// so changing one component means assigning a whole new Color back into the list.
        /// </summary>
        public List<Color> ambientCube;
        /// <summary>
        /// Field 8, a varint.
        /// </summary>
        public int phase_created_index { get; set; }
        /// <summary>
        /// Field 9, a varint.
        /// </summary>
        public int phase_demolished_index { get; set; }
        /// <summary>
        /// Field 10.
        /// </summary>
        public int scene_index { get; set; }
        /// <summary>
        /// Field 11.
        /// </summary>
        public int level_index { get; set; }
        /// <summary>
        /// Field 12.
        /// </summary>
        public int semanticType_index { get; set; }
        /// <summary>
        /// Field 13, the last field of ObjectDef.
        /// </summary>
        public int discipline { get; set; }

        /// <summary>Unity layer of an object of this type: every type sits on the Default layer (0).</summary>
        public static int type2ObjectLayer(uint objectType)
        {
            // The objectType argument is not looked at. Every call returns 0.
            return 0;
        }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new ObjectDef with empty lists.
        /// </summary>
        public static ObjectDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ObjectDef());
        }

        /// <summary>
        /// Merges into an existing ObjectDef. Light maps and ambient colours are appended after
        /// existing entries.
        /// </summary>
        public static ObjectDef Deserialize(byte[] buffer, ObjectDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static ObjectDef Deserialize(Stream stream, ObjectDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed ObjectDef.
        /// </summary>
        public static ObjectDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ObjectDef());
        }

        public static ObjectDef DeserializeLengthDelimited(Stream stream, ObjectDef instance)
        {
            // Length of the object message body.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the object. Each nested message inside it has its own bound.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Thirteen-field decoder covering the transform, the lighting lists and the index fields.
        /// </summary>
        static ObjectDef ReadFields(Stream stream, ObjectDef instance, bool bounded, long limit)
        {
            // Created only when missing, so the appends below always have a target.
            if (instance.lightMaps == null)
                instance.lightMaps = new List<LightMapDef>();
            // Same for the ambient colours. An object without field 7 ends with an empty list.
            if (instance.ambientCube == null)
                instance.ambientCube = new List<Color>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.mesh_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // ReadUInt32 reads the varint as a 32-bit value, matching WriteUInt32 in
                        // Serialize.
                        instance.objectType = ProtocolParser.ReadUInt32(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // A vim.Matrix3x3 is created when none exists. An existing one is refilled
                        // in place.
                        if (instance.rotation == null)
                            instance.rotation = new Matrix3x3();
                        // vim.Matrix3x3 derives from vimexp.Matrix3x3, so the base type's
                        // deserializer accepts it and fills the object it is given.
                        vimexp.Matrix3x3.DeserializeLengthDelimited(stream, instance.rotation);
                        return true;
                    case 4:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Fills the position field through ref.
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
                        return true;
                    case 5:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Fills scale through ref.
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.scale);
                        return true;
                    case 6:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each field-6 occurrence adds a new LightMapDef.
                        instance.lightMaps.Add(LightMapDef.DeserializeLengthDelimited(stream));
                        return true;
                    case 7:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each field-7 occurrence adds a Color decoded from zeros, so missing
                        // components are 0.
                        instance.ambientCube.Add(Color.DeserializeLengthDelimited(stream));
                        return true;
                    case 8:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.phase_created_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 9:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.phase_demolished_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 10:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 11:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.level_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 12:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.semanticType_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 13:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                // Refused: field numbers above 13 or wrong wire types.
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes fields in number order. Scalars are always written, while rotation, position,
        /// scale and list entries are written only when present.
        /// </summary>
        public static void Serialize(Stream stream, ObjectDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.mesh_index);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            // WriteUInt32, the counterpart of the ReadUInt32 used for field 2.
            ProtocolParser.WriteUInt32(stream, instance.objectType);
            // A null rotation omits field 3. Reading back into a fresh object then leaves rotation
            // null.
            if (instance.rotation != null)
            {
                MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
                // Serialized through the base vimexp.Matrix3x3 writer, behind a length prefix.
                MessageWriter.WriteLengthDelimited(stream, ms => vimexp.Matrix3x3.Serialize(ms, instance.rotation));
            }
            // position is omitted when it compares equal to null.
            if (instance.position != null)
            {
                MessageWriter.WriteKey(stream, 4, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3Serializer.Serialize(ms, instance.position));
            }
            if (instance.scale != null)
            {
                MessageWriter.WriteKey(stream, 5, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3Serializer.Serialize(ms, instance.scale));
            }
            // Each light map gets its own field-6 key and length prefix.
            if (instance.lightMaps != null)
                foreach (var item in instance.lightMaps)
                {
                    MessageWriter.WriteKey(stream, 6, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => LightMapDef.Serialize(ms, item));
                }
            // Writes the ambient colours in list order, so the side order survives the round trip.
            if (instance.ambientCube != null)
                foreach (var item in instance.ambientCube)
                {
                    MessageWriter.WriteKey(stream, 7, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => Color.Serialize(ms, item));
                }
            MessageWriter.WriteKey(stream, 8, Wire.Varint);
            // An index of -1 becomes a ten-byte varint and reads back as -1.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_created_index);
            MessageWriter.WriteKey(stream, 9, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_demolished_index);
            MessageWriter.WriteKey(stream, 10, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.scene_index);
            MessageWriter.WriteKey(stream, 11, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.level_index);
            MessageWriter.WriteKey(stream, 12, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.semanticType_index);
            MessageWriter.WriteKey(stream, 13, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
        }

        /// <summary>
        /// Unprefixed bytes of one object.
        /// </summary>
        public static byte[] SerializeToBytes(ObjectDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A range of indices of a baked mesh lod, counted across all its surfaces.</summary>
    public partial class SurfaceInfo
    {
        /// <summary>
        /// Field 1. For example, start_index 36 with index_count 6 covers indices 36 to 41 of the
        /// lod.
        /// </summary>
        public int start_index { get; set; }
        /// <summary>
        /// Field 2, the number of indices in the range starting at start_index.
        /// </summary>
        public int index_count { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new SurfaceInfo.
        /// </summary>
        public static SurfaceInfo Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SurfaceInfo());
        }

        /// <summary>
        /// Overwrites the fields present in the buffer.
        /// </summary>
        public static SurfaceInfo Deserialize(byte[] buffer, SurfaceInfo instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static SurfaceInfo Deserialize(Stream stream, SurfaceInfo instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed SurfaceInfo, the form of each BakedMeshLodInfo entry.
        /// </summary>
        public static SurfaceInfo DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SurfaceInfo());
        }

        public static SurfaceInfo DeserializeLengthDelimited(Stream stream, SurfaceInfo instance)
        {
            // Body length.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of this range's message.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Two varint fields, each guarded by a wire-type check.
        /// </summary>
        static SurfaceInfo ReadFields(Stream stream, SurfaceInfo instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.start_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.index_count = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Both fields are always written, even at 0.
        /// </summary>
        public static void Serialize(Stream stream, SurfaceInfo instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.start_index);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.index_count);
        }

        /// <summary>
        /// Unprefixed bytes of one range.
        /// </summary>
        public static byte[] SerializeToBytes(SurfaceInfo instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>The index ranges of one lod that belong to an element.</summary>
    public partial class BakedMeshLodInfo
    {
        /// <summary>
        /// Repeated field 1, one SurfaceInfo per range, in data order.
        /// </summary>
        public List<SurfaceInfo> surfaces { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new BakedMeshLodInfo.
        /// </summary>
        public static BakedMeshLodInfo Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new BakedMeshLodInfo());
        }

        /// <summary>
        /// Appends the decoded ranges after those already in the list.
        /// </summary>
        public static BakedMeshLodInfo Deserialize(byte[] buffer, BakedMeshLodInfo instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static BakedMeshLodInfo Deserialize(Stream stream, BakedMeshLodInfo instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed BakedMeshLodInfo.
        /// </summary>
        public static BakedMeshLodInfo DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new BakedMeshLodInfo());
        }

        public static BakedMeshLodInfo DeserializeLengthDelimited(Stream stream, BakedMeshLodInfo instance)
        {
            // Body length.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of this lod's range list.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Single-field decoder: each field-1 entry is a nested SurfaceInfo.
        /// </summary>
        static BakedMeshLodInfo ReadFields(Stream stream, BakedMeshLodInfo instance, bool bounded, long limit)
        {
            // An empty message still gives a non-null empty list.
            if (instance.surfaces == null)
                instance.surfaces = new List<SurfaceInfo>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each occurrence adds one new SurfaceInfo.
                        instance.surfaces.Add(SurfaceInfo.DeserializeLengthDelimited(stream));
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Null or empty lists write nothing, so the result is zero bytes.
        /// </summary>
        public static void Serialize(Stream stream, BakedMeshLodInfo instance)
        {
            if (instance.surfaces != null)
                foreach (var item in instance.surfaces)
                {
                    MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => SurfaceInfo.Serialize(ms, item));
                }
        }

        /// <summary>
        /// Unprefixed bytes.
        /// </summary>
        public static byte[] SerializeToBytes(BakedMeshLodInfo instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>The part of a baked (merged) object that belongs to an element.</summary>
    public partial class BakedMeshInfo
    {
        /// <summary>
        /// Field 1, a varint. It is always written.
        /// </summary>
        public int object_index { get; set; }
        /// <summary>
        /// Repeated field 2, one BakedMeshLodInfo per lod, in data order.
        /// </summary>
        public List<BakedMeshLodInfo> lods { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new BakedMeshInfo.
        /// </summary>
        public static BakedMeshInfo Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new BakedMeshInfo());
        }

        /// <summary>
        /// Merges into an existing BakedMeshInfo, appending lods.
        /// </summary>
        public static BakedMeshInfo Deserialize(byte[] buffer, BakedMeshInfo instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static BakedMeshInfo Deserialize(Stream stream, BakedMeshInfo instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed BakedMeshInfo, the form used in baked_mesh_info lists.
        /// </summary>
        public static BakedMeshInfo DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new BakedMeshInfo());
        }

        public static BakedMeshInfo DeserializeLengthDelimited(Stream stream, BakedMeshInfo instance)
        {
            // Body length.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of this baked part.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Two-field decoder: an index and a list of nested lods.
        /// </summary>
        static BakedMeshInfo ReadFields(Stream stream, BakedMeshInfo instance, bool bounded, long limit)
        {
            // Created only when missing. Existing entries stay and new ones follow them.
            if (instance.lods == null)
                instance.lods = new List<BakedMeshLodInfo>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.object_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Appends a new lod entry per field-2 occurrence.
                        instance.lods.Add(BakedMeshLodInfo.DeserializeLengthDelimited(stream));
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// object_index is always written. Lods are written only when the list is non-null.
        /// </summary>
        public static void Serialize(Stream stream, BakedMeshInfo instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.object_index);
            if (instance.lods != null)
                foreach (var item in instance.lods)
                {
                    MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => BakedMeshLodInfo.Serialize(ms, item));
                }
        }

        /// <summary>
        /// Unprefixed bytes.
        /// </summary>
        public static byte[] SerializeToBytes(BakedMeshInfo instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>An element of a viewer scene before format 1.2: collider transform, properties link, indexes, name and family (ViewerScene44 converts it to ObjectColliderDef44 + ObjectColliderDefExt).</summary>
    public partial class ObjectColliderDef
    {
        /// <summary>
        /// Field 1, read and written as a 32-bit varint.
        /// </summary>
        public uint objectType { get; set; }
        /// <summary>
        /// Field 2.
        /// </summary>
        public int collider_index { get; set; }
        /// <summary>
        /// Nested field 3. It is created on demand while reading and omitted on write when null.
        /// </summary>
        public Matrix3x3 rotation { get; set; }
        /// <summary>
        /// A field so it can be decoded by ref. It is nested field 4.
        /// </summary>
        public Vector3 position;
        /// <summary>
        /// Nested field 5, a field for the by-ref decode.
        /// </summary>
        public Vector3 scale;
        /// <summary>
        /// Field 6.
        /// </summary>
        public int DB_SceneIndex { get; set; }
        /// <summary>
        /// Field 7. The long is cast to ulong and back, so all 64 bits, including the sign,
        /// round-trip.
        /// </summary>
        public long DB_PropsId { get; set; }
        /// <summary>
        /// Field 8. ObjectColliderDef44 keeps level_index in field 7, so the two messages are not
        /// interchangeable on the wire.
        /// </summary>
        public int level_index { get; set; }
        /// <summary>
        /// Field 9, a plain int.
        /// </summary>
        public int semanticType { get; set; }
        /// <summary>
        /// Field 10.
        /// </summary>
        public int phase_created_index { get; set; }
        /// <summary>
        /// Field 11.
        /// </summary>
        public int phase_demolished_index { get; set; }
        /// <summary>
        /// Field 12, a full 64-bit value.
        /// </summary>
        public long evvirel_id { get; set; }
        /// <summary>
        /// Field 13.
        /// </summary>
        public int discipline { get; set; }
        /// <summary>
        /// Field 14, a 64-bit value.
        /// </summary>
        public long unique_evvirel_id { get; set; }
        /// <summary>
        /// Field 15. The same value is field 1 of ObjectColliderDefExt.
        /// </summary>
        public long obj_descriptor_index64 { get; set; }
        /// <summary>
        /// Field 16, which corresponds to field 2 of ObjectColliderDefExt.
        /// </summary>
        public long parent_group_index64 { get; set; }
        /// <summary>
        /// Field 17, UTF-8 text. It is omitted when null and corresponds to ObjectColliderDefExt
        /// field 3.
        /// </summary>
        public string authoring_tool_id { get; set; }
        /// <summary>
        /// Repeated field 18, which corresponds to ObjectColliderDefExt field 4.
        /// </summary>
        public List<BakedMeshInfo> baked_mesh_info { get; set; }
        /// <summary>
        /// Field 19.
        /// </summary>
        public int descriptor_index { get; set; }
        /// <summary>
        /// Field 20, UTF-8 text, omitted on write when null.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Field 21, the last field, omitted when null.
        /// </summary>
        public string family_name { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new ObjectColliderDef.
        /// </summary>
        public static ObjectColliderDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ObjectColliderDef());
        }

        /// <summary>
        /// Merges into an existing ObjectColliderDef, appending baked parts and refilling rotation
        /// in place.
        /// </summary>
        public static ObjectColliderDef Deserialize(byte[] buffer, ObjectColliderDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static ObjectColliderDef Deserialize(Stream stream, ObjectColliderDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed ObjectColliderDef.
        /// </summary>
        public static ObjectColliderDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ObjectColliderDef());
        }

        public static ObjectColliderDef DeserializeLengthDelimited(Stream stream, ObjectColliderDef instance)
        {
            // Body length of the element message.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the element, bounding all 21 fields.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Twenty-one-field decoder. Varints carry the indexes and ids, nested messages the
        /// transform and baked parts, and length-delimited payloads the three strings.
        /// </summary>
        static ObjectColliderDef ReadFields(Stream stream, ObjectColliderDef instance, bool bounded, long limit)
        {
            // The list is created once and then only appended to.
            if (instance.baked_mesh_info == null)
                instance.baked_mesh_info = new List<BakedMeshInfo>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // 32-bit read, matching WriteUInt32 on the writer side.
                        instance.objectType = ProtocolParser.ReadUInt32(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.collider_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // A missing rotation is created first. An existing one is refilled in
                        // place.
                        if (instance.rotation == null)
                            instance.rotation = new Matrix3x3();
                        // The base type's deserializer accepts the derived vim.Matrix3x3.
                        vimexp.Matrix3x3.DeserializeLengthDelimited(stream, instance.rotation);
                        return true;
                    case 4:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
                        return true;
                    case 5:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.scale);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.DB_SceneIndex = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 7:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The 64-bit varint is reinterpreted as a long, so a value written from a
                        // negative long comes back negative.
                        instance.DB_PropsId = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 8:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.level_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 9:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.semanticType = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 10:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.phase_created_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 11:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.phase_demolished_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 12:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 13:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 14:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 15:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.obj_descriptor_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 16:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.parent_group_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 17:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // ReadString decodes the length-prefixed payload as text. A zero-length
                        // payload gives an empty string, not null.
                        instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                        return true;
                    case 18:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each field-18 occurrence adds a new BakedMeshInfo.
                        instance.baked_mesh_info.Add(BakedMeshInfo.DeserializeLengthDelimited(stream));
                        return true;
                    case 19:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.descriptor_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 20:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Only a present field 20 sets name. On a fresh instance an absent field
                        // leaves it null.
                        instance.name = ProtocolParser.ReadString(stream);
                        return true;
                    case 21:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.family_name = ProtocolParser.ReadString(stream);
                        return true;
                }
                // Refused: field numbers above 21 or wrong wire types.
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes fields 1 to 21 in order. Nullable members (rotation, position, scale, the strings
        /// and the baked list) are skipped when null, and everything else is always written.
        /// </summary>
        public static void Serialize(Stream stream, ObjectColliderDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            // A uint written as a 32-bit varint.
            ProtocolParser.WriteUInt32(stream, instance.objectType);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.collider_index);
            // Field 3 is omitted while rotation is null.
            if (instance.rotation != null)
            {
                MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => vimexp.Matrix3x3.Serialize(ms, instance.rotation));
            }
            if (instance.position != null)
            {
                MessageWriter.WriteKey(stream, 4, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3Serializer.Serialize(ms, instance.position));
            }
            if (instance.scale != null)
            {
                MessageWriter.WriteKey(stream, 5, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3Serializer.Serialize(ms, instance.scale));
            }
            MessageWriter.WriteKey(stream, 6, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.DB_SceneIndex);
            MessageWriter.WriteKey(stream, 7, Wire.Varint);
            // A negative long becomes a ten-byte varint. The reader's long cast restores it.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.DB_PropsId);
            MessageWriter.WriteKey(stream, 8, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.level_index);
            MessageWriter.WriteKey(stream, 9, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.semanticType);
            MessageWriter.WriteKey(stream, 10, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_created_index);
            MessageWriter.WriteKey(stream, 11, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_demolished_index);
            MessageWriter.WriteKey(stream, 12, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.evvirel_id);
            MessageWriter.WriteKey(stream, 13, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
            MessageWriter.WriteKey(stream, 14, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
            MessageWriter.WriteKey(stream, 15, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.obj_descriptor_index64);
            MessageWriter.WriteKey(stream, 16, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.parent_group_index64);
            // A null string skips field 17. An empty string is still written, as a zero-length
            // payload.
            if (instance.authoring_tool_id != null)
            {
                MessageWriter.WriteKey(stream, 17, Wire.LengthDelimited);
                // UTF-8 bytes written with WriteBytes, which ReadString reads back into the same
                // text.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.authoring_tool_id));
            }
            if (instance.baked_mesh_info != null)
                foreach (var item in instance.baked_mesh_info)
                {
                    MessageWriter.WriteKey(stream, 18, Wire.LengthDelimited);
                    // Each baked part goes behind its own length prefix under field 18.
                    MessageWriter.WriteLengthDelimited(stream, ms => BakedMeshInfo.Serialize(ms, item));
                }
            MessageWriter.WriteKey(stream, 19, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.descriptor_index);
            if (instance.name != null)
            {
                MessageWriter.WriteKey(stream, 20, Wire.LengthDelimited);
                // Name as UTF-8 under field 20.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            if (instance.family_name != null)
            {
                MessageWriter.WriteKey(stream, 21, Wire.LengthDelimited);
                // Family name as UTF-8 under field 21.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.family_name));
            }
        }

        /// <summary>
        /// Unprefixed bytes of one element.
        /// </summary>
        public static byte[] SerializeToBytes(ObjectColliderDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>An element of a viewer scene from format 1.2 on; its rarely read part is an ObjectColliderDefExt at ext_offset_div4 * 4 in objectsColliderExt.</summary>
    public partial class ObjectColliderDef44
    {
        /// <summary>
        /// Field 1, a 32-bit varint.
        /// </summary>
        public uint objectType { get; set; }
        /// <summary>
        /// Field 2.
        /// </summary>
        public int collider_index { get; set; }
        /// <summary>
        /// Nested field 3. It is created on demand while reading and skipped on write when null.
        /// </summary>
        public Matrix3x3 rotation { get; set; }
        /// <summary>
        /// A field for the by-ref decode. It is nested field 4.
        /// </summary>
        public Vector3 position;
        /// <summary>
        /// Nested field 5.
        /// </summary>
        public Vector3 scale;
        /// <summary>
        /// Field 6, a plain int, the counterpart of ObjectColliderDef.DB_SceneIndex.
        /// </summary>
        public int db_scene_index { get; set; }
        /// <summary>
        /// Field 7. ObjectColliderDef uses 8 for this, so bytes of one message read as the other
        /// would land in the wrong members.
        /// </summary>
        public int level_index { get; set; }
        /// <summary>
        /// Field 8.
        /// </summary>
        public int semanticType_index { get; set; }
        /// <summary>
        /// Field 9.
        /// </summary>
        public int phase_created_index { get; set; }
        /// <summary>
        /// Field 10.
        /// </summary>
        public int phase_demolished_index { get; set; }
        /// <summary>
        /// Field 11, a full 64-bit value.
        /// </summary>
        public long evvirel_id { get; set; }
        /// <summary>
        /// Field 12.
        /// </summary>
        public int discipline { get; set; }
        /// <summary>
        /// Field 13, a 64-bit value.
        /// </summary>
        public long unique_evvirel_id { get; set; }
        /// <summary>
        /// Field 14. Multiplying by 4 gives the byte offset of this element's ObjectColliderDefExt,
        /// so 25 means byte 100. As a uint it reaches byte offsets up to 4 × 4294967295.
        /// </summary>
        public uint ext_offset_div4 { get; set; }
        /// <summary>
        /// Field 15.
        /// </summary>
        public int scene_index { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new ObjectColliderDef44.
        /// </summary>
        public static ObjectColliderDef44 Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ObjectColliderDef44());
        }

        /// <summary>
        /// Overwrites only the fields present in the buffer and refills an existing rotation.
        /// </summary>
        public static ObjectColliderDef44 Deserialize(byte[] buffer, ObjectColliderDef44 instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static ObjectColliderDef44 Deserialize(Stream stream, ObjectColliderDef44 instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed ObjectColliderDef44.
        /// </summary>
        public static ObjectColliderDef44 DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ObjectColliderDef44());
        }

        public static ObjectColliderDef44 DeserializeLengthDelimited(Stream stream, ObjectColliderDef44 instance)
        {
            // Body length of the compact element message.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the element.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Fifteen-field decoder. It has no strings or lists, because those live in the
        /// ObjectColliderDefExt record.
        /// </summary>
        static ObjectColliderDef44 ReadFields(Stream stream, ObjectColliderDef44 instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.objectType = ProtocolParser.ReadUInt32(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.collider_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // rotation is created only if missing, then filled in place.
                        if (instance.rotation == null)
                            instance.rotation = new Matrix3x3();
                        vimexp.Matrix3x3.DeserializeLengthDelimited(stream, instance.rotation);
                        return true;
                    case 4:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
                        return true;
                    case 5:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.scale);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.db_scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 7:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.level_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 8:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.semanticType_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 9:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.phase_created_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 10:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.phase_demolished_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 11:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // 64-bit varint reinterpreted as a long.
                        instance.evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 12:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 13:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 14:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Read as 32 bits, matching WriteUInt32 below.
                        instance.ext_offset_div4 = ProtocolParser.ReadUInt32(stream);
                        return true;
                    case 15:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                // Field numbers above 15 or wrong wire types are refused.
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes fields 1 to 15 in order. Only rotation, position and scale can be skipped.
        /// </summary>
        public static void Serialize(Stream stream, ObjectColliderDef44 instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.objectType);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.collider_index);
            if (instance.rotation != null)
            {
                MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => vimexp.Matrix3x3.Serialize(ms, instance.rotation));
            }
            if (instance.position != null)
            {
                MessageWriter.WriteKey(stream, 4, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3Serializer.Serialize(ms, instance.position));
            }
            if (instance.scale != null)
            {
                MessageWriter.WriteKey(stream, 5, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3Serializer.Serialize(ms, instance.scale));
            }
            MessageWriter.WriteKey(stream, 6, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.db_scene_index);
            MessageWriter.WriteKey(stream, 7, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.level_index);
            MessageWriter.WriteKey(stream, 8, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.semanticType_index);
            MessageWriter.WriteKey(stream, 9, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_created_index);
            MessageWriter.WriteKey(stream, 10, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_demolished_index);
            MessageWriter.WriteKey(stream, 11, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.evvirel_id);
            MessageWriter.WriteKey(stream, 12, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
            MessageWriter.WriteKey(stream, 13, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
            MessageWriter.WriteKey(stream, 14, Wire.Varint);
            // A uint written as a 32-bit varint.
            ProtocolParser.WriteUInt32(stream, instance.ext_offset_div4);
            MessageWriter.WriteKey(stream, 15, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.scene_index);
        }

        /// <summary>
        /// Unprefixed bytes of one element.
        /// </summary>
        public static byte[] SerializeToBytes(ObjectColliderDef44 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Properties link and baked mesh parts of an element (length-delimited records at 4-byte aligned offsets of objectsColliderExt).</summary>
    public partial class ObjectColliderDefExt
    {
        /// <summary>
        /// Field 1, holding the value ObjectColliderDef keeps in field 15.
        /// </summary>
        public long obj_descriptor_index64 { get; set; }
        /// <summary>
        /// Field 2, which ObjectColliderDef keeps in field 16.
        /// </summary>
        public long parent_group_index64 { get; set; }
        /// <summary>
        /// Field 3, UTF-8 text. It is omitted on write when null.
        /// </summary>
        public string authoring_tool_id { get; set; }
        /// <summary>
        /// Repeated field 4, baked parts in data order.
        /// </summary>
        public List<BakedMeshInfo> baked_mesh_info { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new ObjectColliderDefExt.
        /// </summary>
        public static ObjectColliderDefExt Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ObjectColliderDefExt());
        }

        /// <summary>
        /// Merges into an existing ObjectColliderDefExt, appending baked parts.
        /// </summary>
        public static ObjectColliderDefExt Deserialize(byte[] buffer, ObjectColliderDefExt instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static ObjectColliderDefExt Deserialize(Stream stream, ObjectColliderDefExt instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed record, the shape the objectsColliderExt records have.
        /// </summary>
        public static ObjectColliderDefExt DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ObjectColliderDefExt());
        }

        public static ObjectColliderDefExt DeserializeLengthDelimited(Stream stream, ObjectColliderDefExt instance)
        {
            // Byte length of the record body.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of this record.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Four-field decoder.
        /// </summary>
        static ObjectColliderDefExt ReadFields(Stream stream, ObjectColliderDefExt instance, bool bounded, long limit)
        {
            // Created only when missing. Decoded parts are appended.
            if (instance.baked_mesh_info == null)
                instance.baked_mesh_info = new List<BakedMeshInfo>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.obj_descriptor_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.parent_group_index64 = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // A zero-length payload gives an empty string.
                        instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each field-4 occurrence adds one BakedMeshInfo.
                        instance.baked_mesh_info.Add(BakedMeshInfo.DeserializeLengthDelimited(stream));
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes the body without a length prefix. A record in the length-prefixed form read by
        /// DeserializeLengthDelimited needs the prefix written around this output.
        /// </summary>
        public static void Serialize(Stream stream, ObjectColliderDefExt instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.obj_descriptor_index64);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.parent_group_index64);
            if (instance.authoring_tool_id != null)
            {
                MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
                // UTF-8 bytes of the text under field 3.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.authoring_tool_id));
            }
            if (instance.baked_mesh_info != null)
                foreach (var item in instance.baked_mesh_info)
                {
                    MessageWriter.WriteKey(stream, 4, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => BakedMeshInfo.Serialize(ms, item));
                }
        }

        /// <summary>
        /// Unprefixed bytes of one record.
        /// </summary>
        public static byte[] SerializeToBytes(ObjectColliderDefExt instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Stored descriptions of the objects of a viewer scene.</summary>
    public partial class ObjectDescripDef
    {
        /// <summary>
        /// Field 1, the only field. It is written only when non-null.
        /// </summary>
        public StorageDef storage { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new ObjectDescripDef.
        /// </summary>
        public static ObjectDescripDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ObjectDescripDef());
        }

        /// <summary>
        /// Refills the storage of an existing ObjectDescripDef in place.
        /// </summary>
        public static ObjectDescripDef Deserialize(byte[] buffer, ObjectDescripDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static ObjectDescripDef Deserialize(Stream stream, ObjectDescripDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed ObjectDescripDef.
        /// </summary>
        public static ObjectDescripDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ObjectDescripDef());
        }

        public static ObjectDescripDef DeserializeLengthDelimited(Stream stream, ObjectDescripDef instance)
        {
            // Body length.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the message.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Single-field decoder for the nested StorageDef.
        /// </summary>
        static ObjectDescripDef ReadFields(Stream stream, ObjectDescripDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // An existing StorageDef is reused and refilled.
                        if (instance.storage == null)
                            instance.storage = StorageDefSerializer.DeserializeLengthDelimited(stream);
                        else
                            StorageDefSerializer.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// A null storage produces zero bytes.
        /// </summary>
        public static void Serialize(Stream stream, ObjectDescripDef instance)
        {
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDefSerializer.Serialize(ms, instance.storage));
            }
        }

        /// <summary>
        /// Unprefixed bytes. The array is empty when storage is null.
        /// </summary>
        public static byte[] SerializeToBytes(ObjectDescripDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>The strings of a viewer scene: records of a 4-byte byte length and UTF-16 chars, each at a 4-byte aligned offset.</summary>
    public partial class StringListDef
    {
        /// <summary>
        /// Field 1, locating the string records. For example, a 4-character string takes 4 length
        /// bytes plus 8 UTF-16 bytes, 12 in all, so the next record starts 12 bytes on; a
        /// 5-character one takes 14 and the next record is padded to start 16 bytes on.
        /// </summary>
        public StorageDef storage { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new StringListDef.
        /// </summary>
        public static StringListDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new StringListDef());
        }

        /// <summary>
        /// Refills the storage of an existing StringListDef.
        /// </summary>
        public static StringListDef Deserialize(byte[] buffer, StringListDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static StringListDef Deserialize(Stream stream, StringListDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed StringListDef.
        /// </summary>
        public static StringListDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new StringListDef());
        }

        public static StringListDef DeserializeLengthDelimited(Stream stream, StringListDef instance)
        {
            // Body length.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the message.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Single-field decoder.
        /// </summary>
        static StringListDef ReadFields(Stream stream, StringListDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // An existing storage object keeps its reference.
                        if (instance.storage == null)
                            instance.storage = StorageDefSerializer.DeserializeLengthDelimited(stream);
                        else
                            StorageDefSerializer.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes field 1 only when storage is non-null.
        /// </summary>
        public static void Serialize(Stream stream, StringListDef instance)
        {
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDefSerializer.Serialize(ms, instance.storage));
            }
        }

        /// <summary>
        /// Unprefixed bytes.
        /// </summary>
        public static byte[] SerializeToBytes(StringListDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>An object tree of a viewer scene in a blob: colliders_count element records, then group node records, child lists and the nodes sorted by name.</summary>
    public partial class SortedTreeObjectsDef
    {
        /// <summary>
        /// Field 1, the blob location of the node records.
        /// </summary>
        public StorageDef storage { get; set; }
        /// <summary>
        /// Field 2. ByCategory shares Group's value 0, so either name matches 0.
        /// </summary>
        public TreeType tree_type { get; set; }
        /// <summary>
        /// Field 3, the number of 12-byte ColliderNode records at the start. For example, 100
        /// elements occupy bytes 0 to 1199, and the group records begin at 1200.
        /// </summary>
        public int colliders_count { get; set; }
        /// <summary>
        /// Field 4, the number of 32-byte Node records that follow the element records. For
        /// example, 10 groups take 320 bytes.
        /// </summary>
        public int group_nodes_count { get; set; }
        /// <summary>
        /// Field 5.
        /// </summary>
        public int all_nodes_count { get; set; }
        /// <summary>
        /// Field 6, a node index.
        /// </summary>
        public int root_node_index { get; set; }
        /// <summary>
        /// Field 7. Times 4 it gives the byte offset of the name-sorted node list, so 500 means
        /// byte 2000.
        /// </summary>
        public uint sorted_list_offset_div4 { get; set; }

        /// <summary>Grouping of the tree under its root; Group is the tree by category and family.</summary>
        public enum TreeType
        {
            /// <summary>
            /// Value 0, also what a fresh instance holds when field 2 is absent.
            /// </summary>
            Group = 0,
            /// <summary>
            /// Alias of Group, so it has the same value 0.
            /// </summary>
            ByCategory = Group,
            ByLevel = 1,
            ByScene = 2,
        }

        /// <summary>A 12-byte record of an element in the tree blob.</summary>
        public class ColliderNode
        {
            /// <summary>
            /// First 4 bytes of the 12-byte record.
            /// </summary>
            public int parent_node_index;
            /// <summary>
            /// Times 4 it gives the byte offset of the element's name in the string list. For
            /// example, 7 points at byte 28.
            /// </summary>
            public uint name_string_list_offset_div4;
            /// <summary>
            /// Last 4 bytes of the record: 3 fields × 4 bytes = 12.
            /// </summary>
            public int family_index;
        }

        /// <summary>A 32-byte record of a group node in the tree blob; its children are childrens_count int32 node indexes at childrens_offset_div4 * 4.</summary>
        public class Node
        {
            /// <summary>
            /// 8 fields × 4 bytes make the 32-byte record.
            /// </summary>
            public int parent_node_index;
            /// <summary>
            /// Times 4, the byte offset of the node's name in the string list.
            /// </summary>
            public uint name_string_list_offset_div4;
            public int scene_index;
            public int level_index;
            public int category_index;
            public int family_index;
            /// <summary>
            /// The number of int32 child indexes. For example, 3 children take 12 bytes.
            /// </summary>
            public int childrens_count;
            /// <summary>
            /// Times 4, the byte offset of the child list. For example, 50 means the children start
            /// at byte 200.
            /// </summary>
            public uint childrens_offset_div4;
        }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new SortedTreeObjectsDef.
        /// </summary>
        public static SortedTreeObjectsDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SortedTreeObjectsDef());
        }

        /// <summary>
        /// Merges into an existing SortedTreeObjectsDef, refilling storage in place.
        /// </summary>
        public static SortedTreeObjectsDef Deserialize(byte[] buffer, SortedTreeObjectsDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static SortedTreeObjectsDef Deserialize(Stream stream, SortedTreeObjectsDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed SortedTreeObjectsDef.
        /// </summary>
        public static SortedTreeObjectsDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SortedTreeObjectsDef());
        }

        public static SortedTreeObjectsDef DeserializeLengthDelimited(Stream stream, SortedTreeObjectsDef instance)
        {
            // Body length.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the message.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Seven-field decoder: nested storage plus six varints.
        /// </summary>
        static SortedTreeObjectsDef ReadFields(Stream stream, SortedTreeObjectsDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // An existing storage object is reused.
                        if (instance.storage == null)
                            instance.storage = StorageDefSerializer.DeserializeLengthDelimited(stream);
                        else
                            StorageDefSerializer.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Cast without validation.
                        instance.tree_type = (TreeType)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.colliders_count = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.group_nodes_count = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 5:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.all_nodes_count = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.root_node_index = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 7:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // 32-bit read, matching WriteUInt32 in Serialize.
                        instance.sorted_list_offset_div4 = ProtocolParser.ReadUInt32(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// storage is optional. The other six fields are always written.
        /// </summary>
        public static void Serialize(Stream stream, SortedTreeObjectsDef instance)
        {
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDefSerializer.Serialize(ms, instance.storage));
            }
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.tree_type);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.colliders_count);
            MessageWriter.WriteKey(stream, 4, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.group_nodes_count);
            MessageWriter.WriteKey(stream, 5, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.all_nodes_count);
            MessageWriter.WriteKey(stream, 6, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.root_node_index);
            MessageWriter.WriteKey(stream, 7, Wire.Varint);
            // A uint written as a 32-bit varint.
            ProtocolParser.WriteUInt32(stream, instance.sorted_list_offset_div4);
        }

        /// <summary>
        /// Unprefixed bytes.
        /// </summary>
        public static byte[] SerializeToBytes(SortedTreeObjectsDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A source scene (model) merged into a viewer scene.</summary>
    public partial class DBSceneDef
    {
        /// <summary>
        /// Field 1, a ulong read and written without any cast.
        /// </summary>
        public ulong unique_id { get; set; }
        /// <summary>
        /// Field 2, UTF-8 text, omitted when null.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new DBSceneDef.
        /// </summary>
        public static DBSceneDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new DBSceneDef());
        }

        /// <summary>
        /// Overwrites the fields present in the buffer.
        /// </summary>
        public static DBSceneDef Deserialize(byte[] buffer, DBSceneDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static DBSceneDef Deserialize(Stream stream, DBSceneDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed DBSceneDef.
        /// </summary>
        public static DBSceneDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new DBSceneDef());
        }

        public static DBSceneDef DeserializeLengthDelimited(Stream stream, DBSceneDef instance)
        {
            // Body length.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the message.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Two-field decoder.
        /// </summary>
        static DBSceneDef ReadFields(Stream stream, DBSceneDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.unique_id = ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // A zero-length payload gives an empty string.
                        instance.name = ProtocolParser.ReadString(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// unique_id is always written. name is written only when non-null.
        /// </summary>
        public static void Serialize(Stream stream, DBSceneDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, instance.unique_id);
            if (instance.name != null)
            {
                MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                // UTF-8 bytes of the name.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
        }

        /// <summary>
        /// Unprefixed bytes.
        /// </summary>
        public static byte[] SerializeToBytes(DBSceneDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A construction phase of a viewer scene.</summary>
    public partial class PhaseDef
    {
        /// <summary>
        /// Field 1, the only field, UTF-8 text.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Decodes a whole unprefixed buffer into a new PhaseDef.
        /// </summary>
        public static PhaseDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new PhaseDef());
        }

        /// <summary>
        /// Overwrites name if the buffer contains field 1.
        /// </summary>
        public static PhaseDef Deserialize(byte[] buffer, PhaseDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unprefixed stream form.
        /// </summary>
        public static PhaseDef Deserialize(Stream stream, PhaseDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// Reads one length-prefixed PhaseDef.
        /// </summary>
        public static PhaseDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new PhaseDef());
        }

        public static PhaseDef DeserializeLengthDelimited(Stream stream, PhaseDef instance)
        {
            // Body length.
            long limit = ProtocolParser.ReadUInt32(stream);
            // Absolute end of the message.
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Single-field decoder for the name.
        /// </summary>
        static PhaseDef ReadFields(Stream stream, PhaseDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // An empty payload yields an empty string rather than null.
                        instance.name = ProtocolParser.ReadString(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// A null name produces zero bytes, and reading those back leaves name null.
        /// </summary>
        public static void Serialize(Stream stream, PhaseDef instance)
        {
            if (instance.name != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                // UTF-8 bytes of the name.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
        }

        /// <summary>
        /// Unprefixed bytes.
        /// </summary>
        public static byte[] SerializeToBytes(PhaseDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}

namespace vim
{
    /// <summary>Rotation of an object of a viewer scene: the message of vimexp.Matrix3x3.</summary>
    public class Matrix3x3 : vimexp.Matrix3x3
    {
    }

    /// <summary>The sides of an ambient cube (ObjectDef.ambientCube).</summary>
    public static class LightCube
    {
        /// <summary>
        /// Gives the meaning of each position in ObjectDef.ambientCube. Entry 0 is left and entry 5
        /// is back.
        /// </summary>
        public enum Orientation
        {
            /// <summary>
            /// Position 0. skybox_name puts right first, so the two enums differ here.
            /// </summary>
            left = 0,
            /// <summary>
            /// Position 1. This is the left position in skybox_name.
            /// </summary>
            right = 1,
            /// <summary>
            /// Position 2, the same position as SkyBox_UP.
            /// </summary>
            top = 2,
            bottom = 3,
            front = 4,
            /// <summary>
            /// Position 5, the last of the six.
            /// </summary>
            back = 5,
        }
    }
}
