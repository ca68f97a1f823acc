/*
 * Decodes a Comment from Protocol Buffers wire format. The overloads that take no instance
 * allocate a fresh Comment and pass it to one of three filling readers. Those readers share the
 * same field table and differ only in where the message ends: at end of stream, after a varint
 * length prefix, or after a byte count the caller gives. Each reader first resets type and
 * differences and ensures markups exists. It then loops over keys, matching one-byte keys for
 * fields 1–15 directly and decoding longer keys for fields 16–20 through ReadKey; AfterDeserialize
 * runs once the loop ends normally.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace vim
{
    public partial class SMarker
    {
        public partial class Comment
        {
            /// <summary>
            /// A public field rather than a property, so it can be passed by ref to
            /// LinksStruct.DeserializeLengthDelimited, which fills it in place when key 66 (field
            /// 8) arrives.
            /// </summary>
            public LinksStruct links;
            /// <summary>
            /// None of the readers in this file assign GUID, the data_* members,
            /// data_path_original, errPermission or errTime, so after deserialization they keep
            /// whatever the instance already held.
            /// </summary>
            public Guid GUID;
            public Stream data_original;
            public Stream data_small;
            public string data_path_original;
            public SMarker.Field errPermission;
            public SMarker.Field errTime;

            /// <summary>
            /// Field 1, a varint cast to CommentType. Each reader sets it to CommentType.Text
            /// before reading, so a message without field 1 yields Text even when the instance held
            /// another value.
            /// </summary>
            public SMarker.Comment.CommentType type { get; set; }
            public string reporter { get; set; }
            public string guid { get; set; }
            /// <summary>
            /// Field 4, stored on the wire as a raw tick count. new DateTime(ticks) gives an
            /// Unspecified Kind, and a message without field 4 leaves the previous value in place.
            /// </summary>
            public DateTime created { get; set; }
            public string author { get; set; }
            public string text { get; set; }
            public string mime_type { get; set; }
            /// <summary>
            /// Field 9, read as an unsigned varint and cast to long.
            /// </summary>
            public long size { get; set; }
            public string filename { get; set; }
            /// <summary>
            /// Fields 11 and 12 hold raw length-prefixed bytes; each occurrence replaces the array
            /// rather than appending to it.
            /// </summary>
            public byte[] buffer_original { get; set; }
            public byte[] buffer_small { get; set; }
            /// <summary>
            /// Field 13. Like type, it is reset to Field.None at the start of every reader; a
            /// number outside the enum is still stored, because enum casts do not validate.
            /// </summary>
            public SMarker.Field differences { get; set; }
            /// <summary>
            /// Fields 14 and 15. When the instance already has a Diff here, the reader merges the
            /// new message into that object instead of allocating a new one.
            /// </summary>
            public Diff prev_marker { get; set; }
            public Diff new_marker { get; set; }
            /// <summary>
            /// Field 16, the first field whose key needs two bytes, so it is handled in the ReadKey
            /// branch; the 64-bit varint is cast to int.
            /// </summary>
            public int id { get; set; }
            /// <summary>
            /// Repeated field 17: every occurrence appends one Markup. The list is created when
            /// null but never cleared, so reading into a reused instance adds to its existing
            /// markups.
            /// </summary>
            public List<Markup> markups { get; set; }
            /// <summary>
            /// Field 18, a length-prefixed string.
            /// </summary>
            public string sub_markups { get; set; }
            /// <summary>
            /// Field 19. When an InternalProperties object is already present, the message is
            /// merged into it, which appends its entries to that object's list.
            /// </summary>
            public InternalProperties internal_properties { get; set; }
            /// <summary>
            /// Field 20, a varint cast to int.
            /// </summary>
            public int sub_markups_type { get; set; }

            /// <summary>
            /// Reads until the stream reports its end, so the stream must hold exactly one Comment
            /// with nothing after it.
            /// </summary>
            public static SMarker.Comment Deserialize(Stream stream)
            {
                SMarker.Comment instance = new SMarker.Comment();
                Deserialize(stream, instance);
                return instance;
            }
            /// <summary>
            /// Expects a varint byte count before the message, the form used for nested or
            /// concatenated messages.
            /// </summary>
            public static SMarker.Comment DeserializeLengthDelimited(Stream stream)
            {
                SMarker.Comment instance = new SMarker.Comment();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }
            /// <summary>
            /// For callers that already know the message size and have consumed any prefix
            /// themselves.
            /// </summary>
            public static SMarker.Comment DeserializeLength(Stream stream, int length)
            {
                SMarker.Comment instance = new SMarker.Comment();
                DeserializeLength(stream, length, instance);
                return instance;
            }
            /// <summary>
            /// The whole array is treated as one message, since the end of the MemoryStream marks
            /// the end of the Comment.
            /// </summary>
            public static SMarker.Comment Deserialize(byte[] buffer)
            {
                SMarker.Comment instance = new SMarker.Comment();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }
            /// <summary>
            /// Fills an existing instance. Fields present in the buffer overwrite, markups append,
            /// and fields not in the buffer keep their prior values, apart from type and
            /// differences.
            /// </summary>
            public static SMarker.Comment Deserialize(byte[] buffer, SMarker.Comment instance)
            {
                using (var ms = new MemoryStream(buffer))
                    return Deserialize(ms, instance);
            }
            /// <summary>
            /// The core end-of-stream reader; the other two readers repeat its field table and add
            /// only a byte limit.
            /// </summary>
            public static SMarker.Comment Deserialize(Stream stream, SMarker.Comment instance)
            {
                // Only these two scalars get defaults; every other field absent from the message
                // keeps the value the instance already had.
                instance.type = CommentType.Text;
                instance.differences = SMarker.Field.None;
                if (instance.markups == null)
                    instance.markups = new List<Markup>();
                while (true)
                {
                    // A protobuf key is (field << 3) | wire type. For fields 1–15 it fits in one
                    // byte, so the switch matches that byte directly. A result of -1 means the
                    // stream ended, which here is the normal end of the message.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        // 8 = field 1 << 3 | 0, a varint.
                        case 8:
                            instance.type = (SMarker.Comment.CommentType)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        // 18 = field 2 << 3 | 2, length-delimited. Keys 26, 42, 50, 58, 82, 90 and
                        // 98 below follow the same pattern for fields 3, 5, 6, 7, 10, 11 and 12.
                        case 18:
                            instance.reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 26:
                            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        // 32 = field 4 with wire type 0; the unsigned varint is cast back to the
                        // signed tick count.
                        case 32:
                            instance.created = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            break;
                        case 42:
                            instance.author = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 50:
                            instance.text = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 58:
                            instance.mime_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        // 66 = field 8, length-delimited; the nested reader consumes its own
                        // length prefix.
                        case 66:
                            SMarker.Comment.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            break;
                        // 72 = field 9, a varint.
                        case 72:
                            instance.size = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 82:
                            instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 90:
                            instance.buffer_original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            break;
                        case 98:
                            instance.buffer_small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            break;
                        // 104 = field 13, a varint.
                        case 104:
                            instance.differences = (SMarker.Field)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        // 114 = field 14 and 122 = field 15, both length-delimited Diff
                        // sub-messages.
                        case 114:
                            if (instance.prev_marker == null)
                                instance.prev_marker = SMarker.Diff.DeserializeLengthDelimited(stream);
                            else
                                SMarker.Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                            break;
                        case 122:
                            if (instance.new_marker == null)
                                instance.new_marker = SMarker.Diff.DeserializeLengthDelimited(stream);
                            else
                                SMarker.Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                            break;
                        default:
                            // ReadKey finishes the multi-byte varint key whose first byte is keyByte.
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            // Fields 16 and above need a two-byte key. Field 16 as a varint is 16
                            // << 3 = 128, written as 0x80 0x01, so its first byte 0x80 lands in
                            // this default branch and ReadKey reads the rest.
                            switch (key.Field)
                            {
                                // Field number 0 is not valid in protobuf, so reaching it means
                                // the reader has lost its place in the stream.
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                case 17:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // Field 17 as length-delimited is (17 << 3) | 2 = 138, and
                                    // each such entry is a full Markup sub-message.
                                    instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
                                    break;
                                case 18:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.sub_markups = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                                case 19:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // The nested reader appends KeyValue entries to whatever list
                                    // the existing object already holds.
                                    if (instance.internal_properties == null)
                                        instance.internal_properties = SMarker.InternalProperties.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                    break;
                                case 20:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.sub_markups_type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                default:
                                    // Unknown fields are skipped according to their wire type, so
                                    // messages that carry extra fields still decode.
                                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }
                // Reached only when the loop ends without an exception, after every field in the
                // message has been assigned.
                instance.AfterDeserialize();
                return instance;
            }
            /// <summary>
            /// Reads a varint length first, then decodes fields until exactly that many bytes have
            /// been consumed; the stream must support Position.
            /// </summary>
            public static SMarker.Comment DeserializeLengthDelimited(Stream stream, SMarker.Comment instance)
            {
                instance.type = CommentType.Text;
                instance.differences = SMarker.Field.None;
                if (instance.markups == null)
                    instance.markups = new List<Markup>();
                // The limit is an absolute position. A prefix of 5 read when the stream is at 10
                // leaves Position at 11, so limit becomes 16 and the loop stops there.
                long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    // Landing exactly on the limit ends the message. Overshooting it means the
                    // last field's data ran past the declared length.
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new global::System.InvalidOperationException("Read past max limit");
                    }
                    // Unlike the end-of-stream reader, running out of bytes before the limit is an
                    // error here.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        // The field table below matches Deserialize(Stream, Comment) key for key.
                        case 8:
                            instance.type = (SMarker.Comment.CommentType)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 18:
                            instance.reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 26:
                            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 32:
                            instance.created = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            break;
                        case 42:
                            instance.author = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 50:
                            instance.text = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 58:
                            instance.mime_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 66:
                            SMarker.Comment.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            break;
                        case 72:
                            instance.size = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 82:
                            instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 90:
                            instance.buffer_original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            break;
                        case 98:
                            instance.buffer_small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            break;
                        case 104:
                            instance.differences = (SMarker.Field)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 114:
                            if (instance.prev_marker == null)
                                instance.prev_marker = SMarker.Diff.DeserializeLengthDelimited(stream);
                            else
                                SMarker.Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                            break;
                        case 122:
                            if (instance.new_marker == null)
                                instance.new_marker = SMarker.Diff.DeserializeLengthDelimited(stream);
                            else
                                SMarker.Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                            break;
                        default:
                            // Two-byte keys for fields 16–20 are handled the same way as in the
                            // end-of-stream reader.
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                case 17:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
                                    break;
                                case 18:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.sub_markups = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                                case 19:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.internal_properties == null)
                                        instance.internal_properties = SMarker.InternalProperties.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                    break;
                                case 20:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.sub_markups_type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                default:
                                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }
                // Runs only when the limit was reached exactly.
                instance.AfterDeserialize();
                return instance;
            }
            /// <summary>
            /// Uses the caller's length and reads no prefix. A length of 0 returns right after
            /// resetting type and differences; a negative length puts the limit behind Position and
            /// throws at once.
            /// </summary>
            public static SMarker.Comment DeserializeLength(Stream stream, int length, SMarker.Comment instance)
            {
                instance.type = CommentType.Text;
                instance.differences = SMarker.Field.None;
                if (instance.markups == null)
                    instance.markups = new List<Markup>();
                // Position is sampled here, so the length counts bytes from the current position.
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new global::System.InvalidOperationException("Read past max limit");
                    }
                    // Reaching end of stream before the limit throws EndOfStreamException.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.type = (SMarker.Comment.CommentType)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 18:
                            instance.reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 26:
                            instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 32:
                            instance.created = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            break;
                        case 42:
                            instance.author = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 50:
                            instance.text = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 58:
                            instance.mime_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 66:
                            SMarker.Comment.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            break;
                        case 72:
                            instance.size = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 82:
                            instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 90:
                            instance.buffer_original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            break;
                        case 98:
                            instance.buffer_small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            break;
                        case 104:
                            instance.differences = (SMarker.Field)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 114:
                            if (instance.prev_marker == null)
                                instance.prev_marker = SMarker.Diff.DeserializeLengthDelimited(stream);
                            else
                                SMarker.Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                            break;
                        case 122:
                            if (instance.new_marker == null)
                                instance.new_marker = SMarker.Diff.DeserializeLengthDelimited(stream);
                            else
                                SMarker.Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                            break;
                        default:
                            // Multi-byte keys for fields 16–20 are decoded here, as in the other
                            // two readers.
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                case 17:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
                                    break;
                                case 18:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.sub_markups = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                                case 19:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    if (instance.internal_properties == null)
                                        instance.internal_properties = SMarker.InternalProperties.DeserializeLengthDelimited(stream);
                                    else
                                        SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                                    break;
                                case 20:
                                    if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.sub_markups_type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                default:
                                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }
                // Reached only when the limit was hit exactly.
                instance.AfterDeserialize();
                return instance;
            }
        }
    }
}
