/*
 * Encodes Comment records and their nested link pair in the protocol buffers wire format, and
 * keeps a comment's text and Guid forms of its identifier in step. LinksStruct reads and writes
 * two string fields. Comment.Serialize writes twenty numbered fields and nests LinksStruct, Diff,
 * Markup and InternalProperties messages as length-prefixed blobs. Serialize first calls
 * BeforeSerialize so the guid string matches GUID, and AfterDeserialize does the reverse after
 * reading. The other members manage a lazily created property bag, copy fields from another
 * comment and prepare a fresh differences comment.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace vim
{
	public partial class SMarker
	{
		public partial class Comment
		{
			/// <summary>
			/// Serialize writes these numbers as the varint of field 1, so changing them changes
			/// stored data. Comment, File and Pin are aliases with the same values as Text,
			/// Attachment and Markups.
			/// </summary>
			public enum CommentType : int
			{
				Text = 0, 
				Attachment = 1, 
				Differences = 2, 
				Markups = 3,
				Comment = Text, File = Attachment, Pin = Markups,
			}

			/// <summary>
			/// Field 1 holds original and field 2 holds small. A null string is left out when
			/// writing and stays null when it is absent on reading.
			/// </summary>
			public struct LinksStruct
			{
				public string original { get; set; }
				public string small { get; set; }

				/// <summary>
				/// Reads until the stream ends, so the whole rest of the stream must be this one
				/// message.
				/// </summary>
				public static LinksStruct Deserialize(Stream stream)
				{
					LinksStruct instance = default(LinksStruct);
					Deserialize(stream, ref instance);
					return instance;
				}

				/// <summary>
				/// Expects a varint length prefix before the fields, which is the form
				/// Comment.Serialize writes for field 8.
				/// </summary>
				public static LinksStruct DeserializeLengthDelimited(Stream stream)
				{
					LinksStruct instance = default(LinksStruct);
					DeserializeLengthDelimited(stream, ref instance);
					return instance;
				}

				public static LinksStruct DeserializeLength(Stream stream, int length)
				{
					LinksStruct instance = default(LinksStruct);
					DeserializeLength(stream, length, ref instance);
					return instance;
				}

				public static LinksStruct Deserialize(byte[] buffer)
				{
					LinksStruct instance = default(LinksStruct);
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}

				/// <summary>
				/// The struct is passed by ref, so the caller's variable is filled in and a copy of
				/// it is also returned.
				/// </summary>
				public static LinksStruct Deserialize(byte[] buffer, ref LinksStruct instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}

				/// <summary>
				/// Fields already set in instance stay unless the stream overwrites them, so this
				/// can merge onto an existing value.
				/// </summary>
				public static LinksStruct Deserialize(Stream stream, ref LinksStruct instance)
				{
					while (true) {
						int keyByte = stream.ReadByte();
						if (keyByte == -1) {
							break;
						}

						switch (keyByte) {
							// 10 is (1 << 3) | 2, which means field 1 with the length-delimited
							// wire type.
							case 10:
								instance.original = ProtocolParser.ReadString(stream);
								continue;
							// 18 is (2 << 3) | 2, which means field 2, length-delimited.
							case 18:
								instance.small = ProtocolParser.ReadString(stream);
								continue;
							default:
								// Any other byte is parsed as a full key, which may span several
								// bytes, and its value is skipped, so unknown fields are
								// tolerated. Field number 0 is never valid in the format.
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								if (key.Field == 0u)
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}
					return instance;
				}

				public static LinksStruct DeserializeLengthDelimited(Stream stream, ref LinksStruct instance)
				{
					// The limit is an absolute position. A prefix of 5 read when Position becomes
					// 10 gives a limit of 15, so the stream must support Position.
					long limit = (long)ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while (true) {
						if (stream.Position < limit) {
							int keyByte = stream.ReadByte();
							if (keyByte == -1) throw new System.IO.EndOfStreamException();
							switch (keyByte) {
								case 10:
									instance.original = ProtocolParser.ReadString(stream);
									continue;
								case 18:
									instance.small = ProtocolParser.ReadString(stream);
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
							// Reached when the last field's value crossed the limit, which means
							// the prefix and the field lengths disagree.
							if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
							break;
						}
					}
					return instance;
				}

				public static LinksStruct DeserializeLength(Stream stream, int length, ref LinksStruct instance)
				{
					// Works like the length-delimited reader, except the caller supplies the
					// length instead of a prefix in the stream.
					long limit = stream.Position + length;
					while (true) {
						if (stream.Position < limit) {
							int keyByte = stream.ReadByte();
							if (keyByte == -1) throw new System.IO.EndOfStreamException();
							switch (keyByte) {
								case 10:
									instance.original = ProtocolParser.ReadString(stream);
									continue;
								case 18:
									instance.small = ProtocolParser.ReadString(stream);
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
				/// Writes the fields with no length prefix. Nesting callers such as
				/// Comment.Serialize add the prefix themselves. Two null strings produce zero
				/// bytes.
				/// </summary>
				public static void Serialize(Stream stream, LinksStruct instance)
				{
					//original
					if (instance.original != null) {
						stream.WriteByte(10);
						// WriteBytes puts the UTF-8 byte count as a varint before the bytes, which
						// is the layout ReadString reads back.
						ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.original));
					}

					//small
					if (instance.small != null) {
						stream.WriteByte(18);
						ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.small));
					}
				}

				public static byte[] SerializeToBytes(LinksStruct instance)
				{
					using (var ms = new MemoryStream()) {
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}

			/// <summary>
			/// Writes fields in ascending order. Fields 1, 4, 9, 13, 16 and 20 and the links field
			/// 8 are written every time, while strings, byte arrays and other nested messages are
			/// written only when non-null. Each nested message is first serialized into a scratch
			/// MemoryStream so its length can be written as a varint prefix.
			/// </summary>
			public static void Serialize(Stream stream, Comment instance)
			{
				// Copies GUID into the guid string first so that field 3 carries the current
				// identifier.
				instance.BeforeSerialize();
				
				//field 1
				stream.WriteByte(8);
				// Key 8 is field 1 as a varint. The enum is cast through int to its numeric value.
				ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);
				//field 2
				if (instance.reporter != null) {
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.reporter));
				}

				//field 3
				if (instance.guid != null) {
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
				}
				//field 4
				stream.WriteByte(32);
				// The DateTime is stored only as its Ticks count.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
				//field 5
				if (instance.author != null) {
					stream.WriteByte(42);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.author));
				}

				//field 6
				if (instance.text != null) {
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.text));
				}

				//field 7
				if (instance.mime_type != null) {
					stream.WriteByte(58);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.mime_type));
				}

				//field 8
				stream.WriteByte(66);
				// Written even when both link strings are null, which gives a prefix of 0 and no
				// body.
				using (var ms = new MemoryStream()) {
					LinksStruct.Serialize(ms, instance.links);
					var size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					// GetBuffer returns the underlying array, which can be longer than the data,
					// so only size bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}


				//field 9
				stream.WriteByte(72);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
				//field 10
				if (instance.filename != null) {
					stream.WriteByte(82);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.filename));
				}

				//field 11
				if (instance.buffer_original != null) {
					stream.WriteByte(90);
					ProtocolParser.WriteBytes(stream, instance.buffer_original);
				}

				//field 12
				if (instance.buffer_small != null) {
					stream.WriteByte(98);
					ProtocolParser.WriteBytes(stream, instance.buffer_small);
				}

				//field 13
				stream.WriteByte(104);
				ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.differences);
				//field 14
				if (instance.prev_marker != null) {
					stream.WriteByte(114);
					using (var ms = new MemoryStream()) {
						SMarker.Diff.Serialize(ms, instance.prev_marker);
						var size = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}

				//field 15
				if (instance.new_marker != null) {
					stream.WriteByte(122);
					using (var ms = new MemoryStream()) {
						SMarker.Diff.Serialize(ms, instance.new_marker);
						var size = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}

				//field 16
				stream.Write(new byte[] {128, 1}, 0, 2);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
				//field 17
				if (instance.markups != null) {
					// Repeated field: each element gets its own key and length prefix, and an
					// empty list writes nothing.
					foreach (var element in instance.markups) {
						// (17 << 3) | 2 = 138, written as the varint bytes 138, 1.
						stream.Write(new byte[] {138, 1}, 0, 2);
						using (var ms = new MemoryStream()) {
							SMarker.Markup.Serialize(ms, element);
							var size = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, size);
							stream.Write(ms.GetBuffer(), 0, (int)size);
						}
					}
				}

				//field 18
				if (instance.sub_markups != null) {
					stream.Write(new byte[] {146, 1}, 0, 2);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.sub_markups));
				}

				//field 19
				if (instance.internal_properties != null) {
					// (19 << 3) | 2 = 154. When InternalPropertySet drops an empty bag to null,
					// this field is not written.
					stream.Write(new byte[] {154, 1}, 0, 2);
					using (var ms = new MemoryStream()) {
						SMarker.InternalProperties.Serialize(ms, instance.internal_properties);
						var size = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}
				
				//field 20
				stream.Write(new byte[] {160, 1}, 0, 2);
				// Preceded by the key bytes 160, 1, which are (20 << 3) | 0 as a varint.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.sub_markups_type);
			}

			public static byte[] SerializeToBytes(Comment instance)
			{
				using (var ms = new MemoryStream()) {
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// Copies GUID into the string form. When GUID is empty, the existing guid string is
			/// kept, not cleared.
			/// </summary>
			public void update_guid()
			{
				if (GUID != Guid.Empty) guid = GUID.ToString();
			}

			/// <summary>
			/// Rebuilds GUID from the string. Null, empty or unparsable text all give Guid.Empty,
			/// and the parse exception is swallowed.
			/// </summary>
			public void update_GUID()
			{
				if (string.IsNullOrEmpty(guid))
					GUID = Guid.Empty;
				else {
					try {
						GUID = new Guid(guid);
					}
					catch {
						GUID = Guid.Empty;
					}
				}
			}

			public void BeforeSerialize()
			{
				update_guid();
			}

			public void AfterDeserialize()
			{
				update_GUID();
			}

			/// <summary>
			/// Creates the bag on first use. If set reports false and the bag is then empty, the
			/// bag is set back to null so Serialize writes no field 19.
			/// </summary>
			public void InternalPropertySet(string key, byte[] value)
			{
				if (internal_properties == null) internal_properties = new InternalProperties();
				if (!internal_properties.set(key, value))
					if (internal_properties.isEmpty())
						internal_properties = null;
			}

			public void InternalPropertySet(string key, string value)
			{
				if (internal_properties == null) internal_properties = new InternalProperties();
				if (!internal_properties.set(key, value))
					if (internal_properties.isEmpty())
						internal_properties = null;
			}

			public void InternalPropertySet(string key, Guid value)
			{
				if (internal_properties == null) internal_properties = new InternalProperties();
				if (!internal_properties.set(key, value))
					if (internal_properties.isEmpty())
						internal_properties = null;
			}

			public bool InternalPropertyTryGet(string key, out byte[] value)
			{
				// value is reset before the lookup, so callers get null when there is no bag.
				value = null;
				if (internal_properties == null) return false;
				return internal_properties.tryGet(key, out value);
			}

			public bool InternalPropertyTryGet(string key, out string value)
			{
				value = null;
				if (internal_properties == null) return false;
				return internal_properties.tryGet(key, out value);
			}

			public bool InternalPropertyTryGet(string key, out Guid value)
			{
				value = Guid.Empty;
				if (internal_properties == null) return false;
				return internal_properties.tryGet(key, out value);
			}

			/// <summary>
			/// Returns true only when mime_type equals entry 1 or entry 2 of
			/// Marker.BaseAttachmentComment.Mime. Equals is called on the table entry, so a null
			/// mime_type gives false.
			/// </summary>
			public bool ExistSmall()
			{
				return Marker.BaseAttachmentComment.Mime[1].Equals(mime_type) ||
				       Marker.BaseAttachmentComment.Mime[2].Equals(mime_type);
			}

			/// <summary>
			/// Assigns each member in turn. The markups collection and the internal_properties bag
			/// are assigned by reference, so both comments share them afterwards.
			/// </summary>
			public void from(SMarker.Comment s)
			{
				type = s.type;
				reporter = s.reporter;
				GUID = s.GUID;
				guid = s.guid;
				id = s.id;
				created = s.created;
				author = s.author;
				text = s.text;
				links = s.links;
				mime_type = s.mime_type;
				size = s.size;
				filename = s.filename;
				data_original = s.data_original;
				data_small = s.data_small;
				differences = s.differences;
				prev_marker = s.prev_marker;
				new_marker = s.new_marker;
				markups = s.markups;
				sub_markups = s.sub_markups;
				internal_properties = s.internal_properties;
				sub_markups_type = s.sub_markups_type;
			}

			/// <summary>
			/// Turns this comment into a new differences record. It gets empty Diff objects, a
			/// fresh identifier and a creation time of UTC now shifted by
			/// ralveto.Utils.LocalClockOffset seconds. Returns this so it can be chained.
			/// </summary>
			public Comment initDifferences(string reporter)
			{
				type = CommentType.Differences;
				differences = Field.None;
				prev_marker = new Diff();
				new_marker = new Diff();
				GUID = Guid.NewGuid();
				created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
				this.reporter = reporter;
				// GUID was just set, so this also fills the guid string before any serialization.
				update_guid();
				return this;
			}
		}
	}
}
