/*
 * Holds a rigid-style 3D frame, three basis axes plus an origin, and a 2D double vector, both
 * readable and writable in the protocol buffers wire format through SilentOrbit's ProtocolParser.
 * Every public Deserialize overload ends in one of three loops: read to end of stream, read a
 * varint length prefix then stop at that many bytes, or stop at a caller-given length. Each of
 * those loops reads nested Vector3d messages for the four frame fields. The frame also maps
 * points, direction vectors and planes into and out of its space, and composes frames. A null
 * frame is treated as identity when comparing or copying.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Linq;

namespace vim
{
	/// <summary>
	/// The basis vectors act as the columns of a 3x3 matrix and Orig as the translation, so a local
	/// point (a,b,c) maps to a*BasisX + b*BasisY + c*BasisZ + Orig.
	/// </summary>
	public class Transform_d
	{
		/// <summary>
		/// All four fields start null; they are filled by deserialization, the copy constructor or
		/// the factory methods, and the math methods dereference them without checks.
		/// </summary>
		public Vector3d BasisX = null;
		public Vector3d BasisY = null;
		public Vector3d BasisZ = null;
		public Vector3d Orig = null;

		/// <summary>
		/// Reads fields until the stream reports end of data, so the stream must hold exactly one
		/// unframed message.
		/// </summary>
		public static Transform_d Deserialize(System.IO.Stream stream)
		{
			Transform_d instance = new Transform_d();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte-count prefix before the message, as written for nested fields by
		/// Serialize.
		/// </summary>
		public static Transform_d DeserializeLengthDelimited(System.IO.Stream stream)
		{
			Transform_d instance = new Transform_d();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Reads a message of exactly length bytes starting at the current position, with no
		/// prefix.
		/// </summary>
		public static Transform_d DeserializeLength(System.IO.Stream stream, int length)
		{
			Transform_d instance = new Transform_d();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Transform_d Deserialize(byte[] buffer)
		{
			Transform_d instance = new Transform_d();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance, so fields absent from the buffer keep their current values.
		/// </summary>
		public static Transform_d Deserialize(byte[] buffer, Transform_d instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fields may come in any order and may repeat; a repeated field is read again into the
		/// same member.
		/// </summary>
		public static Transform_d Deserialize(System.IO.Stream stream, Transform_d instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key byte 10 is field 1 with wire type 2 (length-delimited); 18, 26 and 34
					// are fields 2, 3 and 4 of the same type.
					case 10:
						// The field is passed by ref so the callee can assign it, since it starts
						// out null.
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisX);
						continue;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisY);
						continue;
					case 26:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisZ);
						continue;
					case 34:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Orig);
						continue;
					default:
						// Any other key byte, including the first byte of a multi-byte varint key,
						// is decoded fully here and its payload skipped.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						// Field number 0 is not legal in the wire format, so reading it means the
						// stream is out of step.
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Transform_d DeserializeLengthDelimited(System.IO.Stream stream, Transform_d instance)
		{
			// ReadUInt32 is evaluated before stream.Position, so the limit counts from just after
			// the prefix; a prefix of 24 read at position 100 ending at 101 gives a limit of 125.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (true)
			{
				// Reading stops only when the position lands exactly on the limit; a nested read
				// that overshoots it raises InvalidOperationException.
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					// Hitting end of stream before the limit means the message was cut short.
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisX);
							continue;
						case 18:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisY);
							continue;
						case 26:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisZ);
							continue;
						case 34:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.Orig);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				else if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		
		public static Transform_d DeserializeLength(System.IO.Stream stream, int length, Transform_d instance)
		{
			// Same loop as the length-delimited reader, but the byte count comes from the caller
			// instead of a prefix.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisX);
							continue;
						case 18:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisY);
							continue;
						case 26:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisZ);
							continue;
						case 34:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.Orig);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				else if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		
		/// <summary>
		/// Writes all four fields in order 1 to 4 with no check for null, each as key byte, varint
		/// length, then the nested Vector3d bytes.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Transform_d instance)
		{

			stream.WriteByte(10);
			// The nested vector is first written to a scratch stream because its byte length must
			// be known before the length prefix can be written.
			using (var ms = new MemoryStream())
			{
				Vector3d.Serialize(ms, instance.BasisX);
				
				var msLength = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				// GetBuffer can return an array larger than the data, so only msLength bytes are
				// copied.
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
			}
			
			stream.WriteByte(18);
			using (var ms = new MemoryStream())
			{
				Vector3d.Serialize(ms, instance.BasisY);
				
				var msLength = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
			}
			
			stream.WriteByte(26);
			using (var ms = new MemoryStream())
			{
				Vector3d.Serialize(ms, instance.BasisZ);
				
				var msLength = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
			}
			
			stream.WriteByte(34);
			using (var ms = new MemoryStream())
			{
				Vector3d.Serialize(ms, instance.Orig);
				
				var msLength = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
			}
		}

		public static byte[] SerializeToBytes(Transform_d instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

        /// <summary>
        /// Leaves all fields null; use CreateIdentity or the copy constructor for a usable frame.
        /// </summary>
        public Transform_d()
        {
        }

		/// <summary>
		/// A null source yields an identity copy; each field gets a freshly constructed Vector3d
		/// from the source's vector.
		/// </summary>
		public Transform_d(Transform_d other)
		{
			if (other == null) other = CreateIdentity();

			Orig = new Vector3d(other.Orig);
			BasisX = new Vector3d(other.BasisX);
			BasisY = new Vector3d(other.BasisY);
			BasisZ = new Vector3d(other.BasisZ);
		}

		/// <summary>
		/// Compares each of the four vectors with a tolerance of 1e-5; use transformsEqual when
		/// either side may be null.
		/// </summary>
		public virtual bool Equals(Transform_d other)
        {
			return
				Orig.Equals(other.Orig, 1e-5) &&
				BasisX.Equals(other.BasisX, 1e-5) &&
				BasisY.Equals(other.BasisY, 1e-5) &&
				BasisZ.Equals(other.BasisZ, 1e-5);
        }


        /// <summary>
        /// Example: BasisX (0,1,0), BasisY (-1,0,0), BasisZ (0,0,1), Orig (10,0,0) maps (1,2,3) to
        /// (-2+10, 1, 3) = (8,1,3).
        /// </summary>
        public Vector3d TransformPoint(Vector3d src)
        {
			Vector3d v = new Vector3d
			{
				x = this.BasisX.x * src.x + this.BasisY.x * src.y + this.BasisZ.x * src.z + this.Orig.x,
				y = this.BasisX.y * src.x + this.BasisY.y * src.y + this.BasisZ.y * src.z + this.Orig.y,
				z = this.BasisX.z * src.x + this.BasisY.z * src.y + this.BasisZ.z * src.z + this.Orig.z
            };
			return v;
        }

		/// <summary>
		/// Computes in double from the double frame and rounds each component to float only at the
		/// end.
		/// </summary>
		public Vector3 TransformPoint(Vector3 src)
		{
			Vector3 v = new Vector3
			{
				x = (float)(this.BasisX.x * src.x + this.BasisY.x * src.y + this.BasisZ.x * src.z + this.Orig.x),
				y = (float)(this.BasisX.y * src.x + this.BasisY.y * src.y + this.BasisZ.y * src.z + this.Orig.y),
				z = (float)(this.BasisX.z * src.x + this.BasisY.z * src.y + this.BasisZ.z * src.z + this.Orig.z)
			};
			return v;
		}

		/// <summary>
		/// Removes the translation, then projects onto the axes; with the example frame of
		/// TransformPoint, (8,1,3) gives offset (-2,1,3) and then (1,2,3) back.
		/// </summary>
		public Vector3d TransformPointInv(Vector3d src)
        {
			Vector3d offset = new Vector3d
            {
				x = src.x - Orig.x,
                y = src.y - Orig.y,
                z = src.z - Orig.z,
			};
			return TransformVectorInv(offset);
		}

		public Vector3 TransformPointInv(Vector3 src)
		{
			// The offset is rounded to float before projection, so large Orig values lose
			// precision here.
			Vector3 offset = new Vector3
            {
				x = (float)(src.x - Orig.x),
				y = (float)(src.y - Orig.y),
				z = (float)(src.z - Orig.z)
			};

			return TransformVectorInv(offset);
		}


		/// <summary>
		/// Applies only the basis matrix, so directions are rotated and scaled but not translated.
		/// </summary>
		public Vector3d TransformVector(Vector3d src)
		{
			Vector3d v = new Vector3d
			{
				x = this.BasisX.x * src.x + this.BasisY.x * src.y + this.BasisZ.x * src.z,
				y = this.BasisX.y * src.x + this.BasisY.y * src.y + this.BasisZ.y * src.z,
				z = this.BasisX.z * src.x + this.BasisY.z * src.y + this.BasisZ.z * src.z
			};
			return v;
		}

		public Vector3 TransformVector(Vector3 src)
        {
			Vector3 v = new Vector3
			{
				x = (float)(this.BasisX.x * src.x + this.BasisY.x * src.y + this.BasisZ.x * src.z),
				y = (float)(this.BasisX.y * src.x + this.BasisY.y * src.y + this.BasisZ.y * src.z),
				z = (float)(this.BasisX.z * src.x + this.BasisY.z * src.y + this.BasisZ.z * src.z)
			};
			return v;
		}

		/// <summary>
		/// Multiplies by the transpose, taking the dot product with each basis axis; this undoes
		/// TransformVector only when the basis is orthonormal.
		/// </summary>
		public Vector3d TransformVectorInv(Vector3d src)
		{
			Vector3d v = new Vector3d
			{
				x = this.BasisX.x * src.x + this.BasisX.y * src.y + this.BasisX.z * src.z,
				y = this.BasisY.x * src.x + this.BasisY.y * src.y + this.BasisY.z * src.z,
				z = this.BasisZ.x * src.x + this.BasisZ.y * src.y + this.BasisZ.z * src.z
			};
			return v;
		}

		public Vector3 TransformVectorInv(Vector3 src)
		{
			Vector3 v = new Vector3
			{
				x = (float)(this.BasisX.x * src.x + this.BasisX.y * src.y + this.BasisX.z * src.z),
				y = (float)(this.BasisY.x * src.x + this.BasisY.y * src.y + this.BasisY.z * src.z),
				z = (float)(this.BasisZ.x * src.x + this.BasisZ.y * src.y + this.BasisZ.z * src.z)
			};
			return v;
		}

		/// <summary>
		/// Planes follow normal·p + dist = 0, so -dist*normal lies on the plane when the normal has
		/// unit length. The normal is mapped as a direction vector, which keeps it perpendicular
		/// only for an orthonormal basis.
		/// </summary>
		public Plane3d TransformPlane(Plane3d src)
        {
			// Plane origin and normal vector calculation
			var norm = new Vector3d { x = src.normal.x, y = src.normal.y, z = src.normal.z };
			var origin_neg = norm * -src.dist; //Get the normal scaled by the negative distance
			origin_neg = TransformPoint(origin_neg);
			norm = TransformVector(norm);
			// Example: plane z = 5 is normal (0,0,1), dist -5; its point (0,0,5) moved by Orig
			// (0,0,2) becomes (0,0,7), giving dist -7, the plane z = 7.
			return new Plane3d{ normal = norm, dist = Vector3d.Dot(-origin_neg, norm)};
		}

		/// <summary>
		/// Same construction as TransformPlane, with the point and normal mapped back through the
		/// inverse methods.
		/// </summary>
		public Plane3d TransformPlaneInv(Plane3d src)
		{
			// Plane origin and normal vector calculation
			var norm = new Vector3d { x = src.normal.x, y = src.normal.y, z = src.normal.z };
			var origin_neg = norm * -src.dist; //Get the normal scaled by the negative distance
			origin_neg = TransformPointInv(origin_neg);
			norm = TransformVectorInv(norm);
			return new Plane3d { normal = norm, dist = Vector3d.Dot(-origin_neg, norm) };
		}

		public static bool transformsEqual(Transform_d t1, Transform_d t2)
        {
			// Reference equality covers the same object and both null; a single null side is then
			// compared as identity.
			if (t1 == t2) return true;
			if (t1 == null) t1 = CreateIdentity();
			if (t2 == null) t2 = CreateIdentity();
			return t1.Equals(t2);
		}

		public static Transform_d CreateIdentity()
		{
			// Basis along the unit axes and origin at zero, so every transform method returns its
			// input unchanged.
			return new Transform_d
			{
				BasisX = new Vector3d(1, 0, 0),
				BasisY = new Vector3d(0, 1, 0),
				BasisZ = new Vector3d(0, 0, 1),
				Orig = new Vector3d(0, 0, 0)
			};
		}

		public static Transform_d CreateTranslation(double x, double y, double z)
		{
			var t = CreateIdentity();
			t.Orig = new Vector3d(x, y, z);
			return t;
		}

		//
		// Summary:
		//     Computes the product of two transform matrices.
		//
		// Parameters:
		//   master:
		//     The transform that forms the left factor in the product.
		//
		//   slave:
		//     The transform that forms the right factor in the product.
		//
		// Returns:
		//     The combined transform of master and slave, acting first by slave, and then
		//     by master.
		public static Transform_d RelToAbs(Transform_d master, Transform_d slave)
		{
			// Stop here if master is null and work with the slave directly
			if (master == null)
				return slave;
			
			// Each result axis is master.TransformVector applied to the matching slave axis, so
			// the product acts first by slave, then by master.
			var t = new Transform_d
			{
				BasisX = new Vector3d
				{
					x = slave.BasisX.x * master.BasisX.x + slave.BasisX.y * master.BasisY.x + slave.BasisX.z * master.BasisZ.x,
					y = slave.BasisX.x * master.BasisX.y + slave.BasisX.y * master.BasisY.y + slave.BasisX.z * master.BasisZ.y,
					z = slave.BasisX.x * master.BasisX.z + slave.BasisX.y * master.BasisY.z + slave.BasisX.z * master.BasisZ.z
				},
				BasisY = new Vector3d
				{
					x = slave.BasisY.x * master.BasisX.x + slave.BasisY.y * master.BasisY.x + slave.BasisY.z * master.BasisZ.x,
					y = slave.BasisY.x * master.BasisX.y + slave.BasisY.y * master.BasisY.y + slave.BasisY.z * master.BasisZ.y,
					z = slave.BasisY.x * master.BasisX.z + slave.BasisY.y * master.BasisY.z + slave.BasisY.z * master.BasisZ.z
				},
				BasisZ = new Vector3d
				{
					x = slave.BasisZ.x * master.BasisX.x + slave.BasisZ.y * master.BasisY.x + slave.BasisZ.z * master.BasisZ.x,
					y = slave.BasisZ.x * master.BasisX.y + slave.BasisZ.y * master.BasisY.y + slave.BasisZ.z * master.BasisZ.y,
					z = slave.BasisZ.x * master.BasisX.z + slave.BasisZ.y * master.BasisY.z + slave.BasisZ.z * master.BasisZ.z
				}
			};
			// The slave origin is mapped as a point, so it picks up master's translation.
			t.Orig = master.TransformPoint(slave.Orig);
			return t;
		}

		//
		// Summary:
		//     Expresses the slave transform relative to the master transform.
		//
		// Parameters:
		//   master:
		//     The transform whose inverse is applied.
		//
		//   slave:
		//     The transform to express in master space.
		//
		// Returns:
		//     The slave transform mapped by the inverse of master.
		public static Transform_d AbsToRel(Transform_d master, Transform_d slave)
		{
			// Stop here if master is null and work with the slave directly
			if (master == null)
				return slave;

			// NOTE: The inversion of the slave transform must be inverted using the master inverted which translates samples
			// from slave space into master space.
			return new Transform_d {
				BasisX = master.TransformVectorInv(slave.BasisX),
				BasisY = master.TransformVectorInv(slave.BasisY),
				BasisZ = master.TransformVectorInv(slave.BasisZ),
				Orig = master.TransformPointInv(slave.Orig)
			};
		}

		/// <summary>
		/// If any basis vector is not of unit length the basis is reset to the identity axes.
		/// </summary>
		public void Validate()
        {
			// Tests squared length within 0.001 of 1: an axis of length 1.0004 (squared about
			// 1.0008) passes, one of length 1.001 (squared about 1.002) fails. Perpendicularity is
			// not tested.
			if (Math.Abs(BasisX.LenghtSq() - 1) > 0.001 ||
				Math.Abs(BasisY.LenghtSq() - 1) > 0.001 ||
				Math.Abs(BasisZ.LenghtSq() - 1) > 0.001)
            {
				// All three axes are reset together even if only one failed; Orig is left as is.
				BasisX.Set(1, 0, 0);
				BasisY.Set(0, 1, 0);
				BasisZ.Set(0, 0, 1);
			}
		}
	}
}

namespace vim
{
	/// <summary>
	/// A 2D double vector with the same family of protocol buffers read and write entry points as
	/// Transform_d.
	/// </summary>
	public class Vector2d
	{

        public Vector2d()
        {
        }
		public double x { get; set; }
		public double y { get; set; }
		
		public static Vector2d Deserialize(System.IO.Stream stream)
		{
			Vector2d instance = new Vector2d();
			Deserialize(stream, instance);
			return instance;
		}

		public static Vector2d DeserializeLengthDelimited(System.IO.Stream stream)
		{
			Vector2d instance = new Vector2d();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Vector2d DeserializeLength(System.IO.Stream stream, int length)
		{
			Vector2d instance = new Vector2d();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Vector2d Deserialize(byte[] buffer)
		{
			Vector2d instance = new Vector2d();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Vector2d Deserialize(byte[] buffer, Vector2d instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Vector2d Deserialize(System.IO.Stream stream, Vector2d instance)
		{
			// The reader is created over the same stream, so key bytes read with ReadByte and
			// doubles read through it share one position.
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key byte 9 is field 1 with wire type 1 (fixed 64-bit), so the value is eight
					// little-endian bytes read as a double; 17 is field 2.
					case 9:
						instance.x = br.ReadDouble();
						continue;
					case 17:
						instance.y = br.ReadDouble();
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Vector2d DeserializeLengthDelimited(System.IO.Stream stream, Vector2d instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			// The length prefix is read before stream.Position is taken, so the limit counts from
			// just after the prefix.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 9:
							instance.x = br.ReadDouble();
							continue;
						case 17:
							instance.y = br.ReadDouble();
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				else if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		
		public static Vector2d DeserializeLength(System.IO.Stream stream, int length, Vector2d instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 9:
							instance.x = br.ReadDouble();
							continue;
						case 17:
							instance.y = br.ReadDouble();
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				else if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		
		/// <summary>
		/// Writes both fields even when zero, each as key byte then eight bytes from BinaryWriter,
		/// giving 18 bytes in all.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Vector2d instance)
		{
			System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
				
			stream.WriteByte(9);
			bw.Write(instance.x);
			
			stream.WriteByte(17);
			bw.Write(instance.y);
		}

		public static byte[] SerializeToBytes(Vector2d instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
