/*
 * Holds a project's east-west and north-south offsets, angle and elevation as doubles, copied
 * one-to-one to and from vim.SProjectLocation. The stream methods encode the four values as
 * protobuf fields 1 to 4 of fixed 64-bit wire type. Each key byte (9, 17, 25, 33) is therefore
 * followed by an eight-byte little-endian double. Three readers share one field loop and stop at
 * the end of the stream, at a varint length prefix, or at a caller-given length. Each fills the
 * instance passed in, and the overloads without an instance start from a new all-zero object.
 */
using System;
using System.Linq;
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;


namespace vimexp
{
	public class ProjectLocation
	{
		/// <summary>
		/// Copies the four values; ToSProjectLocation builds the reverse mapping, so a round trip
		/// keeps every value.
		/// </summary>
		public ProjectLocation(vim.SProjectLocation s_pl) {
			Angle = s_pl.Angle;
			EastWest = s_pl.EastWest;
			Elevation = s_pl.Elevation;
			NorthSouth = s_pl.NorthSouth;
		}

		/// <summary>
		/// Leaves all four values at 0.0, which is the starting point the deserializers merge into.
		/// </summary>
		public ProjectLocation() { }

		public vim.SProjectLocation ToSProjectLocation() {
			return new vim.SProjectLocation { 
				Angle = Angle,  
				EastWest = EastWest,  
				Elevation = Elevation, 
				NorthSouth =NorthSouth
			};
		}

		public double EastWest { get; set; }
		public double NorthSouth { get; set; }
		public double Angle { get; set; }
		public double Elevation { get; set; }



		/// <summary>
		/// Deserialize entire stream until EndOfStream
		/// </summary>
		public static global::vimexp.ProjectLocation Deserialize(global::System.IO.Stream stream)
		{
			global::vimexp.ProjectLocation instance = new global::vimexp.ProjectLocation();
			// Fields missing from the stream stay 0.0 in the returned object.
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Read length prefix then merge with instance
		/// </summary>
		public static global::vimexp.ProjectLocation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			global::vimexp.ProjectLocation instance = new global::vimexp.ProjectLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Stream contains only one ProjectLocation and no field data, used internally by the library
		/// </summary>
		public static global::vimexp.ProjectLocation DeserializeLength(global::System.IO.Stream stream, int length)
		{
			global::vimexp.ProjectLocation instance = new global::vimexp.ProjectLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Create a new ProjectLocation instance and initialize it from <id>buffer</id>
		/// </summary>
		public static global::vimexp.ProjectLocation Deserialize(byte[] buffer)
		{
			global::vimexp.ProjectLocation instance = new global::vimexp.ProjectLocation();
			using(var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Initialize an existing ProjectLocation object from <id>buffer</id>
		/// </summary>
		public static global::vimexp.ProjectLocation Deserialize(byte[] buffer, global::vimexp.ProjectLocation instance)
		{
			// Unlike the Guid variant, no ref is needed: the class instance is changed in place
			// and the same reference is returned.
			using(var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads the buffer until EOS and merges the values into instance.
		/// </summary>
		public static global::vimexp.ProjectLocation Deserialize(global::System.IO.Stream stream, global::vimexp.ProjectLocation instance)
		{
			var br = new global::System.IO.BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				// A clean end is accepted only at a key boundary; a double cut short makes
				// ReadDouble throw EndOfStreamException.
				if (keyByte == -1)
					break;
				// Key byte = field number * 8 + 1, so 9, 17, 25 and 33 are fields 1 to 4 carried
				// as fixed 64-bit values.
				switch (keyByte)
				{
					//EastWest
					case 9:
						// ReadDouble takes eight little-endian bytes as an IEEE 754 double; a
						// later duplicate key overwrites this value.
						instance.EastWest = br.ReadDouble();
						continue;
					//NorthSouth
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					//Angle
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					//Elevation
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;

					default:
						// Unknown keys, including multi-byte varint keys whose first byte lands
						// here, are parsed and their values skipped. A key that decodes to field 0
						// is rejected.
						var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Reads the length/tag then the message from the stream, merges the values into instance.
		/// </summary>
		public static global::vimexp.ProjectLocation DeserializeLengthDelimited(global::System.IO.Stream stream, global::vimexp.ProjectLocation instance)
		{
			var br = new global::System.IO.BinaryReader(stream);
			// The varint prefix counts the bytes after it. For example, prefix 36 read from
			// position 0 leaves position 1, so pend is 37, exactly four 9-byte fields. The stream
			// must report Position.
			long pend = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			pend += stream.Position;
			while (true)
			{
				// Stopping exactly at pend ends the message; overshooting means a value straddled
				// the limit, and that throws.
				if (stream.Position >= pend)
				{
					if (stream.Position == pend)
						break;
					else
						throw new global::System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Running out of data before pend is an error here, unlike in the whole-stream
				// reader.
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					//EastWest
					case 9:
						instance.EastWest = br.ReadDouble();
						continue;
					//NorthSouth
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					//Angle
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					//Elevation
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;

					default:
						var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Used internally by the library
		/// </summary>
		public static global::vimexp.ProjectLocation DeserializeLength(global::System.IO.Stream stream, int length, global::vimexp.ProjectLocation instance)
		{
			var br = new global::System.IO.BinaryReader(stream);
			// The caller gives the byte count, so no prefix is read; length 0 returns at once with
			// instance unchanged.
			long pend = stream.Position + length;
			while (true)
			{
				if (stream.Position >= pend)
				{
					if (stream.Position == pend)
						break;
					else
						throw new global::System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					//EastWest
					case 9:
						instance.EastWest = br.ReadDouble();
						continue;
					//NorthSouth
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					//Angle
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					//Elevation
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;

					default:
						var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, global::vimexp.ProjectLocation instance)
		{
			var bw = new global::System.IO.BinaryWriter(stream);
			// Always writes all four fields, 36 bytes in total, with no length prefix. A
			// length-delimited reader needs that prefix written separately.
			stream.WriteByte(9);
			bw.Write(instance.EastWest);
			stream.WriteByte(17);
			bw.Write(instance.NorthSouth);
			stream.WriteByte(25);
			bw.Write(instance.Angle);
			stream.WriteByte(33);
			bw.Write(instance.Elevation);
		}

		/// <summary>
		/// Helper: Serialize to a byte array
		/// </summary>
		public static byte[] SerializeToBytes(global::vimexp.ProjectLocation instance)
		{
			using(var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				// Returns exactly the 36 written bytes.
				return ms.ToArray();
			}
		}
	}
}
