/*
 * Reads and writes markup annotation messages (stroke, fill, text and a whole markup) in the
 * protocol buffers wire format, matching single-byte keys by hand and reading values through
 * ProtocolParser. Each message has three read modes. One reads to the end of the stream, one reads
 * a varint length prefix and stops at that limit, and one stops after a byte count the caller
 * gives. Markup.Serialize writes its scalar fields directly. It serializes each nested message
 * into a temporary buffer so it can write a length prefix first, and the Markup readers pass each
 * nested key to that class's length-delimited reader on the same stream. Overloads that take an
 * instance merge into it, while the factory overloads allocate a fresh object first.
 * InternalProperties here offers only string constants, its list and factory overloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		public partial class MarkupStroke
		{
			#region Implementation of IMessage<MarkupStroke>

			/// <summary>
			/// Reads fields until ReadByte returns -1, so it treats the whole rest of the stream as
			/// one stroke and suits only a stream holding nothing else. Fields present overwrite
			/// the instance's values, absent ones keep what the instance held, and a repeated key
			/// overwrites again.
			/// </summary>
			public static MarkupStroke Deserialize(Stream stream, MarkupStroke instance)
			{
				// The reader is left undisposed because disposing a BinaryReader would also close
				// the caller's stream. ReadSingle consumes four little-endian bytes, which is how
				// a fixed32 float is laid out.
				var binaryReader = new BinaryReader(stream);
				while(true)
				{
					// For fields 1 to 15 the whole key is one byte, field << 3 | wire type, so the
					// switch can match it directly: 8 is 1<<3|0, 21 is 2<<3|5 and 24 is 3<<3|0.
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							// The varint is read as 64 bits and truncated to int, which restores
							// negative values. -1 is written as (ulong)-1, a ten-byte varint of
							// all ones, and the cast back keeps the low 32 bits, giving -1 again.
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Fixed32
						case 21:
							instance.thickness = binaryReader.ReadSingle();
							break;
						//Key 3, Type Varint
						case 24:
							instance.type = (int)ProtocolParser.ReadUInt64(stream);
							break;

						default:
							// Any key byte not matched above is decoded fully here, which also
							// covers the multi-byte keys of field numbers 16 and up. Field number
							// 0 never occurs in valid protobuf data, so it is rejected rather than
							// skipped.
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							// SkipKey consumes the value according to its wire type, so the loop
							// resumes at the next key. Unknown fields are dropped, not kept on the
							// instance.
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}
				return instance;
				
			}

			/// <summary>
			/// Reads a varint length prefix and then fields until the stream position reaches the
			/// end of that span. This is the form Markup uses for a nested stroke. The stream's
			/// Position must be readable.
			/// </summary>
			public static MarkupStroke DeserializeLengthDelimited(Stream stream, MarkupStroke instance)
			{
				var binaryReader = new BinaryReader(stream);
				long limit = ProtocolParser.ReadUInt32(stream);
				// The limit is made absolute. If the prefix byte 09 sits at position 4, Position
				// is 5 after reading it and limit becomes 14.
				limit += stream.Position;
				while(true)
				{
					// The check runs only before each key, so a value that runs past the span is
					// caught on the next pass, with Position beyond limit. A zero length returns
					// at once and leaves the instance unchanged.
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					// Inside a declared span the stream must not end. In the unbounded reader, end
					// of stream is the normal stop.
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Fixed32
						case 21:
							instance.thickness = binaryReader.ReadSingle();
							break;
						//Key 3, Type Varint
						case 24:
							instance.type = (int)ProtocolParser.ReadUInt64(stream);
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}
				
				return instance;
			}

			/// <summary>
			/// Same bounded loop, but the caller supplies the byte count instead of a prefix, so
			/// the limit is measured from the current position. A length ending mid-field throws
			/// "Read past max limit". A length beyond the data throws once the stream runs out.
			/// </summary>
			public static MarkupStroke DeserializeLength(Stream stream, int length, MarkupStroke instance)
			{
				BinaryReader binaryReader = new BinaryReader(stream);
				long limit = stream.Position + length;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Fixed32
						case 21:
							instance.thickness = binaryReader.ReadSingle();
							break;
						//Key 3, Type Varint
						case 24:
							instance.type = (int)ProtocolParser.ReadUInt64(stream);
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}

				return instance;
			}

			/// <summary>
			/// Writes all three fields on every call, zeros included, and no length prefix, so a
			/// caller nesting a stroke must add the prefix as Markup.Serialize does. Color 0,
			/// thickness 1.0 and type 2 become 08 00 15 00 00 80 3F 18 02, nine bytes.
			/// </summary>
			public static void Serialize(Stream stream, MarkupStroke instance)
			{
				// The writer is not disposed, so the caller's stream stays open after the call.
				var binaryWriter = new BinaryWriter(stream);
				//Key 1, Type Varint
				stream.WriteByte(0x8);
				// Casting a negative int to ulong sign-extends it, so such a value takes ten
				// varint bytes and is restored by the (int) cast on read.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				//Key 2, Type Fixed32
				stream.WriteByte(0x15);
				binaryWriter.Write((Single)instance.thickness);
				//Key 3, Type Varint
				stream.WriteByte(0x18);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			}

			/// <summary>
			/// ToArray returns exactly the written bytes. The result has no length prefix, so it is
			/// read back with Deserialize and not with DeserializeLengthDelimited.
			/// </summary>
			public static byte[] SerializeToBytes(MarkupStroke instance)
			{
				using(MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			#endregion
		}

		/// <summary>
		/// Fill for area of shapes
		/// </summary>
		public class MarkupFill
		{

			public int color {
				get { return _color; }
				set { _color = value; }
			}
			private int _color;

			public float opacity {
				get { return _opacity; }
				set { _opacity = value; }
			}
			private float _opacity;

			/// <summary>
			/// Each factory overload allocates a fresh MarkupFill and hands it to the
			/// instance-taking overload of the same read mode, so color and opacity stay 0 when the
			/// data lacks them.
			/// </summary>
			public static MarkupFill Deserialize(Stream stream)
			{
				var instance = new MarkupFill();
				Deserialize(stream, instance);
				return instance;
			}

			public static MarkupFill DeserializeLengthDelimited(Stream stream)
			{
				var instance = new MarkupFill();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static MarkupFill DeserializeLength(Stream stream, int length)
			{
				var instance = new MarkupFill();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Wraps the buffer in a MemoryStream and reads to its end, so the buffer must hold
			/// exactly one fill without a length prefix, such as SerializeToBytes output.
			/// </summary>
			public static MarkupFill Deserialize(byte[] buffer)
			{
				var instance = new MarkupFill();
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Merges into the given instance, so fields missing from the buffer keep their
			/// previous values.
			/// </summary>
			public static MarkupFill Deserialize(byte[] buffer, MarkupFill instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			#region Implementation of IMessage<MarkupFill>

			/// <summary>
			/// Same end-of-stream loop as the stroke reader. Key 21 here carries opacity as a
			/// four-byte float.
			/// </summary>
			public static MarkupFill Deserialize(Stream stream, MarkupFill instance)
			{
				var binaryReader = new BinaryReader(stream);
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Fixed32
						case 21:
							instance.opacity = binaryReader.ReadSingle();
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}
				return instance;
				
			}

			/// <summary>
			/// Markup calls this for key 3. The prefix bounds the read, so the fill stops before
			/// the outer markup's next key.
			/// </summary>
			public static MarkupFill DeserializeLengthDelimited(Stream stream, MarkupFill instance)
			{
				var binaryReader = new BinaryReader(stream);
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Fixed32
						case 21:
							instance.opacity = binaryReader.ReadSingle();
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}
				
				return instance;
			}

			/// <summary>
			/// Caller-sized variant. Its limit starts at the current Position, and the same overrun
			/// and end-of-stream exceptions apply.
			/// </summary>
			public static MarkupFill DeserializeLength(Stream stream, int length, MarkupFill instance)
			{
				BinaryReader binaryReader = new BinaryReader(stream);
				long limit = stream.Position + length;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Fixed32
						case 21:
							instance.opacity = binaryReader.ReadSingle();
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}

				return instance;
			}

			/// <summary>
			/// Both fields are always written. Color 0 with opacity 0.5 gives 08 00 15 00 00 00 3F,
			/// seven bytes.
			/// </summary>
			public static void Serialize(Stream stream, MarkupFill instance)
			{
				var binaryWriter = new BinaryWriter(stream);
				//Key 1, Type Varint
				stream.WriteByte(0x8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				//Key 2, Type Fixed32
				stream.WriteByte(0x15);
				binaryWriter.Write((Single)instance.opacity);
			}

			/// <summary>
			/// The bytes carry no prefix; the Deserialize(byte[]) overloads read them back.
			/// </summary>
			public static byte[] SerializeToBytes(MarkupFill instance)
			{
				using(MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			#endregion
		}

		/// <summary>
		/// Holds a text markup's string, color, size and alignment, readable and writable in the
		/// same three modes as the other messages.
		/// </summary>
		public class MarkupText
		{

			public string text {
				get { return _text; }
				set { _text = value; }
			}
			private string _text;

			public int color {
				get { return _color; }
				set { _color = value; }
			}
			private int _color;

			public float size {
				get { return _size; }
				set { _size = value; }
			}
			private float _size;

			public MarkupAlignment alignment {
				get { return _alignment; }
				set { _alignment = value; }
			}
			private MarkupAlignment _alignment;

			/// <summary>
			/// Factory overloads allocate a fresh MarkupText. The reader they call then sets
			/// alignment to Left before any key is read.
			/// </summary>
			public static MarkupText Deserialize(Stream stream)
			{
				var instance = new MarkupText();
				Deserialize(stream, instance);
				return instance;
			}

			public static MarkupText DeserializeLengthDelimited(Stream stream)
			{
				var instance = new MarkupText();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static MarkupText DeserializeLength(Stream stream, int length)
			{
				var instance = new MarkupText();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static MarkupText Deserialize(byte[] buffer)
			{
				var instance = new MarkupText();
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static MarkupText Deserialize(byte[] buffer, MarkupText instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			#region Implementation of IMessage<MarkupText>

			/// <summary>
			/// Alignment is set to Left before reading, so a message without key 4 yields Left
			/// rather than the instance's old value. Text, color and size get no such reset and
			/// keep their old values when absent.
			/// </summary>
			public static MarkupText Deserialize(Stream stream, MarkupText instance)
			{
				var binaryReader = new BinaryReader(stream);
				instance.alignment = MarkupAlignment.Left;
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch (keyByte)
					{
						//Key 1, Type String
						case 10:
							// Key 10 is 1<<3|2, a length-delimited field. ReadString reads the
							// length and then that many bytes as the text.
							instance.text = ProtocolParser.ReadString(stream);
							break;
						//Key 2, Type Varint
						case 16:
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 3, Type Fixed32
						case 29:
							instance.size = binaryReader.ReadSingle();
							break;
						//Key 4, Type Varint
						case 32:
							// The varint is cast straight to the enum with no range check, so a
							// number the enum does not define is stored as it is.
							instance.alignment = (MarkupAlignment)ProtocolParser.ReadUInt64(stream);
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}
				return instance;
				
			}

			public static MarkupText DeserializeLengthDelimited(Stream stream, MarkupText instance)
			{
				// This reset also runs when Markup merges into an existing text_data, so a nested
				// text without key 4 ends with Left alignment.
				instance.alignment = MarkupAlignment.Left;
				var binaryReader = new BinaryReader(stream);
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						//Key 1, Type String
						case 10:
							instance.text = ProtocolParser.ReadString(stream);
							break;
						//Key 2, Type Varint
						case 16:
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 3, Type Fixed32
						case 29:
							instance.size = binaryReader.ReadSingle();
							break;
						//Key 4, Type Varint
						case 32:
							instance.alignment = (MarkupAlignment)ProtocolParser.ReadUInt64(stream);
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}
				
				return instance;
			}

			public static MarkupText DeserializeLength(Stream stream, int length, MarkupText instance)
			{
				instance.alignment = MarkupAlignment.Left;
				BinaryReader binaryReader = new BinaryReader(stream);
				long limit = stream.Position + length;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						//Key 1, Type String
						case 10:
							instance.text = ProtocolParser.ReadString(stream);
							break;
						//Key 2, Type Varint
						case 16:
							instance.color = (int)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 3, Type Fixed32
						case 29:
							instance.size = binaryReader.ReadSingle();
							break;
						//Key 4, Type Varint
						case 32:
							instance.alignment = (MarkupAlignment)ProtocolParser.ReadUInt64(stream);
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}

				return instance;
			}

			/// <summary>
			/// Text is written only when non-null, so null reads back as null on a fresh instance,
			/// while an empty string is written as key 0A with length 0. Color, size and alignment
			/// are always written.
			/// </summary>
			public static void Serialize(Stream stream, MarkupText instance)
			{
				var binaryWriter = new BinaryWriter(stream);
				if(instance.text != null)
				{
					//Key 1, Type String
					stream.WriteByte(0xA);
					// WriteBytes prefixes the count of UTF-8 bytes, not characters: "é" is one
					// char but two bytes, so its prefix is 2.
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.text));
				}
				//Key 2, Type Varint
				stream.WriteByte(0x10);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				//Key 3, Type Fixed32
				stream.WriteByte(0x1D);
				binaryWriter.Write((Single)instance.size);
				//Key 4, Type Varint
				stream.WriteByte(0x20);
				// Key 0x20 is 4<<3|0; the enum is cast to ulong, so a negative member would take
				// ten varint bytes.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.alignment);
			}

			public static byte[] SerializeToBytes(MarkupText instance)
			{
				using(MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			#endregion
		}

		/// <summary>
		/// Content of a single markup/markdown or redline
		/// </summary>
		public class Markup
		{
			public MarkupType type {
				get { return _type; }
				set { _type = value; }
			}
			private MarkupType _type;

			/// <summary>
			/// Each nested message stays null when its key is absent from the data, and Serialize
			/// skips it when null.
			/// </summary>
			public MarkupRect rect { get; set; }

			public MarkupFill fill { get; set; }

			public MarkupStroke stroke { get; set; }

			public MarkupText text_data { get; set; }

			public MarkupArrow arrow { get; set; }

			/// <summary>
			/// A public field rather than a property. The readers create the list when it is null
			/// and then append to it.
			/// </summary>
			public List<Vector2> points;

			public bool calloutBorder { get; set; }

			public static Markup Deserialize(Stream stream)
			{
				var instance = new Markup();
				Deserialize(stream, instance);
				return instance;
			}

			public static Markup DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Markup();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Markup DeserializeLength(Stream stream, int length)
			{
				var instance = new Markup();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Markup Deserialize(byte[] buffer)
			{
				var instance = new Markup();
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Markup Deserialize(byte[] buffer, Markup instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			#region Implementation of IMessage<Markup>

			/// <summary>
			/// Resets type to None and makes sure points exists, then dispatches each key until the
			/// stream ends. No BinaryReader is needed because no field here is fixed32.
			/// </summary>
			public static Markup Deserialize(Stream stream, Markup instance)
			{
				instance.type = MarkupType.None;
				if(instance.points == null)
					instance.points = new List<Vector2>();
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							instance.type = (MarkupType)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Message
						case 18:
							// A nested message seen again, or one the instance already holds, is
							// merged into the existing object rather than replaced, as protobuf
							// does for embedded messages.
							if(instance.rect == null)
								instance.rect = MarkupRect.DeserializeLengthDelimited(stream);
							else
								MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
							break;
						//Key 3, Type Message
						case 26:
							if(instance.fill == null)
								instance.fill = MarkupFill.DeserializeLengthDelimited(stream);
							else
								MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
							break;
						//Key 4, Type Message
						case 34:
							if(instance.stroke == null)
								instance.stroke = MarkupStroke.DeserializeLengthDelimited(stream);
							else
								MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
							break;
						//Key 5, Type Message
						case 42:
							if(instance.text_data == null)
								instance.text_data = MarkupText.DeserializeLengthDelimited(stream);
							else
								MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
							break;
						//Key 6, Type Message
						case 50:
							if(instance.arrow == null)
								instance.arrow = MarkupArrow.DeserializeLengthDelimited(stream);
							else
								MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
							break;
						//Key 7, Type Message
						case 58:
							// Key 58 is 7<<3|2, and each occurrence appends one point. Reading
							// into an instance that already has points keeps the old ones in front
							// of the new.
							instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
							break;
						//Key 8, Type Varint
						case 64:
							// Key 64 is 8<<3|0; ReadBool reads the flag as a varint.
							instance.calloutBorder = ProtocolParser.ReadBool(stream);
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}
				return instance;
				
			}

			/// <summary>
			/// Length-delimited form for a markup nested in another message. The type and points
			/// resets run before the prefix is read.
			/// </summary>
			public static Markup DeserializeLengthDelimited(Stream stream, Markup instance)
			{
				instance.type = MarkupType.None;
				if(instance.points == null)
					instance.points = new List<Vector2>();
				// Each nested reader advances this same stream and checks its own limit. This loop
				// rechecks the outer limit before the next key, so a nested span overrunning the
				// outer one ends in "Read past max limit" here.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							instance.type = (MarkupType)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Message
						case 18:
							if(instance.rect == null)
								instance.rect = MarkupRect.DeserializeLengthDelimited(stream);
							else
								MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
							break;
						//Key 3, Type Message
						case 26:
							if(instance.fill == null)
								instance.fill = MarkupFill.DeserializeLengthDelimited(stream);
							else
								MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
							break;
						//Key 4, Type Message
						case 34:
							if(instance.stroke == null)
								instance.stroke = MarkupStroke.DeserializeLengthDelimited(stream);
							else
								MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
							break;
						//Key 5, Type Message
						case 42:
							if(instance.text_data == null)
								instance.text_data = MarkupText.DeserializeLengthDelimited(stream);
							else
								MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
							break;
						//Key 6, Type Message
						case 50:
							if(instance.arrow == null)
								instance.arrow = MarkupArrow.DeserializeLengthDelimited(stream);
							else
								MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
							break;
						//Key 7, Type Message
						case 58:
							instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
							break;
						//Key 8, Type Varint
						case 64:
							instance.calloutBorder = ProtocolParser.ReadBool(stream);
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}
				
				return instance;
			}

			/// <summary>
			/// Caller-sized variant with the same resets and dispatch; the limit counts from the
			/// current Position.
			/// </summary>
			public static Markup DeserializeLength(Stream stream, int length, Markup instance)
			{
				instance.type = MarkupType.None;
				if(instance.points == null)
					instance.points = new List<Vector2>();
				long limit = stream.Position + length;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						//Key 1, Type Varint
						case 8:
							instance.type = (MarkupType)ProtocolParser.ReadUInt64(stream);
							break;
						//Key 2, Type Message
						case 18:
							if(instance.rect == null)
								instance.rect = MarkupRect.DeserializeLengthDelimited(stream);
							else
								MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
							break;
						//Key 3, Type Message
						case 26:
							if(instance.fill == null)
								instance.fill = MarkupFill.DeserializeLengthDelimited(stream);
							else
								MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
							break;
						//Key 4, Type Message
						case 34:
							if(instance.stroke == null)
								instance.stroke = MarkupStroke.DeserializeLengthDelimited(stream);
							else
								MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
							break;
						//Key 5, Type Message
						case 42:
							if(instance.text_data == null)
								instance.text_data = MarkupText.DeserializeLengthDelimited(stream);
							else
								MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
							break;
						//Key 6, Type Message
						case 50:
							if(instance.arrow == null)
								instance.arrow = MarkupArrow.DeserializeLengthDelimited(stream);
							else
								MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
							break;
						//Key 7, Type Message
						case 58:
							instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
							break;
						//Key 8, Type Varint
						case 64:
							instance.calloutBorder = ProtocolParser.ReadBool(stream);
							break;

						default:
							var key1 = ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key1.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key1);
							break;
					}
				}

				return instance;
			}

			/// <summary>
			/// Always writes type and calloutBorder, writes each nested message only when it is
			/// non-null, and writes one entry per point, all without an outer prefix.
			/// </summary>
			public static void Serialize(Stream stream, Markup instance)
			{

				//Key 1, Type Varint
				stream.WriteByte(0x8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
				if(instance.rect != null)
				{
					//Key 2, Type Message
					stream.WriteByte(0x12);
					// Each nested message is serialized into a temporary MemoryStream first,
					// because its byte length must go out as a varint before its content.
					using(var ms1 = new MemoryStream())
					{
						MarkupRect.Serialize(ms1, instance.rect);
						uint msLength = (uint)ms1.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						// GetBuffer exposes the internal buffer, which can be longer than the
						// data, so only msLength bytes are copied. A fill with color 0 and opacity
						// 0.5 is written as 1A 07 followed by its seven bytes.
						stream.Write(ms1.GetBuffer(), 0, (int)msLength);
					}
				}
				if(instance.fill != null)
				{
					//Key 3, Type Message
					stream.WriteByte(0x1A);
					using(var ms2 = new MemoryStream())
					{
						MarkupFill.Serialize(ms2, instance.fill);
						uint msLength = (uint)ms2.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms2.GetBuffer(), 0, (int)msLength);
					}
				}
				if(instance.stroke != null)
				{
					//Key 4, Type Message
					stream.WriteByte(0x22);
					using(var ms3 = new MemoryStream())
					{
						MarkupStroke.Serialize(ms3, instance.stroke);
						uint msLength = (uint)ms3.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms3.GetBuffer(), 0, (int)msLength);
					}
				}
				if(instance.text_data != null)
				{
					//Key 5, Type Message
					stream.WriteByte(0x2A);
					using(var ms4 = new MemoryStream())
					{
						MarkupText.Serialize(ms4, instance.text_data);
						uint msLength = (uint)ms4.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms4.GetBuffer(), 0, (int)msLength);
					}
				}
				if(instance.arrow != null)
				{
					//Key 6, Type Message
					stream.WriteByte(0x32);
					using(var ms5 = new MemoryStream())
					{
						MarkupArrow.Serialize(ms5, instance.arrow);
						uint msLength = (uint)ms5.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms5.GetBuffer(), 0, (int)msLength);
					}
				}
				if(instance.points != null)
				{
					// Points go out as separate 0x3A entries, unpacked and in list order, and the
					// appending reader restores that order. An empty list writes nothing.
					foreach(var item1 in instance.points)
					{
						//Key 7, Type Message
						stream.WriteByte(0x3A);
						using(var ms6 = new MemoryStream())
						{
							Vector2.Serialize(ms6, item1);
							uint msLength = (uint)ms6.Length;
							ProtocolParser.WriteUInt32(stream, msLength);
							stream.Write(ms6.GetBuffer(), 0, (int)msLength);
						}
					}
				}
				//Key 8, Type Varint
				stream.WriteByte(0x40);
				// Key 0x40 is 8<<3|0; the flag is written even when false.
				ProtocolParser.WriteBool(stream, instance.calloutBorder);
			}

			/// <summary>
			/// The array has no outer length prefix. Read it back with Deserialize(byte[]), or with
			/// DeserializeLength given the array length.
			/// </summary>
			public static byte[] SerializeToBytes(Markup instance)
			{
				using(MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			#endregion
		}

		
		public partial class InternalProperties
		{

			/// <summary>
			/// The stored value of BcfViewpointGuid is "BcfViewGuid", which differs from the member
			/// name, so matching must use the constant and not a string built from its name.
			/// </summary>
			public const string BcfGuid = "BcfGuid";

			public const string BcfViewpointGuid = "BcfViewGuid";

			public const string Description = "desc";

			public const string Is360 = "Is360";

			public List<KeyValue> list { get; set; }

			/// <summary>
			/// Each factory overload allocates a fresh InternalProperties, fills it through the
			/// instance-taking overload of the matching read mode, and returns it.
			/// </summary>
			public static InternalProperties Deserialize(Stream stream)
			{
				var instance = new InternalProperties();
				Deserialize(stream, instance);
				return instance;
			}

			public static InternalProperties DeserializeLengthDelimited(Stream stream)
			{
				var instance = new InternalProperties();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static InternalProperties DeserializeLength(Stream stream, int length)
			{
				var instance = new InternalProperties();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Reads the whole buffer as one unprefixed message through a MemoryStream that is
			/// disposed afterwards.
			/// </summary>
			public static InternalProperties Deserialize(byte[] buffer)
			{
				var instance = new InternalProperties();
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Merges into the caller's instance instead of allocating one, and returns that same
			/// instance.
			/// </summary>
			public static InternalProperties Deserialize(byte[] buffer, InternalProperties instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
		}
	}
}
