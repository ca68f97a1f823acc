/*
 * Reads and writes a record made of an identifier string, a major and a minor version number, and
 * one nested SyncClashesOptions, as protobuf fields 1 to 4. The unbounded Deserialize stops at end
 * of stream, while DeserializeLength stops at a byte limit, which DeserializeLengthDelimited reads
 * from a varint prefix. Options already on the instance are filled in place, and Serialize buffers
 * Options in a MemoryStream to learn its length before writing it.
 */
using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// Key bytes: 10 is Ident as a length-delimited string, 16 and 24 are VersionMajor and
    /// VersionMinor as varints, and 34 is Options, length-delimited.
    /// </summary>
    [System.Serializable]
	public class SyncClashesOptionsFile
	{
		public string Ident { get; set; }
		public int VersionMajor { get; set; }
		public int VersionMinor { get; set; }
		public SyncClashesOptions Options { get; set; }
		/// <summary>
		/// Deserialize the instance from the stream.
		/// </summary>
		public static SyncClashesOptionsFile Deserialize(System.IO.Stream stream)
		{
			var instance = new SyncClashesOptionsFile();
			Deserialize(stream, instance);
			return instance;
		}
		/// <summary>
		/// Deserialize an instance saved with SerializeLengthDelimited.
		/// Deserialize until length bytes have been read.
		/// </summary>
		public static SyncClashesOptionsFile DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SyncClashesOptionsFile();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		/// <summary>
		/// Deserializes length bytes from the stream into a new SyncClashesOptionsFile.
		/// </summary>
		public static SyncClashesOptionsFile DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SyncClashesOptionsFile();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		/// <summary>
		/// Deserialize the instance from the array.
		/// </summary>
		public static SyncClashesOptionsFile Deserialize(byte[] buffer)
		{
			var instance = new SyncClashesOptionsFile();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Used to initialize instances from Deserialize
		/// </summary>
		public static SyncClashesOptionsFile Deserialize(byte[] buffer, SyncClashesOptionsFile instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				return Deserialize(ms, instance);
		}

		public static SyncClashesOptionsFile Deserialize(System.IO.Stream stream, SyncClashesOptionsFile instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						// ReadString reads a varint byte length and then that many bytes; if field
						// 1 appears twice, the later value wins.
						instance.Ident = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						// The 64-bit varint is narrowed to int, keeping the low 32 bits; paired
						// with the (ulong) cast in Serialize, -1 is written as a ten-byte varint
						// and read back as -1.
						instance.VersionMajor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						// An existing Options object is filled in place rather than replaced.
						if(instance.Options == null)
							instance.Options = SyncClashesOptions.DeserializeLengthDelimited(stream);
						else
							SyncClashesOptions.DeserializeLengthDelimited(stream, instance.Options);
						continue;
					default:
					{
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		/// <summary>
		/// Read SyncClashesOptionsFile from the stream using a varint32 as length prefix.
		/// </summary>
		public static SyncClashesOptionsFile DeserializeLengthDelimited(System.IO.Stream stream, SyncClashesOptionsFile instance)
		{
			long len = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)len, instance);
		}
		/// <summary>
		/// Read length bytes from the stream
		/// </summary>
		public static SyncClashesOptionsFile DeserializeLength(System.IO.Stream stream, int length, SyncClashesOptionsFile instance)
		{
			// Absolute end offset: reading stops exactly there, or throws if a field crossed it.
			long endPosition = stream.Position + length;
			while (true)
			{
				if (stream.Position == endPosition)
					break;
				if(stream.Position > endPosition)
					throw new System.InvalidOperationException("Read past max limit");
				//Inlined ReadKey
				int keyByte = stream.ReadByte();
				// Running out of data inside the declared length is an error here, unlike in the
				// unbounded reader.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.Ident = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						if(instance.Options == null)
							instance.Options = SyncClashesOptions.DeserializeLengthDelimited(stream);
						else
							SyncClashesOptions.DeserializeLengthDelimited(stream, instance.Options);
						continue;
					default:
					{
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

        public static void Serialize(System.IO.Stream stream, SyncClashesOptionsFile instance)
		{
			// A null Ident is left out, so it reads back as null.
			if(instance.Ident != null)
			{
				stream.WriteByte(10);
				var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Ident);
				// WriteBytes writes a varint length before the UTF-8 bytes, which is the layout
				// ReadString expects on the read side.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, bytes);
			}            
			// Both version numbers are always written, even when they are zero.
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);            
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);            
			if(instance.Options != null) {
				stream.WriteByte(34);
				// Options is written to a scratch stream first so that its length can be written
				// before it; GetBuffer may be longer than the data, so only lengthOptions bytes
				// are copied.
				using (var msOptions = new System.IO.MemoryStream())
				{
					SyncClashesOptions.Serialize(msOptions, instance.Options);
					uint lengthOptions = (uint)msOptions.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthOptions);
					stream.Write(msOptions.GetBuffer(), 0, (int)lengthOptions);
				}
			}
		}
		/// <summary>
		/// Helper: Serialize into a byte array.
		/// </summary>
		public static byte[] SerializeToBytes(SyncClashesOptionsFile instance)
		{
			// ToArray returns exactly the written bytes, with no outer length prefix.
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
