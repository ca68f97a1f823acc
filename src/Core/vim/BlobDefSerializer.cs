/*
 * Reads and writes BlobDef records in the protocol buffers wire format, using raw key bytes
 * together with the SilentOrbit ProtocolParser helpers. The three instance readers share one field
 * loop and differ only in how they find the end of the message: the end of the stream, a varint
 * length prefix, or a length the caller passes in. Each loop handles the one-byte keys for path,
 * format and hash directly. It passes any other key to ReadKey and SkipKey. Serialize writes those
 * keys back, and SerializeToBytes wraps it for callers that want a byte array with no length
 * prefix.
 */
using System;

namespace vim
{
	public static class BlobDefSerializer
	{
		/// <summary>
		/// Reads until the stream reports its end, so the stream must hold this one message and
		/// nothing after it.
		/// </summary>
		public static BlobDef Deserialize(System.IO.Stream stream)
		{
		    var instance = new BlobDef();
		    Deserialize(stream, instance);
		    return instance;
		}

		public static BlobDef DeserializeLengthDelimited(System.IO.Stream stream)
		{
		    BlobDef instance = new BlobDef();
		    DeserializeLengthDelimited(stream, instance);
		    return instance;
		}

		public static BlobDef DeserializeLength(System.IO.Stream stream, int length)
		{
		    BlobDef instance = new BlobDef();
		    DeserializeLength(stream, length, instance);
		    return instance;
		}

		public static BlobDef Deserialize(byte[] buffer)
		{
			BlobDef instance = new BlobDef();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static BlobDef Deserialize(byte[] buffer, BlobDef instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		


		/// <summary>
		/// Format and hash go back to 0 before reading, so a reused instance gets defaults for them
		/// when they are absent. Path keeps its previous value unless the data carries field 1.
		/// </summary>
		public static BlobDef Deserialize(System.IO.Stream stream, BlobDef instance)
		{
			// Used only for the fixed 64-bit hash.
			var binaryReader = new System.IO.BinaryReader(stream);
		    instance.format = (BlobDef.Format)0;
		    instance.hash = (ulong)0;
			while(true)
			{
				int keyByte = stream.ReadByte();
		        if (keyByte == -1)
					break;
					
				switch (keyByte)
				{
		            // Key 10 is field 1 with wire type 2 (1 << 3 | 2), a length-prefixed UTF-8
		            // string.
		            case 10:
		                instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
		                continue;
		            // Key 16 is field 2 as a varint. The 64-bit value is cut to int before the
		            // enum cast and is not checked against the enum's named members.
		            case 16:
		                instance.format = (BlobDef.Format)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            // Key 25 is field 3 with wire type 1 (3 << 3 | 1), which is eight
		            // little-endian bytes.
		            case 25:
		                instance.hash = binaryReader.ReadUInt64();
		                continue;
				}
					
				// Any other byte begins a key that was not matched above, possibly the first byte
				// of a multi-byte varint. ReadKey finishes decoding it so that SkipKey can step
				// over the value by its wire type.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				// No valid message uses field number 0, so this means the reader is misaligned or
				// the data is corrupt.
				case 0:
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
			}
			
			return instance;
		}

		public static BlobDef DeserializeLengthDelimited(System.IO.Stream stream, BlobDef instance)
		{
			var binaryReader = new System.IO.BinaryReader(stream);
		    instance.format = (BlobDef.Format)0;
		    instance.hash = (ulong)0;
			// The prefix counts the bytes after itself, so the limit is measured from the position
			// just past it. For example, a prefix of 11 read at offset 0 takes one byte, which
			// gives a limit of 1 + 11 = 12.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// The only normal exit is landing exactly on the limit. Overshooting means a field
				// ran across the boundary.
				if(stream.Position >= limit)
				{
		            if(stream.Position == limit)
		                break;
		
					throw new System.InvalidOperationException("Read past max limit");
				}

		        int keyByte = stream.ReadByte();
	            if (keyByte == -1)
	                throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
		            case 10:
		                instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
		                continue;
		            case 16:
		                instance.format = (BlobDef.Format)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            case 25:
		                instance.hash = binaryReader.ReadUInt64();
		                continue;
				}
					
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				case 0:
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
			}
			
			return instance;
		}

		public static BlobDef DeserializeLength(System.IO.Stream stream, int length, BlobDef instance)
		{
			var binaryReader = new System.IO.BinaryReader(stream);
		    instance.format = (BlobDef.Format)0;
		    instance.hash = (ulong)0;
			// Same bounded loop, except that the caller supplies the byte count and nothing is
			// read from the stream for it.
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
				{
		            if(stream.Position == limit)
		                break;
		
					throw new System.InvalidOperationException("Read past max limit");
				}

		        int keyByte = stream.ReadByte();
	            if (keyByte == -1)
	                throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
		            case 10:
		                instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
		                continue;
		            case 16:
		                instance.format = (BlobDef.Format)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            case 25:
		                instance.hash = binaryReader.ReadUInt64();
		                continue;
				}
					
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				case 0:
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
			}
			
			return instance;
		}
	
		public static void Serialize(System.IO.Stream stream, BlobDef instance)
		{
			var binaryWriter = new System.IO.BinaryWriter(stream);
		    // A null path is left out of the output entirely.
		    if (instance.path != null)
		    {
		        stream.WriteByte(10);
		        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.path));
		    }

		    // Format 0 is omitted because every reader sets format to 0 before parsing.
		    if (instance.format != (BlobDef.Format)0)
		    {
		        stream.WriteByte(16);
		        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
		    }

		    // The hash is always written, as key 25 followed by eight bytes, even when it is 0.
		    stream.WriteByte(25);
		    binaryWriter.Write(instance.hash);
		}
		
		/// <summary>
		/// The output has no length prefix, so it reads back through Deserialize(byte[]) and not
		/// through the length-delimited readers.
		/// </summary>
		public static byte[] SerializeToBytes(BlobDef instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
