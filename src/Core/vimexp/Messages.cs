// Protocol buffers messages of the .vimexp scene format, in the generated SilentOrbit form of the
// messages beside them (MeshDesc.cs, MaterialDesc.cs, VimObj_Pb.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public partial struct Vector2
    {
        /// <summary>
        /// On the wire x is field 1 and y is field 2, each a little-endian Fixed32 float. A
        /// serialized Vector2 is 10 bytes: one key byte and four value bytes per coordinate.
        /// </summary>
        public float x;
        public float y;

        /// <summary>
        /// Reads the whole buffer as one message with no length prefix, the counterpart of
        /// SerializeToBytes. A coordinate missing from the buffer stays 0, and unknown fields are
        /// skipped.
        /// </summary>
        public static Vector2 Deserialize(byte[] buffer)
        {
            var instance = new Vector2();
            using (var ms = new MemoryStream(buffer))
                return ReadFields(ms, ref instance, false, 0);
        }

        /// <summary>
        /// Reads a message that starts with its varint byte length, as
        /// MessageWriter.WriteLengthDelimited writes it. The stream is left just past the message,
        /// so the next one can follow.
        /// </summary>
        public static Vector2 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Vector2();
            return DeserializeLengthDelimited(stream, ref instance);
        }

        /// <summary>
        /// Reads into the caller's variable in place and also returns it. Coordinates absent from
        /// the message keep whatever the variable held before.
        /// </summary>
        public static Vector2 DeserializeLengthDelimited(Stream stream, ref Vector2 instance)
        {
            // The prefix is read first, so stream.Position is already past it when the end is
            // computed. Example: a 10-byte Vector2 whose one-byte prefix sits at position 0 gives
            // limit 10 + 1 = 11.
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, ref instance, true, limit + stream.Position);
        }

        /// <summary>
        /// The struct comes in by ref, but a lambda can't capture a ref parameter. The callback
        /// therefore edits the local copy value, which is written back to instance once all fields
        /// are read.
        /// </summary>
        static Vector2 ReadFields(Stream stream, ref Vector2 instance, bool bounded, long limit)
        {
            // Reads the float bodies little-endian, the byte order protocol buffers use for
            // Fixed32. It is never disposed, because disposing a BinaryReader closes the stream it
            // wraps, and that stream is the caller's.
            var reader = new BinaryReader(stream);
            var value = instance;
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        // A field 1 with another wire type is not a float. Returning false makes
                        // MessageReader skip its bytes, and x keeps its previous value.
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        value.x = reader.ReadSingle();
                        return true;
                    case 2:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        value.y = reader.ReadSingle();
                        return true;
                }
                // Any other field number returns false and is skipped, so a message carrying extra
                // fields still reads.
                return false;
            });
            // This copy back is what lets the ref overload of DeserializeLengthDelimited update
            // the caller's variable.
            instance = value;
            return instance;
        }

        /// <summary>
        /// Always writes both coordinates, zeros included, in field order, and writes no length
        /// prefix. A caller embedding the message wraps this call in
        /// MessageWriter.WriteLengthDelimited.
        /// </summary>
        public static void Serialize(Stream stream, Vector2 instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Fixed32);
            writer.Write(instance.x);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed32);
            writer.Write(instance.y);
        }

        /// <summary>
        /// Serializes into a fresh MemoryStream and returns its bytes, which Deserialize(byte[])
        /// reads back.
        /// </summary>
        public static byte[] SerializeToBytes(Vector2 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial struct Vector3
    {
        /// <summary>
        /// Fields 1 to 3 as Fixed32 floats. A serialized Vector3 is 3 x (1 key byte + 4) = 15
        /// bytes, so each SceneDesc camera vector goes out behind a one-byte length prefix of 15.
        /// </summary>
        public float x;
        public float y;
        public float z;

        public static Vector3 Deserialize(byte[] buffer)
        {
            var instance = new Vector3();
            using (var ms = new MemoryStream(buffer))
                return ReadFields(ms, ref instance, false, 0);
        }

        public static Vector3 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Vector3();
            return DeserializeLengthDelimited(stream, ref instance);
        }

        /// <summary>
        /// SceneDesc passes its camera fields through this overload by ref, so each vector is
        /// filled directly in the scene object.
        /// </summary>
        public static Vector3 DeserializeLengthDelimited(Stream stream, ref Vector3 instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, ref instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Uses the same copy-and-write-back scheme as Vector2.ReadFields, because the lambda can't
        /// capture the ref parameter.
        /// </summary>
        static Vector3 ReadFields(Stream stream, ref Vector3 instance, bool bounded, long limit)
        {
            var reader = new BinaryReader(stream);
            var value = instance;
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        value.x = reader.ReadSingle();
                        return true;
                    case 2:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        value.y = reader.ReadSingle();
                        return true;
                    // z is field 3. A field 3 with another wire type is skipped, and z stays as it
                    // was.
                    case 3:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        value.z = reader.ReadSingle();
                        return true;
                }
                return false;
            });
            instance = value;
            return instance;
        }

        /// <summary>
        /// Writes x, y and z in that order, with no null check, since a struct value is never null.
        /// </summary>
        public static void Serialize(Stream stream, Vector3 instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Fixed32);
            writer.Write(instance.x);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed32);
            writer.Write(instance.y);
            MessageWriter.WriteKey(stream, 3, Wire.Fixed32);
            writer.Write(instance.z);
        }

        public static byte[] SerializeToBytes(Vector3 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial struct Vector3d
    {
        /// <summary>
        /// The doubles go out as Fixed64, eight bytes each. A serialized Vector3d is 3 x (1 + 8) =
        /// 27 bytes.
        /// </summary>
        public double x;
        public double y;
        public double z;

        public static Vector3d Deserialize(byte[] buffer)
        {
            var instance = new Vector3d();
            using (var ms = new MemoryStream(buffer))
                return ReadFields(ms, ref instance, false, 0);
        }

        public static Vector3d DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Vector3d();
            return DeserializeLengthDelimited(stream, ref instance);
        }

        public static Vector3d DeserializeLengthDelimited(Stream stream, ref Vector3d instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, ref instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Each case accepts only Fixed64. If a float Vector3 payload (Fixed32) arrives where a
        /// Vector3d is expected, every field is skipped and the result stays at zeros.
        /// </summary>
        static Vector3d ReadFields(Stream stream, ref Vector3d instance, bool bounded, long limit)
        {
            var reader = new BinaryReader(stream);
            var value = instance;
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        value.x = reader.ReadDouble();
                        return true;
                    case 2:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        value.y = reader.ReadDouble();
                        return true;
                    case 3:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        value.z = reader.ReadDouble();
                        return true;
                }
                return false;
            });
            instance = value;
            return instance;
        }

        /// <summary>
        /// Uses the same field numbers as Vector3 but the Fixed64 wire type, so the two layouts
        /// differ only in the width of each value.
        /// </summary>
        public static void Serialize(Stream stream, Vector3d instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Fixed64);
            writer.Write(instance.x);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed64);
            writer.Write(instance.y);
            MessageWriter.WriteKey(stream, 3, Wire.Fixed64);
            writer.Write(instance.z);
        }

        public static byte[] SerializeToBytes(Vector3d instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Vector3 as a message that may be absent (null).</summary>
    public partial class SVector3
    {
        /// <summary>
        /// Auto-properties rather than fields: the class instance is updated in place by
        /// ReadFields, and nothing passes these members by ref.
        /// </summary>
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }

        /// <summary>
        /// Reads into a new SVector3. Use the two-argument overload to merge into an existing one.
        /// </summary>
        public static SVector3 Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SVector3());
        }

        /// <summary>
        /// Merges into the given instance: coordinates present in the buffer overwrite the old
        /// ones, and absent ones keep the instance's values.
        /// </summary>
        public static SVector3 Deserialize(byte[] buffer, SVector3 instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Unbounded: reads until the stream ends. It only suits a stream that holds this one
        /// message and nothing after it.
        /// </summary>
        public static SVector3 Deserialize(Stream stream, SVector3 instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static SVector3 DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SVector3());
        }

        /// <summary>
        /// Location reads its scale through here. The instance is filled in place, and the same
        /// object is returned.
        /// </summary>
        public static SVector3 DeserializeLengthDelimited(Stream stream, SVector3 instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Writes into instance directly. A class reference can be captured by the lambda, so this
        /// reader needs no local copy, unlike the struct readers.
        /// </summary>
        static SVector3 ReadFields(Stream stream, SVector3 instance, bool bounded, long limit)
        {
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.x = reader.ReadSingle();
                        return true;
                    case 2:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.y = reader.ReadSingle();
                        return true;
                    case 3:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.z = reader.ReadSingle();
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// instance must not be null, since reading instance.x from null throws
        /// NullReferenceException. Location checks for null before it calls this.
        /// </summary>
        public static void Serialize(Stream stream, SVector3 instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Fixed32);
            writer.Write(instance.x);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed32);
            writer.Write(instance.y);
            MessageWriter.WriteKey(stream, 3, Wire.Fixed32);
            writer.Write(instance.z);
        }

        public static byte[] SerializeToBytes(SVector3 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Vector3d as a message that may be absent (null).</summary>
    public partial class SVector3d
    {
        /// <summary>
        /// Same layout as Vector3d (fields 1 to 3, Fixed64), so the bytes of a serialized Vector3d
        /// read as an SVector3d and the reverse.
        /// </summary>
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }

        public static SVector3d Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SVector3d());
        }

        /// <summary>
        /// Merges the buffer into an existing SVector3d. Coordinates the buffer lacks keep their
        /// current values.
        /// </summary>
        public static SVector3d Deserialize(byte[] buffer, SVector3d instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static SVector3d Deserialize(Stream stream, SVector3d instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static SVector3d DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SVector3d());
        }

        /// <summary>
        /// Location.position is read through here. An existing position object is updated in place
        /// rather than replaced.
        /// </summary>
        public static SVector3d DeserializeLengthDelimited(Stream stream, SVector3d instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Every coordinate must arrive as Fixed64; a Fixed32 one is skipped and leaves the
        /// coordinate unchanged.
        /// </summary>
        static SVector3d ReadFields(Stream stream, SVector3d instance, bool bounded, long limit)
        {
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.x = reader.ReadDouble();
                        return true;
                    case 2:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.y = reader.ReadDouble();
                        return true;
                    case 3:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.z = reader.ReadDouble();
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes all three doubles, zeros included, so the serialized form is always 27 bytes.
        /// </summary>
        public static void Serialize(Stream stream, SVector3d instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Fixed64);
            writer.Write(instance.x);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed64);
            writer.Write(instance.y);
            MessageWriter.WriteKey(stream, 3, Wire.Fixed64);
            writer.Write(instance.z);
        }

        public static byte[] SerializeToBytes(SVector3d instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Rotation matrix, rows m0x, m1x, m2x.</summary>
    public partial class Matrix3x3
    {
        /// <summary>
        /// Field numbers follow row-major order: entry m(r)(c) is field r * 3 + c + 1. So m00 is
        /// field 1, m12 is 1 * 3 + 2 + 1 = 6, and m22 is 9.
        /// </summary>
        public float m00 { get; set; }
        public float m01 { get; set; }
        public float m02 { get; set; }
        public float m10 { get; set; }
        public float m11 { get; set; }
        public float m12 { get; set; }
        public float m20 { get; set; }
        public float m21 { get; set; }
        public float m22 { get; set; }

        /// <summary>
        /// A new Matrix3x3 has all nine entries 0, not the identity, so entries missing from the
        /// buffer read as 0. CreateIdentity gives the identity.
        /// </summary>
        public static Matrix3x3 Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new Matrix3x3());
        }

        public static Matrix3x3 Deserialize(byte[] buffer, Matrix3x3 instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static Matrix3x3 Deserialize(Stream stream, Matrix3x3 instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static Matrix3x3 DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new Matrix3x3());
        }

        /// <summary>
        /// Reads exactly the number of bytes the prefix gives. Against the 45 bytes Serialize
        /// writes, the prefix is the single byte 45.
        /// </summary>
        public static Matrix3x3 DeserializeLengthDelimited(Stream stream, Matrix3x3 instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Each case accepts only Fixed32. If a Matrix3x3d payload (Fixed64) is fed here, every
        /// entry is skipped and the instance is left unchanged.
        /// </summary>
        static Matrix3x3 ReadFields(Stream stream, Matrix3x3 instance, bool bounded, long limit)
        {
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m00 = reader.ReadSingle();
                        return true;
                    case 2:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m01 = reader.ReadSingle();
                        return true;
                    case 3:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m02 = reader.ReadSingle();
                        return true;
                    case 4:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m10 = reader.ReadSingle();
                        return true;
                    case 5:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m11 = reader.ReadSingle();
                        return true;
                    case 6:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m12 = reader.ReadSingle();
                        return true;
                    case 7:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m20 = reader.ReadSingle();
                        return true;
                    case 8:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m21 = reader.ReadSingle();
                        return true;
                    case 9:
                        if (key.WireType != Wire.Fixed32)
                            return false;
                        instance.m22 = reader.ReadSingle();
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes all nine entries in row-major order, zeros included: 9 x (1 + 4) = 45 bytes.
        /// </summary>
        public static void Serialize(Stream stream, Matrix3x3 instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Fixed32);
            writer.Write(instance.m00);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed32);
            writer.Write(instance.m01);
            MessageWriter.WriteKey(stream, 3, Wire.Fixed32);
            writer.Write(instance.m02);
            MessageWriter.WriteKey(stream, 4, Wire.Fixed32);
            writer.Write(instance.m10);
            MessageWriter.WriteKey(stream, 5, Wire.Fixed32);
            writer.Write(instance.m11);
            MessageWriter.WriteKey(stream, 6, Wire.Fixed32);
            writer.Write(instance.m12);
            MessageWriter.WriteKey(stream, 7, Wire.Fixed32);
            writer.Write(instance.m20);
            MessageWriter.WriteKey(stream, 8, Wire.Fixed32);
            writer.Write(instance.m21);
            MessageWriter.WriteKey(stream, 9, Wire.Fixed32);
            writer.Write(instance.m22);
        }

        public static byte[] SerializeToBytes(Matrix3x3 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Rotation matrix in double precision, rows m0x, m1x, m2x.</summary>
    public partial class Matrix3x3d
    {
        /// <summary>
        /// Same field numbering as Matrix3x3 but with Fixed64 doubles: 9 x (1 + 8) = 81 bytes when
        /// serialized. That is the length prefix Location writes before a rotation.
        /// </summary>
        public double m00 { get; set; }
        public double m01 { get; set; }
        public double m02 { get; set; }
        public double m10 { get; set; }
        public double m11 { get; set; }
        public double m12 { get; set; }
        public double m20 { get; set; }
        public double m21 { get; set; }
        public double m22 { get; set; }

        /// <summary>
        /// Starts from a zeroed matrix, so an empty buffer yields all zeros, not the identity that
        /// IsIdentity tests for.
        /// </summary>
        public static Matrix3x3d Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new Matrix3x3d());
        }

        public static Matrix3x3d Deserialize(byte[] buffer, Matrix3x3d instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static Matrix3x3d Deserialize(Stream stream, Matrix3x3d instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static Matrix3x3d DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new Matrix3x3d());
        }

        /// <summary>
        /// Location.rotation is read through here. An existing rotation is overwritten entry by
        /// entry, and entries absent from the message keep their values.
        /// </summary>
        public static Matrix3x3d DeserializeLengthDelimited(Stream stream, Matrix3x3d instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// The nine cases map fields 1 to 9 to m00 to m22 in row-major order, the same order
        /// Serialize writes them.
        /// </summary>
        static Matrix3x3d ReadFields(Stream stream, Matrix3x3d instance, bool bounded, long limit)
        {
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m00 = reader.ReadDouble();
                        return true;
                    case 2:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m01 = reader.ReadDouble();
                        return true;
                    case 3:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m02 = reader.ReadDouble();
                        return true;
                    case 4:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m10 = reader.ReadDouble();
                        return true;
                    case 5:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m11 = reader.ReadDouble();
                        return true;
                    case 6:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m12 = reader.ReadDouble();
                        return true;
                    case 7:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m20 = reader.ReadDouble();
                        return true;
                    case 8:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m21 = reader.ReadDouble();
                        return true;
                    case 9:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m22 = reader.ReadDouble();
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes all nine doubles even for the identity. Location drops an identity rotation only
        /// by leaving its rotation null.
        /// </summary>
        public static void Serialize(Stream stream, Matrix3x3d instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Fixed64);
            writer.Write(instance.m00);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed64);
            writer.Write(instance.m01);
            MessageWriter.WriteKey(stream, 3, Wire.Fixed64);
            writer.Write(instance.m02);
            MessageWriter.WriteKey(stream, 4, Wire.Fixed64);
            writer.Write(instance.m10);
            MessageWriter.WriteKey(stream, 5, Wire.Fixed64);
            writer.Write(instance.m11);
            MessageWriter.WriteKey(stream, 6, Wire.Fixed64);
            writer.Write(instance.m12);
            MessageWriter.WriteKey(stream, 7, Wire.Fixed64);
            writer.Write(instance.m20);
            MessageWriter.WriteKey(stream, 8, Wire.Fixed64);
            writer.Write(instance.m21);
            MessageWriter.WriteKey(stream, 9, Wire.Fixed64);
            writer.Write(instance.m22);
        }

        public static byte[] SerializeToBytes(Matrix3x3d instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Where a stored block (mesh data, texture, strings) starts in the .vimexp file.</summary>
    public partial class StorageDef
    {
        /// <summary>
        /// Both values are written as varints of the long cast to ulong. A small offset takes few
        /// bytes (300 takes 2). A negative value takes 10 bytes, and the cast back on read restores
        /// it.
        /// </summary>
        public long offset { get; set; }
        public long length { get; set; }

        public static StorageDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new StorageDef());
        }

        public static StorageDef Deserialize(byte[] buffer, StorageDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static StorageDef Deserialize(Stream stream, StorageDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static StorageDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new StorageDef());
        }

        public static StorageDef DeserializeLengthDelimited(Stream stream, StorageDef instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Needs no BinaryReader: every field is a varint, which ProtocolParser reads straight from
        /// the stream.
        /// </summary>
        static StorageDef ReadFields(Stream stream, StorageDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.offset = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.length = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes offset and length even when they are 0, and deserializing the result gives back
        /// equal values.
        /// </summary>
        public static void Serialize(Stream stream, StorageDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.length);
        }

        public static byte[] SerializeToBytes(StorageDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A run of length-prefixed serialized messages in the .vimexp file: where it starts, how many, how many bytes.</summary>
    public partial class ObjBlobDef
    {
        /// <summary>
        /// offset and length are longs and count is an int. Each goes out as a varint, and the wire
        /// order is offset, count, length.
        /// </summary>
        public long offset { get; set; }
        public int count { get; set; }
        public long length { get; set; }

        public static ObjBlobDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ObjBlobDef());
        }

        public static ObjBlobDef Deserialize(byte[] buffer, ObjBlobDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static ObjBlobDef Deserialize(Stream stream, ObjBlobDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static ObjBlobDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ObjBlobDef());
        }

        public static ObjBlobDef DeserializeLengthDelimited(Stream stream, ObjBlobDef instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static ObjBlobDef ReadFields(Stream stream, ObjBlobDef instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.offset = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The 64-bit varint is cast to int. A count written from this class's int
                        // field round-trips unchanged, a negative one included.
                        instance.count = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.length = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes all three fields. count is cast from int to ulong, so a negative count is
        /// sign-extended to ten varint bytes.
        /// </summary>
        public static void Serialize(Stream stream, ObjBlobDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.count);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.length);
        }

        public static byte[] SerializeToBytes(ObjBlobDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Part of a mesh drawn with one material: its faces (or points).</summary>
    public partial class SurfaceDef
    {
        /// <summary>
        /// All six are ints sent as varints of the sign-extended ulong. For example, -1 becomes 64
        /// one bits, written as ten bytes, and the (int) cast on read gives -1 back.
        /// </summary>
        public int first_face { get; set; }
        public int face_count { get; set; }
        public int startPointIndex { get; set; }
        public int numPoints { get; set; }
        public int numColors { get; set; }
        public int topology { get; set; }

        public static SurfaceDef Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SurfaceDef());
        }

        public static SurfaceDef Deserialize(byte[] buffer, SurfaceDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static SurfaceDef Deserialize(Stream stream, SurfaceDef instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static SurfaceDef DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SurfaceDef());
        }

        public static SurfaceDef DeserializeLengthDelimited(Stream stream, SurfaceDef instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Reads six varint fields in the order first_face, face_count, startPointIndex, numPoints,
        /// numColors, topology. topology is kept as a plain int, and its value is not checked.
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
                        instance.first_face = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.face_count = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.startPointIndex = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.numPoints = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 5:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.numColors = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.topology = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Always writes all six fields. A zero field costs two bytes: the key and one varint byte
        /// of 0.
        /// </summary>
        public static void Serialize(Stream stream, SurfaceDef instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.first_face);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.face_count);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.startPointIndex);
            MessageWriter.WriteKey(stream, 4, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.numPoints);
            MessageWriter.WriteKey(stream, 5, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.numColors);
            MessageWriter.WriteKey(stream, 6, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.topology);
        }

        public static byte[] SerializeToBytes(SurfaceDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A texture image; its bytes are stored in the .vimexp file at storage.offset (length-prefixed).</summary>
    public partial class TextureDesc
    {
        /// <summary>
        /// A field rather than a property, because ReadFields passes it by ref to
        /// Guid.DeserializeLengthDelimited, and a property can't be passed by ref.
        /// </summary>
        public Guid id;
        public string file_name { get; set; }
        public StorageDef storage { get; set; }

        public static TextureDesc Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new TextureDesc());
        }

        public static TextureDesc Deserialize(byte[] buffer, TextureDesc instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static TextureDesc Deserialize(Stream stream, TextureDesc instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static TextureDesc DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new TextureDesc());
        }

        public static TextureDesc DeserializeLengthDelimited(Stream stream, TextureDesc instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static TextureDesc ReadFields(Stream stream, TextureDesc instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // The id is read through Guid's own length-delimited reader, straight into
                        // the id field.
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // ReadString reads a varint byte count and then that many UTF-8 bytes.
                        // This matches Serialize, which writes the UTF-8 encoding with WriteBytes.
                        instance.file_name = ProtocolParser.ReadString(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // A second field 3 merges into the storage already read instead of
                        // replacing it. Protocol buffers treat a sub-message that occurs twice the
                        // same way.
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, TextureDesc instance)
        {
            // The id is written even when it holds its default value, so every serialized
            // TextureDesc carries field 1.
            MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.id));
            // A null file_name is left out of the output and reads back as null.
            if (instance.file_name != null)
            {
                MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name));
            }
            // A null storage is omitted and reads back as null.
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDef.Serialize(ms, instance.storage));
            }
        }

        public static byte[] SerializeToBytes(TextureDesc instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Where the strings dictionary of the scene starts.</summary>
    public partial class StringDict
    {
        /// <summary>
        /// The only field. A StringDict with a null storage serializes to zero bytes and reads back
        /// with storage null.
        /// </summary>
        public StorageDef storage { get; set; }

        public static StringDict Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new StringDict());
        }

        public static StringDict Deserialize(byte[] buffer, StringDict instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static StringDict Deserialize(Stream stream, StringDict instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static StringDict DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new StringDict());
        }

        public static StringDict DeserializeLengthDelimited(Stream stream, StringDict instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// The single case reads field 1 as a nested StorageDef. Any other field is skipped.
        /// </summary>
        static StringDict ReadFields(Stream stream, StringDict instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes nothing for a null storage, so SerializeToBytes can return an empty array.
        /// </summary>
        public static void Serialize(Stream stream, StringDict instance)
        {
            if (instance.storage != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => StorageDef.Serialize(ms, instance.storage));
            }
        }

        public static byte[] SerializeToBytes(StringDict instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A building level (storey).</summary>
    public partial class Level
    {
        /// <summary>
        /// Passed by ref while reading, so it is a field, not a property.
        /// </summary>
        public Guid Id;
        public string name { get; set; }
        public double elevation { get; set; }
        public double project_elevation { get; set; }

        public static Level Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new Level());
        }

        public static Level Deserialize(byte[] buffer, Level instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static Level Deserialize(Stream stream, Level instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static Level DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new Level());
        }

        public static Level DeserializeLengthDelimited(Stream stream, Level instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static Level ReadFields(Stream stream, Level instance, bool bounded, long limit)
        {
            // Needed only for the two Fixed64 doubles. Id and name are read from the stream
            // directly, by Guid and ProtocolParser.
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Guid.DeserializeLengthDelimited(stream, ref instance.Id);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.name = ProtocolParser.ReadString(stream);
                        return true;
                    case 3:
                        // elevation and project_elevation must arrive as Fixed64. Any other wire
                        // type is skipped, and the value stays as before.
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.elevation = reader.ReadDouble();
                        return true;
                    case 4:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.project_elevation = reader.ReadDouble();
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// Writes Id, then name when it is not null, then both elevations even when they are 0.
        /// </summary>
        public static void Serialize(Stream stream, Level instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.Id));
            if (instance.name != null)
            {
                MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            MessageWriter.WriteKey(stream, 3, Wire.Fixed64);
            writer.Write(instance.elevation);
            MessageWriter.WriteKey(stream, 4, Wire.Fixed64);
            writer.Write(instance.project_elevation);
        }

        public static byte[] SerializeToBytes(Level instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Placement stored in the props database; parts left at their identity value are null.</summary>
    public partial class Location
    {
        /// <summary>
        /// Each part is a nullable message. Serialize writes only the parts that are set, and
        /// ReadFields leaves a part null when its field is absent.
        /// </summary>
        public SVector3d position { get; set; }
        public Matrix3x3d rotation { get; set; }
        public SVector3 scale { get; set; }

        public static Location Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new Location());
        }

        public static Location Deserialize(byte[] buffer, Location instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static Location Deserialize(Stream stream, Location instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static Location DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new Location());
        }

        public static Location DeserializeLengthDelimited(Stream stream, Location instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static Location ReadFields(Stream stream, Location instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // An existing position is merged into rather than replaced, so
                        // deserializing into an existing Location updates its objects in place.
                        if (instance.position == null)
                            instance.position = SVector3d.DeserializeLengthDelimited(stream);
                        else
                            SVector3d.DeserializeLengthDelimited(stream, instance.position);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // The same merge rule applies to the rotation: an existing Matrix3x3d is
                        // overwritten only in the entries the message carries.
                        if (instance.rotation == null)
                            instance.rotation = Matrix3x3d.DeserializeLengthDelimited(stream);
                        else
                            Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        if (instance.scale == null)
                            instance.scale = SVector3.DeserializeLengthDelimited(stream);
                        else
                            SVector3.DeserializeLengthDelimited(stream, instance.scale);
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// An all-null Location serializes to zero bytes. Inside PosCompData it then shows up as a
        /// pos field with length prefix 0.
        /// </summary>
        public static void Serialize(Stream stream, Location instance)
        {
            if (instance.position != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => SVector3d.Serialize(ms, instance.position));
            }
            if (instance.rotation != null)
            {
                MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Matrix3x3d.Serialize(ms, instance.rotation));
            }
            if (instance.scale != null)
            {
                MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => SVector3.Serialize(ms, instance.scale));
            }
        }

        public static byte[] SerializeToBytes(Location instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Blob of a position component in the props database: the meshes it places and its placement.</summary>
    public partial class PosCompData
    {
        /// <summary>
        /// Repeated field 1. Each id is written as its own field-1 entry, in list order, and is
        /// read back by appending.
        /// </summary>
        public List<Guid> model_id;
        public Location pos { get; set; }
        public Flags flags { get; set; }

        /// <summary>
        /// Bit flags sent as one varint. Values combine: for example, IsRoot | HasInstanceGUID is 4
        /// + 16 = 20, which fits in a single varint byte.
        /// </summary>
        [System.Flags]
        public enum Flags
        {
            NONE = 0,
            FLAG_POS_COMP_NO_TRANSLATION = 1 << 0,
            FLAG_POS_COMP_NO_ROTATION = 1 << 1,
            IsRoot = 1 << 2,
            IsRoom = 1 << 3,
            HasInstanceGUID = 1 << 4,
        }

        public static PosCompData Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new PosCompData());
        }

        public static PosCompData Deserialize(byte[] buffer, PosCompData instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static PosCompData Deserialize(Stream stream, PosCompData instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static PosCompData DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new PosCompData());
        }

        public static PosCompData DeserializeLengthDelimited(Stream stream, PosCompData instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static PosCompData ReadFields(Stream stream, PosCompData instance, bool bounded, long limit)
        {
            // The list is created before reading, so model_id is never null afterwards, even when
            // no id is present.
            if (instance.model_id == null)
                instance.model_id = new List<Guid>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Appends, so deserializing into an instance that already holds ids adds
                        // to them rather than replacing them.
                        instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        if (instance.pos == null)
                            instance.pos = Location.DeserializeLengthDelimited(stream);
                        else
                            Location.DeserializeLengthDelimited(stream, instance.pos);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The varint is cast straight to Flags without a check, so bits outside
                        // the enum are kept and written back as they came.
                        instance.flags = (Flags)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, PosCompData instance)
        {
            // A null list writes no ids, and reading the result gives an empty list, not null.
            if (instance.model_id != null)
                foreach (var item in instance.model_id)
                {
                    MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, item));
                }
            if (instance.pos != null)
            {
                MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Location.Serialize(ms, instance.pos));
            }
            // flags is written even when it is NONE, as a key byte followed by a 0 byte.
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
        }

        public static byte[] SerializeToBytes(PosCompData instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Scene header: id, units, project location and export time.</summary>
    public partial class SceneDesc
    {
        /// <summary>
        /// id and the three camera vectors are fields rather than properties, because ReadFields
        /// passes them by ref.
        /// </summary>
        public Guid id;
        public Units units { get; set; }
        public ProjectLocation location { get; set; }
        public bool fixFarScene { get; set; }
        public int year { get; set; }
        public int month { get; set; }
        public int day { get; set; }
        public int hour { get; set; }
        public int minutes { get; set; }
        /// <summary>The host's view when the scene was written: camera position, up and forward (Y up).</summary>
        public Vector3 cam_pos, cam_up, cam_dir;

        public static SceneDesc Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SceneDesc());
        }

        public static SceneDesc Deserialize(byte[] buffer, SceneDesc instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static SceneDesc Deserialize(Stream stream, SceneDesc instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static SceneDesc DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SceneDesc());
        }

        public static SceneDesc DeserializeLengthDelimited(Stream stream, SceneDesc instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static SceneDesc ReadFields(Stream stream, SceneDesc instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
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
                        // units arrives as a varint and is cast to the enum, so any number reads
                        // without a check.
                        instance.units = (Units)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        if (instance.location == null)
                            instance.location = ProjectLocation.DeserializeLengthDelimited(stream);
                        else
                            ProjectLocation.DeserializeLengthDelimited(stream, instance.location);
                        return true;
                    case 4:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // fixFarScene is a varint bool, written by WriteBool and read by ReadBool.
                        instance.fixFarScene = ProtocolParser.ReadBool(stream);
                        return true;
                    case 5:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The date and time are five separate varint ints in fields 5 to 9.
                        // Serialize writes each of them even when it is 0.
                        instance.year = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.month = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 7:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.day = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 8:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.hour = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 9:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    // The three camera vectors share one case. The wire type is checked once, then
                    // the field number picks the vector. Each is read into the existing struct by
                    // ref, so a vector missing from the message stays at its previous value, (0,
                    // 0, 0) for a new SceneDesc.
                    case 10:
                    case 11:
                    case 12:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        if (key.Field == 10) Vector3.DeserializeLengthDelimited(stream, ref instance.cam_pos);
                        else if (key.Field == 11) Vector3.DeserializeLengthDelimited(stream, ref instance.cam_up);
                        else Vector3.DeserializeLengthDelimited(stream, ref instance.cam_dir);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, SceneDesc instance)
        {
            // Writes id and units, then location only when it is set, then every remaining field.
            // All three camera vectors are included, each as a 15-byte Vector3 behind a length
            // prefix.
            MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.id));
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
            if (instance.location != null)
            {
                MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => ProjectLocation.Serialize(ms, instance.location));
            }
            MessageWriter.WriteKey(stream, 4, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.fixFarScene);
            MessageWriter.WriteKey(stream, 5, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.year);
            MessageWriter.WriteKey(stream, 6, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.month);
            MessageWriter.WriteKey(stream, 7, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.day);
            MessageWriter.WriteKey(stream, 8, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.hour);
            MessageWriter.WriteKey(stream, 9, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.minutes);
            MessageWriter.WriteKey(stream, 10, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Vector3.Serialize(ms, instance.cam_pos));
            MessageWriter.WriteKey(stream, 11, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Vector3.Serialize(ms, instance.cam_up));
            MessageWriter.WriteKey(stream, 12, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Vector3.Serialize(ms, instance.cam_dir));
        }

        public static byte[] SerializeToBytes(SceneDesc instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>An object of the scene: its mesh and the ids of its components (materials linker, properties).</summary>
    public partial class ObjectDesc
    {
        /// <summary>
        /// id and mesh_id are fields because they are read by ref. components holds the repeated
        /// field 2.
        /// </summary>
        public Guid id;
        public List<Guid> components;
        public Guid mesh_id;

        public static ObjectDesc Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ObjectDesc());
        }

        public static ObjectDesc Deserialize(byte[] buffer, ObjectDesc instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static ObjectDesc Deserialize(Stream stream, ObjectDesc instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static ObjectDesc DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ObjectDesc());
        }

        public static ObjectDesc DeserializeLengthDelimited(Stream stream, ObjectDesc instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static ObjectDesc ReadFields(Stream stream, ObjectDesc instance, bool bounded, long limit)
        {
            // The components list is created before reading, so after any read it is empty rather
            // than null.
            if (instance.components == null)
                instance.components = new List<Guid>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each field-2 entry appends one id, in the order the entries appear.
                        instance.components.Add(Guid.DeserializeLengthDelimited(stream));
                        return true;
                    case 3:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        Guid.DeserializeLengthDelimited(stream, ref instance.mesh_id);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, ObjectDesc instance)
        {
            // id and mesh_id are always written, default values included. The components sit
            // between them, one field-2 entry each.
            MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.id));
            if (instance.components != null)
                foreach (var item in instance.components)
                {
                    MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, item));
                }
            MessageWriter.WriteKey(stream, 3, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.mesh_id));
        }

        public static byte[] SerializeToBytes(ObjectDesc instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Mesh object record of the scene (no exporter fills one).</summary>
    public partial class MeshObject
    {

        /// <summary>
        /// MeshObject has no fields: Serialize writes nothing, so SerializeToBytes returns an empty
        /// array, and a length-delimited MeshObject is just a 0 prefix.
        /// </summary>
        public static MeshObject Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new MeshObject());
        }

        public static MeshObject Deserialize(byte[] buffer, MeshObject instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static MeshObject Deserialize(Stream stream, MeshObject instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static MeshObject DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new MeshObject());
        }

        public static MeshObject DeserializeLengthDelimited(Stream stream, MeshObject instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static MeshObject ReadFields(Stream stream, MeshObject instance, bool bounded, long limit)
        {
            // With an empty switch every key returns false and is skipped, so any content is
            // consumed and dropped.
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, MeshObject instance)
        {
        }

        public static byte[] SerializeToBytes(MeshObject instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }


    /// <summary>
    /// Holds the loop behind every ReadFields above. It reads each key, hands it to the message's
    /// callback, and skips whatever the callback refuses.
    /// </summary>
    static class MessageReader
    {
        /// <summary>Reads keys up to the limit (or the end of the stream when not bounded); readField reads the fields it knows, the others are skipped.</summary>
        public static void ReadFields(Stream stream, bool bounded, long limit, Func<Key, bool> readField)
        {
            // The loop ends only at the limit or at the end of the stream. A message therefore has
            // no terminator of its own: its length prefix, or the end of the stream, marks where
            // it stops.
            while (true)
            {
                // A bounded read must end exactly at limit. Landing past it means a field ran over
                // the length prefix, and the read throws.
                if (bounded && stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                // ReadByte returns -1 at the end of the stream. For an unbounded read that is the
                // normal end of the message. For a bounded one it means the stream ended before
                // the prefix said it would.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (!bounded)
                        break;
                    throw new EndOfStreamException();
                }
                // The first byte is already consumed, so ReadKey receives it and reads any further
                // varint bytes of the key. A field number above 15 makes the key two bytes or
                // more.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                // Protocol buffers has no field 0, so a zero key here means the stream position is
                // not at a key.
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                // SkipKey moves past the value according to its wire type, so unknown fields and
                // fields with an unexpected wire type don't stop the read.
                if (!readField(key))
                    ProtocolParser.SkipKey(stream, key);
            }
        }
    }

    static class MessageWriter
    {
        /// <summary>
        /// Packs the field number and wire type into one key, (field &lt;&lt; 3) | wire, written as
        /// a varint. For example, field 3 with Varint (0) gives 24, and field 1 with Fixed32 (5)
        /// gives 13.
        /// </summary>
        public static void WriteKey(Stream stream, uint field, Wire wire)
        {
            ProtocolParser.WriteKey(stream, new Key(field, wire));
        }

        /// <summary>
        /// The length has to come before the bytes, so the nested message is first written to a
        /// scratch MemoryStream to learn its size.
        /// </summary>
        public static void WriteLengthDelimited(Stream stream, Action<MemoryStream> write)
        {
            using (var buffer = new MemoryStream())
            {
                write(buffer);
                // buffer.Length is the written size. GetBuffer returns the backing array, which
                // may be longer, so only the first length bytes are copied.
                uint length = (uint)buffer.Length;
                // The prefix is a varint: a 15-byte Vector3 gets the single byte 15 before it, and
                // an 81-byte Matrix3x3d gets 81.
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(buffer.GetBuffer(), 0, (int)length);
            }
        }
    }
}
