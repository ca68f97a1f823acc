/*
 * Converts clash records between two protocol-buffers forms. Clash holds a clash's text fields
 * directly. ClashStorage replaces every string with an integer index into one shared string table,
 * and can Deflate-pack its items and table together. The ClashStorage(Clash) constructor builds
 * that table from a Clash, and GetClash reverses the mapping. Each type has hand-written readers
 * that dispatch on single key bytes and writers that emit the same keys. A ClashStorage read from
 * a stream must go through GetClash, which unpacks the compressed form first, before its items and
 * strings are usable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		// Description of the intersection.
		public partial class Clash {
			/// <summary>
			/// Reads a Clash preceded by a varint byte count, filling the caller's instance. Fields
			/// that are absent keep their current values, and items are appended to any list the
			/// instance already has.
			/// </summary>
			public static Clash DeserializeLengthDelimited(Stream stream, Clash instance) {
				if (instance.items == null) instance.items = new List<ClashItem>();
				// The length prefix is relative, so it becomes an absolute end position. For
				// example, prefix 40 read at position 100 gives limit 140.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true) {
					// Reading must end exactly on the limit. A nested read that overshoots it
					// means the framing is corrupt, so this throws.
					if (stream.Position >= limit) {
						if (stream.Position == limit) break;
						throw new InvalidOperationException("Read past max limit");
					}
					// Each case byte is a protobuf key, (field << 3) | wire type. For example, 10
					// is field 1 with wire type 2 (length-delimited), and 56 is field 7 with wire
					// type 0 (varint).
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();
					switch (keyByte) {
						case 10:
							instance.name = ProtocolParser.ReadString(stream);
							break;
						case 18:
							instance.test = ProtocolParser.ReadString(stream);
							break;
						case 26:
							instance.group = ProtocolParser.ReadString(stream);
							break;
						// Field 4 repeats: each occurrence is one length-prefixed ClashItem
						// appended to items.
						case 34:
							instance.items.Add(ClashItem.DeserializeLengthDelimited(stream));
							break;
						case 42:
							instance.guid = ProtocolParser.ReadString(stream);
							break;
						case 50:
							instance.test_guid = ProtocolParser.ReadString(stream);
							break;
						case 56:
							// Varints are read as 64-bit values and truncated to int. A negative
							// int written as a sign-extended ulong therefore comes back unchanged.
							instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 64:
							instance.version = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 74:
							instance.assigned = ProtocolParser.ReadString(stream);
							break;
						default: {
							// Keys that do not fit the single-byte cases, such as unknown fields
							// or multi-byte keys, are decoded fully here and their payload is
							// skipped.
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			/// <summary>
			/// Same parsing as DeserializeLengthDelimited, except the caller supplies the byte
			/// count instead of reading it from the stream.
			/// </summary>
			public static Clash DeserializeLength(Stream stream, int length, Clash instance) {
				if (instance.items == null) instance.items = new List<ClashItem>();
				long limit = stream.Position + length;
				while (true) {
					if (stream.Position >= limit) {
						if (stream.Position == limit) break;
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();
					switch (keyByte) {
						case 10:
							instance.name = ProtocolParser.ReadString(stream);
							break;
						case 18:
							instance.test = ProtocolParser.ReadString(stream);
							break;
						case 26:
							instance.group = ProtocolParser.ReadString(stream);
							break;
						case 34:
							instance.items.Add(ClashItem.DeserializeLengthDelimited(stream));
							break;
						case 42:
							instance.guid = ProtocolParser.ReadString(stream);
							break;
						case 50:
							instance.test_guid = ProtocolParser.ReadString(stream);
							break;
						case 56:
							instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 64:
							instance.version = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 74:
							instance.assigned = ProtocolParser.ReadString(stream);
							break;
						default: {
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			/// <summary>
			/// Writes fields in ascending field order. Null strings are omitted entirely, while the
			/// two int fields are always written, even when zero.
			/// </summary>
			public static void Serialize(Stream stream, Clash instance) {
				if (instance.name != null) {
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
				}
				if (instance.test != null) {
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.test));
				}
				if (instance.group != null) {
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.group));
				}
				if (instance.items != null) {
					foreach (var item in instance.items) {
						stream.WriteByte(34);
						// Each item is serialized into a scratch buffer first, because its length
						// prefix must be written before its bytes.
						using (var buffer = new MemoryStream()) {
							ClashItem.Serialize(buffer, item);
							uint length = (uint)buffer.Length;
							ProtocolParser.WriteUInt32(stream, length);
							// GetBuffer returns the underlying array, which may be larger than the
							// data written, so only the first length bytes are copied.
							stream.Write(buffer.GetBuffer(), 0, (int)length);
						}
					}
				}
				if (instance.guid != null) {
					stream.WriteByte(42);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
				}
				if (instance.test_guid != null) {
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.test_guid));
				}
				stream.WriteByte(56);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
				stream.WriteByte(64);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
				if (instance.assigned != null) {
					stream.WriteByte(74);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.assigned));
				}
			}

			/// <summary>
			/// Produces the unprefixed message bytes. The length-delimited readers above expect a
			/// varint length before this data.
			/// </summary>
			public static byte[] SerializeToBytes(Clash instance) {
				using (var memo = new MemoryStream()) {
					Serialize(memo, instance);
					return memo.ToArray();
				}
			}
		}
		
		public partial class ClashStorage {
			public partial struct ClashStorageItem {
				/// <summary>
				/// The remaining int members that start with "i" hold string-table indexes from the
				/// owning ClashStorage's get_string mapping. 0 means null, and negative values are
				/// encoded names.
				/// </summary>
				public Vector3 center;
				public float distance { get; set; }
				public int isrc0 { get; set; }
				public int isrc1 { get; set; }
				public int icategory0 { get; set; }
				public int icategory1 { get; set; }
				public int discipline0 { get; set; }
				public int discipline1 { get; set; }
				public int ilevel { get; set; }
				public int igrid1 { get; set; }
				public int igrid2 { get; set; }
				public int iauthoring_tool_id0 { get; set; }
				public int iauthoring_tool_id1 { get; set; }
				public int iname { get; set; }
				public int navisworks_status { get; set; }
				public int iguid { get; set; }

				/// <summary>
				/// ClashStorageItem is a struct, so these helpers start from default values and
				/// fill a local copy by ref.
				/// </summary>
				public static ClashStorageItem Deserialize(Stream stream) {
					var item = default(ClashStorageItem);
					Deserialize(stream, ref item);
					return item;
				}

				public static ClashStorageItem DeserializeLengthDelimited(Stream stream) {
					var item = default(ClashStorageItem);
					DeserializeLengthDelimited(stream, ref item);
					return item;
				}

				public static ClashStorageItem DeserializeLength(Stream stream, int length) {
					var item = default(ClashStorageItem);
					DeserializeLength(stream, length, ref item);
					return item;
				}

				public static ClashStorageItem Deserialize(byte[] buffer) {
					var item = default(ClashStorageItem);
					using (var memo = new MemoryStream(buffer)) {
						Deserialize(memo, ref item);
					}
					return item;
				}

				public static ClashStorageItem Deserialize(byte[] buffer, ref ClashStorageItem instance) {
					using (var memo = new MemoryStream(buffer)) {
						Deserialize(memo, ref instance);
					}
					return instance;
				}

				/// <summary>
				/// Reads fields until the stream returns end of data, with no length limit. It must
				/// only be given a stream that holds exactly one item.
				/// </summary>
				public static ClashStorageItem Deserialize(Stream stream, ref ClashStorageItem instance) {
					// The reader is not disposed, because disposing a BinaryReader would by
					// default also close the caller's stream.
					var reader = new BinaryReader(stream);
					while (true) {
						int keyByte = stream.ReadByte();
						if (keyByte == -1) break;
						switch (keyByte) {
							case 10:
								Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
								break;
							// Key 21 is field 2 with wire type 5, a fixed 32-bit value, read as a
							// little-endian float.
							case 21:
								instance.distance = reader.ReadSingle();
								break;
							case 24:
								instance.isrc0 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 32:
								instance.isrc1 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 40:
								instance.icategory0 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 48:
								instance.icategory1 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 56:
								instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 64:
								instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 72:
								instance.ilevel = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 80:
								instance.igrid1 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 88:
								instance.igrid2 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 96:
								instance.iauthoring_tool_id0 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 104:
								instance.iauthoring_tool_id1 = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 112:
								instance.iname = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 120:
								instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
								break;
							default: {
								// Field 16 needs a two-byte key, since 16 << 3 is 128 and does not
								// fit in one varint byte. It is therefore matched here after
								// ReadKey decodes it, not in the byte switch above.
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field) {
									case 0:
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									case 16:
										if (key.WireType != Wire.Varint) break;
										instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
										break;
									default:
										ProtocolParser.SkipKey(stream, key);
										break;
								}
								break;
							}
						}
					}
					return instance;
				}
			}
			
			/// <summary>
			/// These indexes use the same encoding as in ClashStorageItem and resolve against
			/// strings, or against the compressed payload's table when compressed.
			/// </summary>
			public int iname { get; set; }
			public int itest { get; set; } // - 0 нет данных
			public int igroup { get; set; }
			/// <summary>
			/// Null after compression in the constructor, where the items move into compressed.
			/// GetClash restores it from there.
			/// </summary>
			public List<ClashStorageItem> items;
			public int iguid { get; set; }
			public int itest_guid { get; set; }
			public int navisworks_status { get; set; }
			public int version { get; set; }
			/// <summary>
			/// Shared string table: index n refers to strings[n - 1].
			/// </summary>
			public List<string> strings { get; set; }
			/// <summary>
			/// Tells GetClash whether items and strings are stored directly (None) or packed into
			/// compressed (Deflate).
			/// </summary>
			public CompressMethod compress_method { get; set; }
			public byte[] compressed { get; set; }
			public int iassigned { get; set; }

			public static ClashStorage Deserialize(Stream stream) {
				var storage = new ClashStorage();
				Deserialize(stream, storage);
				return storage;
			}

			public static ClashStorage DeserializeLengthDelimited(Stream stream) {
				var storage = new ClashStorage();
				DeserializeLengthDelimited(stream, storage);
				return storage;
			}

			public static ClashStorage DeserializeLength(Stream stream, int length) {
				var storage = new ClashStorage();
				DeserializeLength(stream, length, storage);
				return storage;
			}

			public static ClashStorage Deserialize(byte[] buffer) {
				var storage = new ClashStorage();
				using (var memo = new MemoryStream(buffer)) {
					Deserialize(memo, storage);
				}
				return storage;
			}

			public static ClashStorage Deserialize(byte[] buffer, ClashStorage instance) {
				using (var memo = new MemoryStream(buffer)) {
					Deserialize(memo, instance);
				}
				return instance;
			}

			/// <summary>
			/// Reads fields until end of stream, for a top-level message with no length prefix.
			/// Lists are created when missing so that GetClash's null check succeeds on an
			/// uncompressed message.
			/// </summary>
			public static ClashStorage Deserialize(Stream stream, ClashStorage instance) {
				if (instance.items == null) instance.items = new List<ClashStorageItem>();
				if (instance.strings == null) instance.strings = new List<string>();
				// Reset first, so a reused instance does not keep an old method when the stream
				// lacks field 10.
				instance.compress_method = CompressMethod.None;
				while (true) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) break;
					switch (keyByte) {
						case 8:
							instance.iname = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 16:
							instance.itest = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 24:
							instance.igroup = (int)ProtocolParser.ReadUInt64(stream);
							break;
						// Items and strings are repeated fields. Each occurrence appends, so the
						// order of the strings entries must be preserved for the indexes to stay
						// valid.
						case 34:
							instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
							break;
						case 40:
							instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 48:
							instance.itest_guid = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 56:
							instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 64:
							instance.version = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 74:
							instance.strings.Add(ProtocolParser.ReadString(stream));
							break;
						// Any value is accepted here. Values other than None or Deflate make
						// GetClash return null.
						case 80:
							instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
							break;
						case 90:
							instance.compressed = ProtocolParser.ReadBytes(stream);
							break;
						case 96:
							instance.iassigned = (int)ProtocolParser.ReadUInt64(stream);
							break;
						default: {
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			public static ClashStorage DeserializeLengthDelimited(Stream stream, ClashStorage instance) {
				if (instance.items == null) instance.items = new List<ClashStorageItem>();
				if (instance.strings == null) instance.strings = new List<string>();
				instance.compress_method = CompressMethod.None;
				// As in Clash, the prefix is turned into an absolute end position, and
				// overshooting it throws.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true) {
					if (stream.Position >= limit) {
						if (stream.Position == limit) break;
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();
					switch (keyByte) {
						case 8:
							instance.iname = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 16:
							instance.itest = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 24:
							instance.igroup = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 34:
							instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
							break;
						case 40:
							instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 48:
							instance.itest_guid = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 56:
							instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 64:
							instance.version = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 74:
							instance.strings.Add(ProtocolParser.ReadString(stream));
							break;
						case 80:
							instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
							break;
						case 90:
							instance.compressed = ProtocolParser.ReadBytes(stream);
							break;
						case 96:
							instance.iassigned = (int)ProtocolParser.ReadUInt64(stream);
							break;
						default: {
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			public static ClashStorage DeserializeLength(Stream stream, int length, ClashStorage instance) {
				if (instance.items == null) instance.items = new List<ClashStorageItem>();
				if (instance.strings == null) instance.strings = new List<string>();
				instance.compress_method = CompressMethod.None;
				// Same parsing as DeserializeLengthDelimited, but with a length supplied by the
				// caller.
				long limit = stream.Position + length;
				while (true) {
					if (stream.Position >= limit) {
						if (stream.Position == limit) break;
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();
					switch (keyByte) {
						case 8:
							instance.iname = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 16:
							instance.itest = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 24:
							instance.igroup = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 34:
							instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
							break;
						case 40:
							instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 48:
							instance.itest_guid = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 56:
							instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 64:
							instance.version = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 74:
							instance.strings.Add(ProtocolParser.ReadString(stream));
							break;
						case 80:
							instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
							break;
						case 90:
							instance.compressed = ProtocolParser.ReadBytes(stream);
							break;
						case 96:
							instance.iassigned = (int)ProtocolParser.ReadUInt64(stream);
							break;
						default: {
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			/// <summary>
			/// Scalar fields are always written. Items, strings and compressed are written only
			/// when non-null, so a compressed instance emits neither items nor strings.
			/// </summary>
			public static void Serialize(Stream stream, ClashStorage instance) {
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.iname);
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.itest);
				stream.WriteByte(24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.igroup);
				if (instance.items != null) {
					foreach (var item in instance.items) {
						stream.WriteByte(34);
						using (var buffer = new MemoryStream()) {
							ClashStorageItem.Serialize(buffer, item);
							uint length = (uint)buffer.Length;
							ProtocolParser.WriteUInt32(stream, length);
							// Copies only the bytes written into the scratch buffer, not its spare
							// capacity.
							stream.Write(buffer.GetBuffer(), 0, (int)length);
						}
					}
				}
				stream.WriteByte(40);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.iguid);
				stream.WriteByte(48);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.itest_guid);
				stream.WriteByte(56);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
				stream.WriteByte(64);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
				if (instance.strings != null) {
					foreach (var str in instance.strings) {
						stream.WriteByte(74);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(str));
					}
				}
				// The method is always written, so a reader sees Deflate even when both lists were
				// nulled.
				stream.WriteByte(80);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.compress_method);
				if (instance.compressed != null) {
					stream.WriteByte(90);
					ProtocolParser.WriteBytes(stream, instance.compressed);
				}
				stream.WriteByte(96);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.iassigned);
			}

			public static byte[] SerializeToBytes(ClashStorage instance) {
				using (var memo = new MemoryStream()) {
					Serialize(memo, instance);
					return memo.ToArray();
				}
			}

			/// <summary>
			/// Interns every string of the clash and its items into one table and stores indexes
			/// instead. clash.items must not be null, because its Count is read.
			/// </summary>
			public ClashStorage(Clash clash, bool isCompress = true) {
				var dict = new Dictionary<string, int>();
				var key_list = new List<string>();
				// Maps a string to an index: null gives 0, a name like "Clash12" gives -12, and
				// any other string gives its 1-based position in the table.
				Func<string, int> get_string = (key) => {
					if (key == null) return 0;
					// Only "Clash" followed by a leading digit and a positive int is encoded as a
					// negative number. "Clash0", "Clash12abc" and plain "Clash" fall through to
					// the table.
					if(key.Length > nameof(Clash).Length && key.StartsWith(nameof(Clash))) {
						string str = key.Substring( nameof(Clash).Length );
						if(str.Length > 0 && Char.IsDigit(str[0])) {
							Int32 val = 0;
							if(Int32.TryParse(str, out val)) {
								if(val > 0) return -val;
							}
						}
					}
					// Duplicates reuse their first index. For example, with "A", then "B", then
					// "A", the calls return 1, 2, 1 and the table holds A and B.
					if (!dict.TryGetValue(key, out var res)) {
						res = dict.Count;
						dict.Add(key, res);
						key_list.Add(key);
					}
					// The +1 keeps 0 free for null, so GetClash reads strings[res].
					return res + 1;
				};
				this.iname = get_string(clash.name);
				this.itest = get_string(clash.test);
				this.igroup = get_string(clash.group);
				this.iguid = get_string(clash.guid);
				this.itest_guid = get_string(clash.test_guid);
				this.navisworks_status = clash.navisworks_status;
				this.version = clash.version;
				this.iassigned = get_string(clash.assigned);
				
				// Item order matches clash.items, and every item field is mapped through the same
				// table as the header.
				this.items = new List<ClashStorageItem>(clash.items.Count);
				foreach(var it in clash.items)
					this.items.Add( new ClashStorageItem {
						center = it.center,
						distance = it.distance,
						isrc0 = get_string(it.src0),
						isrc1 = get_string(it.src1),
						icategory0 = get_string(it.category0),
						icategory1 = get_string(it.category1),
						discipline0 = it.discipline0,
						discipline1 = it.discipline1,
						ilevel = get_string(it.level),
						igrid1 = get_string(it.grid1),
						igrid2 = get_string(it.grid2),
						iauthoring_tool_id0 = get_string(it.authoring_tool_id0),
						iauthoring_tool_id1 = get_string(it.authoring_tool_id1),
						iname = get_string(it.name),
						navisworks_status = it.navisworks_status,
						iguid = get_string(it.guid)
					} );
				
				// The table becomes the strings field directly. Its position order is what the
				// indexes depend on.
				strings = key_list;
				
				// Compression only happens for more than 100 items. Smaller clashes keep items and
				// strings inline with compress_method left at its default.
				if(isCompress && items.Count > 100)
				{
					var compressor = new Compressed {
						items = this.items,
						strings = this.strings
					};
					// Clearing the lists makes Serialize write only the compressed payload, not a
					// second plain copy.
					this.items = null;
					this.strings = null;
					// The Compressed message holding items and strings is serialized, then passed
					// through ralveto.Utils.Compress, and the result is copied into compressed.
					var res = ralveto.Utils.Compress( Compressed.SerializeToBytes(compressor) );
					this.compressed = new byte[ res.Length ];
					res.Read(this.compressed, 0, this.compressed.Length);
					this.compress_method = CompressMethod.Deflate;
				}
			}

			public ClashStorage() {
			}
			
			/// <summary>
			/// Rebuilds a Clash by resolving every index. It returns null for an unknown compress
			/// method or when items or strings are missing. For a Deflate instance, it also sets
			/// this instance's items and strings from the payload.
			/// </summary>
			public Clash GetClash() {
				Func<int, string> get_string = (indx) => {
					// Reverses the negative encoding: -12 gives "Clash12".
					if (indx < 0) return nameof(Clash) + ( -indx ).ToString();
					// 0, an index past the end of the table, or a missing table all resolve to
					// null.
					if(strings == null || indx == 0 || indx > strings.Count) return null;
					return strings[indx - 1];
				};
				switch(this.compress_method) {
					case CompressMethod.None:
						break;
						
					// Decompresses and deserializes the Compressed message, then replaces items
					// and strings with its lists. A later call therefore resolves against the
					// unpacked data.
					case CompressMethod.Deflate: {
						if (compressed != null) {
							var memo = new System.IO.MemoryStream(compressed);
							Compressed compressor
								= Compressed.Deserialize( ralveto.Utils.Decompress(memo) );
							this.items = compressor.items;
							this.strings = compressor.strings;
						}
						break;
					}
					
					// An unrecognised compress method yields no Clash at all, rather than a
					// partial one.
					default:
						return null;
				}
				// This also covers a Deflate instance whose compressed bytes are null and whose
				// lists were cleared.
				if(this.items == null || this.strings == null) return null;
				
				var clash = new Clash {
					name = get_string(iname),
					test = get_string(itest),
					group = get_string(igroup),
					guid = get_string(iguid),
					test_guid = get_string(itest_guid),
					navisworks_status = navisworks_status,
					version = version,
					assigned = get_string(iassigned),
				};
				// Items are rebuilt in stored order, using the same get_string resolution as the
				// header fields.
				clash.items = new List<ClashItem>(items.Count);
				foreach(var it in items)
					clash.items.Add( new ClashItem {
						center = it.center,
						distance = it.distance,
						src0 = get_string(it.isrc0),
						src1 = get_string(it.isrc1),
						category0 = get_string(it.icategory0),
						category1 = get_string(it.icategory1),
						discipline0 = it.discipline0,
						discipline1 = it.discipline1,
						level = get_string(it.ilevel),
						grid1 = get_string(it.igrid1),
						grid2 = get_string(it.igrid2),
						authoring_tool_id0 = get_string(it.iauthoring_tool_id0),
						authoring_tool_id1 = get_string(it.iauthoring_tool_id1),
						name = get_string(it.iname),
						navisworks_status = it.navisworks_status,
						guid = get_string(it.iguid)
					} );
				return clash;
			}
		}
	}
}
