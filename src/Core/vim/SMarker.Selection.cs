/*
 * Defines a selection record made of a text identifier and a 64-bit number, and reads and writes
 * it in the protocol buffers wire format. The convenience overloads all lead into one of three
 * readers. The readers differ only in where the message ends: at the end of the stream, at a
 * varint length prefix, or at a length the caller gives.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Field 1 is authoring_tool_id as a length-delimited string, and field 2 is
		/// unique_evvirel_id as a varint.
		/// </summary>
		public class Selection
		{
			public string authoring_tool_id{ get; set; }
			public long unique_evvirel_id{ get; set; }

			public static Selection Deserialize(Stream stream)
			{
				var instance = new Selection();
				Deserialize(stream, instance);
				return instance;
			}

			public static Selection DeserializeLengthDelimited(Stream stream)
			{
				Selection instance = new Selection();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Selection DeserializeLength(Stream stream, int length)
			{
				Selection instance = new Selection();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Selection Deserialize(byte[] buffer)
			{
				var instance = new Selection();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Selection Deserialize(byte[] buffer, Selection instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream. Fields absent from the input keep whatever values
			/// instance already had.
			/// </summary>
			public static Selection Deserialize(Stream stream, Selection instance)
			{
				while (true) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) {
						break;
					}

					switch (keyByte) {
						case 10:
							instance.authoring_tool_id = ProtocolParser.ReadString(stream);
							continue;
						// 16 is (2 << 3) | 0, a varint. Casting the unsigned value back to long
						// restores negative numbers that Serialize wrote through a ulong cast.
						case 16:
							instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0u)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}

			public static Selection DeserializeLengthDelimited(Stream stream, Selection instance)
			{
				// The limit is the prefix added to the current Position, so prefix 12 at Position
				// 3 stops reading at 15.
				long limit = (long)ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true) {
					if (stream.Position < limit) {
						int keyByte = stream.ReadByte();
						if (keyByte == -1) throw new System.IO.EndOfStreamException();
						switch (keyByte) {
							case 10:
								instance.authoring_tool_id = ProtocolParser.ReadString(stream);
								continue;
							case 16:
								instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								if (key.Field == 0u)
									throw new IOException(
										"Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}
					else {
						// Throws when the last field ran past the end declared by the prefix.
						if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
						break;
					}
				}
				return instance;
			}

			public static Selection DeserializeLength(Stream stream, int length, Selection instance)
			{
				// The caller-given length replaces the prefix. A length of 0 reads nothing and
				// returns instance unchanged.
				long limit = stream.Position + length;
				while (true) {
					if (stream.Position < limit) {
						int keyByte = stream.ReadByte();
						if (keyByte == -1) throw new System.IO.EndOfStreamException();
						switch (keyByte) {
							case 10:
								instance.authoring_tool_id = ProtocolParser.ReadString(stream);
								continue;
							case 16:
								instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								if (key.Field == 0u)
									throw new IOException(
										"Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}
					else {
						if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
						break;
					}
				}
				return instance;
			}

			public static void Serialize(Stream stream, Selection instance)
			{
				if (instance.authoring_tool_id != null) {
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.authoring_tool_id));
				}
				
				// Field 2 is always written, even when it is zero, while a null identifier leaves
				// out field 1.
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
			}

			public static byte[] SerializeToBytes(Selection instance)
			{
				using (var ms = new MemoryStream()) {
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
	}
}
