/*
 * Holds one marker record as a flat set of properties and decodes it from protocol buffer bytes
 * with the SilentOrbit.ProtocolBuffers parser. Every overload funnels into Deserialize(Stream,
 * SMarker). That method first resets the enum defaults and creates any null lists. It then reads
 * keys until the stream ends and dispatches each one to its property. Fields 1 to 15 are matched
 * on their single key byte, while higher fields go through a full key read and a switch on field
 * number. Many values are paired with a DateTime read as ticks, and nested messages are parsed by
 * the nested SMarker types.
 */
namespace vim {
	
	public partial class SMarker
	{
		/// <summary>
		/// Read from field 1 as a varint. The unsigned 64-bit value is cast to int, so in the
		/// default unchecked context only its low 32 bits survive; for example, 4294967297 becomes
		/// 1.
		/// </summary>
		public int id { get; set; }
		
		/// <summary>
		/// Field 2, read as a length-delimited string.
		/// </summary>
		public string author { get; set; }
		
		/// <summary>
		/// Field 3, read as text. Deserialize fills only this string and never assigns the Guid
		/// field below it.
		/// </summary>
		public string guid { get; set; }
		public System.Guid GUID;
		
		/// <summary>
		/// Field 4, a varint taken as DateTime ticks. A value outside the ticks range of DateTime,
		/// including one that turns negative in the long cast, makes the constructor throw
		/// ArgumentOutOfRangeException.
		/// </summary>
		public System.DateTime created { get; set; }
		
		/// <summary>
		/// Field 5, a nested message. When camera is already set, Deserialize parses into the
		/// existing object instead of replacing it.
		/// </summary>
		public SMarker.CameraTransform camera { get; set; }
		
		/// <summary>
		/// Ticks from field 42. This number is far from camera's field 5, so it is reached only
		/// through the multi-byte key path.
		/// </summary>
		public System.DateTime _t_camera { get; set; }
		
		/// <summary>
		/// Field 6, a nested message that is merged into an existing object in the same way as
		/// camera.
		/// </summary>
		public SMarker.Snapshot snapshot { get; set; }

		
		/// <summary>
		/// Ticks from field 43.
		/// </summary>
		public System.DateTime _t_snapshot { get; set; }
		
		/// <summary>
		/// Field 7, read with ReadBool.
		/// </summary>
		public bool unread { get; set; }
		

		/// <summary>
		/// Field 8, a varint narrowed to int in the same way as id.
		/// </summary>
		public int unread_comments { get; set; }
		
		/// <summary>
		/// Field 9 as a string; its ticks value below comes from field 10.
		/// </summary>
		public string reporter { get; set; }
		
		public System.DateTime t_reporter { get; set; }
		
		/// <summary>
		/// Field 11, a repeated field. Each occurrence appends one Line, so a reused instance keeps
		/// its earlier entries and gains the new ones.
		/// </summary>
		public global::System.Collections.Generic.List<SMarker.Line> lines { get; set; }
		
		public System.DateTime t_lines { get; set; }
		
		/// <summary>
		/// Field 13 as a string; its ticks value below comes from field 14.
		/// </summary>
		public string title { get; set; }
		
		public System.DateTime t_title { get; set; }
		
		/// <summary>
		/// Field 15, the highest field number with a one-byte key (15 &lt;&lt; 3 = 120). It is
		/// reset to Open at the start of every parse, so input without field 15 yields Open even on
		/// a reused instance.
		/// </summary>
		public SMarker.StatusEnum status { get; set; }
		
		/// <summary>
		/// Field 16, the first field number that needs a two-byte key, so it is handled in the
		/// inner switch on key.Field.
		/// </summary>
		public System.DateTime t_status { get; set; }
		
		/// <summary>
		/// Field 17 as a string; its ticks value below comes from field 18.
		/// </summary>
		public string assigned { get; set; }
		
		public System.DateTime t_assigned { get; set; }
		
		/// <summary>
		/// Field 19, one string appended per occurrence; its ticks value comes from field 20.
		/// </summary>
		public global::System.Collections.Generic.List<string> watchers { get; set; }
		
		public System.DateTime t_watchers { get; set; }
		
		/// <summary>
		/// Field 21, reset to All at the start of every parse; its ticks value comes from field 22.
		/// </summary>
		public SMarker.VisibilityEnum visibility { get; set; }
		
		public System.DateTime t_visibility { get; set; }
		
		/// <summary>
		/// Field 23, one string appended per occurrence; its ticks value comes from field 24.
		/// </summary>
		public global::System.Collections.Generic.List<string> tags { get; set; }
		
		public System.DateTime t_tags { get; set; }
		
		/// <summary>
		/// Field 25, read as ticks; it is paired with field 26 below.
		/// </summary>
		public System.DateTime deadline { get; set; }
		
