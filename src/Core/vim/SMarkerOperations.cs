/*
 * Reads and writes a list of SMarkerOperation messages in protocol-buffer wire format. Each
 * operation is field 1 with a length prefix, and it is read back through
 * SMarkerOperation.DeserializeLengthDelimited, so each item stops at its own boundary. The three
 * readers differ only in where the batch ends: at end of stream, at a varint length read from the
 * stream, or at a length the caller gives. Any other field is skipped by its key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// A batch of operations, each stored as repeated field 1 (key byte 10) holding a
	/// length-delimited SMarkerOperation.
	/// </summary>
	public class SMarkerOperations
	{
		/// <summary>
		/// Null on a new instance; each reader creates the list before reading.
		/// </summary>
		public List<SMarkerOperation> operations { get; set; }

		public SMarkerOperations()
		{
		}

		public static SMarkerOperations Deserialize(Stream stream)
		{
			SMarkerOperations instance = new SMarkerOperations();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarkerOperations DeserializeLengthDelimited(Stream stream)
		{
			SMarkerOperations instance = new SMarkerOperations();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerOperations DeserializeLength(Stream stream, int length)
		{
			SMarkerOperations instance = new SMarkerOperations();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(byte[] buffer)
		{
			SMarkerOperations instance = new SMarkerOperations();
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				Deserialize((Stream)ms, instance);
			}
			return instance;
		}

		public static SMarkerOperations Deserialize(byte[] buffer, SMarkerOperations instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				Deserialize((Stream)ms, instance);
			}
			return instance;
		}

		/// <summary>
		/// Reads until the stream ends, appending to any list the instance already holds, so
		/// reusing an instance accumulates operations. Each item is bounded by its own length
		/// prefix.
		/// </summary>
		public static SMarkerOperations Deserialize(Stream stream, SMarkerOperations instance)
		{
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// 10 is the key for field 1 with wire type 2, length-delimited: (1 << 3) | 2 = 10.
				if (keyByte == 10)
				{
					instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
					continue;
				}
				// ReadKey finishes any multi-byte key varint, and SkipKey then consumes the value
				// by its wire type, so unknown fields leave the stream aligned on the next key.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// The outer length bounds the whole batch. An item that reads past that boundary throws
		/// "Read past max limit" on the next check.
		/// </summary>
		public static SMarkerOperations DeserializeLengthDelimited(Stream stream, SMarkerOperations instance)
		{
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			// The limit is counted from the position after the prefix: a prefix of 40 read with
			// Position then at 3 gives a limit of 43, so Position must be supported.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Running out of bytes before the declared limit means the batch is truncated.
				if (keyByte == -1)
					throw new EndOfStreamException();
				if (keyByte == 10)
				{
					instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
					continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static SMarkerOperations DeserializeLength(Stream stream, int length, SMarkerOperations instance)
		{
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			// Nothing is read for the length here, so the caller must already have consumed any
			// prefix; Position 0 with length 12 gives a limit of 12.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				if (keyByte == 10)
				{
					instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
					continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// A null list writes nothing, so it reads back as an empty list rather than null.
		/// </summary>
		public static void Serialize(Stream stream, SMarkerOperations instance)
		{
			if (instance.operations != null)
			{
				foreach (SMarkerOperation operation in instance.operations)
				{
					stream.WriteByte(10);
					// An operation's size is known only after it is written, so it goes to a
					// scratch stream whose Length becomes the prefix; only that many bytes of the
					// backing buffer are copied.
					using (MemoryStream ms = new MemoryStream())
					{
						SMarkerOperation.Serialize(ms, operation);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(SMarkerOperations instance)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray returns exactly the bytes written, unlike the longer backing buffer, and
				// is called before the stream is disposed.
				return ms.ToArray();
			}
		}
	}
}
