/*
 * Reads one length-bounded protobuf record from a stream into an SMarker the caller supplies, then
 * returns that same instance. DeserializeLength first makes sure every repeated list exists and
 * resets the three enum fields, then reads keys until the stream reaches its starting Position
 * plus length. Single-byte keys for fields 1 to 15 are matched directly, while longer keys are
 * decoded by ProtocolParser.ReadKey and matched by field number after a wire-type check. Nested
 * messages go to their own DeserializeLengthDelimited, and unknown fields are skipped.
 * AfterDeserialize runs only after the final position check passes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// Deserialize the instance from the stream with length.
        /// </summary>
        public static SMarker DeserializeLength(Stream stream, int length, SMarker instance)
        {
            // The reader shares the stream and is used only for the fixed32 float below. It is not
            // disposed, because disposing a BinaryReader also closes the stream, which the caller
            // still owns.
            var reader = new BinaryReader(stream);
            // Lists are created only when null. When an existing instance is passed in, the
            // repeated entries read here are appended after whatever it already holds rather than
            // replacing them.
            if (instance.lines == null)
                instance.lines = new List<vim.SMarker.Line>();
            // Status, visibility and priority are reset on every call, so a record that omits them
            // reads as Open, All and None even on a reused instance. Other scalars such as id or
            // title keep their previous values when absent.
            instance.status = StatusEnum.Open;
            // Fields 19 and 23 fill watchers and tags with one string per occurrence. Creating the
            // lists here lets those cases call Add without a null check.
            if (instance.watchers == null)
                instance.watchers = new List<string>();
            // Field 21 is the only source for visibility, so for a record without field 21 the
            // value set here is what the caller sees.
            instance.visibility = VisibilityEnum.All;
            // Tags keep stream order and keep duplicates. Nothing here sorts or deduplicates them.
            if (instance.tags == null)
                instance.tags = new List<string>();
            // Comments, selections, section cuts and markups are filled from fields 27, 31, 32 and
            // 36. Each entry is a nested message read with its own length prefix.
            if (instance.comments == null)
                instance.comments = new List<vim.SMarker.Comment>();
            // Selections come from field 31. Their tick count arrives separately in field 44.
            if (instance.selections == null)
                instance.selections = new List<vim.SMarker.Selection>();
            // Each Plane appended from field 32 is a new object. Unlike the single nested
            // messages, list entries are never merged into an element that already exists.
            if (instance.sectioncuts == null)
                instance.sectioncuts = new List<vim.SMarker.Plane>();
            // Markups come from field 36. Each one is read in full before the loop resumes,
            // however many there are.
            if (instance.markups == null)
                instance.markups = new List<vim.SMarker.Markup>();
            // Field 53 overwrites this default. The reset has to come before the loop, because
            // after the loop it would discard the value just read.
            instance.priority = PriorityEnum.None;
            // The stream must support Position. For example, Position 100 and length 40 give a
            // limit of 140. A length of 0 reads no fields but still applies the defaults and runs
            // AfterDeserialize.
            long limit = stream.Position + length;
            // Nested reads do not know this limit, so a field that runs past it is caught only by
            // the check after the loop.
            while (stream.Position < limit)
            {
                // Reaching the end of the stream before the limit means the given length was
                // larger than the data present.
                int keyByte = stream.ReadByte();
                // ReadByte returns -1 only at the end of the stream. Any other value lies in 0 to
                // 255 and is taken as the first byte of a key.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                // Outer cases are raw single-byte keys, built as (field << 3) | wire type, and
                // cover fields 1 to 15. For example, 8 is field 1 varint, 42 is field 5
                // length-delimited and 120 is field 15 varint. Fields 16 and up need a multi-byte
                // key and go to the default branch. So does a low field that arrives with a
                // different wire type.
                switch (keyByte)
                {
                    // Every listed key byte is at most 120 and so has its high bit clear, which
                    // makes it a complete one-byte varint key. Bytes of 128 and above always carry
                    // a continuation bit and fall to the default branch.
                    case 8:
                        // The varint is truncated to its low 32 bits, so 4294967297 becomes 1. A
                        // negative int written as a ten-byte varint comes back as -1. The other
                        // int fields below behave the same way.
                        instance.id = (int)ProtocolParser.ReadUInt64(stream);
                        // A handled field continues straight to the loop test, so the position is
                        // checked again before the next key is read.
                        continue;
                    // Key 18 is field 2 as a length-delimited value. ReadString reads a varint
                    // byte count and then that many bytes as UTF-8 text.
                    case 18:
                        instance.author = ProtocolParser.ReadString(stream);
                        continue;
                    // Key 26 is field 3, another length-delimited string. If the field occurs
                    // again, the later value replaces the earlier guid.
                    case 26:
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    // Key 32 is field 4 with varint wire type, and it carries the tick count for
                    // created.
                    case 32:
                        // Timestamps are stored as DateTime ticks and come back with unspecified
                        // kind. A value of 0 gives DateTime.MinValue. A value above
                        // DateTime.MaxValue.Ticks, or one whose cast to long turns negative, makes
                        // the constructor throw ArgumentOutOfRangeException. Every timestamp field
                        // below is decoded this way.
                        instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    // Key 42 is field 5, length-delimited. DeserializeLengthDelimited reads the
                    // nested message's own length prefix, so the outer loop resumes right after
                    // the message's last byte.
                    case 42:
                        // A message field seen again is merged into the existing object instead of
                        // replacing it, following protobuf merge rules. Every nested single
                        // message below uses the same pattern.
                        if (instance.camera == null)
                            instance.camera = vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                        continue;
                    // Key 50 is field 6. Snapshot follows the same create-or-merge rule as camera.
                    case 50:
                        if (instance.snapshot == null)
                            instance.snapshot = vim.SMarker.Snapshot.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
                        continue;
                    // Key 56 is field 7 with varint wire type.
                    case 56:
                        // Any nonzero varint reads as true.
                        instance.unread = ProtocolParser.ReadBool(stream);
                        continue;
                    // Key 64 is field 8. As with id, only the low 32 bits of the varint are kept,
                    // so 4294967301 is stored as 5.
                    case 64:
                        instance.unread_comments = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key 74 is field 9, a length-delimited string.
                    case 74:
                        instance.reporter = ProtocolParser.ReadString(stream);
                        continue;
                    // Key 80 is field 10, a varint tick count decoded the same way as created.
                    case 80:
                        instance.t_reporter = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    // Key 90 is field 11, and each occurrence carries one Line message.
                    case 90:
                        // Repeated fields add one element per occurrence. Duplicates are kept and
                        // the order follows the stream. The same holds for watchers, tags,
                        // comments, selections, section cuts and markups.
                        instance.lines.Add(vim.SMarker.Line.DeserializeLengthDelimited(stream));
                        continue;
                    // Key 96 is field 12, the tick count for lines. Keys 106 and 112 that follow
                    // are field 13, the title string, and field 14, the tick count for title.
                    case 96:
                        instance.t_lines = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 106:
                        instance.title = ProtocolParser.ReadString(stream);
                        continue;
                    case 112:
                        instance.t_title = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    // Key 120 is field 15 with varint wire type, the highest field that fits a
                    // one-byte key: (15 << 3) | 0 is 120.
                    case 120:
                        // The cast does not check the value, so a number with no matching
                        // StatusEnum member is stored as it is. Visibility and priority behave the
                        // same way.
                        instance.status = (StatusEnum)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Any byte not listed above lands here. That includes single-byte keys for
                    // fields 1 to 15 with an unexpected wire type, such as 10 for field 1
                    // length-delimited. Such a key decodes to a field with no inner case and is
                    // skipped.
                    default:
                        {
                            // ReadKey continues from the byte already consumed, so it must be
                            // given keyByte rather than reading the key again.
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            // These cases are field numbers, not key bytes. Case 42 here is field
                            // 42 and is unrelated to the outer case 42, which is field 5.
                            switch (key.Field)
                            {
                                // Field number 0 is never valid in protobuf, so it points to a
                                // misaligned or corrupt stream rather than an unknown field.
                                case 0:
                                    // A stray zero byte decodes to field 0 with varint wire type
                                    // and ends the read here, so AfterDeserialize is not called.
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                // Field 42 with varint wire type arrives as the two key bytes 0xD0
                                // 0x02, since (42 << 3) | 0 is 336. The inner cases are not in
                                // numeric order, which has no effect on matching because each
                                // field number appears once.
                                case 42:
                                    // Each inner case accepts exactly one wire type. Any other
                                    // wire type leaves through break to the outer break and back
                                    // to the loop test.
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_camera = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 43 is the varint tick count for snapshot. Its key (43 <<
                                // 3) | 0 is 344, written as 0xD8 0x02.
                                case 43:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_snapshot = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 16 is the lowest field that needs a two-byte key: (16 <<
                                // 3) | 0 is 128, written as 0x80 0x01.
                                case 16:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_status = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 17 must be length-delimited. A later occurrence replaces
                                // any earlier assigned value.
                                case 17:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.assigned = ProtocolParser.ReadString(stream);
                                    continue;
                                // Here 18 means field 18, a tick count. It is unrelated to the
                                // outer key 18, which carries author.
                                case 18:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_assigned = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 19 appends to watchers, so the same name sent twice leaves
                                // two entries.
                                case 19:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.watchers.Add(ProtocolParser.ReadString(stream));
                                    continue;
                                case 20:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_watchers = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 21:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.visibility = (VisibilityEnum)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 22:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_visibility = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 23:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.tags.Add(ProtocolParser.ReadString(stream));
                                    continue;
                                case 24:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_tags = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Deadline has no separate presence flag here. A record without
                                // field 25 leaves whatever the instance held before.
                                case 25:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 26:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 27 adds a new Comment each time. Nothing here sorts the
                                // comments or relates them to last_order_comments.
                                case 27:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.comments.Add(vim.SMarker.Comment.DeserializeLengthDelimited(stream));
                                    continue;
                                case 28:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.last_changes = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 29:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.last_order_comments = (int)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 30:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.last_request_order_comments = (int)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 31:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.selections.Add(vim.SMarker.Selection.DeserializeLengthDelimited(stream));
                                    continue;
                                case 44:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_selections = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 32 appends a Plane to sectioncuts. The tick count for
                                // section cuts is field 45.
                                case 32:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.sectioncuts.Add(vim.SMarker.Plane.DeserializeLengthDelimited(stream));
                                    continue;
                                case 45:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_sectioncuts = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 33 is a nested Sheet merged like camera. Because the wire
                                // type is checked first, a varint or fixed field numbered 33 never
                                // calls the nested reader.
                                case 33:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.sheet == null)
                                        instance.sheet = vim.SMarker.Sheet.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                                    continue;
                                case 46:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_sheet = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 34 merges into the clash object when one is already
                                // present, so a reused instance can combine data from two records.
                                case 34:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.clash == null)
                                        instance.clash = vim.SMarker.Clash.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
                                    continue;
                                case 47:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_clash = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 35 stores version as a truncated int. Its value does not
                                // change how the rest of the record is read.
                                case 35:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.version = (int)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 36:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.markups.Add(vim.SMarker.Markup.DeserializeLengthDelimited(stream));
                                    continue;
                                case 37:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_markups = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 38 is stored as read. It is not checked against the guids
                                // in the comments list.
                                case 38:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.markups_comment_guid = ProtocolParser.ReadString(stream);
                                    continue;
                                // Fields 39, 40 and 41 are three separate nested messages. Their
                                // tick counts come in fields 48, 49 and 50.
                                case 39:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.vis_select == null)
                                        instance.vis_select = vim.SMarker.VisSelect.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
                                    continue;
                                case 48:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_vis_select = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 40:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.color_select == null)
                                        instance.color_select = vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
                                    continue;
                                case 49:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_color_select = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 41:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.phase_select == null)
                                        instance.phase_select = vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
                                    continue;
                                case 50:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_phase_select = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Fields 51 and 52 have no tick-count fields in this reader.
                                case 51:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.selection_storage == null)
                                        instance.selection_storage = vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
                                    continue;
                                case 52:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.clash_storage == null)
                                        instance.clash_storage = vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
                                    continue;
                                case 53:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.priority = (PriorityEnum)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 54:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_priority = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 55:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.bind3d == null)
                                        instance.bind3d = vim.SMarker.Bind3d.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
                                    continue;
                                case 56:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance._t_bind3d = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 57:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.internal_properties == null)
                                        instance.internal_properties = vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                    continue;
                                case 58:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_internal_properties = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 59 goes through the same 32-bit truncation, so a value
                                // such as 0xFF00FF00 is stored as a negative int.
                                case 59:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream);
                                    continue;
                                case 60:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_stamp_color = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 61:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    instance.stamp_abbr = ProtocolParser.ReadString(stream);
                                    continue;
                                case 62:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_stamp_abbr = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Field 63 is the only fixed32 field in this reader. Its key (63
                                // << 3) | 5 is 509, written as 0xFD 0x03, and exactly four value
                                // bytes follow.
                                case 63:
                                    if (key.WireType != Wire.Fixed32)
                                        break;
                                    // Fixed32 is four little-endian bytes, which is the layout
                                    // BinaryReader.ReadSingle reads. Reading it as a varint would
                                    // misparse the float and shift every later key.
                                    instance.stamp_scale = reader.ReadSingle();
                                    continue;
                                // Field 64 is the tick count that goes with stamp_scale. Unlike
                                // the value itself, it uses the varint wire type.
                                case 64:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_stamp_scale = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 65:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.procore == null)
                                        instance.procore = vim.SMarker.Procore.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
                                    continue;
                                case 66:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_procore = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 67:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.pin == null)
                                        instance.pin = vim.SMarker.Pin.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
                                    continue;
                                case 68:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_pin = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                case 69:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.zenrovex_links == null)
                                        instance.zenrovex_links = vim.SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream, instance.zenrovex_links);
                                    continue;
                                case 70:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_zenrovex_links = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                // Fields 71 and 72 are the highest numbers handled here. Anything
                                // above them goes to the default case below.
                                case 71:
                                    if (key.WireType != Wire.LengthDelimited)
                                        break;
                                    if (instance.compare_sheet == null)
                                        instance.compare_sheet = vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
                                    continue;
                                case 72:
                                    if (key.WireType != Wire.Varint)
                                        break;
                                    instance.t_compare_sheet = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                                    continue;
                                default:
                                    // Records that carry fields not listed here still load. Their
                                    // data is passed over according to its wire type and is not
                                    // kept.
                                    ProtocolParser.SkipKey(stream, key);
                                    // After SkipKey, this break leaves the inner switch and the
                                    // next one leaves the outer switch. Control returns to the
                                    // loop test with the stream positioned past the skipped data.
                                    break;
                            }
                        }
                        // This is reached only when the inner switch exits by break, either after
                        // skipping an unknown field or after a wire-type mismatch in one of the
                        // cases above.
                        break;
                }
            }
            // The loop exits only at or beyond the limit, so any mismatch here is an overrun. That
            // includes a nested field that crossed the boundary.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            // This runs only after every field has been read within bounds. Any exception above
            // leaves the instance partly filled and skips this call.
            instance.AfterDeserialize();
            // The returned reference is the instance argument itself, so a caller that ignores the
            // return value still sees every field written.
            return instance;
        }

    }
}
