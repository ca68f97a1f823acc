/*
 * Stores a list of selections either as plain items or, when compression is requested for more
 * than 100 entries, as one compressed blob, and encodes the container in the protocol buffers wire
 * format. The constructor turns Selection objects into SelectionItem records and may pack them
 * through Compressed and ralveto.Utils.Compress. GetSelection reverses this: it unpacks the blob
 * into items when compress_method is Deflate and converts the items back to Selection. The readers
 * reset compress_method to None before parsing, so a message without field 2 counts as
 * uncompressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		public partial class SelectionStorage
		{
			/// <summary>
			/// Used by the Deserialize overloads, which then fill items, compress_method and
			/// compressed from the stream.
			/// </summary>
			public SelectionStorage() { }

			/// <summary>
			/// Copies each Selection into a SelectionItem. With 150 entries and isCompress true the
			/// items are packed and items becomes null. Exactly 100 entries stay as plain items,
			/// because the test is strictly greater than 100.
			/// </summary>
			public SelectionStorage(List<vim.SMarker.Selection> selection, bool isCompress = true)
			{
				items = new List<SelectionItem>(selection.Count);
				foreach (var i in selection) items.Add(new SelectionItem {
					authoring_tool_id = i.authoring_tool_id,
					unique_evvirel_id = i.unique_evvirel_id
				});

				
				if (isCompress && items.Count > 100) {
					var compressed = new Compressed {items = items};
					// Clearing items means Serialize writes only fields 2 and 3 for a compressed
					// container.
					items = null;
					var str = ralveto.Utils.Compress(SelectionStorage.Compressed.SerializeToBytes(compressed));
					this.compressed = new byte[str.Length];
					// Sizes the array from the returned stream's Length and fills it with a single
					// Read call.
					str.Read(this.compressed, 0, this.compressed.Length);
					compress_method = CompressMethod.Deflate;
				}
			}

			/// <summary>
			/// Unpacking writes the decoded list back into items, so after the first call the
			/// container holds both the blob and the plain items. Returns null for an unknown
			/// compress_method or when there are no items.
			/// </summary>
			public List<vim.SMarker.Selection> GetSelection()
			{
				switch (compress_method) {
					case CompressMethod.None:
						break;
					case CompressMethod.Deflate:
						// A Deflate container whose blob is null falls through to whatever items
						// already holds.
						if (compressed != null) {
							var st = new MemoryStream(compressed);
							var data = Compressed.Deserialize(ralveto.Utils.Decompress(st));
							items = data.items;
						}
						break;
					default:
						return null;
				}

				// The readers always create items, so a deserialized uncompressed container with
				// no field 1 gives an empty list, not null.
				if (items != null) {
					var res = new List<vim.SMarker.Selection>(items.Count);
					foreach (var i in items) res.Add(new vim.SMarker.Selection {
						authoring_tool_id = i.authoring_tool_id,
						unique_evvirel_id = i.unique_evvirel_id
					});
					return res;
				}

				return null;
			}

			public partial class SelectionItem
			{
				public string authoring_tool_id{ get; set; }
				public long unique_evvirel_id{ get; set; }

				public static SelectionItem Deserialize(Stream stream)
				{
					var instance = new SelectionItem();
					Deserialize(stream, instance);
					return instance;
				}

				public static SelectionItem DeserializeLengthDelimited(Stream stream)
				{
					SelectionItem instance = new SelectionItem();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static SelectionItem DeserializeLength(Stream stream, int length)
				{
					SelectionItem instance = new SelectionItem();
					DeserializeLength(stream, length, instance);
					return instance;
				}

				public static SelectionItem Deserialize(byte[] buffer)
				{
					var instance = new SelectionItem();
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static SelectionItem Deserialize(byte[] buffer, SelectionItem instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}
			}

			/// <summary>
			/// Field 1, repeated. The readers append to this list instead of replacing it.
			/// </summary>
			public List<SelectionItem> items { get; set; }
			public CompressMethod compress_method { get; set; }
			/// <summary>
			/// Field 3, the compressed bytes, which GetSelection uses only when compress_method is
			/// Deflate.
			/// </summary>
			public byte[] compressed { get; set; }

			public static SelectionStorage Deserialize(Stream stream)
			{
				var instance = new SelectionStorage();
				Deserialize(stream, instance);
				return instance;
			}

			public static SelectionStorage DeserializeLengthDelimited(Stream stream)
			{
				SelectionStorage instance = new SelectionStorage();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SelectionStorage DeserializeLength(Stream stream, int length)
			{
				SelectionStorage instance = new SelectionStorage();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SelectionStorage Deserialize(byte[] buffer)
			{
				var instance = new SelectionStorage();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SelectionStorage Deserialize(byte[] buffer, SelectionStorage instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Creates items when it is null but otherwise appends, so reusing an instance gathers
			/// items from several messages.
			/// </summary>
			public static SelectionStorage Deserialize(Stream stream, SelectionStorage instance)
			{
				if (instance.items == null) instance.items = new List<SelectionItem>();
				instance.compress_method = CompressMethod.None;
				while (true) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) {
						break;
					}

					switch (keyByte) {
						case 10:
							// Each item is a nested message with its own length prefix, read by
							// SelectionItem.DeserializeLengthDelimited.
							instance.items.Add(SelectionItem.DeserializeLengthDelimited(stream));
							continue;
						case 16:
							// The varint is cast straight to the enum with no range check.
							// GetSelection returns null for values it does not handle.
							instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
							continue;
						case 26:
							instance.compressed = ProtocolParser.ReadBytes(stream);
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

			public static SelectionStorage DeserializeLengthDelimited(Stream stream, SelectionStorage instance)
			{
				if (instance.items == null) instance.items = new List<SelectionItem>();
				instance.compress_method = CompressMethod.None;
				// The limit is absolute: the prefix plus the Position after the prefix was read.
				long limit = (long)ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true) {
					if (stream.Position < limit) {
						int keyByte = stream.ReadByte();
						if (keyByte == -1) throw new System.IO.EndOfStreamException();
						switch (keyByte) {
							case 10:
								instance.items.Add(SelectionItem.DeserializeLengthDelimited(stream));
								continue;
							case 16:
								instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
								continue;
							case 26:
								instance.compressed = ProtocolParser.ReadBytes(stream);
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
						// Throws when a field's value ran past the end the prefix declared.
						if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
						break;
					}
				}
				return instance;
			}

			public static SelectionStorage DeserializeLength(Stream stream, int length, SelectionStorage instance)
			{
				if (instance.items == null) instance.items = new List<SelectionItem>();
				instance.compress_method = CompressMethod.None;
				// The caller supplies the byte count instead of a prefix in the stream.
				long limit = stream.Position + length;
				while (true) {
					if (stream.Position < limit) {
						int keyByte = stream.ReadByte();
						if (keyByte == -1) throw new System.IO.EndOfStreamException();
						switch (keyByte) {
							case 10:
								instance.items.Add(SelectionItem.DeserializeLengthDelimited(stream));
								continue;
							case 16:
								instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
								continue;
							case 26:
								instance.compressed = ProtocolParser.ReadBytes(stream);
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

			/// <summary>
			/// compress_method is always written. items and compressed are written only when
			/// non-null, and an empty items list writes nothing for field 1.
			/// </summary>
			public static void Serialize(Stream stream, SelectionStorage instance)
			{
				//field 1
				if (instance.items != null) {
					foreach (var element in instance.items) {
						stream.WriteByte(10);
						using (var ms = new MemoryStream()) {
							SelectionStorage.SelectionItem.Serialize(ms, element);
							var size = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, size);
							// GetBuffer can be longer than the data, so only size bytes are copied
							// after the length prefix.
							stream.Write(ms.GetBuffer(), 0, (int)size);
						}
					}
				}
				//field 2
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.compress_method);
				//field 3
				if (instance.compressed != null) {
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, instance.compressed);
				}

			}

			public static byte[] SerializeToBytes(SelectionStorage instance)
			{
				using (var ms = new MemoryStream()) {
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
	}
}
