/*
 * Converts an SMarker into two forms: protobuf wire data and a JSON document. Serialize writes
 * each field as a protobuf key followed by its value. Nested messages go through their own
 * Serialize into a scratch buffer so that a length prefix can come before them, and
 * SerializeToBytes wraps this for callers that want a byte array. ToJson drives the private
 * toJson(SMarker...), which first copies group flags and types through fix_proto3. It then emits
 * each property through the generic toJson overload as an object holding a value and, offline, its
 * change timestamp, with typed overloads formatting dates, enums and a few nested types. Outside
 * debug, several selection structures are written as Base64 of their protobuf bytes instead of as
 * JSON objects.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using LitJson;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Writes the marker as protobuf wire data in a fixed order that is not sorted by field
		/// number, so a reader has to match on keys rather than on position. Each key is a varint
		/// of (field number &lt;&lt; 3 | wire type), which takes one byte up to field 15 and two
		/// bytes after that. Null strings, null nested messages and null lists are skipped, but
		/// every number, flag and timestamp is written, even when it is zero. instance must not be
		/// null, or the first member access throws.
		/// </summary>
		public static void Serialize(Stream stream, SMarker instance)
		{
			// Runs before any byte is written, so whatever it changes on the instance is what ends
			// up in the stream.
			instance.BeforeSerialize();
			// Used only for the fixed 32-bit stamp_scale value further down, and it writes into
			// the same stream. It is left undisposed, since disposing a BinaryWriter also closes
			// the stream it wraps.
			var binaryWriter = new BinaryWriter (stream);

			stream.WriteByte (0x8);
			// Field 1 is written even when id is zero, which still costs two bytes: the key and a
			// one-byte varint 0.
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.id);
			if(instance.author != null)
			{
				stream.WriteByte (0x12);
				// The length-delimited wire type (low bits 2 in 0x12) needs a byte-count prefix,
				// which WriteBytes adds. The count is of UTF-8 bytes, not characters, so a
				// non-ASCII character adds more than one to it.
				ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instance.author));
			}
			if(instance.guid != null)
			{
				stream.WriteByte (0x1a);
				ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instance.guid));
			}
			stream.WriteByte (0x20);
			// Timestamps are stored as raw DateTime.Ticks, so DateTimeKind is not kept and a
			// reader gets back only the tick count.
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.created.Ticks);
			if(instance.camera != null)
			{
				stream.WriteByte(0x2a);
				// This is the nested-message pattern used throughout. The child is serialized into
				// a scratch MemoryStream first because its length has to be written before its
				// bytes.
				using(var tmpStream = new MemoryStream())
				{
					CameraTransform.Serialize(tmpStream, instance.camera);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					// GetBuffer returns the internal array, which can be longer than the data, so
					// only tmpLength bytes are copied. This avoids the extra copy that ToArray
					// would make.
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			// Two-byte keys are varints. 208 is 0x50 with the continuation bit set, so the key is
			// 0x50 + 2*128 = 336, which is field 42 with wire type 0. This field therefore comes
			// right after field 5 in the stream, out of numeric order.
			stream.Write (new byte[]{ 208, 2 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_camera.Ticks);
			if(instance.snapshot != null)
			{
				stream.WriteByte(0x32);
				using(var tmpStream = new MemoryStream())
				{
					Snapshot.Serialize(tmpStream, instance.snapshot);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 216, 2 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_snapshot.Ticks);
			stream.WriteByte (0x38);
			// The bool goes out as a varint, so it takes one byte holding 0 or 1.
			ProtocolParser.WriteBool (stream, instance.unread);
			stream.WriteByte (0x40);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.unread_comments);
			if(instance.reporter != null)
			{
				stream.WriteByte (0x4a);
				ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instance.reporter));
			}
			stream.WriteByte (0x50);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_reporter.Ticks);
			if(instance.lines != null)
			{
				// A repeated field gets one key per element. An empty list writes nothing, exactly
				// like a null list.
				foreach(var instanceLines in instance.lines)
				{
					stream.WriteByte (0x5a);
					using(var tmpStream = new MemoryStream())
					{
						Line.Serialize(tmpStream, instanceLines);
						uint tmpLength = (uint)tmpStream.Length;
						ProtocolParser.WriteUInt32(stream, tmpLength);
						stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
					}
				}
			}
			stream.WriteByte (0x60);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_lines.Ticks);
			if(instance.title != null)
			{
				stream.WriteByte (0x6a);
				ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instance.title));
			}
			stream.WriteByte (0x70);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_title.Ticks);
			stream.WriteByte (0x78);
			// Enums are written as their underlying number, so renumbering an enum member changes
			// how stored data reads back.
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.status);
			stream.Write (new byte[]{ 128, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_status.Ticks);
			if(instance.assigned != null)
			{
				stream.Write (new byte[]{ 138, 1 }, 0, 2);
				ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instance.assigned));
			}
			stream.Write (new byte[]{ 144, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_assigned.Ticks);
			if(instance.watchers != null)
			{
				foreach(var instanceWatchers in instance.watchers)
				{
					stream.Write (new byte[]{ 154, 1 }, 0, 2);
					// Each watcher becomes its own length-delimited entry with the same key. A
					// null string in the list makes Encoding.UTF8.GetBytes throw.
					ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instanceWatchers));
				}
			}
			stream.Write (new byte[]{ 160, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_watchers.Ticks);
			stream.Write (new byte[]{ 168, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.visibility);
			stream.Write (new byte[]{ 176, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_visibility.Ticks);
			if (instance.tags != null)
			{
				foreach(var instanceTags in instance.tags)
				{
					stream.Write (new byte[]{ 186, 1 }, 0, 2);
					ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instanceTags));
				}
			}
			stream.Write (new byte[]{ 192, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_tags.Ticks);
			stream.Write (new byte[]{ 200, 1 }, 0, 2);
			// An unset deadline (default DateTime) is written as 0 ticks, not left out.
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.deadline.Ticks);
			stream.Write (new byte[]{ 208, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_deadline.Ticks);
			if (instance.comments != null)
			{
				foreach(var instanceComments in instance.comments)
				{
					stream.Write (new byte[]{ 218, 1 }, 0, 2);
					using(var tmpStream = new MemoryStream())
					{
						Comment.Serialize(tmpStream, instanceComments);
						uint tmpLength = (uint)tmpStream.Length;
						ProtocolParser.WriteUInt32(stream, tmpLength);
						stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
					}
				}
			}
			stream.Write (new byte[]{ 224, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.last_changes.Ticks);
			stream.Write (new byte[]{ 232, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.last_order_comments);
			stream.Write (new byte[]{ 240, 1 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.last_request_order_comments);
			if(instance.selections != null)
			{
				foreach(var instanceSelections in instance.selections)
				{
					stream.Write (new byte[]{ 250, 1 }, 0, 2);
					using(var tmpStream = new MemoryStream())
					{
						Selection.Serialize(tmpStream, instanceSelections);
						uint tmpLength = (uint)tmpStream.Length;
						ProtocolParser.WriteUInt32(stream, tmpLength);
						stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
					}
				}
			}
			stream.Write (new byte[]{ 224, 2 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_selections.Ticks);
			if(instance.sectioncuts != null)
			{
				foreach(var instanceSectioncuts in instance.sectioncuts)
				{
					stream.Write (new byte[]{ 130, 2 }, 0, 2);
					using(var tmpStream = new MemoryStream())
					{
						Plane.Serialize(tmpStream, instanceSectioncuts);
						uint tmpLength = (uint)tmpStream.Length;
						ProtocolParser.WriteUInt32(stream, tmpLength);
						stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
					}
				}
			}
			stream.Write (new byte[]{ 232, 2 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_sectioncuts.Ticks);
			if(instance.sheet != null)
			{
				stream.Write (new byte[]{ 138, 2 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					Sheet.Serialize(tmpStream, instance.sheet);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 240, 2 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_sheet.Ticks);
			if(instance.clash != null)
			{
				stream.Write (new byte[]{ 146, 2 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					Clash.Serialize(tmpStream, instance.clash);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 248, 2 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_clash.Ticks);
			stream.Write (new byte[]{ 152, 2 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.version);
			if(instance.markups != null)
			{
				foreach(var instanceMarkup in instance.markups)
				{
					stream.Write (new byte[]{ 162, 2 }, 0, 2);
					using(var tmpStream = new MemoryStream())
					{
						Markup.Serialize(tmpStream, instanceMarkup);
						uint tmpLength = (uint)tmpStream.Length;
						ProtocolParser.WriteUInt32(stream, tmpLength);
						stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
					}
				}
			}
			stream.Write (new byte[]{ 168, 2 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_markups.Ticks);
			if(instance.markups_comment_guid != null)
			{
				stream.Write (new byte[]{ 178, 2 }, 0, 2);
				// Unlike most fields, markups_comment_guid has no companion timestamp written
				// after it. The same holds for selection_storage and clash_storage below.
				ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instance.markups_comment_guid));
			}
			if(instance.vis_select != null)
			{
				stream.Write(new byte[]{ 186, 2 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					VisSelect.Serialize(tmpStream, instance.vis_select);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 128, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_vis_select.Ticks);
			if(instance.color_select != null)
			{
				stream.Write(new byte[]{ 194, 2 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					ColorSelect.Serialize(tmpStream, instance.color_select);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 136, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_color_select.Ticks);
			if(instance.phase_select != null)
			{
				stream.Write(new byte[]{ 202, 2 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					PhaseSelect.Serialize(tmpStream, instance.phase_select);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 144, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_phase_select.Ticks);
			if(instance.selection_storage != null)
			{
				stream.Write (new byte[]{ 154, 3 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					SelectionStorage.Serialize(tmpStream, instance.selection_storage);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			if(instance.clash_storage != null)
			{
				stream.Write (new byte[]{ 162, 3 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					ClashStorage.Serialize(tmpStream, instance.clash_storage);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 168, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.priority);
			stream.Write (new byte[]{ 176, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_priority.Ticks);
			if(instance.bind3d != null)
			{
				stream.Write (new byte[]{ 186, 3 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					Bind3d.Serialize(tmpStream, instance.bind3d);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 192, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance._t_bind3d.Ticks);
			if(instance.internal_properties != null)
			{
				stream.Write (new byte[]{ 202, 3 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					InternalProperties.Serialize(tmpStream, instance.internal_properties);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 208, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_internal_properties.Ticks);
			stream.Write (new byte[]{ 216, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.stamp_color);
			stream.Write (new byte[]{ 224, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_stamp_color.Ticks);
			if(instance.stamp_abbr != null)
			{
				stream.Write (new byte[]{ 234, 3 }, 0, 2);
				ProtocolParser.WriteBytes (stream, Encoding.UTF8.GetBytes(instance.stamp_abbr));
			}
			stream.Write (new byte[]{ 240, 3 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_stamp_abbr.Ticks);
			// This key decodes to 509 (0x7D + 3*128), which is field 63 with wire type 5, meaning
			// fixed 32-bit data. The value is therefore written raw through binaryWriter instead
			// of as a varint.
			stream.Write (new byte[]{ 253, 3 }, 0, 2);
			binaryWriter.Write (instance.stamp_scale);
			stream.Write (new byte[]{ 128, 4 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_stamp_scale.Ticks);
			if(instance.procore != null)
			{
				stream.Write (new byte[]{ 138, 4 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					Procore.Serialize(tmpStream, instance.procore);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 144, 4 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_procore.Ticks);
			if(instance.pin != null)
			{
				stream.Write (new byte[]{ 154, 4 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					Pin.Serialize(tmpStream, instance.pin);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 160, 4 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_pin.Ticks);
			if (instance.zenrovex_links != null)
            {
				stream.Write (new byte[]{ 170, 4 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					ZENROVEXLinks.Serialize(tmpStream, instance.zenrovex_links);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 176, 4 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_zenrovex_links.Ticks);
			if(instance.compare_sheet != null)
			{
				stream.Write (new byte[]{ 186, 4 }, 0, 2);
				using(var tmpStream = new MemoryStream())
				{
					CompareSheet.Serialize(tmpStream, instance.compare_sheet);
					uint tmpLength = (uint)tmpStream.Length;
					ProtocolParser.WriteUInt32(stream, tmpLength);
					stream.Write(tmpStream.GetBuffer(), 0, (int)tmpLength);
				}
			}
			stream.Write (new byte[]{ 192, 4 }, 0, 2);
			ProtocolParser.WriteUInt64 (stream, (ulong)instance.t_compare_sheet.Ticks);
		}

		/// <summary>
		/// Returns only the bytes written, because ToArray copies exactly Length bytes from the
		/// MemoryStream.
		/// </summary>
		public static byte[] SerializeToBytes(SMarker instance)
		{
			using (var stream = new MemoryStream ())
			{
				Serialize(stream, instance);
				return stream.ToArray ();
			}
		}

		/// <summary>
		/// all adds lines and, when offline, created. online drops every per-property timestamp.
		/// debug writes nested structures as plain JSON instead of Base64 protobuf, and adds
		/// procore, comments and version. With test_error the literal " test_error]" is appended
		/// after the closing brace, so the result no longer parses as JSON.
		/// </summary>
		public static string ToJson(SMarker m, bool all, bool online, bool debug = false, bool test_error = false)
		{
			var w = new JsonWriter();
			toJson(m, all, w, online, debug);
			if(test_error)
				return w.ToString() + " test_error]";
			return w.ToString ();
		}

		/// <summary>
		/// Writes dates as invariant "yyyy-MM-dd HH:mm:ss" strings, so fractional seconds and Kind
		/// are dropped. DateTime.MinValue is swapped for dateZero first. The generic overload
		/// already skips any property whose timestamp is MinValue, so this swap only shows up for
		/// values such as a MinValue deadline whose t_deadline is set.
		/// </summary>
		internal static void toJson(DateTime value, JsonWriter w)
	    {
	        DateTime date = value;
	        if (date == DateTime.MinValue)
	            date = dateZero;
	      
	    	JsonMapper.ToJson(date.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
	    }

		/// <summary>
		/// Any value outside the four named cases is written as "open", so an unknown number reads
		/// back as open.
		/// </summary>
		internal static void toJson(SMarker.StatusEnum value, JsonWriter w)
		{
			switch(value)
			{
			case StatusEnum.Open:
				JsonMapper.ToJson("open", w);
				break;
			case StatusEnum.InProgress:
				JsonMapper.ToJson("in_progress", w);
				break;
			case StatusEnum.Closed:
				JsonMapper.ToJson("closed", w);
				break;
			case StatusEnum.Solved:
				JsonMapper.ToJson("solved", w);
				break;
			default:
				JsonMapper.ToJson("open", w);
				break;
			}
		}

		/// <summary>
		/// Uses the same fallback: any unnamed priority value is written as "none".
		/// </summary>
		internal static void toJson(SMarker.PriorityEnum value, JsonWriter w)
		{
			switch (value)
			{
			case PriorityEnum.None:
				JsonMapper.ToJson("none", w);
				break;
				case PriorityEnum.Trivial:
					JsonMapper.ToJson("trivial", w); break;
				case PriorityEnum.Minor:
					JsonMapper.ToJson("minor", w); break;
				case PriorityEnum.Major:
					JsonMapper.ToJson ("major", w); break;
				case PriorityEnum.Critical:
					JsonMapper.ToJson ("critical", w); break;
				case PriorityEnum.Blocker:
					JsonMapper.ToJson ("blocker", w); break;
				default:
					JsonMapper.ToJson ("none", w); break;
			}
		}

		/// <summary>
		/// Visibility goes out as a number, not a string. Watchers is 0, and All and any other
		/// value are 1.
		/// </summary>
		internal static void toJson(SMarker.VisibilityEnum value, JsonWriter w)
		{
			switch (value)
			{
			case VisibilityEnum.Watchers:
				JsonMapper.ToJson (0, w);
				break;
			case VisibilityEnum.All:
				JsonMapper.ToJson (1, w);
				break;
			default:
				JsonMapper.ToJson (1, w);
				break;
			}
		}

		/// <summary>
		/// scene_id is converted with ToString, so it appears in the JSON as a string rather than
		/// as a number.
		/// </summary>
		private static void toJson(SMarker.Bind3d value, JsonWriter w)
		{
			var lw = new Bind3dWrap()
			{
				scene_id = value.scene_id.ToString()
			};
			
			JsonMapper.ToJson(lw, w);
		}

		/// <summary>
		/// When items is null, empty_array is written in place of the list.
		/// </summary>
		private static void toJson(SMarker.ZENROVEXLinks value, JsonWriter w)
		{
			if (value.items != null)
				JsonMapper.ToJson(ZENROVEXLinkWrap.toWrap(value.items), w);
			else
				JsonMapper.ToJson(empty_array, w);
		}

		/// <summary>
		/// Unlike the generic overload, this writes the value directly under the property name,
		/// with no value/timestamp wrapper and no timestamp check.
		/// </summary>
		private static void toJson(string property, SMarker.Snapshot.LinksStruct value, JsonWriter w)
		{
			w.WritePropertyName(property);
			JsonMapper.ToJson(value, w);
		}

		/// <summary>
		/// Emits the property as an object with a "value" key and, offline, a "timestamp" key. A
		/// timestamp equal to default(DateTime), which has zero ticks just like MinValue, means the
		/// property was never set, so nothing is written, not even the name. Note that value and
		/// timestamp are separate arguments, so a set value with an unset timestamp is still
		/// dropped.
		/// </summary>
		internal static void toJson(string property, object value, System.DateTime timestamp, JsonWriter w, bool online, bool debug = false)
		{
			
			// bypass empty property value
			if(timestamp == new DateTime())
				return;
			
			w.WritePropertyName(property);
			w.WriteObjectStart();
			
			// bypass value for non debug snapshot
			if(!(value is SMarker.Snapshot) || debug)
			{
				// Outside debug a Snapshot gets no value key. Its object then holds only the
				// timestamp when offline and is empty when online.
				w.WritePropertyName("value");
				// The typed checks come first so these types get the formats above rather than
				// JsonMapper's default handling. A null value fails every is test and lands in the
				// empty_array branch.
				if(value is System.DateTime)
					toJson((System.DateTime)value, w);
				else if(value is SMarker.StatusEnum)
					toJson((SMarker.StatusEnum)value, w);
				else if(value is SMarker.PriorityEnum)
					toJson((SMarker.PriorityEnum)value, w);
				else if(value is SMarker.VisibilityEnum)
					toJson ((SMarker.VisibilityEnum)value, w);
				else if(value is SMarker.Bind3d)
					toJson((SMarker.Bind3d)value, w);
				else if(value is SMarker.ZENROVEXLinks)
					toJson((SMarker.ZENROVEXLinks)value, w);
				else if(value == null)
					JsonMapper.ToJson(empty_array, w);
				else
					JsonMapper.ToJson(value, w);
			}
			
			// Offline output carries the change time next to each value; online output leaves it
			// out.
			if(!online)
			{
				w.WritePropertyName("timestamp");
				JsonMapper.ToJson(timestamp.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
			}
			
			w.WriteObjectEnd();
		}

		/// <summary>
		/// Copies flags and type into their proto3_ counterparts on this group and then,
		/// recursively, on each child, so the whole tree carries both sets. The recursion goes as
		/// deep as the tree, and it changes the marker's own groups rather than a copy.
		/// </summary>
		private static void fix_proto3(VisGroup group)
		{
			if(group == null)
				return;
			
			group.proto3_flags = group.flags;
			group.proto3_type = group.type;

			if(group.childs != null)
			{
				foreach(var child in group.childs)
					fix_proto3(child);
			}
		}

		/// <summary>
		/// Walks the tree the same way as the VisGroup version but copies only type, since a
		/// ColorGroup has no flags pair here.
		/// </summary>
		private static void fix_proto3(ColorGroup group)
		{
			if(group == null)
				return;
			
			group.proto3_type = group.type;

			if(group.childs != null)
			{
				foreach(var child in group.childs)
					fix_proto3(child);
			}
		}

		/// <summary>
		/// Touches only the groups under vis_select and color_select. Either of them may be null,
		/// and that branch is then skipped.
		/// </summary>
		private static void fix_proto3(SMarker sm)
		{
			if(sm == null)
				return;

			if(sm.vis_select != null)
				fix_proto3(sm.vis_select.group);
			
			if(sm.color_select != null)
				fix_proto3(sm.color_select.group);
		}

		/// <summary>
		/// Writes one JSON object with fixed key names. Because the generic overload omits
		/// properties whose timestamp was never set, the set of keys varies from marker to marker.
		/// </summary>
		private static void toJson(SMarker m, bool all, JsonWriter w, bool online, bool debug = false)
		{
			// Runs first so the proto3_ copies are in place before vis_select and color_select are
			// encoded or written below. Note that this changes m itself.
			fix_proto3(m);
			w.WriteObjectStart();
			
			if(all)
			{
				if(!online)
				{
					// created serves as both the value and the timestamp, so a marker whose
					// created date was never set has no created key at all.
					toJson("created", m.created, m.created, w, online);
				}
				
				toJson("lines", m.lines, m.t_lines, w, online);
			}

			toJson("bind3d", m.bind3d, m._t_bind3d, w, online);
			toJson("camera", m.camera, m.t_camera, w, online);

			// Outside debug, the selections are wrapped in a new SelectionStorage, serialized to
			// protobuf and Base64-encoded inside a Base64Wrap, so the value is an object with a
			// protoBase64 string. In debug, or when selections is null, the raw list goes through
			// the generic path instead, where null becomes empty_array if t_selections is set.
			if(m.selections != null && !debug)
			{
				var b = new Base64Wrap() { protoBase64 = System.Convert.ToBase64String(SMarker.SelectionStorage.SerializeToBytes(new SMarker.SelectionStorage(m.selections, true))) };
				toJson("selections", b, m.t_selections, w, online);
			}
			else
				toJson("selections", m.selections, m.t_selections, w, online);
			
			toJson("sectioncuts", m.sectioncuts, m.t_sectioncuts, w, online);
			toJson("sheet", m.sheet, m.t_sheet, w, online);
			toJson("compareSheet", m.compare_sheet, m.t_compare_sheet, w, online);

			
			// Clashes follow the same pattern as selections, through ClashStorage. The JSON key is
			// "clashes" while the field is clash.
			if(m.clash != null && !debug)
			{
				var c = new Base64Wrap() { protoBase64 = System.Convert.ToBase64String(SMarker.ClashStorage.SerializeToBytes(new SMarker.ClashStorage(m.clash, true))) };
				toJson("clashes", c, m.t_clash, w, online);
			}
			else
				toJson("clashes", m.clash, m.t_clash, w, online);
			
			// vis_select is encoded with its own SerializeToBytes, with no storage wrapper around
			// it. By this point fix_proto3 has already filled in its proto3_ values.
			if(m.vis_select != null && !debug)
			{
				var c = new Base64Wrap() { protoBase64 = System.Convert.ToBase64String(SMarker.VisSelect.SerializeToBytes(m.vis_select)) };
				toJson("visibilitySelection", c, m.t_vis_select, w, online);
			}
			else
			toJson("visibilitySelection", m.vis_select, m.t_vis_select, w, online);
			
			// The color and phase selections below repeat the vis_select pattern: Base64 protobuf
			// outside debug, and the plain object otherwise.
			if(m.color_select != null && !debug)
			{
				var c = new Base64Wrap() { protoBase64 = System.Convert.ToBase64String(SMarker.ColorSelect.SerializeToBytes(m.color_select)) };
				toJson("colorSelection", c, m.t_color_select, w, online);
			}
			else
			toJson("colorSelection", m.color_select, m.t_color_select, w, online);
			
			if(m.phase_select != null && !debug)
			{
				var c = new Base64Wrap() { protoBase64 = System.Convert.ToBase64String(SMarker.PhaseSelect.SerializeToBytes(m.phase_select)) };
				toJson("phaseSelection", c, m.t_phase_select, w, online);
			}
			else
			toJson("phaseSelection", m.phase_select, m.t_phase_select, w, online);
			
			toJson("reporter", m.reporter, m.t_reporter, w, online);
			toJson("title", m.title, m.t_title, w, online);
			toJson("status", m.status, m.t_status, w, online);
			toJson("priority", m.priority, m.t_priority, w, online);
			toJson("assignee", m.assigned, m.t_assigned, w, online);
			toJson("watchers", m.watchers, m.t_watchers, w, online);
			toJson("visibility", m.visibility, m.t_visibility, w, online);
			toJson("tags", m.tags, m.t_tags, w, online);
			toJson("deadline", m.deadline, m.t_deadline, w, online);
			
			// A markup entry appears if markups exist or a comment GUID is set. A null list is
			// replaced with an empty one, so the value always carries a list next to the guid, and
			// both share the t_markups timestamp.
			if(m.markups != null || !string.IsNullOrEmpty(m.markups_comment_guid))
			{
				var mwg = new MarkupsAndGUID()
				{
					markups = m.markups,
					guid = m.markups_comment_guid
				};
				
				if(mwg.markups == null)
				{
					mwg.markups = new List<SMarker.Markup>();
				}
				
				toJson("markup", mwg, m.t_markups, w, online);
			}
			
			if(m.snapshot != null)
			{
				// links is cleared on the snapshot so it does not appear inside the snapshot
				// value. It is written as a separate "links" property only when original is
				// non-empty. The original links are put back once the snapshot is written.
				var l = m.snapshot.links;
				m.snapshot.links = new SMarker.Snapshot.LinksStruct();
				// debug is passed on only here, because it is the one call where the generic
				// overload must decide whether a Snapshot value is written.
				toJson("snapshot", m.snapshot, m.t_snapshot, w, online, debug);
				m.snapshot.links = l;
				if(!string.IsNullOrEmpty(l.original))
				{
					// The links property is written bare, with no value/timestamp wrapper, and is
					// kept out of the snapshot value itself.
					toJson("links", l, w);
				}
				// backgroundType reuses the snapshot's timestamp, so it appears and disappears
				// together with snapshot.
				toJson("backgroundType", m.snapshot.sub_markups_type, m.t_snapshot, w, online);
			}

			if(m.internal_properties != null && !debug)
			{
				// Unlike the other Base64 cases, the string is passed in directly, so the value is
				// a plain Base64 string rather than an object with protoBase64.
				toJson("internalProperties", System.Convert.ToBase64String(SMarker.InternalProperties.SerializeToBytes(m.internal_properties)), m.t_internal_properties, w, online);
			}
			else
				toJson("internalProperties", m.internal_properties, m.t_internal_properties, w, online);

			toJson("stampColor", m.stamp_color, m.t_stamp_color, w, online);
			toJson("stampAbbr", m.stamp_abbr, m.t_stamp_abbr, w, online);
			// stamp_scale is the only fixed 32-bit field in the binary form, but here it goes
			// through the default JsonMapper path like any other number.
			toJson("stampScale", m.stamp_scale, m.t_stamp_scale, w, online);
			toJson("pin", m.pin, m.t_pin, w, online);

			if(debug)
			{
				// procore appears only in debug output, and only when it is present.
				if(m.procore != null)
					toJson("procore", m.procore, m.t_procore, w, online);
			}

			toJson("zenrovexLinks", m.zenrovex_links, m.t_zenrovex_links, w, online);

			if(debug)
			{
				if(m.comments != null)
				{
					// Comments are written through a separate list overload and, like version
					// below, skip the value/timestamp wrapper, so they carry no change time.
					w.WritePropertyName("comments");
					toJson(m.comments, w, online, debug);
				}
			}
			
			if(debug)
			{
				// version is written as a bare number with no timestamp, and only in debug output.
				w.WritePropertyName("version");
				JsonMapper.ToJson(m.version, w);
			}
			
			w.WriteObjectEnd();
		}
	}
}
