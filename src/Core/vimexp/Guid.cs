/*
 * Holds a 128-bit identifier as two 64-bit halves and converts it to and from System.Guid through
 * a 16-byte layout: lo in bytes 0–7 and hi in bytes 8–15, least significant byte first. Its stream
 * methods treat it as a protobuf-style message: key byte 9 before lo and 17 before hi, each
 * followed by eight little-endian bytes. Other keys are skipped through SilentOrbit's
 * ProtocolParser. The whole-stream, length-prefixed and fixed-length readers share one field loop
 * and differ in where they stop. Because the type is a struct, they fill the caller's value
 * through ref.
 */
using System;
using System.Linq;

namespace vimexp
{
	public struct Guid
	{
		private static System.Random rand=new System.Random();

		/// <summary>
		/// Counts implicit conversions from System.Guid; it is shared by all values and never reset
		/// here.
		/// </summary>
		public static int num_converts=0;
		/// <summary>
		/// Counts ToGuid calls, which ToString also makes.
		/// </summary>
		public static int num_converts_to=0;
		/// <summary>
		/// Default struct value with both halves zero, so IsEmpty returns true for it.
		/// </summary>
		public static readonly Guid Empty = new Guid();

		public ulong lo { get; set; }
		public ulong hi { get; set; }

		/// <summary>
		/// Chaining to this() zero-initializes the struct, so both auto-properties are definitely
		/// assigned before the body sets them. hi defaults to 0, so new Guid(5) has lo 5 and hi 0.
		/// </summary>
		public Guid(ulong lo, ulong hi = 0) : this()
		{
			this.hi = hi;
			this.lo = lo;
		}

		public Guid(byte[] bytes) : this()
		{
			// bytes needs at least 16 elements or BitConverter throws. It reads in platform byte
			// order, which matches ToByteArray on little-endian machines.
			hi = BitConverter.ToUInt64(bytes, 8);
			lo = BitConverter.ToUInt64(bytes, 0);
		}

		public byte[] ToByteArray()
		{
			byte[] res = new byte[16];
			var b = hi;
			// Writes hi least significant byte first: hi 0x0102 gives res[8]=0x02, res[9]=0x01 and
			// the rest zero.
			for(int i = 8; i < 16; i++)
			{
				res[i] = (byte)b;
				b >>= 8;
			}
			b = lo;
			for(int i = 0; i < 8; i++)
			{
				res[i] = (byte)b;
				b >>= 8;
			}
			return res;
		}

		public static Guid NewGuid()
		{
			// lo takes the first eight bytes of System.Guid's byte form and hi the last eight.
			return new Guid(System.Guid.NewGuid().ToByteArray());
		}

		public static implicit operator vimexp.Guid(System.Guid data)
		{
			num_converts++;
			return new Guid(data.ToByteArray());
		}

		/// <summary>
		/// Equality compares both halves; != below is its exact negation.
		/// </summary>
		public static bool operator ==(Guid a, Guid b)
		{
			return a.lo == b.lo && a.hi == b.hi;
		}
		public static bool operator !=(Guid a, Guid b)
		{
			return a.lo != b.lo || !(a.hi == b.hi);
		}
		public override string ToString()
		{
			// Formats through System.Guid, so the text follows that type's byte order and also
			// counts as a ToGuid call.
			return ToGuid().ToString();
		}
		public bool IsEmpty()
		{
			return lo == 0 && hi == 0;
		}
		public override bool Equals(object obj)
		{
			return (Guid)obj == this;
		}
		public override int GetHashCode() {
			return base.GetHashCode();
		}

		public System.Guid ToGuid()
		{
			num_converts_to++;
			// Inverse of the implicit conversion: the same 16-byte layout goes back into
			// System.Guid.
			return new System.Guid(this.ToByteArray());
		}

