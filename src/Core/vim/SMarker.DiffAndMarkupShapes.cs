/*
 * Encodes marker data by hand in the protocol-buffer wire format. Diff.create fills a Diff from a
 * vim.Marker, and Diff.Serialize then writes every field as one or two key bytes followed by a
 * varint, raw bytes from BinaryWriter, a length-prefixed UTF-8 string or a length-prefixed nested
 * message. Each nested message is first written to a scratch MemoryStream so that its byte length
 * can go ahead of it. MarkupRect and MarkupArrow read with the same loop shape: a fast switch on
 * the raw key byte for known fields, then a general key decode that rejects field 0 and skips
 * unknown fields. They write the same keys back in field order. Diff also holds a bag of
 * properties that lie outside the schema; the bag is created on first set and reset to null when
 * set returns false and leaves it empty, so Serialize writes nothing for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	public partial class SMarker
	{
		public partial class Diff
		{
			/// <summary>
			/// Writes fields in ascending field-number order, each preceded by its key, which
			/// encodes (field &lt;&lt; 3) | wire type. Reference-typed fields that are null are
			/// left out, while status, visibility, deadline, version, priority, stamp_color and
			/// stamp_scale are written every time, even when zero.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, SMarker.Diff instance)
			{
				// The BinaryWriter is used only for stamp_scale and is never disposed, so the
				// caller's stream stays open after the call.
				var writer = new System.IO.BinaryWriter(stream);
				if(instance.reporter != null)
				{
					// Key 10 is field 1 with wire type 2 (length-delimited). WriteBytes puts the
					// UTF-8 byte count ahead of the bytes, so an empty string still writes the key
					// and a zero length.
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.reporter));
				}
				if(instance.lines != null)
				{
					// Repeated messages are not packed: each element gets its own key 18 (field 2,
					// length-delimited) and its own length prefix, so an empty list writes
					// nothing, exactly as null does.
					foreach (var i in instance.lines)
					{
						stream.WriteByte(18);
						// The nested message goes to a scratch stream first because its byte
						// length has to precede it on the wire.
						using (var ms = new MemoryStream())
						{
							SMarker.Line.Serialize(ms, i);
							var data = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, data);
							// GetBuffer returns the backing array, which can be longer than the
							// data written, so only the first data bytes are copied out.
							stream.Write(ms.GetBuffer(), 0, (int)data);
						}
					}
				}
				if(instance.title != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.title));
				}
				// Key 32 is field 4 as a varint; the enum is widened to ulong before encoding.
				stream.WriteByte(32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
				if(instance.assigned != null)
				{
					stream.WriteByte(42);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.assigned));
				}
				if(instance.watchers != null)
				{
					// Each watcher string gets its own key 50 (field 6, length-delimited), the
					// same pattern that tags uses with key 66 (field 8).
					foreach (var i in instance.watchers)
					{
						stream.WriteByte(50);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(i));
					}
				}
				// Key 56 is field 7, varint.
				stream.WriteByte(56);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.visibility);
				if(instance.tags != null)
				{
					foreach (var i in instance.tags)
					{
						stream.WriteByte(66);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(i));
					}
				}
				// Key 72 is field 9, varint, and carries the tick count of deadline as an unsigned
				// number.
				stream.WriteByte(72);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.deadline.Ticks);
				if(instance.camera != null)
				{
					// Key 90 is field 11, length-delimited.
					stream.WriteByte(90);
					using (var ms = new MemoryStream())
					{
						SMarker.CameraTransform.Serialize(ms, instance.camera);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.snapshot != null)
				{
					stream.WriteByte(98);
					using (var ms = new MemoryStream())
					{
						SMarker.Snapshot.Serialize(ms, instance.snapshot);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.selections != null)
				{
					foreach (var i in instance.selections)
					{
						stream.WriteByte(106);
						using (var ms = new MemoryStream())
						{
							SMarker.Selection.Serialize(ms, i);
							var data = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, data);
							stream.Write(ms.GetBuffer(), 0, (int)data);
						}
					}
				}
				if(instance.sectioncuts != null)
				{
					foreach (var i in instance.sectioncuts)
					{
						stream.WriteByte(114);
						using (var ms = new MemoryStream())
						{
							SMarker.Plane.Serialize(ms, i);
							var data = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, data);
							stream.Write(ms.GetBuffer(), 0, (int)data);
						}
					}
				}
				if(instance.sheet != null)
				{
					stream.WriteByte(122);
					using (var ms = new MemoryStream())
					{
						SMarker.Sheet.Serialize(ms, instance.sheet);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.clash != null)
				{
					// Field numbers from 16 up need a two-byte varint key. Here 130 has its high
					// bit set, so the key is (130 - 128) + 1 * 128 = 130, which gives field 130 >>
					// 3 = 16 with wire type 130 & 7 = 2.
					stream.Write(new byte[]{130,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.Clash.Serialize(ms, instance.clash);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.vis_select != null)
				{
					stream.Write(new byte[]{138,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.VisSelect.Serialize(ms, instance.vis_select);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.color_select != null)
				{
					stream.Write(new byte[]{146,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.ColorSelect.Serialize(ms, instance.color_select);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.phase_select != null)
				{
					stream.Write(new byte[]{154,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.PhaseSelect.Serialize(ms, instance.phase_select);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				// Bytes 160,1 decode to key 160, which is field 20, varint.
				stream.Write(new byte[]{160,1},0,2);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
				// Bytes 168,1 decode to key 168, which is field 21, varint.
				stream.Write(new byte[]{168,1},0,2);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.priority);
				if(instance.bind3d != null)
				{
					// Bytes 178,1 decode to field 22, length-delimited.
					stream.Write(new byte[]{178,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.Bind3d.Serialize(ms, instance.bind3d);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.selections_storage != null)
				{
					stream.Write(new byte[]{186,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.SelectionStorage.Serialize(ms, instance.selections_storage);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.clash_storage != null)
				{
					stream.Write(new byte[]{194,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.ClashStorage.Serialize(ms, instance.clash_storage);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.internal_properties != null)
				{
					// Bytes 202,1 decode to key 202, which is field 25, length-delimited; this
					// field is skipped whenever the bag has been reset to null.
					stream.Write(new byte[]{202,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.InternalProperties.Serialize(ms, instance.internal_properties);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				// Bytes 208,1 decode to field 26, varint.
				stream.Write(new byte[]{208,1},0,2);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.stamp_color);
				if(instance.stamp_abbr != null)
				{
					// Bytes 218,1 decode to field 27, a length-prefixed UTF-8 string.
					stream.Write(new byte[]{218,1},0,2);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.stamp_abbr));
				}
				// Bytes 229,1 decode to key 229, which is field 28 with wire type 5 (fixed
				// 32-bit). The value follows as raw bytes from BinaryWriter rather than as a
				// varint.
				stream.Write(new byte[]{229,1},0,2);
				writer.Write(instance.stamp_scale);
				if(instance.procore != null)
				{
					// Bytes 234,1, 242,1 and 250,1 are fields 29, 30 and 31, all length-delimited.
					stream.Write(new byte[]{234,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.Procore.Serialize(ms, instance.procore);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.pin != null)
				{
					stream.Write(new byte[]{242,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.Pin.Serialize(ms, instance.pin);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.zenrovex_links != null)
				{
					stream.Write(new byte[]{250,1},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.ZENROVEXLinks.Serialize(ms, instance.zenrovex_links);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
				if(instance.compare_sheet != null)
				{
					// Bytes 130,2 decode to (130 - 128) + 2 * 128 = 258, which is field 32,
					// length-delimited.
					stream.Write(new byte[]{130,2},0,2);
					using (var ms = new MemoryStream())
					{
						SMarker.CompareSheet.Serialize(ms, instance.compare_sheet);
						var data = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, data);
						stream.Write(ms.GetBuffer(), 0, (int)data);
					}
				}
			}

			/// <summary>
			/// ToArray copies only the written bytes, so unlike GetBuffer the result has no
			/// trailing slack.
			/// </summary>
			public static byte[] SerializeToBytes(SMarker.Diff instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			/// <summary>
			/// Creates the property bag on first use. When set returns false and the bag holds
			/// nothing, it is reset to null so Serialize omits field 25 instead of writing an empty
			/// message.
			/// </summary>
			public void InternalPropertySet(string key, byte[] value)
			{
				if (internal_properties == null) internal_properties = new InternalProperties();
				if (!internal_properties.set(key, value))
				{
					if (internal_properties.isEmpty())
						internal_properties = null;
				}
			}
			/// <summary>
			/// Follows the same create-on-demand and reset-to-null rule as the byte[] overload, for
			/// a string value.
			/// </summary>
			public void InternalPropertySet(string key, string value)
			{
				if (internal_properties == null) internal_properties = new InternalProperties();
				if (!internal_properties.set(key, value))
				{
					if (internal_properties.isEmpty())
						internal_properties = null;
				}
			}
			/// <summary>
			/// Follows the same create-on-demand and reset-to-null rule, for a Guid value.
			/// </summary>
			public void InternalPropertySet(string key, System.Guid value)
			{
				if (internal_properties == null) internal_properties = new InternalProperties();
				if (!internal_properties.set(key, value))
				{
					if (internal_properties.isEmpty())
						internal_properties = null;
				}
			}
			/// <summary>
			/// Retrieve property that doesn't appear in the current schema.
			/// </summary>
			/// <returns><c>true</c>, if property was retrieved, <c>false</c> otherwise.</returns>
			/// <param name="key">Key.</param>
			/// <param name="value">Value.</param>
			public bool InternalPropertyTryGet(string key, out byte[] value)
			{
				// value is assigned before the null check so the out parameter is set on the early
				// false return.
				value = null;
				if (internal_properties == null)
					return false;
				return internal_properties.tryGet(key, out value);
			}
			/// <summary>
			/// Retrieve property that doesn't appear in the current schema.
			/// </summary>
			/// <returns><c>true</c>, if property was retrieved, <c>false</c> otherwise.</returns>
			/// <param name="key">Key.</param>
			/// <param name="value">Value.</param>
			public bool InternalPropertyTryGet(string key, out string value)
			{
				value = null;
				if (internal_properties == null)
					return false;
				return internal_properties.tryGet(key, out value);
			}
			/// <summary>
			/// Retrieve property that doesn't appear in the current schema.
			/// </summary>
			/// <returns><c>true</c>, if property was retrieved, <c>false</c> otherwise.</returns>
			/// <param name="key">Key.</param>
			/// <param name="value">Value.</param>
			public bool InternalPropertyTryGet(string key, out System.Guid value)
			{
				// Guid.Empty is what callers get when no bag exists, so the bool result, not the
				// value, tells whether the key was found.
				value = System.Guid.Empty;
				if (internal_properties == null)
					return false;
				return internal_properties.tryGet(key, out value);
			}
			/// <summary>
			/// Strings and scalars are assigned directly. Enums are cast numerically, so each value
			/// keeps its number. Watchers and tags are copied into new lists, so later edits to the
			/// Marker's lists do not reach the Diff. Each non-null nested object is converted
			/// through its own create. Null Marker members stay null, which keeps those fields out
			/// of Serialize.
			/// </summary>
			public static SMarker.Diff create(vim.Marker m)
			{


					SMarker.Diff res = new SMarker.Diff();
					res.reporter = m.Reporter;
					if (m.Lines != null)
					{
						// Capacity is preset to the source count, and each Line is converted
						// through create rather than shared.
						res.lines = new List<SMarker.Line>(m.Lines.Count);
						foreach (var i in m.Lines)
							res.lines.Add(i.create());
					}
					res.title = m.Title;
					res.status = (SMarker.StatusEnum)m.Status;
					res.priority = (SMarker.PriorityEnum)m.Priority;
					res.assigned = m.Assigned;
					if (m.Watchers != null)
					{
						res.watchers = new List<string>(m.Watchers.Count);
						foreach (var i in m.Watchers)
							res.watchers.Add(i);
					}
					res.visibility = (SMarker.VisibilityEnum)m.Visibility;
					if (m.Tags != null)
					{
						res.tags = new List<string>(m.Tags.Count);
						foreach (var i in m.Tags)
							res.tags.Add(i);
					}
					res.deadline = m.Deadline;
					if (m.bind3d != null)
						res.bind3d = m.bind3d.create();
					if (m.Camera != null)
						res.camera = m.Camera.create();
					if (m.snapshot != null)
						res.snapshot = m.snapshot.create();
					// selections and sectioncuts take whatever the Marker's getters return. If
					// that is null, Serialize skips the field.
					res.selections = m.getSelections();
					res.sectioncuts = m.getSectioncuts();
					if (m.sheet != null)
						res.sheet = m.sheet.create();
					if (m.compare_sheet != null)
						res.compare_sheet = m.compare_sheet.create();
					if (m.clash != null)
						res.clash = m.clash.create();
					if (m.visSelect != null)
						res.vis_select = m.visSelect.create();
					if (m.colorSelect != null)
						res.color_select = m.colorSelect.create();
					if (m.phaseSelect != null)
						res.phase_select = m.phaseSelect.create();
					res.version = m.Version;
					// The bag is passed to the InternalProperties constructor, so the Diff holds a
					// new instance rather than the Marker's own.
					if (m.internal_properties != null)
						res.internal_properties = new SMarker.InternalProperties(m.internal_properties);
					res.stamp_abbr = m.StampAbbr;
					res.stamp_color = m.StampColor;
					res.stamp_scale = m.StampScale;
					if (m.pin != null)
						res.pin = m.pin.create();
					if (m.procore != null)
						res.procore = m.procore.create();
					if (m.zenrovex_links != null)
						res.zenrovex_links = m.zenrovex_links.create();

					return res;
			}
		}
		/// <summary>
		/// Rectangle encoded as field 1 center and field 2 size, both length-delimited Vector2
		/// messages, and field 3 rotation as fixed 32-bit.
		/// </summary>
		public class MarkupRect
		{

			/// <summary>
			/// center and size are fields, not properties, because the readers pass them by ref
			/// into Vector2.DeserializeLengthDelimited.
			/// </summary>
			public SMarker.Vector2 center;
			public SMarker.Vector2 size;
			public float rotation { get; set; }


			/// <summary>
			/// These wrappers create a fresh MarkupRect and delegate to the overload that fills an
			/// existing instance.
			/// </summary>
			public static SMarker.MarkupRect Deserialize(System.IO.Stream stream)
			{
				var instance = new SMarker.MarkupRect();
				Deserialize(stream, instance);
				return instance;
			}

			public static SMarker.MarkupRect DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new SMarker.MarkupRect();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SMarker.MarkupRect DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new SMarker.MarkupRect();
				DeserializeLength(stream, length, instance);
				return instance;
			}


			/// <summary>
			/// The buffer is wrapped in a MemoryStream that is disposed after reading, and the
			/// whole buffer is read as one message.
			/// </summary>
			public static SMarker.MarkupRect Deserialize(byte[] buffer)
			{
				var instance = new SMarker.MarkupRect();
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Fields found in the buffer overwrite those of instance; fields that are absent keep
			/// their current values.
			/// </summary>
			public static SMarker.MarkupRect Deserialize(byte[] buffer, SMarker.MarkupRect instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads until the stream ends, so this overload suits a message that fills the whole
			/// stream. Embedded messages use the length-bounded readers instead.
			/// </summary>
			public static SMarker.MarkupRect Deserialize(System.IO.Stream stream, SMarker.MarkupRect instance)
			{
				var reader = new System.IO.BinaryReader(stream);
				while(true)
				{
					int keyByte = stream.ReadByte();
					// Running out of bytes at a key boundary is the normal end of the message
					// here, not an error.
					if (keyByte == -1)
					{
						break;
					}


					// Known single-byte keys are matched before any general decoding. 10 and 18
					// are fields 1 and 2, length-delimited. 29 is field 3, fixed 32-bit, read by
					// ReadSingle as four little-endian bytes.
					switch (keyByte)
					{
					case 10:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
						continue;
					case 18:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
						continue;
					case 29:
						instance.rotation = reader.ReadSingle();
						continue;
					}

					// Any other key, possibly multi-byte, is decoded starting from the byte
					// already read.
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);

					switch (key.Field)
					{
					default:
					{
						// Field number 0 cannot occur in valid data, so it signals a corrupt or
						// misaligned stream.
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						// Unknown fields are skipped according to their wire type, so data that
						// carries extra fields still reads.
						ProtocolParser.SkipKey(stream, key);
						

						break;
					}
					}
				}

				return instance;
			}
			/// <summary>
			/// Reads a varint length prefix, then parses fields only up to the position that prefix
			/// marks.
			/// </summary>
			public static SMarker.MarkupRect DeserializeLengthDelimited(System.IO.Stream stream, SMarker.MarkupRect instance)
			{
				var reader = new System.IO.BinaryReader(stream);
				var length = (long)ProtocolParser.ReadUInt32(stream);
				// Turns the relative length into an absolute end position. For example, a prefix
				// of 12 that leaves Position at 5 gives an end of 17. The stream therefore has to
				// report Position.
				length += stream.Position;
				while (stream.Position < length)
					{
						var keyByte = stream.ReadByte();
						// Inside the bounded region, end of stream is an error because the prefix
						// promised more bytes.
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();


						switch (keyByte)
						{
						case 10:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
							continue;
						case 29:
							instance.rotation = reader.ReadSingle();
							continue;
						}

						var key = ProtocolParser.ReadKey((byte)keyByte, stream);

						switch (key.Field)
						{
						default:
						{
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							ProtocolParser.SkipKey(stream, key);
							

							break;
						}
						}
					}

				// The loop stops once Position reaches or passes the end. A field that runs past
				// it, for example to Position 19 with an end of 17, throws here instead of
				// returning with the stream inside the next message.
				if(stream.Position != length)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Uses the same bounded loop as DeserializeLengthDelimited, but the caller supplies
			/// the byte count instead of it being read from the stream.
			/// </summary>
			public static SMarker.MarkupRect DeserializeLength(System.IO.Stream stream, int length, SMarker.MarkupRect instance)
			{
				var reader = new System.IO.BinaryReader(stream);
				var limit = stream.Position + length;
				while (stream.Position < limit)
					{
						var keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();


						switch (keyByte)
						{
						case 10:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
							continue;
						case 29:
							instance.rotation = reader.ReadSingle();
							continue;
						}

						var key = ProtocolParser.ReadKey((byte)keyByte, stream);

						switch (key.Field)
						{
						default:
						{
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							ProtocolParser.SkipKey(stream, key);
							

							break;
						}
						}
					}

				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			/// <summary>
			/// Writes all three fields every time, and each Vector2 goes through a scratch stream
			/// so that its length can come first.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, SMarker.MarkupRect instance)
			{
				var writer = new System.IO.BinaryWriter(stream);
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					SMarker.Vector2.Serialize(ms, instance.center);
					var data = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, data);
					stream.Write(ms.GetBuffer(), 0, (int)data);
				}
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					SMarker.Vector2.Serialize(ms, instance.size);
					var data = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, data);
					stream.Write(ms.GetBuffer(), 0, (int)data);
				}
				// Key 29 is field 3 with wire type 5. BinaryWriter writes the float as four
				// little-endian bytes, which matches ReadSingle in the readers.
				stream.WriteByte(29);
				writer.Write(instance.rotation);
			}

			public static byte[] SerializeToBytes(SMarker.MarkupRect instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		/// <summary>
		/// Arrow encoded as field 1 start and field 2 end (Vector2 messages), field 3 size (fixed
		/// 32-bit), and fields 4 startType and 5 endType (varints).
		/// </summary>
		public class MarkupArrow
		{

			public float size { get; set; }
			/// <summary>
			/// start and end are fields so the readers can pass them by ref.
			/// </summary>
			public SMarker.Vector2 start;
			public SMarker.Vector2 end;
			public int startType { get; set; }
			public int endType { get; set; }


			public static SMarker.MarkupArrow Deserialize(System.IO.Stream stream)
			{
				var instance = new SMarker.MarkupArrow();
				Deserialize(stream, instance);
				return instance;
			}

			public static SMarker.MarkupArrow DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new SMarker.MarkupArrow();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SMarker.MarkupArrow DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new SMarker.MarkupArrow();
				DeserializeLength(stream, length, instance);
				return instance;
			}


			public static SMarker.MarkupArrow Deserialize(byte[] buffer)
			{
				var instance = new SMarker.MarkupArrow();
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SMarker.MarkupArrow Deserialize(byte[] buffer, SMarker.MarkupArrow instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Uses the same read-to-end loop as MarkupRect's stream reader, with two extra varint
			/// cases for keys 32 and 40.
			/// </summary>
			public static SMarker.MarkupArrow Deserialize(System.IO.Stream stream, SMarker.MarkupArrow instance)
			{
				var reader = new System.IO.BinaryReader(stream);
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
					{
						break;
					}


					switch (keyByte)
					{
					case 10:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
						continue;
					case 18:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
						continue;
					case 29:
						instance.size = reader.ReadSingle();
						continue;
					case 32:
						// The varint is read as 64 bits and cast to int, which keeps the low 32
						// bits. Combined with Serialize's ulong cast, a startType of -1 goes out
						// as ten varint bytes and comes back as -1 under the default unchecked
						// cast.
						instance.startType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.endType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);

					switch (key.Field)
					{
					default:
					{
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						ProtocolParser.SkipKey(stream, key);
						

						break;
					}
					}
				}

				return instance;
			}
			/// <summary>
			/// Uses the same prefix-bounded loop as MarkupRect.DeserializeLengthDelimited, with the
			/// same end-position check.
			/// </summary>
			public static SMarker.MarkupArrow DeserializeLengthDelimited(System.IO.Stream stream, SMarker.MarkupArrow instance)
			{
				var reader = new System.IO.BinaryReader(stream);
				var length = (long)ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while (stream.Position < length)
					{
						var keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();


						switch (keyByte)
						{
						case 10:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
						case 29:
							instance.size = reader.ReadSingle();
							continue;
						case 32:
							instance.startType = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.endType = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}

						var key = ProtocolParser.ReadKey((byte)keyByte, stream);

						switch (key.Field)
						{
						default:
						{
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							ProtocolParser.SkipKey(stream, key);
							

							break;
						}
						}
					}

				if(stream.Position != length)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// The caller gives the byte count. Reading stops at that limit, and a field that
			/// overshoots it throws after the loop.
			/// </summary>
			public static SMarker.MarkupArrow DeserializeLength(System.IO.Stream stream, int length, SMarker.MarkupArrow instance)
			{
				var reader = new System.IO.BinaryReader(stream);
				var limit = stream.Position + length;
				while (stream.Position < limit)
					{
						var keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();


						switch (keyByte)
						{
						case 10:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
						case 29:
							instance.size = reader.ReadSingle();
							continue;
						case 32:
							instance.startType = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.endType = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}

						var key = ProtocolParser.ReadKey((byte)keyByte, stream);

						switch (key.Field)
						{
						default:
						{
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							ProtocolParser.SkipKey(stream, key);
							

							break;
						}
						}
					}

				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			/// <summary>
			/// Writes fields 1 to 5 in order, every one of them unconditionally.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, SMarker.MarkupArrow instance)
			{
				var writer = new System.IO.BinaryWriter(stream);
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					SMarker.Vector2.Serialize(ms, instance.start);
					var data = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, data);
					stream.Write(ms.GetBuffer(), 0, (int)data);
				}
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					SMarker.Vector2.Serialize(ms, instance.end);
					var data = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, data);
					stream.Write(ms.GetBuffer(), 0, (int)data);
				}
				stream.WriteByte(29);
				writer.Write(instance.size);
				stream.WriteByte(32);
				// Casting an int to ulong sign-extends it, so a negative startType or endType
				// takes ten bytes on the wire.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.startType);
				stream.WriteByte(40);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.endType);
			}

			public static byte[] SerializeToBytes(SMarker.MarkupArrow instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		public partial class MarkupStroke
		{

			/// <summary>
			/// color and type are ints and thickness is a float.
			/// </summary>
			public int color { get; set; }
			public float thickness { get; set; }
			public int type { get; set; }


			/// <summary>
			/// These wrappers create a fresh MarkupStroke and hand it to the overload that fills an
			/// existing instance.
			/// </summary>
			public static SMarker.MarkupStroke Deserialize(System.IO.Stream stream)
			{
				var instance = new SMarker.MarkupStroke();
				Deserialize(stream, instance);
				return instance;
			}

			public static SMarker.MarkupStroke DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new SMarker.MarkupStroke();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SMarker.MarkupStroke DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new SMarker.MarkupStroke();
				DeserializeLength(stream, length, instance);
				return instance;
			}


			/// <summary>
			/// The buffer is wrapped in a MemoryStream that is disposed once the read returns.
			/// </summary>
			public static SMarker.MarkupStroke Deserialize(byte[] buffer)
			{
				var instance = new SMarker.MarkupStroke();
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// The given instance is filled in place and returned, so callers can reuse an existing
			/// object.
			/// </summary>
			public static SMarker.MarkupStroke Deserialize(byte[] buffer, SMarker.MarkupStroke instance)
			{
				using(var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
		}
	}
}