		public System.DateTime t_deadline { get; set; }
		
		/// <summary>
		/// Field 27. Each occurrence is a length-delimited Comment message appended to the list,
		/// and this list has no paired ticks value.
		/// </summary>
		public global::System.Collections.Generic.List<SMarker.Comment> comments { get; set; }
		
		/// <summary>
		/// Field 28, read as ticks.
		/// </summary>
		public System.DateTime last_changes { get; set; }
		
		/// <summary>
		/// Fields 29 and 30 are varints narrowed to int like id.
		/// </summary>
		public int last_order_comments { get; set; }
		
		public int last_request_order_comments { get; set; }
		
		/// <summary>
		/// Field 31, one Selection appended per occurrence; its ticks value comes from field 44.
		/// </summary>
		public global::System.Collections.Generic.List<SMarker.Selection> selections { get; set; }
		
		public System.DateTime _t_selections { get; set; }
		
		/// <summary>
		/// A public field rather than a property. It is filled from field 32 with one Plane per
		/// occurrence, and its ticks value comes from field 45.
		/// </summary>
		public global::System.Collections.Generic.List<SMarker.Plane> sectioncuts;
		
		public System.DateTime _t_sectioncuts { get; set; }
		
		/// <summary>
		/// Field 33, merged into an existing Sheet when already set; its ticks value comes from
		/// field 46.
		/// </summary>
		public SMarker.Sheet sheet { get; set; }
		
		public System.DateTime _t_sheet { get; set; }
		
		/// <summary>
		/// Field 34, merged like sheet; its ticks value comes from field 47.
		/// </summary>
		public SMarker.Clash clash { get; set; }

		
		public System.DateTime _t_clash { get; set; }

		/// <summary>
		/// Field 35, narrowed to int, with no paired timestamp.
		/// </summary>
		public int version { get; set; }
		
		/// <summary>
		/// Field 36, one Markup appended per occurrence; its ticks value comes from field 37.
		/// </summary>
		public global::System.Collections.Generic.List<SMarker.Markup> markups { get; set; }
		
		public System.DateTime t_markups { get; set; }
		
		/// <summary>
		/// Field 38, read as text. As with guid, Deserialize does not assign the Guid field beside
		/// it.
		/// </summary>
		public string markups_comment_guid { get; set; }
		public System.Guid markups_comment_GUID;
		
		/// <summary>
		/// Fields 39, 40 and 41 carry these three selection messages, merged when already set.
		/// Their ticks values come from fields 48, 49 and 50.
		/// </summary>
		public SMarker.VisSelect vis_select { get; set; }
		
		public System.DateTime _t_vis_select { get; set; }

		public SMarker.ColorSelect color_select { get; set; }
		
		public System.DateTime _t_color_select { get; set; }
		
		public SMarker.PhaseSelect phase_select { get; set; }
		
		public System.DateTime _t_phase_select { get; set; }
		
		/// <summary>
		/// Fields 51 and 52 carry these two storage messages, and neither has a paired ticks value.
		/// </summary>
		public SMarker.SelectionStorage selection_storage { get; set; }
		
		public SMarker.ClashStorage clash_storage { get; set; }
		
		/// <summary>
		/// Field 53, reset to None at the start of every parse. It is cast from the varint without
		/// a range check, so an unknown number is kept as an undefined enum value.
		/// </summary>
		public SMarker.PriorityEnum priority { get; set; }
		
		public System.DateTime t_priority { get; set; }
		
		/// <summary>
		/// Field 55, with ticks from field 56; internal_properties below uses fields 57 and 58.
		/// </summary>
		public SMarker.Bind3d bind3d { get; set; }
		
		public System.DateTime _t_bind3d { get; set; }
		
		public SMarker.InternalProperties internal_properties { get; set; }
		
		public System.DateTime t_internal_properties { get; set; }
		
		/// <summary>
		/// Field 59, a varint narrowed to int; its ticks value comes from field 60.
		/// </summary>
		public int stamp_color { get; set; }
		
		public System.DateTime t_stamp_color { get; set; }
		
		/// <summary>
		/// Field 61 as a string; its ticks value comes from field 62.
		/// </summary>
		public string stamp_abbr { get; set; }
		
		public System.DateTime t_stamp_abbr { get; set; }
		
		/// <summary>
		/// Field 63, the only fixed32 value in this message. Its four little-endian bytes are read
		/// by BinaryReader as a float, and its ticks value comes from field 64.
		/// </summary>
		public float stamp_scale { get; set; }
		
		public System.DateTime t_stamp_scale { get; set; }
		
		/// <summary>
		/// Fields 65 to 72 follow one pattern: an odd number carries a nested message (procore,
		/// pin, zenrovex_links, compare_sheet) and the next even number carries its ticks.
		/// </summary>
		public SMarker.Procore procore { get; set; }
		
