/*
 * Holds a double 3-vector with in-place (Set, Scale) and value-returning operations, a cross
 * product, a tolerance compare and mapping between two axis conventions. ConvertToViewer and
 * ConvertToNavis are inverses, so a point sent to the viewer and back is unchanged. The vector
 * also reads and writes itself as a protocol buffers body of three fixed64 doubles, on the same
 * pattern as Vector3Serializer but with 8-byte values. Its static constructor registers its own
 * LitJson exporter.
 */
using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// Double vector message: double x = 1; double y = 2; double z = 3. A class: its holders start
    /// it as null.
    /// </summary>
    public class Vector3d
    {
        public double x;
        public double y;
        public double z;

        /// <summary>LitJson writes a Vector3d as {x, y, z}: by reflection it would also walk the static ZERO.</summary>
        static Vector3d()
        {
            // Registered once, when the type is first touched, which happens before any Vector3d
            // can be passed to JsonMapper.
            LitJson.JsonMapper.RegisterExporter<Vector3d>((v, w) =>
            {
                w.WriteObjectStart();
                w.WritePropertyName("x"); w.Write(v.x);
                w.WritePropertyName("y"); w.Write(v.y);
                w.WritePropertyName("z"); w.Write(v.z);
                w.WriteObjectEnd();
            });
        }

        public Vector3d() { }

        public Vector3d(double x, double y, double z)
        {
            Set(x, y, z);
        }

        /// <summary>
        /// Copies the three components, so the new vector shares no state with other; a null other
        /// throws NullReferenceException.
        /// </summary>
        public Vector3d(Vector3d other) : this(other.x, other.y, other.z) { }

        /// <summary>
        /// Returns a new instance on each access, since Set and Scale mutate vectors in place.
        /// </summary>
        public static Vector3d ZERO { get { return new Vector3d(0, 0, 0); } }

        public void Set(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Changes this vector in place, unlike operator *, which returns a new one.
        /// </summary>
        public void Scale(double s)
        {
            x *= s;
            y *= s;
            z *= s;
        }

        public double LenghtSq() { return x * x + y * y + z * z; }
        public double LenghtSquared { get { return LenghtSq(); } }

        public static double Dot(Vector3d a, Vector3d b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public double Lengh() { return Math.Sqrt(LenghtSq()); }

        public Vector3d Cross(Vector3d v)
        {
            // Right-handed cross product, e.g. (1, 0, 0) x (0, 1, 0) gives (0, 0, 1); the result
            // is perpendicular to both inputs and zero for parallel ones.
            return new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        }

        /// <summary>This vector scaled to length 1 (a zero vector stays zero).</summary>
        public Vector3d Normalise()
        {
            double len = Math.Sqrt(LenghtSq());
            return len == 0 ? new Vector3d(x, y, z) : new Vector3d(x / len, y / len, z / len);
        }

        /// <summary>
        /// The null check compares references: two nulls are equal and one null is unequal;
        /// otherwise each component difference must be at most eps.
        /// </summary>
        public static bool IsEquals(Vector3d a, Vector3d b, double eps)
        {
            if (a == null || b == null)
                return a == b;
            return Math.Abs(a.x - b.x) <= eps && Math.Abs(a.y - b.y) <= eps && Math.Abs(a.z - b.z) <= eps;
        }

        public bool AlmostEqual(Vector3d other, double eps)
        {
            return IsEquals(this, other, eps);
        }

        /// <summary>
        /// Overload taking a tolerance; it does not override object.Equals, so == and hash-based
        /// collections still compare references.
        /// </summary>
        public bool Equals(Vector3d other, double eps)
        {
            return IsEquals(this, other, eps);
        }

        public Vector3 ToVector3()
        {
            // Narrowing to float keeps only about seven significant digits, and values beyond
            // float range become infinity; that loss is why the cast operator below is explicit.
            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>Navisworks axes (Z up) to the viewer's (Y up): (x, z, -y).</summary>
        public static Vector3d ConvertToViewer(Vector3d v)
        {
            // Example: (1, 2, 3) becomes (1, 3, -2), and ConvertToNavis maps that back to (1, 2,
            // 3).
            return new Vector3d(v.x, v.z, -v.y);
        }

        /// <summary>The viewer's axes back to Navisworks': the inverse of ConvertToViewer.</summary>
        public static Vector3d ConvertToNavis(Vector3d v)
        {
            return new Vector3d(v.x, -v.z, v.y);
        }

        public static explicit operator Vector3(Vector3d v) { return v.ToVector3(); }
        public static Vector3d operator -(Vector3d v) { return new Vector3d(-v.x, -v.y, -v.z); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3d operator *(Vector3d v, double f) { return new Vector3d(v.x * f, v.y * f, v.z * f); }
        /// <summary>
        /// Dividing by zero yields infinities or NaN under double arithmetic rather than throwing.
        /// </summary>
        public static Vector3d operator /(Vector3d v, double f) { return new Vector3d(v.x / f, v.y / f, v.z / f); }

        public override string ToString()
        {
            return string.Format("({0}, {1}, {2})", x, y, z);
        }

        public static Vector3d DeserializeLengthDelimited(Stream stream, ref Vector3d instance)
        {
            if (instance == null)
                instance = new Vector3d();
            var br = new BinaryReader(stream);
            // The end of the body is the varint length plus the position after it; the stream must
            // report Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                // Keys are field << 3 | wire type 1 (fixed64), so 9, 17 and 25 are fields 1, 2 and
                // 3, each followed by an 8-byte little-endian double.
                switch (keyByte)
                {
                    case 9:
                        instance.x = br.ReadDouble();
                        continue;
                    case 17:
                        instance.y = br.ReadDouble();
                        continue;
                    case 25:
                        instance.z = br.ReadDouble();
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Throws when the last field ran past the declared length, instead of returning a
            // partly read vector.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>A null vector is written as the empty message.</summary>
        public static void Serialize(Stream stream, Vector3d instance)
        {
            if (instance == null)
                return;
            var bw = new BinaryWriter(stream);
            // Writes all three fields, 27 bytes, with no length prefix; a null instance writes
            // nothing, and reading that empty body back leaves the target's fields as they were.
            stream.WriteByte(9);
            bw.Write(instance.x);
            stream.WriteByte(17);
            bw.Write(instance.y);
            stream.WriteByte(25);
            bw.Write(instance.z);
        }
    }
}