		/// <summary>
		/// Deserialize entire stream until EndOfStream
		/// </summary>
		public static global::vimexp.Guid Deserialize(global::System.IO.Stream stream)
		{
			global::vimexp.Guid instance = new global::vimexp.Guid();
			Deserialize(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// Read length prefix then merge with instance
		/// </summary>
		public static global::vimexp.Guid DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			global::vimexp.Guid instance = new global::vimexp.Guid();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// Stream contains only one Guid and no field data, used internally by the library
		/// </summary>
		public static global::vimexp.Guid DeserializeLength(global::System.IO.Stream stream, int length)
		{
			global::vimexp.Guid instance = new global::vimexp.Guid();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		/// <summary>
		/// Create a new Guid instance and initialize it from <id>buffer</id>
		/// </summary>
		public static global::vimexp.Guid Deserialize(byte[] buffer)
		{
			// Starting from a zeroed value means fields missing from buffer come out as 0.
			global::vimexp.Guid instance = new global::vimexp.Guid();
			using(var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Initialize an existing Guid object from <id>buffer</id>
		/// </summary>
		public static global::vimexp.Guid Deserialize(byte[] buffer, ref global::vimexp.Guid instance)
		{
			// instance is filled through ref and also returned as a copy.
			using(var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads the buffer until EOS and merges the values into instance.
		/// </summary>
		public static global::vimexp.Guid Deserialize(global::System.IO.Stream stream, ref global::vimexp.Guid instance)
		{
			var br = new global::System.IO.BinaryReader(stream);
			while (true)
			{
				// A clean end is accepted only before a key; a value cut short makes ReadUInt64
				// throw EndOfStreamException.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// A key byte is field number * 8 + wire type, so 9 is field 1 and 17 is field 2,
				// both fixed 64-bit.
				switch (keyByte)
				{
					//lo
					case 9:
						// A repeated field overwrites the earlier value; absent fields keep what
						// instance already held.
						instance.lo = br.ReadUInt64();
						continue;
					//hi
					case 17:
						instance.hi = br.ReadUInt64();
						continue;

					default:
						// Any other key is decoded in full, possibly as a multi-byte varint that
						// starts with this byte, and then its value is skipped.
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
		public static global::vimexp.Guid DeserializeLengthDelimited(global::System.IO.Stream stream, ref global::vimexp.Guid instance)
		{
			var br = new global::System.IO.BinaryReader(stream);
			// The prefix counts the bytes after itself, so pend is an absolute end position. For
			// example, prefix 18 read from position 0 leaves position 1, so pend is 19, which fits
			// exactly the two 9-byte fields Serialize writes.
			long pend = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			pend += stream.Position;
			while (true)
			{
				// Reaching pend exactly ends the message. A value that straddles pend is caught
				// only here, after the read, and throws.
				if (stream.Position >= pend)
				{
					if (stream.Position == pend)
						break;
					else
						throw new global::System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Inside a declared length, running out of data is an error rather than a normal
				// end.
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					//lo
					case 9:
						instance.lo = br.ReadUInt64();
						continue;
					//hi
					case 17:
						instance.hi = br.ReadUInt64();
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
		public static global::vimexp.Guid DeserializeLength(global::System.IO.Stream stream, int length, ref global::vimexp.Guid instance)
		{
			var br = new global::System.IO.BinaryReader(stream);
			// Same loop as the length-delimited reader, but the caller supplies the byte count and
			// no prefix is read.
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
					//lo
					case 9:
						instance.lo = br.ReadUInt64();
						continue;
					//hi
					case 17:
						instance.hi = br.ReadUInt64();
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

		public static void Serialize(global::System.IO.Stream stream, global::vimexp.Guid instance)
		{
			var bw = new global::System.IO.BinaryWriter(stream);
			// Both fields are written even when zero, always 18 bytes with no length prefix. Read
			// them back with Deserialize(stream) or DeserializeLength(stream, 18).
			stream.WriteByte(9);
			bw.Write(instance.lo);

			stream.WriteByte(17);
			bw.Write(instance.hi);
		}

		/// <summary>
		/// Helper: Serialize to a byte array
		/// </summary>
		public static byte[] SerializeToBytes(global::vimexp.Guid instance)
		{
			using(var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray runs before disposal and returns only the written bytes, not the
				// buffer's spare capacity.
				return ms.ToArray();
			}
		}
	}
}
