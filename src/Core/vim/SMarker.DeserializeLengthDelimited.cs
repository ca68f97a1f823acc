/*
 * Reads one length-prefixed SMarker message from a stream into an instance the caller supplies,
 * following the protocol buffer wire format through the SilentOrbit ProtocolParser helpers. It
 * first creates any missing lists and resets the enum fields to their defaults. It then reads a
 * varint length and loops over field keys until the stream reaches the end of that length. Keys
 * for fields 1 to 15 arrive as a single byte and are matched directly; all other keys are decoded
 * with ReadKey and matched on field number and wire type. Nested messages are read by their own
 * type's DeserializeLengthDelimited. After the loop the position must land exactly on the limit,
 * and then AfterDeserialize runs before the instance is returned.
 */
#pragma warning disable CS1591
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using scg = global::System.Collections.Generic;
namespace vim {

  #region Messages
  public partial class SMarker {

    /// <summary>
    /// Fills the given instance rather than a new one, so values it already holds stay unless the
    /// stream overwrites them. The caller must pass a non-null instance, because its fields are
    /// read straight away, and the method returns that same object. The stream must support
    /// Position, which is used to compute and check where the message ends.
    /// </summary>
    public static SMarker DeserializeLengthDelimited(global::System.IO.Stream stream, SMarker instance)
    {
      // Used only for field 63, a Fixed32 value read as a four-byte float. BinaryReader reads
      // little-endian, which matches the wire format's byte order for fixed-width values. The
      // reader is not disposed here, so the stream stays open for the caller.
      global::System.IO.BinaryReader binaryReader = new global::System.IO.BinaryReader(stream);
      // Lists are created only when they are missing. An existing list is kept as it is and not
      // cleared, so the repeated fields read below append to whatever entries the instance already
      // had.
      if(instance.lines == null)
        instance.lines = new scg::List<Line>();
      // Unlike the lists, the enum fields are reset to their defaults before reading. A stream
      // without field 15 therefore leaves status as Open, even if the instance held another value
      // before the call.
      instance.status = StatusEnum.Open;
      if(instance.watchers == null)
        instance.watchers = new scg::List<string>();
      // Field 21 overwrites this default when it is present.
      instance.visibility = VisibilityEnum.All;
      if(instance.tags == null)
        instance.tags = new scg::List<string>();
      if(instance.comments == null)
        instance.comments = new scg::List<Comment>();
      if(instance.selections == null)
        instance.selections = new scg::List<Selection>();
      if(instance.sectioncuts == null)
        instance.sectioncuts = new scg::List<Plane>();
      if(instance.markups == null)
        instance.markups = new scg::List<Markup>();
      // Field 53 overwrites this default when it is present.
      instance.priority = PriorityEnum.None;

      // The message begins with a varint byte count, and adding the position after that prefix
      // turns it into an absolute end offset. For example, a prefix of 120 that ends at position
      // 11 gives a limit of 131, and the loop reads keys while the position is below 131.
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      // Each pass reads one field key and its value. If a nested read moves past the limit, the
      // loop ends and the check after it catches the overrun.
      while(stream.Position < limit)
      {
        // A whole byte is read first as a fast path. For field numbers 1 to 15, the key (field
        // number shifted left by three, plus the wire type) fits in one byte, so those keys are
        // matched directly below.
        int keyByte = stream.ReadByte();
        switch (keyByte)
        {
          // ReadByte returns -1 at the end of the stream, which here means the data stopped before
          // the declared length was reached.
          case -1: throw new global::System.IO.EndOfStreamException();
          // Key 8 is field 1 with wire type 0 (varint). The cast to int keeps only the low 32 bits
          // in the default unchecked context, so 4294967297 becomes 1.
          case 8:
            instance.id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Key 18 is field 2 with wire type 2 (length-delimited), the form used for strings; key
          // 26 is field 3 in the same form.
          case 18:
            instance.author = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 26:
            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          // Key 32 is field 4, a varint taken as a DateTime tick count. A value above
          // DateTime.MaxValue.Ticks, or one that turns negative in the cast to long, makes the
          // constructor throw ArgumentOutOfRangeException.
          case 32:
            instance.created = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          // Key 42 is field 5, length-delimited. When camera is null, a new object is read;
          // otherwise the overload that takes an instance reads into the existing object instead
          // of replacing it.
          case 42:
            if(instance.camera == null)
              instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
            else
              CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
            continue;
          // Key 50 is field 6 and is handled the same way as camera.
          case 50:
            if(instance.snapshot == null)
              instance.snapshot = Snapshot.DeserializeLengthDelimited(stream);
            else
              Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
            continue;
          // Key 56 is field 7, a varint read as a boolean.
          case 56:
            instance.unread = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          // Key 64 is field 8. As with field 1, values above the int range wrap on the cast.
          case 64:
            instance.unread_comments = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 74:
            instance.reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          // Key 80 is field 10. Keys 96 and 112 further down use the same tick conversion and the
          // same range rules as field 4.
          case 80:
            instance.t_reporter = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          // Key 90 is field 11, length-delimited and repeated. Each occurrence adds one Line, so
          // three field 11 entries add three more items to lines.
          case 90:
            instance.lines.Add(Line.DeserializeLengthDelimited(stream));
            continue;
          case 96:
            instance.t_lines = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          // Keys 106 and 112 are fields 13 and 14: a string followed by a tick-count timestamp.
          case 106:
            instance.title = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 112:
            instance.t_title = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          // Key 120 is field 15, a varint. The number is cast to StatusEnum without a range check,
          // so a value the enum does not name is stored as it is.
          case 120:
            instance.status = (StatusEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Reached for keys that need more than one byte (field numbers 16 and above) and for
          // fields 1 to 15 that arrive with a wire type not listed above. ReadKey is given the
          // byte already consumed so that it can finish decoding the varint key.
          default:
            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              // Field number 0 is not valid in the wire format. A decoded key with field 0 means
              // the data is corrupt or the read has lost step with the field boundaries.
              case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              // From here on, each case checks the wire type before reading, so a field number
              // that arrives with a different encoding is not read as the expected type. Fields 42
              // and 43 are varint tick counts converted to DateTime, with the same range rules as
              // field 4.
              case 42:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_camera = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 43:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_snapshot = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // The order of the cases does not matter: the switch matches on the field number, so
              // cases 16 to 31 that appear after 42 and 43 are matched the same way.
              case 16:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_status = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Field 17 is a string, so only wire type 2 is accepted here.
              case 17:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                  continue;
                }
              case 18:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_assigned = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Field 19 is repeated, and each occurrence appends one string to watchers.
              // Duplicate strings are kept, because the list is appended to without any check.
              case 19:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.watchers.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                  continue;
                }
              case 20:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_watchers = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // This uses the same unchecked enum cast as status, so any number is stored into
              // visibility.
              case 21:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.visibility = (VisibilityEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                  continue;
                }
              case 22:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_visibility = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 23:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.tags.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                  continue;
                }
              case 24:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_tags = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Field 25 is another tick count. A value of 0 gives DateTime.MinValue, which is the
              // same as default(DateTime).
              case 25:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.deadline = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 26:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_deadline = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Each field 27 entry is a nested message that Comment reads in full before it is
              // appended.
              case 27:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.comments.Add(Comment.DeserializeLengthDelimited(stream));
                  continue;
                }
              case 28:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.last_changes = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Fields 29 and 30 are varints truncated to int, the same as field 1.
              case 29:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.last_order_comments = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                  continue;
                }
              case 30:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.last_request_order_comments = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                  continue;
                }
              // These are repeated nested messages: each field 31 appends one Selection and each
              // field 32 appends one Plane. Their timestamp fields, 44 and 45, sit among these
              // cases.
              case 31:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.selections.Add(Selection.DeserializeLengthDelimited(stream));
                  continue;
                }
              case 44:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_selections = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 32:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
                  continue;
                }
              case 45:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_sectioncuts = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // The single nested messages from field 33 onward follow the camera pattern. A new
              // object is read when the field is null; otherwise the data is read into the
              // existing one.
              case 33:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.sheet == null)
                    instance.sheet = Sheet.DeserializeLengthDelimited(stream);
                  else
                    Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                  continue;
                }
              case 46:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_sheet = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 34:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.clash == null)
                    instance.clash = Clash.DeserializeLengthDelimited(stream);
                  else
                    Clash.DeserializeLengthDelimited(stream, instance.clash);
                  continue;
                }
              case 47:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_clash = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Field 35 is a plain varint truncated to int.
              case 35:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                  continue;
                }
              // This is a repeated field: each field 36 adds one Markup to markups.
              case 36:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                  continue;
                }
              case 37:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_markups = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 38:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.markups_comment_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                  continue;
                }
              case 39:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.vis_select == null)
                    instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
                  else
                    VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
                  continue;
                }
              case 48:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_vis_select = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 40:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.color_select == null)
                    instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
                  else
                    ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
                  continue;
                }
              case 49:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_color_select = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 41:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.phase_select == null)
                    instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
                  else
                    PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
                  continue;
                }
              case 50:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_phase_select = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 51:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.selection_storage == null)
                    instance.selection_storage = SelectionStorage.DeserializeLengthDelimited(stream);
                  else
                    SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
                  continue;
                }
              case 52:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.clash_storage == null)
                    instance.clash_storage = ClashStorage.DeserializeLengthDelimited(stream);
                  else
                    ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
                  continue;
                }
              // This uses an unchecked cast like status. If field 53 is absent, priority keeps the
              // None value set before the loop.
              case 53:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.priority = (PriorityEnum)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                  continue;
                }
              case 54:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_priority = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 55:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.bind3d == null)
                    instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
                  else
                    Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
                  continue;
                }
              case 56:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance._t_bind3d = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 57:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.internal_properties == null)
                    instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
                  else
                    InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                  continue;
                }
              case 58:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_internal_properties = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Field 59 is a varint truncated to int, so a 32-bit value written as unsigned keeps
              // its bit pattern and may read back as negative.
              case 59:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.stamp_color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                  continue;
                }
              case 60:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_stamp_color = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 61:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  instance.stamp_abbr = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                  continue;
                }
              case 62:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_stamp_abbr = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // This is the only Fixed32 field, so four raw bytes are read through binaryReader
              // rather than a varint helper. For example, the bytes 00 00 80 3F decode to 1.0f.
              case 63:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                    break;
                  instance.stamp_scale = binaryReader.ReadSingle();
                  continue;
                }
              case 64:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_stamp_scale = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 65:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.procore == null)
                    instance.procore = Procore.DeserializeLengthDelimited(stream);
                  else
                    Procore.DeserializeLengthDelimited(stream, instance.procore);
                  continue;
                }
              case 66:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_procore = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 67:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.pin == null)
                    instance.pin = Pin.DeserializeLengthDelimited(stream);
                  else
                    Pin.DeserializeLengthDelimited(stream, instance.pin);
                  continue;
                }
              case 68:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_pin = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Field 69 uses the same null-or-existing pattern, with ZENROVEXLinks as the nested
              // reader.
              case 69:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.zenrovex_links == null)
                    instance.zenrovex_links = ZENROVEXLinks.DeserializeLengthDelimited(stream);
                  else
                    ZENROVEXLinks.DeserializeLengthDelimited(stream, instance.zenrovex_links);
                  continue;
                }
              case 70:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_zenrovex_links = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              case 71:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                    break;
                  if(instance.compare_sheet == null)
                    instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
                  else
                    CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
                  continue;
                }
              case 72:
                {
                  if(key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                    break;
                  instance.t_compare_sheet = new System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                  continue;
                }
              // Any field number without a case, including fields 1 to 15 with an unexpected wire
              // type, goes to SkipKey. SkipKey consumes the field's value according to its wire
              // type, so the next pass starts on a key.
              default:
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                continue;
            }
            continue;
        }
      }

      // The loop ends once the position reaches or passes the limit. Landing beyond the limit
      // means a field's value ran across the end of this message, so the read is rejected rather
      // than returning an object built from misaligned data.
      if (stream.Position != limit)
        throw new global::System.InvalidOperationException("Read past max limit");
      // This runs only after a read of exactly the declared length. An exception anywhere above
      // skips it and leaves the instance partly filled with the fields read so far.
      instance.AfterDeserialize();
      return instance;
    }
  }
  #endregion

}

#endregion Designer generated code
