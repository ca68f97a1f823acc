/*
 * Reads and writes clash results in the protocol-buffer wire format by hand. Each ClashStorageItem
 * is a fixed set of numbered fields, and Compressed is a message holding repeated items (field 1)
 * and repeated strings (field 2). Item serialization writes every field in field order, while the
 * readers accept fields in any order, skip unknown fields and reject field id 0. Nested items are
 * framed by a varint length prefix: Compressed.Serialize builds it by first serializing each item
 * into a scratch MemoryStream, and the length-delimited readers use it to stop at the item's end.
 * The length-bounded readers need a stream whose Position can be read.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
	public partial class SMarker
	{

		public partial class ClashStorage
		{
			public enum CompressMethod
			{
				None = 0,
				Deflate = 1
			}

			/// <summary>
			/// A marker structure compatible with Clash Detective plugin
			/// </summary>
			public partial struct ClashStorageItem
			{
				/// <summary>
				/// Reads a varint length prefix, then fills the fields of the passed struct until
				/// the stream reaches the end of that prefix. Fields absent from the data keep the
				/// value the instance already had, and a field that appears twice keeps its last
				/// value.
				/// </summary>
				public static ClashStorageItem DeserializeLengthDelimited(Stream stream, ref ClashStorageItem instance)
				{
					// The reader is never disposed, so the caller's stream is not closed; it only
					// reads the 4-byte float of field 2.
					BinaryReader br = new BinaryReader(stream);
					long limit = ProtocolParser.ReadUInt32(stream);
					// The limit is absolute: if a length of 37 is read and Position is then 100,
					// reading stops at 137.
					limit += stream.Position;
					while (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new EndOfStreamException();
						switch (keyByte)
						{
							// Single-byte keys are (field << 3) | wire type. 10 is field 1,
							// length-delimited; 21 is field 2, fixed 32-bit; 24 through 120 are
							// fields 3 to 15 as varints.
							case 10:
								Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
								continue;
							case 21:
								instance.distance = br.ReadSingle();
								continue;
							case 24:
								// The varint is read as 64 bits and truncated to int, so a
								// negative value written by Serialize comes back unchanged: -1
								// goes out as a ten-byte all-ones varint and returns as -1.
								instance.isrc0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 32:
								instance.isrc1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 40:
								instance.icategory0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 48:
								instance.icategory1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 56:
								instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 64:
								instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 72:
								instance.ilevel = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 80:
								instance.igrid1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 88:
								instance.igrid2 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 96:
								instance.iauthoring_tool_id0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 104:
								instance.iauthoring_tool_id1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 112:
								instance.iname = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 120:
								instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							// Field numbers above 15 need a key longer than one byte, so ReadKey
							// finishes decoding from this first byte. This is how field 16,
							// written as bytes 128 and 1, is recognised.
							default:
								{
									Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
									switch (key.Field)
									{
										case 0:
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
										case 16:
											// iguid is set only when field 16 arrives with the
											// varint wire type.
											if (key.WireType != Wire.Varint)
												continue;
											instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
											continue;
										default:
											// Unknown fields are skipped according to their wire
											// type, so data carrying extra fields still reads.
											ProtocolParser.SkipKey(stream, key);
											continue;
									}
								}
						}
					}
					// A position past the limit means the last field ran over the prefix boundary,
					// for example a nested center longer than the bytes left.
					if (stream.Position != limit)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Handles fields exactly as the length-delimited reader does, but the byte count
				/// comes from the caller instead of a varint prefix, so the stream must already sit
				/// at the first key.
				/// </summary>
				public static ClashStorageItem DeserializeLength(Stream stream, int length, ref ClashStorageItem instance)
				{
					BinaryReader br = new BinaryReader(stream);
					long limit = stream.Position + length;
					while (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new EndOfStreamException();
						switch (keyByte)
						{
							case 10:
								Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
								continue;
							case 21:
								instance.distance = br.ReadSingle();
								continue;
							case 24:
								instance.isrc0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 32:
								instance.isrc1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 40:
								instance.icategory0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 48:
								instance.icategory1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 56:
								instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 64:
								instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 72:
								instance.ilevel = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 80:
								instance.igrid1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 88:
								instance.igrid2 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 96:
								instance.iauthoring_tool_id0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 104:
								instance.iauthoring_tool_id1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 112:
								instance.iname = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 120:
								instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								{
									Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
									switch (key.Field)
									{
										case 0:
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
										case 16:
											if (key.WireType != Wire.Varint)
												continue;
											instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
											continue;
										default:
											ProtocolParser.SkipKey(stream, key);
											continue;
									}
								}
						}
					}
					if (stream.Position != limit)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Writes all sixteen fields in field order, zero values included, with no length
				/// prefix of its own; a caller that nests an item adds that prefix.
				/// </summary>
				public static void Serialize(Stream stream, ClashStorageItem instance)
				{
					BinaryWriter bw = new BinaryWriter(stream);
					stream.WriteByte(10);
					// The center goes into a scratch buffer first so its length is known before it
					// is written as the varint prefix.
					using (MemoryStream ms_for_center = new MemoryStream())
					{
						Vector3Serializer.Serialize(ms_for_center, instance.center);
						uint length_for_center = (uint)ms_for_center.Length;
						ProtocolParser.WriteUInt32(stream, length_for_center);
						// GetBuffer returns the internal array, which can be longer than the data,
						// so only length_for_center bytes are copied.
						stream.Write(ms_for_center.GetBuffer(), 0, (int)length_for_center);
					}
					stream.WriteByte(21);
					// BinaryWriter writes the float as 4 little-endian bytes, which matches the
					// fixed 32-bit wire type announced by key 21.
					bw.Write(instance.distance);
					stream.WriteByte(24);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.isrc0);
					stream.WriteByte(32);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.isrc1);
					stream.WriteByte(40);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.icategory0);
					stream.WriteByte(48);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.icategory1);
					stream.WriteByte(56);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline0);
					stream.WriteByte(64);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline1);
					stream.WriteByte(72);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.ilevel);
					stream.WriteByte(80);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.igrid1);
					stream.WriteByte(88);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.igrid2);
					stream.WriteByte(96);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.iauthoring_tool_id0);
					stream.WriteByte(104);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.iauthoring_tool_id1);
					stream.WriteByte(112);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.iname);
					stream.WriteByte(120);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
					// Bytes 128 and 1 are the two-byte varint key for field 16 with the varint
					// wire type (16 << 3 = 128).
					stream.Write(new byte[2]
					{
						(byte) 128,
						(byte) 1
					}, 0, 2);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.iguid);
				}

				/// <summary>
				/// ToArray copies only the bytes written, unlike GetBuffer.
				/// </summary>
				public static byte[] SerializeToBytes(ClashStorageItem instance)
				{
					using (MemoryStream stream = new MemoryStream())
					{
						Serialize(stream, instance);
						return stream.ToArray();
					}
				}
			}
			/// <summary>
			/// A list of <see cref="ClashStorageItem"/> with associated navisworks strings
			/// </summary>
			public class Compressed
			{
				/// <summary>
				/// A collection of clash results
				/// </summary>
				public List<ClashStorageItem> items;

				private List<string> _strings;

				/// <summary>
				/// String index into <see cref="ClashStorageItem"/>
				/// </summary>
				public List<string> strings
				{
					get
					{
						return _strings;
					}
					set
					{
						_strings = value;
					}
				}

				/// <summary>
				/// Reads until the stream ends, with no length limit, so the stream must hold this
				/// message and nothing after it.
				/// </summary>
				public static Compressed Deserialize(Stream stream)
				{
					Compressed instance = new Compressed();
					Deserialize(stream, instance);
					return instance;
				}

				public static Compressed DeserializeLengthDelimited(Stream stream)
				{
					Compressed instance = new Compressed();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static Compressed DeserializeLength(Stream stream, int length)
				{
					Compressed instance = new Compressed();
					DeserializeLength(stream, length, instance);
					return instance;
				}

				public static Compressed Deserialize(byte[] buffer)
				{
					Compressed instance = new Compressed();
					using (MemoryStream ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static Compressed Deserialize(byte[] buffer, Compressed instance)
				{
					using (MemoryStream ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				/// <summary>
				/// Lists already present are kept and read entries are appended to them, so an
				/// instance that already has data is extended, not replaced. The loop ends only
				/// when ReadByte returns -1, which here is the normal end and not an error.
				/// </summary>
				public static Compressed Deserialize(Stream stream, Compressed instance)
				{
					if (instance.items == null)
						instance.items = new List<ClashStorageItem>();
					if (instance.strings == null)
						instance.strings = new List<string>();
					while (true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;
						switch (keyByte)
						{
							// Key 10 is field 1, one length-prefixed item per occurrence; key 18
							// is field 2, one length-prefixed UTF-8 string per occurrence.
							case 10:
								instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
								continue;
							case 18:
								instance.strings.Add(ProtocolParser.ReadString(stream));
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									default:
										ProtocolParser.SkipKey(stream, key);
										continue;
								}
						}
					}
					return instance;
				}

				/// <summary>
				/// Works like the unbounded reader but stops at the varint length prefix. Running
				/// out of bytes before that limit throws instead of ending quietly.
				/// </summary>
				public static Compressed DeserializeLengthDelimited(Stream stream, Compressed instance)
				{
					if (instance.items == null)
						instance.items = new List<ClashStorageItem>();
					if (instance.strings == null)
						instance.strings = new List<string>();
					long limit = ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new EndOfStreamException();
						switch (keyByte)
						{
							case 10:
								instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
								continue;
							case 18:
								instance.strings.Add(ProtocolParser.ReadString(stream));
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									default:
										ProtocolParser.SkipKey(stream, key);
										continue;
								}
						}
					}
					if (stream.Position != limit)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Same as the length-delimited reader, except that the caller supplies the byte
				/// count and the stream must already sit at the first key.
				/// </summary>
				public static Compressed DeserializeLength(Stream stream, int length, Compressed instance)
				{
					if (instance.items == null)
						instance.items = new List<ClashStorageItem>();
					if (instance.strings == null)
						instance.strings = new List<string>();
					long limit = stream.Position + length;
					while (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new EndOfStreamException();
						switch (keyByte)
						{
							case 10:
								instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
								continue;
							case 18:
								instance.strings.Add(ProtocolParser.ReadString(stream));
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									default:
										ProtocolParser.SkipKey(stream, key);
										continue;
								}
						}
					}
					if (stream.Position != limit)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Writes items before strings with no outer length prefix. A null list writes
				/// nothing, so reading the bytes back gives an empty list, not null.
				/// </summary>
				public static void Serialize(Stream stream, Compressed instance)
				{
					if (instance.items != null)
					{
						foreach (ClashStorageItem compressItem in instance.items)
						{
							stream.WriteByte(10);
							using (MemoryStream ms_for_items = new MemoryStream())
							{
								ClashStorageItem.Serialize(ms_for_items, compressItem);
								// Each item is measured in its own scratch buffer so its length
								// can precede it, which lets
								// ClashStorageItem.DeserializeLengthDelimited find the item's end.
								uint length_for_items = (uint)ms_for_items.Length;
								ProtocolParser.WriteUInt32(stream, length_for_items);
								stream.Write(ms_for_items.GetBuffer(), 0, (int)length_for_items);
							}
						}
					}
					if (instance.strings != null)
					{
						foreach (string @string in instance.strings)
						{
							stream.WriteByte(18);
							// WriteBytes puts the UTF-8 byte count before the bytes, so the prefix
							// counts bytes, not characters: "é" has a prefix of 2.
							ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(@string));
						}
					}
				}

				public static byte[] SerializeToBytes(Compressed instance)
				{
					using (MemoryStream stream = new MemoryStream())
					{
						Serialize(stream, instance);
						return stream.ToArray();
					}
				}
			}
		}
	}
}
