/*
 * Holds a float 3-vector with value-returning arithmetic, a null-aware tolerance compare and a
 * widening to Vector3d, and moves it through two formats. The static constructor registers a
 * LitJson exporter before any instance can exist, so JSON output carries only x, y and z.
 * Vector3Serializer handles the protocol buffers body. DeserializeLengthDelimited reads a varint
 * length prefix, then fills fields until that many bytes are used. Serialize writes only the body
 * and leaves any length prefix to its caller.
 */
using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// Float vector message: float x = 1; float y = 2; float z = 3. A class, since its holders
    /// compare it with null; Vector3Serializer reads and writes it.
    /// </summary>
    public class Vector3
    {
        public float x;
        public float y;
        public float z;

        /// <summary>LitJson writes a Vector3 as {x, y, z}: by reflection it would also walk the static zero and ONE.</summary>
        static Vector3()
        {
            // Runs once, before the first instance is built or a static member is used, so any
            // Vector3 handed to JsonMapper already has this exporter.
            LitJson.JsonMapper.RegisterExporter<Vector3>((v, w) =>
            {
                w.WriteObjectStart();
                w.WritePropertyName("x"); w.Write(v.x);
                w.WritePropertyName("y"); w.Write(v.y);
                w.WritePropertyName("z"); w.Write(v.z);
                w.WriteObjectEnd();
            });
        }

        public Vector3() { }

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Each access builds a new vector, so a caller that changes the result cannot alter later
        /// reads of zero or ONE.
        /// </summary>
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 ONE { get { return new Vector3(1, 1, 1); } }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        /// <summary>
        /// Two nulls count as equal and one null as unequal; otherwise each component must differ
        /// by at most eps, inclusive, e.g. x 0.5 against 0.5001 with eps 0.001 passes.
        /// </summary>
        public static bool IsEquals(Vector3 a, Vector3 b, double eps)
        {
            if (a == null || b == null)
                return a == b;
            return Math.Abs(a.x - b.x) <= eps && Math.Abs(a.y - b.y) <= eps && Math.Abs(a.z - b.z) <= eps;
        }

        public bool AlmostEqual(Vector3 other, double eps = 1e-5)
        {
            return IsEquals(this, other, eps);
        }

        public float LengthSquared()
        {
            return Dot(this, this);
        }

        /// <summary>This vector scaled to length 1 (a zero vector stays zero).</summary>
        public Vector3 Normalise()
        {
            // Length is taken in double, e.g. (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8);
            // only an exactly zero length skips the division and returns a new copy.
            double len = Math.Sqrt(Dot(this, this));
            if (len == 0)
                return new Vector3(x, y, z);
            return new Vector3((float)(x / len), (float)(y / len), (float)(z / len));
        }

        public Vector3d ToVector3d()
        {
            return new Vector3d(x, y, z);
        }

        public static Vector3 operator -(Vector3 v) { return new Vector3(-v.x, -v.y, -v.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 v, float f) { return new Vector3(v.x * f, v.y * f, v.z * f); }

        public override string ToString()
        {
            return string.Format("({0}, {1}, {2})", x, y, z);
        }
    }

    /// <summary>Reads and writes Vector3 in protocol buffer wire format: three fixed32 floats.</summary>
    public static class Vector3Serializer
    {
        public static Vector3 DeserializeLengthDelimited(Stream stream, ref Vector3 instance)
        {
            if (instance == null)
                instance = new Vector3();
            var br = new BinaryReader(stream);
            // The varint prefix gives the body length, and adding the position after it gives the
            // end, e.g. prefix 15 read ending at position 4 stops at 19; the stream must report
            // Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                // Key bytes are field << 3 | wire type 5 (fixed32), so 13, 21 and 29 are fields 1,
                // 2 and 3, each followed by a 4-byte little-endian float read through br.
                switch (keyByte)
                {
                    case 13:
                        instance.x = br.ReadSingle();
                        continue;
                    case 21:
                        instance.y = br.ReadSingle();
                        continue;
                    case 29:
                        instance.z = br.ReadSingle();
                        continue;
                    default:
                        // Any other key may span several varint bytes, so ReadKey continues from
                        // the byte already taken; field number 0 is not valid in the wire format,
                        // and other fields are skipped by their wire type.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A field whose payload runs past the declared length ends the loop beyond limit, and
            // that is reported instead of returning a partly read vector.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>A null vector is written as the empty message.</summary>
        public static void Serialize(Stream stream, Vector3 instance)
        {
            if (instance == null)
                return;
            var bw = new BinaryWriter(stream);
            // All three fields are written even when zero, giving 15 bytes: three key bytes and
            // three 4-byte floats.
            stream.WriteByte(13);
            bw.Write(instance.x);
            stream.WriteByte(21);
            bw.Write(instance.y);
            stream.WriteByte(29);
            bw.Write(instance.z);
        }
    }
}
