/*
 * Reads a Diff from protocol-buffer wire data into an instance the caller supplies. The three
 * entry points differ only in where the message ends: Deserialize runs to the end of the stream,
 * DeserializeLengthDelimited first reads a varint byte count, and DeserializeLength takes the
 * count as an argument. Each one resets the three enum fields, creates any missing list, then
 * loops over keys. One-byte keys for fields 1 to 15 are matched as raw bytes, and longer keys are
 * decoded with ProtocolParser.ReadKey and matched by field number. Nested messages go to their own
 * type's DeserializeLengthDelimited, and unlisted field numbers other than 0 go to SkipKey.
 */
namespace vim
{
    public partial class SMarker
    {
        public partial class Diff
        {
            /// <summary>
            /// Parses fields until the stream reports the end of its data, so the stream must hold
            /// one Diff from its current position onward; any bytes after the message would be read
            /// as more fields. instance must not be null, because its list fields are touched
            /// before anything is read. The same object is returned. A stream already at its end
            /// leaves instance with only the defaults below applied.
            /// </summary>
            public static Diff Deserialize(global::System.IO.Stream stream, Diff instance)
            {
                // The reader wraps the same stream and is used only for the Fixed32 field 28.
                // Every other value is read through ProtocolParser or a nested type's reader on
                // the stream directly, so both kinds of read advance one shared position in order.
                global::System.IO.BinaryReader _binaryReader = new global::System.IO.BinaryReader(stream);
                // Lists are created only when missing. When an existing instance is passed in,
                // repeated fields from the stream are appended after the entries it already holds
                // rather than replacing them. For example, an instance with two tags that reads
                // one more tags entry ends with three.
                if (instance.lines == null)
                    instance.lines = new global::System.Collections.Generic.List<global::vim.SMarker.Line>();
                // Unlike the lists, status is overwritten unconditionally before parsing, so a
                // value already in the instance is lost if the stream has no field 4; the same
                // holds for visibility and priority. Because the wire format leaves out fields, an
                // absent enum therefore comes out as Open, All and None respectively.
                instance.status = global::vim.SMarker.StatusEnum.Open;
                if (instance.watchers == null)
                    instance.watchers = new global::System.Collections.Generic.List<string>();
                instance.visibility = global::vim.SMarker.VisibilityEnum.All;
                if (instance.tags == null)
                    instance.tags = new global::System.Collections.Generic.List<string>();
                if (instance.selections == null)
                    instance.selections = new global::System.Collections.Generic.List<global::vim.SMarker.Selection>();
                if (instance.sectioncuts == null)
                    instance.sectioncuts = new global::System.Collections.Generic.List<global::vim.SMarker.Plane>();
                // Priority is the only one of the three enums whose field number is above 15
                // (field 21), yet it is reset here with the others, so the None default holds
                // whenever field 21 is missing.
                instance.priority = global::vim.SMarker.PriorityEnum.None;
                // Each pass reads one key and then the value that key announces. The loop ends
                // only when ReadByte returns -1 or one of the reads throws; the break statements
                // inside the field switches leave only the switch, not this loop.
                while (true)
                {
                    // A key is a varint holding (field number << 3) | wire type. Keys for fields 1
                    // to 15 fit in one byte below 128, so the switch below can match the raw byte
                    // without decoding it. A byte of 128 or more has its continuation bit set and
                    // falls to the default branch.
                    int keyByte = stream.ReadByte();
                    // In this overload, -1 between fields is the normal end of the message. A
                    // stream that ends partway through a value is not caught by this check.
                    if (keyByte == -1)
                        break;
                    // Worked keys: 10 is field 1 with wire type 2 (8 + 2), 32 is field 4 with wire
                    // type 0, and 122 is field 15 with wire type 2 (120 + 2). Each case therefore
                    // fixes both the field and its expected wire type. The same field sent with
                    // another wire type produces a different byte and reaches the default branch
                    // instead.
                    switch (keyByte)
                    {
                        // Field 1 holds a string. Like title and assigned, a second occurrence
                        // replaces the first, so with duplicates the last one in the stream wins.
                        case 10:
                            instance.reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        // Field 2 is repeated, and each occurrence adds one Line. No length is
                        // read here, so the nested call is handed the stream positioned at the
                        // field's length prefix.
                        case 18:
                            instance.lines.Add(global::vim.SMarker.Line.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            instance.title = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        // Wire type 0: the varint is read as a UInt64 and cast straight to the
                        // enum. C# enum casts do no range check, so a number with no named member
                        // is stored as is; for example, 9 becomes (StatusEnum)9.
                        case 32:
                            instance.status = (global::vim.SMarker.StatusEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 42:
                            instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        // Watchers repeat like lines: each field 6 adds one string, and stream
                        // order is kept.
                        case 50:
                            instance.watchers.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        case 56:
                            // Field 7 uses the same unchecked enum cast as status. Because All was
                            // set before the loop, that default survives only when no field 7 is
                            // present.
                            instance.visibility = (global::vim.SMarker.VisibilityEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 66:
                            instance.tags.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        case 72:
                            // The varint is taken as DateTime ticks, counted in 100-nanosecond
                            // units from DateTime.MinValue. A value above DateTime.MaxValue.Ticks,
                            // or one that turns negative when reinterpreted as a long, makes the
                            // DateTime constructor throw ArgumentOutOfRangeException. The
                            // resulting Kind is Unspecified.
                            instance.deadline = new global::System.DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 90:
                            // Singular message fields are never replaced once present. If camera
                            // already exists, from an earlier field 11 or from the instance passed
                            // in, the new bytes are read into that same object through the
                            // overload that takes it. Otherwise a new object is created and
                            // stored.
                            if (instance.camera == null)
                                instance.camera = global::vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                global::vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                            continue;
                        case 98:
                            // Field 12 follows the same create-or-read-into pattern, so the nested
                            // reader never receives a null target.
                            if (instance.snapshot == null)
                                instance.snapshot = global::vim.SMarker.Snapshot.DeserializeLengthDelimited(stream);
                            else
                                global::vim.SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
                            continue;
                        case 106:
                            // Selections and section cuts are repeated messages. Unlike camera,
                            // snapshot and sheet, they never reuse an object: each occurrence
                            // becomes a new list element.
                            instance.selections.Add(global::vim.SMarker.Selection.DeserializeLengthDelimited(stream));
                            continue;
                        case 114:
                            instance.sectioncuts.Add(global::vim.SMarker.Plane.DeserializeLengthDelimited(stream));
                            continue;
                        case 122:
                            if (instance.sheet == null)
                                instance.sheet = global::vim.SMarker.Sheet.DeserializeLengthDelimited(stream);
                            else
                                global::vim.SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                            continue;
                        default:
                            // Bytes of 128 and up, and one-byte keys this switch does not list,
                            // land here. ReadKey combines the byte already consumed with any
                            // continuation bytes from the stream. For example, field 16 with wire
                            // type 2 is 130, written as 0x82 then 0x01; it is the first key that
                            // needs two bytes.
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                            // Fields 16 to 32 are matched by number here. Each case tests the wire
                            // type itself, because the one-byte match that did this for the low
                            // fields cannot be used once keys are longer.
                            switch (key.Field)
                            {
                                // Field number 0 is never valid in the wire format, so a zero here
                                // means the reader is out of step with the data. Parsing stops
                                // with an IOException.
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.clash == null)
                                        instance.clash = global::vim.SMarker.Clash.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
                                    continue;
                                case 17:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // Fields 17, 18 and 19 each hold a single nested message and
                                    // follow the same create-or-read-into pattern as camera.
                                    if (instance.vis_select == null)
                                        instance.vis_select = global::vim.SMarker.VisSelect.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
                                    continue;
                                case 18:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.color_select == null)
                                        instance.color_select = global::vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
                                    continue;
                                case 19:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.phase_select == null)
                                        instance.phase_select = global::vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
                                    continue;
                                case 20:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    // Version is read as a 64-bit varint and narrowed to int. In
                                    // C#'s default unchecked context the cast keeps the low 32
                                    // bits, so 4294967297 (2^32 + 1) is stored as 1. A negative
                                    // int written as a ten-byte sign-extended varint returns to
                                    // the same negative number through this cast.
                                    instance.version = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 21:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    // Priority gets the same unchecked enum cast as status, but as
                                    // field 21 its key takes two bytes, so Varint is checked here
                                    // rather than by the byte value.
                                    instance.priority = (global::vim.SMarker.PriorityEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 22:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.bind3d == null)
                                        instance.bind3d = global::vim.SMarker.Bind3d.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
                                    continue;
                                case 23:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.selections_storage == null)
                                        instance.selections_storage = global::vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
                                    continue;
                                case 24:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.clash_storage == null)
                                        instance.clash_storage = global::vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
                                    continue;
                                case 25:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.internal_properties == null)
                                        instance.internal_properties = global::vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                    continue;
                                case 26:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    // Stamp_color is narrowed the same way as version, so a varint
                                    // of 4294901760 (0xFFFF0000) is stored as -65536.
                                    instance.stamp_color = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 27:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // A string under a two-byte key. A later field 27 overwrites
                                    // an earlier one.
                                    instance.stamp_abbr = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    continue;
                                case 28:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                        break;
                                    // Fixed32 is exactly four bytes, with no varint or length, so
                                    // ReadSingle consumes precisely the payload and leaves the
                                    // stream at the next key.
                                    instance.stamp_scale = _binaryReader.ReadSingle();
                                    continue;
                                // Fields 29 to 32 each hold one nested message and follow the same
                                // create-or-read-into pattern as the fields above.
                                case 29:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.procore == null)
                                        instance.procore = global::vim.SMarker.Procore.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
                                    continue;
                                case 30:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.pin == null)
                                        instance.pin = global::vim.SMarker.Pin.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
                                    continue;
                                case 31:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.zenrovex_links == null)
                                        instance.zenrovex_links = global::vim.SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream, instance.zenrovex_links);
                                    continue;
                                case 32:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.compare_sheet == null)
                                        instance.compare_sheet = global::vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream);
                                    else
                                        global::vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
                                    continue;
                                default:
                                    // Any other field number, including 10 and any number above
                                    // 32, is passed to SkipKey with its wire type, so unknown
                                    // fields do not stop parsing. Low fields sent with an
                                    // unexpected wire type also end up here: field 4 as wire type
                                    // 2 arrives as byte 34, decodes to field 4, matches no case
                                    // here and is skipped.
                                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                            continue;
                    }
                }
                // The result is the instance argument itself, filled in place.
                return instance;
            }

            /// <summary>
            /// Reads a varint byte count and then exactly that many bytes of fields, which lets a
            /// Diff sit inside a larger stream, such as a parent message or several messages
            /// written back to back. Stream.Position is read both for the limit and on every pass;
            /// by .NET convention, a stream that cannot seek throws NotSupportedException there.
            /// Setup and field handling match Deserialize; only the stopping rules differ.
            /// </summary>
            public static Diff DeserializeLengthDelimited(global::System.IO.Stream stream, Diff instance)
            {
                global::System.IO.BinaryReader _binaryReader = new global::System.IO.BinaryReader(stream);
                // As in Deserialize, an instance that already holds data keeps its list entries
                // and nested objects, but its three enum fields are reset first.
                if (instance.lines == null)
                    instance.lines = new global::System.Collections.Generic.List<global::vim.SMarker.Line>();
                instance.status = global::vim.SMarker.StatusEnum.Open;
                if (instance.watchers == null)
                    instance.watchers = new global::System.Collections.Generic.List<string>();
                instance.visibility = global::vim.SMarker.VisibilityEnum.All;
                if (instance.tags == null)
                    instance.tags = new global::System.Collections.Generic.List<string>();
                if (instance.selections == null)
                    instance.selections = new global::System.Collections.Generic.List<global::vim.SMarker.Selection>();
                if (instance.sectioncuts == null)
                    instance.sectioncuts = new global::System.Collections.Generic.List<global::vim.SMarker.Plane>();
                instance.priority = global::vim.SMarker.PriorityEnum.None;
                // The prefix is read as a 32-bit varint before the limit is fixed, so the prefix
                // bytes do not count toward the message length.
                long limit = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                // Worked example: with prefix byte 0x05 at position 100, ReadUInt32 leaves
                // Position at 101 and limit becomes 106. Fields are then read from 101 up to 105,
                // and the loop expects to stop exactly at 106. A prefix of 0 makes limit equal
                // Position, so the loop exits at once and the instance gets only the defaults.
                limit += (long) stream.Position;
                while (true)
                {
                    // The limit, not the end of the stream, decides where the message ends, so
                    // bytes after it are left for the caller. A field that starts before the limit
                    // is read in full even if it ends past it; the check after the loop catches
                    // that case.
                    if ((long) stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        // Inside the declared length, running out of data means the stream was cut
                        // short. Unlike in Deserialize, this is an error rather than a normal end.
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        // This field table matches Deserialize case for case. A change to how one
                        // field is read has to be made in all three overloads to keep them in
                        // agreement.
                        switch (keyByte)
                        {
                            case 10:
                                instance.reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                // A nested message carries its own length prefix. This method's
                                // limit is only compared with Position when control comes back to
                                // the loop test, so it bounds the Diff as a whole.
                                instance.lines.Add(global::vim.SMarker.Line.DeserializeLengthDelimited(stream));
                                continue;
                            case 26:
                                instance.title = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 32:
                                instance.status = (global::vim.SMarker.StatusEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 42:
                                instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 50:
                                instance.watchers.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                continue;
                            case 56:
                                instance.visibility = (global::vim.SMarker.VisibilityEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 66:
                                instance.tags.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                continue;
                            case 72:
                                instance.deadline = new global::System.DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                continue;
                            case 90:
                                if (instance.camera == null)
                                    instance.camera = global::vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                                continue;
                            case 98:
                                if (instance.snapshot == null)
                                    instance.snapshot = global::vim.SMarker.Snapshot.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
                                continue;
                            case 106:
                                instance.selections.Add(global::vim.SMarker.Selection.DeserializeLengthDelimited(stream));
                                continue;
                            case 114:
                                instance.sectioncuts.Add(global::vim.SMarker.Plane.DeserializeLengthDelimited(stream));
                                continue;
                            case 122:
                                if (instance.sheet == null)
                                    instance.sheet = global::vim.SMarker.Sheet.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                                continue;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    case 16:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.clash == null)
                                            instance.clash = global::vim.SMarker.Clash.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
                                        continue;
                                    case 17:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.vis_select == null)
                                            instance.vis_select = global::vim.SMarker.VisSelect.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
                                        continue;
                                    case 18:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.color_select == null)
                                            instance.color_select = global::vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
                                        continue;
                                    case 19:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.phase_select == null)
                                            instance.phase_select = global::vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
                                        continue;
                                    case 20:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                        instance.version = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 21:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                        instance.priority = (global::vim.SMarker.PriorityEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 22:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.bind3d == null)
                                            instance.bind3d = global::vim.SMarker.Bind3d.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
                                        continue;
                                    case 23:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.selections_storage == null)
                                            instance.selections_storage = global::vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
                                        continue;
                                    case 24:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.clash_storage == null)
                                            instance.clash_storage = global::vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
                                        continue;
                                    case 25:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.internal_properties == null)
                                            instance.internal_properties = global::vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                        continue;
                                    case 26:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                        instance.stamp_color = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 27:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        instance.stamp_abbr = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                        continue;
                                    case 28:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                            break;
                                        instance.stamp_scale = _binaryReader.ReadSingle();
                                        continue;
                                    case 29:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.procore == null)
                                            instance.procore = global::vim.SMarker.Procore.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
                                        continue;
                                    case 30:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.pin == null)
                                            instance.pin = global::vim.SMarker.Pin.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
                                        continue;
                                    case 31:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.zenrovex_links == null)
                                            instance.zenrovex_links = global::vim.SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream, instance.zenrovex_links);
                                        continue;
                                    case 32:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.compare_sheet == null)
                                            instance.compare_sheet = global::vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
                                        continue;
                                    default:
                                        // The bytes SkipKey passes over count toward the limit
                                        // just like any other field's bytes.
                                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                                continue;
                        }
                    }
                    else
                        break;
                }
                // The loop leaves only when Position has reached or passed limit, so a mismatch
                // here always means Position went past it. That happens when the last field
                // overran the declared length; for example, a limit of 106 with a final string
                // ending at 108 is rejected with InvalidOperationException.
                if ((long) stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                // On success Position sits exactly at limit, so the caller can read its next field
                // or message straight away.
                return instance;
            }

            /// <summary>
            /// Works like DeserializeLengthDelimited, except that the caller supplies the byte
            /// count. No prefix is read, and the limit is counted from the current Position, so the
            /// caller must already have consumed any prefix. The same field table, position checks
            /// and exceptions apply.
            /// </summary>
            public static Diff DeserializeLength(global::System.IO.Stream stream, int length, Diff instance)
            {
                global::System.IO.BinaryReader _binaryReader = new global::System.IO.BinaryReader(stream);
                if (instance.lines == null)
                    instance.lines = new global::System.Collections.Generic.List<global::vim.SMarker.Line>();
                instance.status = global::vim.SMarker.StatusEnum.Open;
                if (instance.watchers == null)
                    instance.watchers = new global::System.Collections.Generic.List<string>();
                instance.visibility = global::vim.SMarker.VisibilityEnum.All;
                if (instance.tags == null)
                    instance.tags = new global::System.Collections.Generic.List<string>();
                if (instance.selections == null)
                    instance.selections = new global::System.Collections.Generic.List<global::vim.SMarker.Selection>();
                if (instance.sectioncuts == null)
                    instance.sectioncuts = new global::System.Collections.Generic.List<global::vim.SMarker.Plane>();
                instance.priority = global::vim.SMarker.PriorityEnum.None;
                // Example: at Position 40 with length 12, limit is 52, and fields are read from 40
                // up to 51.
                long limit = stream.Position + (long) length;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        // Reaching the end of the stream between fields before the limit means the
                        // length was larger than the remaining data; for example, length 12 with
                        // only 8 bytes left throws here once those 8 are used.
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();
                        // The field table is again the same as in the other two overloads.
                        switch (keyByte)
                        {
                            case 10:
                                instance.reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.lines.Add(global::vim.SMarker.Line.DeserializeLengthDelimited(stream));
                                continue;
                            case 26:
                                instance.title = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 32:
                                instance.status = (global::vim.SMarker.StatusEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 42:
                                instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 50:
                                instance.watchers.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                continue;
                            case 56:
                                instance.visibility = (global::vim.SMarker.VisibilityEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 66:
                                instance.tags.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                                continue;
                            case 72:
                                instance.deadline = new global::System.DateTime((long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                continue;
                            case 90:
                                if (instance.camera == null)
                                    instance.camera = global::vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                                continue;
                            case 98:
                                if (instance.snapshot == null)
                                    instance.snapshot = global::vim.SMarker.Snapshot.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
                                continue;
                            case 106:
                                instance.selections.Add(global::vim.SMarker.Selection.DeserializeLengthDelimited(stream));
                                continue;
                            case 114:
                                instance.sectioncuts.Add(global::vim.SMarker.Plane.DeserializeLengthDelimited(stream));
                                continue;
                            case 122:
                                if (instance.sheet == null)
                                    instance.sheet = global::vim.SMarker.Sheet.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                                continue;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                                switch (key.Field)
                                {
                                    case 0:
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    case 16:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.clash == null)
                                            instance.clash = global::vim.SMarker.Clash.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
                                        continue;
                                    case 17:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.vis_select == null)
                                            instance.vis_select = global::vim.SMarker.VisSelect.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
                                        continue;
                                    case 18:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.color_select == null)
                                            instance.color_select = global::vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
                                        continue;
                                    case 19:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.phase_select == null)
                                            instance.phase_select = global::vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
                                        continue;
                                    case 20:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                        instance.version = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 21:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                        instance.priority = (global::vim.SMarker.PriorityEnum) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 22:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.bind3d == null)
                                            instance.bind3d = global::vim.SMarker.Bind3d.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
                                        continue;
                                    case 23:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.selections_storage == null)
                                            instance.selections_storage = global::vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
                                        continue;
                                    case 24:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.clash_storage == null)
                                            instance.clash_storage = global::vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
                                        continue;
                                    case 25:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.internal_properties == null)
                                            instance.internal_properties = global::vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                        continue;
                                    case 26:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                            break;
                                        instance.stamp_color = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 27:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        instance.stamp_abbr = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                        continue;
                                    case 28:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                            break;
                                        // BinaryReader always reads little-endian, whatever the
                                        // platform, which matches the byte order of a fixed32
                                        // float in the wire format.
                                        instance.stamp_scale = _binaryReader.ReadSingle();
                                        continue;
                                    case 29:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.procore == null)
                                            instance.procore = global::vim.SMarker.Procore.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
                                        continue;
                                    case 30:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.pin == null)
                                            instance.pin = global::vim.SMarker.Pin.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
                                        continue;
                                    case 31:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.zenrovex_links == null)
                                            instance.zenrovex_links = global::vim.SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream, instance.zenrovex_links);
                                        continue;
                                    case 32:
                                        if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if (instance.compare_sheet == null)
                                            instance.compare_sheet = global::vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream);
                                        else
                                            global::vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
                                        continue;
                                    default:
                                        // Unknown fields are skipped here as in the other
                                        // overloads, and the bytes skipped count toward the
                                        // caller's length.
                                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                                continue;
                        }
                    }
                    else
                        break;
                }
                // This is the same overrun test as in the length-delimited overload. A negative
                // length also trips it: limit then lies behind Position, the loop reads nothing,
                // and Position is already past limit.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                // A caller that passed a fresh instance gets the parsed message. A caller that
                // passed an existing one gets the same reference with the stream's values laid
                // over it, following the append, replace and read-into rules above.
                return instance;
            }
        }
    }
}
