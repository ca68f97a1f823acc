/*
 * Reads and writes protocol buffer messages for selection items, lists of selection items, single
 * clash results and clash groups, using the SilentOrbit ProtocolParser helpers for varints, keys
 * and strings. Readers come in three shapes: Deserialize reads until the stream ends,
 * DeserializeLengthDelimited first reads a varint byte count, and DeserializeLength takes the
 * count as an argument. The bounded shapes rely on the stream's Position. Nested messages are read
 * through their own length-delimited readers. They are written by first encoding them into a
 * scratch MemoryStream, so their length can go ahead of them. Reading into an existing instance
 * overwrites scalar fields and appends to lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		public partial class SelectionStorage
		{
			public partial class SelectionItem
			{
				/// <summary>
				/// Reads fields until ReadByte returns -1, so the message must fill the rest of the
				/// stream. An item embedded in a larger stream needs one of the length-bounded
				/// readers instead. Fields missing from the input leave the instance's current
				/// values as they were, and a field that appears twice keeps the later value.
				/// </summary>
				public static vim.SMarker.SelectionStorage.SelectionItem Deserialize(System.IO.Stream stream, vim.SMarker.SelectionStorage.SelectionItem instance)
				{
					while(true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;
					
						// Single-byte keys are matched directly. A protobuf key is (field << 3) |
						// wire type, so 10 is field 1 as a length-delimited string and 16 is field
						// 2 as a varint. Any other byte goes to ReadKey, which can read the rest
						// of a multi-byte key.
						switch (keyByte)
						{
							case 10:
								instance.authoring_tool_id = ProtocolParser.ReadString(stream);
								continue;
							case 16:
								// The varint is read as an unsigned 64-bit value and cast back,
								// which reverses the (ulong) cast in Serialize. A stored -5 goes
								// on the wire as 18446744073709551611 and comes back as -5.
								instance.unique_evvirel_id = (System.Int64)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
							{
								// Field 0 cannot appear in a valid key, so it is treated as a
								// corrupt stream. Every other unmatched field is skipped according
								// to its wire type, so input that carries extra fields still
								// loads.
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0U)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					
					return instance;
				}
				
				/// <summary>
				/// Reads a varint byte count and turns it into an absolute end offset. For example,
				/// a count of 12 read when Position is 40 gives an end of 52. Reaching end of
				/// stream before that offset throws EndOfStreamException, and a field whose value
				/// runs past the end leaves Position beyond it, which fails the final check.
				/// </summary>
				public static vim.SMarker.SelectionStorage.SelectionItem DeserializeLengthDelimited(System.IO.Stream stream, vim.SMarker.SelectionStorage.SelectionItem instance)
				{
					long length = (long)ProtocolParser.ReadUInt32(stream);
					length += stream.Position;
					while(stream.Position < length)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();
						
						switch (keyByte)
						{
							case 10:
								instance.authoring_tool_id = ProtocolParser.ReadString(stream);
								continue;
							case 16:
								instance.unique_evvirel_id = (System.Int64)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0U)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					
					// Position lands exactly on the end only if the last field finished at the
					// boundary. Any other position means the length prefix and the field data
					// disagree.
					if(stream.Position != length)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}
				
				/// <summary>
				/// Runs the same bounded loop as DeserializeLengthDelimited, but the caller gives
				/// the byte count, so no prefix is read. The limit is measured from the Position at
				/// entry.
				/// </summary>
				public static vim.SMarker.SelectionStorage.SelectionItem DeserializeLength(System.IO.Stream stream, int length, vim.SMarker.SelectionStorage.SelectionItem instance)
				{
					long limit = stream.Position + length;
					while(stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();
						
						switch (keyByte)
						{
							case 10:
								instance.authoring_tool_id = ProtocolParser.ReadString(stream);
								continue;
							case 16:
								instance.unique_evvirel_id = (System.Int64)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0U)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					
					if(stream.Position != limit)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}
	
				/// <summary>
				/// A null authoring_tool_id is left out and reads back as null, while an empty
				/// string is written with length zero. unique_evvirel_id is always written, even
				/// when it is zero.
				/// </summary>
				public static void Serialize(System.IO.Stream stream, vim.SMarker.SelectionStorage.SelectionItem instance)
				{
					if(instance.authoring_tool_id != null)
					{
						stream.WriteByte(10);
						// WriteBytes writes the varint byte length before the UTF-8 bytes, which
						// is the layout ReadString reads back.
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.authoring_tool_id));
					}
					
					stream.WriteByte(16);
					// The cast sign-extends a negative id, so it takes the full ten varint bytes.
					ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
				}
				
				/// <summary>
				/// Encodes into a new MemoryStream and returns only the bytes written, because
				/// ToArray, unlike GetBuffer, leaves out spare capacity.
				/// </summary>
				public static byte[] SerializeToBytes(vim.SMarker.SelectionStorage.SelectionItem instance)
				{
					using (var ms = new MemoryStream())
					{
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}
		
			/// <summary>
			/// Holds a repeated list of SelectionItem messages stored as field 1. Each item is
			/// encoded as its own length-delimited sub-message.
			/// </summary>
			public class Compressed
			{
	
				/// <summary>
				/// Null on a new instance. Each reader creates the list when needed, and Serialize
				/// writes nothing for a null list, so a null list and an empty list both encode to
				/// zero bytes.
				/// </summary>
				public System.Collections.Generic.List<vim.SMarker.SelectionStorage.SelectionItem> items {
					get;
					set;
				}
				/// <summary>
				/// These convenience overloads either create a new instance or wrap a byte array in
				/// a MemoryStream, then forward to the stream reader. The buffer overloads dispose
				/// their stream before returning.
				/// </summary>
				public static vim.SMarker.SelectionStorage.Compressed Deserialize(System.IO.Stream stream)
				{
					vim.SMarker.SelectionStorage.Compressed instance = new vim.SMarker.SelectionStorage.Compressed();
					Deserialize(stream, instance);
					return instance;
				}
				
				public static vim.SMarker.SelectionStorage.Compressed Deserialize(byte[] buffer)
				{
					vim.SMarker.SelectionStorage.Compressed instance = new vim.SMarker.SelectionStorage.Compressed();
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}
				
				/// <summary>
				/// Passing an existing instance merges into it: items already in its list stay, and
				/// the decoded items are appended after them.
				/// </summary>
				public static vim.SMarker.SelectionStorage.Compressed Deserialize(byte[] buffer, vim.SMarker.SelectionStorage.Compressed instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}
				
				public static vim.SMarker.SelectionStorage.Compressed Deserialize(System.IO.Stream stream, vim.SMarker.SelectionStorage.Compressed instance)
				{
					// The list is created only when it is missing, so merging into an instance
					// that already has items keeps those items.
					if(instance.items == null)
						instance.items = new System.Collections.Generic.List<vim.SMarker.SelectionStorage.SelectionItem>();
					
					while(true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;
					
						switch (keyByte)
						{
							case 10:
								{
								// Each key byte 10 starts one element, and the element's own
								// varint length limits how much of the stream the nested reader
								// takes. A list of three items therefore appears as three separate
								// field-1 entries.
								instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
								continue;
								}
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0U)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					
					return instance;
				}
				
				public static vim.SMarker.SelectionStorage.Compressed DeserializeLengthDelimited(System.IO.Stream stream)
				{
					vim.SMarker.SelectionStorage.Compressed instance = new vim.SMarker.SelectionStorage.Compressed();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}
				/// <summary>
				/// Runs the same loop as the stream reader, bounded by a varint length prefix read
				/// after the list is prepared. The nested items carry their own inner prefixes, and
				/// the outer and inner lengths must agree for the final Position check to pass.
				/// </summary>
				public static vim.SMarker.SelectionStorage.Compressed DeserializeLengthDelimited(System.IO.Stream stream, vim.SMarker.SelectionStorage.Compressed instance)
				{
					if(instance.items == null)
						instance.items = new System.Collections.Generic.List<vim.SMarker.SelectionStorage.SelectionItem>();
					long length = (long)ProtocolParser.ReadUInt32(stream);
					length += stream.Position;
					while(stream.Position < length)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();
						
						switch (keyByte)
						{
							case 10:
								{
								instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
								continue;
								}
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0U)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					
					if(stream.Position != length)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}
				
				public static vim.SMarker.SelectionStorage.Compressed DeserializeLength(System.IO.Stream stream, int length)
				{
					vim.SMarker.SelectionStorage.Compressed instance = new vim.SMarker.SelectionStorage.Compressed();
					DeserializeLength(stream, length, instance);
					return instance;
				}
				/// <summary>
				/// Reads at most length bytes from the current Position without reading a prefix. A
				/// length of 0 skips the loop, so only the list initialisation takes effect.
				/// </summary>
				public static vim.SMarker.SelectionStorage.Compressed DeserializeLength(System.IO.Stream stream, int length, vim.SMarker.SelectionStorage.Compressed instance)
				{
					if(instance.items == null)
						instance.items = new System.Collections.Generic.List<vim.SMarker.SelectionStorage.SelectionItem>();
					long limit = stream.Position + length;
					while(stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();
						
						switch (keyByte)
						{
							case 10:
								{
								instance.items.Add(vim.SMarker.SelectionStorage.SelectionItem.DeserializeLengthDelimited(stream));
								continue;
								}
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0U)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					
					if(stream.Position != limit)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}
	
				/// <summary>
				/// Each element is encoded into a scratch MemoryStream first, because its varint
				/// length has to be written before its bytes and is only known once the element is
				/// encoded.
				/// </summary>
				public static void Serialize(System.IO.Stream stream, vim.SMarker.SelectionStorage.Compressed instance)
				{
					if(instance.items != null)
					{
						foreach(var element in instance.items)
						{
							stream.WriteByte(10);
							using (var ms3 = new MemoryStream())
							{
								vim.SMarker.SelectionStorage.SelectionItem.Serialize(ms3, element);
								uint length = (uint)ms3.Length;
								ProtocolParser.WriteUInt32(stream, length);
								// GetBuffer returns the internal array, which can be longer than
								// the data, so the write is limited to ms3.Length bytes. This
								// avoids the extra copy that ToArray would make.
								stream.Write(ms3.GetBuffer(), 0, (int)length);
							}
						}
					}
				}
				
				public static byte[] SerializeToBytes(vim.SMarker.SelectionStorage.Compressed instance)
				{
					using (var ms = new MemoryStream())
					{
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}
			public enum CompressMethod
			{
				None = 0,
				Deflate = 1,
				
			}
		
		}
		/// <summary>
		/// Value type holding one clash result. Because it is a struct, the readers take it by ref,
		/// so decoded fields land in the caller's variable and not in a copy. Field 14 has no
		/// handler and is skipped if present. Fields 16 and 17 need two-byte keys.
		/// </summary>
		public struct ClashItem
		{
			/// <summary>
			/// Declared as a field, not a property, so it can be passed by ref to Vector3Serializer
			/// and filled in place.
			/// </summary>
			public vim.Vector3 center;
			public float distance
			{
				get;
				set;
			}
			public System.String src0
			{
				get;
				set;
			}
			public System.String src1
			{
				get;
				set;
			}
			public System.String category0
			{
				get;
				set;
			}
			public System.String category1
			{
				get;
				set;
			}
			public System.Int32 discipline0
			{
				get;
				set;
			}
			public System.Int32 discipline1
			{
				get;
				set;
			}
			public System.String level
			{
				get;
				set;
			}
			public System.String grid1
			{
				get;
				set;
			}
			public System.String grid2
			{
				get;
				set;
			}
			public System.String authoring_tool_id0
			{
				get;
				set;
			}
			public System.String authoring_tool_id1
			{
				get;
				set;
			}
			public System.String name
			{
				get;
				set;
			}
			public System.Int32 navisworks_status
			{
				get;
				set;
			}
			public System.String guid
			{
				get;
				set;
			}
			/// <summary>
			/// These overloads start from default(ClashItem), so fields missing from the input read
			/// back as 0, 0f or null.
			/// </summary>
			public static vim.SMarker.ClashItem Deserialize(System.IO.Stream stream)
			{
				vim.SMarker.ClashItem instance = new vim.SMarker.ClashItem();
				Deserialize(stream, ref instance);
				return instance;
			}
			
			public static vim.SMarker.ClashItem Deserialize(byte[] buffer)
			{
				vim.SMarker.ClashItem instance = new vim.SMarker.ClashItem();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
			
			/// <summary>
			/// The instance is filled through ref and also returned, so the caller's variable and
			/// the return value hold the same data.
			/// </summary>
			public static vim.SMarker.ClashItem Deserialize(byte[] buffer, ref vim.SMarker.ClashItem instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
			
			public static vim.SMarker.ClashItem Deserialize(System.IO.Stream stream, ref vim.SMarker.ClashItem instance)
			{
				// BinaryReader is used only for the fixed32 distance, which it reads as a
				// little-endian float. It is not disposed, because disposing it would close the
				// caller's stream.
				BinaryReader br = new BinaryReader(stream);
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					
					// Keys 10 to 122 fit in one byte because their field numbers are 1 to 15. For
					// example, 21 is field 2 with wire type 5 (fixed 32 bits), and 122 is field
					// 15, length-delimited.
					switch (keyByte)
					{
						case 10:
							{
							// The nested Vector3 is read through its own length prefix straight
							// into instance.center.
							vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
							}
						case 21:
							instance.distance = br.ReadSingle();
							continue;
						case 26:
							instance.src0 = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.src1 = ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.category0 = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							instance.category1 = ProtocolParser.ReadString(stream);
							continue;
						case 56:
							// Disciplines travel as 64-bit varints, and casting to Int32 keeps the
							// low 32 bits. A stored -1, written as 0xFFFFFFFFFFFFFFFF, therefore
							// reads back as -1.
							instance.discipline0 = (System.Int32)ProtocolParser.ReadUInt64(stream);
							continue;
						case 64:
							instance.discipline1 = (System.Int32)ProtocolParser.ReadUInt64(stream);
							continue;
						case 74:
							instance.level = ProtocolParser.ReadString(stream);
							continue;
						case 82:
							instance.grid1 = ProtocolParser.ReadString(stream);
							continue;
						case 90:
							instance.grid2 = ProtocolParser.ReadString(stream);
							continue;
						case 98:
							instance.authoring_tool_id0 = ProtocolParser.ReadString(stream);
							continue;
						case 106:
							instance.authoring_tool_id1 = ProtocolParser.ReadString(stream);
							continue;
						case 122:
							instance.name = ProtocolParser.ReadString(stream);
							continue;
						default:
						{
							// Keys for field numbers 16 and above need a second varint byte, so
							// they arrive here. ReadKey combines the bytes, then the field number
							// and wire type are checked before the value is read.
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								// Field 16 is accepted only as a varint and field 17 only as
								// length-delimited.
								case 16:
									if(key.WireType != Wire.Varint)
										break;
									instance.navisworks_status = (System.Int32)ProtocolParser.ReadUInt64(stream);
									continue;
								case 17:
									if(key.WireType != Wire.LengthDelimited)
										break;
									instance.guid = ProtocolParser.ReadString(stream);
									continue;
								// Unknown fields are skipped according to their wire type, so the
								// fields that follow still line up.
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							continue;
						}
					}
				}
				
				return instance;
			}
			
			public static vim.SMarker.ClashItem DeserializeLengthDelimited(System.IO.Stream stream)
			{
				vim.SMarker.ClashItem instance = new vim.SMarker.ClashItem();
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}
			/// <summary>
			/// Bounded reader used when a ClashItem is nested in a Clash. The end offset is the
			/// varint length plus the Position after that length is read. Each field is decoded the
			/// same way as in Deserialize.
			/// </summary>
			public static vim.SMarker.ClashItem DeserializeLengthDelimited(System.IO.Stream stream, ref vim.SMarker.ClashItem instance)
			{
				BinaryReader br = new BinaryReader(stream);
				long length = (long)ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while(stream.Position < length)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							{
							vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
							}
						case 21:
							instance.distance = br.ReadSingle();
							continue;
						case 26:
							instance.src0 = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.src1 = ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.category0 = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							instance.category1 = ProtocolParser.ReadString(stream);
							continue;
						case 56:
							instance.discipline0 = (System.Int32)ProtocolParser.ReadUInt64(stream);
							continue;
						case 64:
							instance.discipline1 = (System.Int32)ProtocolParser.ReadUInt64(stream);
							continue;
						case 74:
							instance.level = ProtocolParser.ReadString(stream);
							continue;
						case 82:
							instance.grid1 = ProtocolParser.ReadString(stream);
							continue;
						case 90:
							instance.grid2 = ProtocolParser.ReadString(stream);
							continue;
						case 98:
							instance.authoring_tool_id0 = ProtocolParser.ReadString(stream);
							continue;
						case 106:
							instance.authoring_tool_id1 = ProtocolParser.ReadString(stream);
							continue;
						case 122:
							instance.name = ProtocolParser.ReadString(stream);
							continue;
						default:
						{
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								case 16:
									if(key.WireType != Wire.Varint)
										break;
									instance.navisworks_status = (System.Int32)ProtocolParser.ReadUInt64(stream);
									continue;
								case 17:
									if(key.WireType != Wire.LengthDelimited)
										break;
									instance.guid = ProtocolParser.ReadString(stream);
									continue;
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							continue;
						}
					}
				}
				
				if(stream.Position != length)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			public static vim.SMarker.ClashItem DeserializeLength(System.IO.Stream stream, int length)
			{
				vim.SMarker.ClashItem instance = new vim.SMarker.ClashItem();
				DeserializeLength(stream, length, ref instance);
				return instance;
			}
			/// <summary>
			/// Reads exactly length bytes from the current Position without reading a prefix. A
			/// length of 0 skips the loop and returns the instance unchanged.
			/// </summary>
			public static vim.SMarker.ClashItem DeserializeLength(System.IO.Stream stream, int length, ref vim.SMarker.ClashItem instance)
			{
				BinaryReader br = new BinaryReader(stream);
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							{
							vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
							}
						case 21:
							instance.distance = br.ReadSingle();
							continue;
						case 26:
							instance.src0 = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.src1 = ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.category0 = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							instance.category1 = ProtocolParser.ReadString(stream);
							continue;
						case 56:
							instance.discipline0 = (System.Int32)ProtocolParser.ReadUInt64(stream);
							continue;
						case 64:
							instance.discipline1 = (System.Int32)ProtocolParser.ReadUInt64(stream);
							continue;
						case 74:
							instance.level = ProtocolParser.ReadString(stream);
							continue;
						case 82:
							instance.grid1 = ProtocolParser.ReadString(stream);
							continue;
						case 90:
							instance.grid2 = ProtocolParser.ReadString(stream);
							continue;
						case 98:
							instance.authoring_tool_id0 = ProtocolParser.ReadString(stream);
							continue;
						case 106:
							instance.authoring_tool_id1 = ProtocolParser.ReadString(stream);
							continue;
						case 122:
							instance.name = ProtocolParser.ReadString(stream);
							continue;
						default:
						{
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								case 16:
									if(key.WireType != Wire.Varint)
										break;
									instance.navisworks_status = (System.Int32)ProtocolParser.ReadUInt64(stream);
									continue;
								case 17:
									if(key.WireType != Wire.LengthDelimited)
										break;
									instance.guid = ProtocolParser.ReadString(stream);
									continue;
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							continue;
						}
					}
				}
				
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
	
			/// <summary>
			/// center, distance, both disciplines and navisworks_status are always written, even at
			/// their default values, while string fields are written only when non-null. Fields go
			/// out in field-number order from 1 to 17, with 14 absent.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, vim.SMarker.ClashItem instance)
			{
				// Writes distance as four little-endian bytes to match fixed32 key 21. Like the
				// reader, the writer is left undisposed so the caller's stream stays open.
				BinaryWriter bw = new BinaryWriter(stream);
				stream.WriteByte(10);
				// The Vector3 is encoded into a scratch stream so its byte length can be written
				// ahead of it.
				using (var ms1 = new MemoryStream())
				{
					vim.Vector3Serializer.Serialize(ms1, instance.center);
					uint length1 = (uint)ms1.Length;
					ProtocolParser.WriteUInt32(stream, length1);
					stream.Write(ms1.GetBuffer(), 0, (int)length1);
				}
				
				stream.WriteByte(21);
				bw.Write(instance.distance);
				if(instance.src0 != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.src0));
				}
				
				if(instance.src1 != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.src1));
				}
				
				if(instance.category0 != null)
				{
					stream.WriteByte(42);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.category0));
				}
				
				if(instance.category1 != null)
				{
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.category1));
				}
				
				stream.WriteByte(56);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline0);
				stream.WriteByte(64);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline1);
				if(instance.level != null)
				{
					stream.WriteByte(74);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.level));
				}
				
				if(instance.grid1 != null)
				{
					stream.WriteByte(82);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.grid1));
				}
				
				if(instance.grid2 != null)
				{
					stream.WriteByte(90);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.grid2));
				}
				
				if(instance.authoring_tool_id0 != null)
				{
					stream.WriteByte(98);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.authoring_tool_id0));
				}
				
				if(instance.authoring_tool_id1 != null)
				{
					stream.WriteByte(106);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.authoring_tool_id1));
				}
				
				if(instance.name != null)
				{
					stream.WriteByte(122);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
				}
				
				// Field 16 needs a two-byte key: (16 << 3) | 0 = 128, which as a varint is 0x80
				// 0x01, written here as the bytes 128 and 1.
				stream.Write(new byte[]{ 128, 1}, 0, 2);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
				if(instance.guid != null)
				{
					// Field 17 with wire type 2 gives (17 << 3) | 2 = 138, which as a varint is
					// the bytes 138 and 1.
					stream.Write(new byte[]{ 138, 1}, 0, 2);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
				}
				
			}
			
			/// <summary>
			/// The struct is passed by value, so serializing works on a copy and leaves the
			/// caller's value untouched.
			/// </summary>
			public static byte[] SerializeToBytes(vim.SMarker.ClashItem instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		public partial class Clash
		{
	
			public System.String name {
				get;
				set;
			}
			public System.String test {
				get;
				set;
			}
			public System.String group {
				get;
				set;
			}

			/// <summary>
			/// A public field, not a property. It stays null until a reader creates it, and each
			/// decoded ClashItem is appended as a copy of the struct.
			/// </summary>
			public System.Collections.Generic.List<vim.SMarker.ClashItem> items;
			public System.String guid {
				get;
				set;
			}
			public System.String test_guid {
				get;
				set;
			}
			public System.Int32 navisworks_status {
				get;
				set;
			}
			public System.Int32 version {
				get;
				set;
			}
			public System.String assigned {
				get;
				set;
			}
			/// <summary>
			/// These factory overloads create an empty Clash and delegate to the matching instance
			/// reader.
			/// </summary>
			public static vim.SMarker.Clash Deserialize(System.IO.Stream stream)
			{
				vim.SMarker.Clash instance = new vim.SMarker.Clash();
				Deserialize(stream, instance);
				return instance;
			}
			
			public static vim.SMarker.Clash DeserializeLengthDelimited(System.IO.Stream stream)
			{
				vim.SMarker.Clash instance = new vim.SMarker.Clash();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static vim.SMarker.Clash DeserializeLength(System.IO.Stream stream, int length)
			{
				vim.SMarker.Clash instance = new vim.SMarker.Clash();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			public static vim.SMarker.Clash Deserialize(byte[] buffer)
			{
				vim.SMarker.Clash instance = new vim.SMarker.Clash();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static vim.SMarker.Clash Deserialize(byte[] buffer, vim.SMarker.Clash instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// Reads top-level Clash fields until end of stream. Items are appended to any existing
			/// list, while scalar fields keep the last value seen.
			/// </summary>
			public static vim.SMarker.Clash Deserialize(System.IO.Stream stream, vim.SMarker.Clash instance)
			{
				if(instance.items == null)
					instance.items = new System.Collections.Generic.List<vim.SMarker.ClashItem>();
				
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					
					switch (keyByte)
					{
						case 10:
							instance.name = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.test = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.group = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							{
							// Key 34 is field 4, length-delimited. Each occurrence is one
							// ClashItem read through its own length prefix, so a clash with n
							// items carries n such entries.
							instance.items.Add(vim.SMarker.ClashItem.DeserializeLengthDelimited(stream));
							continue;
							}
						case 42:
							instance.guid = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							instance.test_guid = ProtocolParser.ReadString(stream);
							continue;
						case 56:
							// Status and version are varints narrowed to Int32, keeping the low 32
							// bits just as the ClashItem disciplines do.
							instance.navisworks_status = (System.Int32)ProtocolParser.ReadUInt64(stream);
							continue;
						case 64:
							instance.version = (System.Int32)ProtocolParser.ReadUInt64(stream);
							continue;
						case 74:
							instance.assigned = ProtocolParser.ReadString(stream);
							continue;
						default:
						{
							// Any other field, including one with a multi-byte key, is skipped by
							// wire type. Only field 0 is rejected.
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0U)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				
				return instance;
			}
		}
	}
}