		public System.DateTime t_procore { get; set; }
		
		public SMarker.Pin pin { get; set; }
		
		public System.DateTime t_pin { get; set; }
		
		public SMarker.ZENROVEXLinks zenrovex_links { get; set; }
		
		public System.DateTime t_zenrovex_links { get; set; }
		
		public SMarker.CompareSheet compare_sheet { get; set; }
		
		public System.DateTime t_compare_sheet { get; set; }

		/// <summary>
		/// Deserialize does not touch this field or the three below it, and none of the four has a
		/// wire field number.
		/// </summary>
		public object data;
		
		public System.DateTime commented;

		public System.DateTime updated;

		public bool changed;

		/// <summary>
		/// Parses a whole stream into a new instance. Reading stops only at end of stream, so any
		/// bytes after the message are taken as more fields.
		/// </summary>
		public static SMarker Deserialize(global::System.IO.Stream stream)
		{
			var instance = new SMarker();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Creates a fresh instance and passes it to the two-argument DeserializeLengthDelimited
		/// overload.
		/// </summary>
		public static SMarker DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new SMarker();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Follows the same pattern, passing the explicit length on to DeserializeLength.
		/// </summary>
		public static SMarker DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new SMarker();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the buffer in a MemoryStream that is disposed once parsing ends; the entire buffer
		/// is parsed as one message.
		/// </summary>
		public static SMarker Deserialize(byte[] buffer)
		{
			var instance = new SMarker();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the caller's instance instead of a new one and returns that same reference.
		/// Existing lists and nested objects are merged into, not cleared.
		/// </summary>
		public static SMarker Deserialize(byte[] buffer, SMarker instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// The core reader behind every overload above. It sets defaults, then loops: read one byte
		/// as a key, decode the value for that field, and repeat until ReadByte returns -1. Scalars
		/// overwrite earlier values, so a field that appears twice keeps its last occurrence, while
		/// repeated fields append.
		/// </summary>
		public static SMarker Deserialize(global::System.IO.Stream stream, SMarker instance)
		{
			// Reads from the same stream position as ProtocolParser and is used only for the
			// fixed32 float in field 63.
			var binaryReader = new System.IO.BinaryReader(stream);

			// Lists are created only when null, so a caller-supplied instance keeps whatever its
			// lists already hold.
			if (instance.lines == null)
				instance.lines = new global::System.Collections.Generic.List<SMarker.Line>();

			// Enum defaults are assigned unconditionally, unlike the lists. A reused instance
			// therefore loses an earlier status, visibility or priority unless the input sets it
			// again.
			instance.status = SMarker.StatusEnum.Open;

			if (instance.watchers == null)
				instance.watchers = new global::System.Collections.Generic.List<string>();

			instance.visibility = SMarker.VisibilityEnum.All;

			if (instance.tags == null)
				instance.tags = new global::System.Collections.Generic.List<string>();

			if (instance.comments == null)
				instance.comments = new global::System.Collections.Generic.List<SMarker.Comment>();

			if (instance.selections == null)
				instance.selections = new global::System.Collections.Generic.List<SMarker.Selection>();

			if (instance.sectioncuts == null)
				instance.sectioncuts = new global::System.Collections.Generic.List<SMarker.Plane>();

			if (instance.markups == null)
				instance.markups = new global::System.Collections.Generic.List<SMarker.Markup>();

			instance.priority = SMarker.PriorityEnum.None;
			while (true)
			{
				// A protobuf key is the varint (field << 3) | wire type. For fields 1 to 15 it
				// fits in one byte, which lets the outer switch match raw byte values.
				int keyByte = stream.ReadByte();
				// End of stream is the only normal exit from the loop. An empty stream returns the
				// instance with just the defaults set above.
				if (keyByte == -1)
					break;



				switch (keyByte)
				{

				// Worked example: 8 = (1 << 3) | 0 is field 1 as a varint, and 18 = (2 << 3) | 2
				// is field 2 as length-delimited data.
				case 8:
					instance.id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					instance.author = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 26:
					instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 32:
					instance.created = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
					continue;
				// The value 42 here is field 5 with wire type 2, not the field-42 case in the
				// inner switch.
				case 42:
					if (instance.camera == null)
						instance.camera = SMarker.CameraTransform.DeserializeLengthDelimited(stream);
					else
						SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
					continue;
				case 50:
					if (instance.snapshot == null)
						instance.snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
					else
						SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
					continue;
				case 56:
					instance.unread = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					continue;
				case 64:
					instance.unread_comments = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 74:
					instance.reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 80:
					instance.t_reporter = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
					continue;
				// 90 = (11 << 3) | 2, so each occurrence adds one Line.
				case 90:
					instance.lines.Add(SMarker.Line.DeserializeLengthDelimited(stream));
					continue;
				case 96:
					instance.t_lines = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
					continue;
				case 106:
					instance.title = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 112:
					instance.t_title = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
					continue;
				// 120 = (15 << 3) | 0, the largest key byte this outer switch matches directly.
				case 120:
					instance.status = (SMarker.StatusEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;

				// Any byte not listed above goes back to ReadKey to decode the full key. That
				// includes the first byte of a key for field 16 or higher; for example, field 16
				// as a varint is the bytes 128, 1.
				default:


					var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					// Cases here are field numbers, not key bytes, and each case checks the wire
					// type before reading.
					switch (key.Field)
					{
					// Unknown field numbers are skipped with SkipKey, so the loop can move on to
					// the next key.
					default:
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					// Field number 0 is invalid in protobuf, so it aborts parsing with an
					// IOException.
					case 0:
						throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					case 42:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_camera = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 43:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_snapshot = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 16:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_status = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 17:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_assigned = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 19:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.watchers.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					case 20:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_watchers = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 21:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.visibility = (SMarker.VisibilityEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 22:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_visibility = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 23:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.tags.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					case 24:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_tags = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 25:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.deadline = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 26:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_deadline = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 27:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						continue;
					case 28:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.last_changes = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 29:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.last_order_comments = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 30:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.last_request_order_comments = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 31:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.selections.Add(SMarker.Selection.DeserializeLengthDelimited(stream));
						continue;
					case 44:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_selections = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 32:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.sectioncuts.Add(SMarker.Plane.DeserializeLengthDelimited(stream));
						continue;
					case 45:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_sectioncuts = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 33:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.sheet == null)
							instance.sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
						else
							SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					case 46:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_sheet = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 34:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.clash == null)
							instance.clash = SMarker.Clash.DeserializeLengthDelimited(stream);
						else
							SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
						continue;
					case 47:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_clash = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 35:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 36:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
						continue;
					case 37:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_markups = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 38:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.markups_comment_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 39:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.vis_select == null)
							instance.vis_select = SMarker.VisSelect.DeserializeLengthDelimited(stream);
						else
							SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
						continue;
					case 48:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_vis_select = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 40:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.color_select == null)
							instance.color_select = SMarker.ColorSelect.DeserializeLengthDelimited(stream);
						else
							SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
						continue;
					case 49:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_color_select = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 41:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.phase_select == null)
							instance.phase_select = SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
						else
							SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
						continue;
					case 50:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_phase_select = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 51:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.selection_storage == null)
							instance.selection_storage = SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
						else
							SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
						continue;
					case 52:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.clash_storage == null)
							instance.clash_storage = SMarker.ClashStorage.DeserializeLengthDelimited(stream);
						else
							SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
						continue;
					case 53:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.priority = (SMarker.PriorityEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 54:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_priority = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 55:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.bind3d == null)
							instance.bind3d = SMarker.Bind3d.DeserializeLengthDelimited(stream);
						else
							SMarker.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
						continue;
					case 56:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance._t_bind3d = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 57:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.internal_properties == null)
							instance.internal_properties = SMarker.InternalProperties.DeserializeLengthDelimited(stream);
						else
							SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
						continue;
					case 58:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_internal_properties = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 59:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.stamp_color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 60:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_stamp_color = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 61:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						instance.stamp_abbr = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 62:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_stamp_abbr = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 63:
						// Fixed32 is the four-byte wire type, which matches the four bytes that
						// ReadSingle consumes.
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
							break;

						instance.stamp_scale = binaryReader.ReadSingle();
						continue;
					case 64:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_stamp_scale = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 65:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.procore == null)
							instance.procore = SMarker.Procore.DeserializeLengthDelimited(stream);
						else
							SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
						continue;
					case 66:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_procore = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 67:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.pin == null)
							instance.pin = SMarker.Pin.DeserializeLengthDelimited(stream);
						else
							SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
						continue;
					case 68:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_pin = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 69:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.zenrovex_links == null)
							instance.zenrovex_links = SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream);
						else
							SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream, instance.zenrovex_links);
						continue;
					case 70:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_zenrovex_links = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 71:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							break;

						if (instance.compare_sheet == null)
							instance.compare_sheet = SMarker.CompareSheet.DeserializeLengthDelimited(stream);
						else
							SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
						continue;
					case 72:
						if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
							break;

						instance.t_compare_sheet = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					}
					// Reached after an unknown field is skipped. This break leaves only the outer
					// switch, and the while loop then reads the next key.
					break;
				}
			}
			// Called once the loop has ended and all fields are assigned, just before the instance
			// is returned.
			instance.AfterDeserialize();
			return instance;
		}

	}

}
