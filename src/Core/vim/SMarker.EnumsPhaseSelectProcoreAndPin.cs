/*
 * Defines the SMarker enums and the protocol-buffer readers and writers for the PhaseSelect,
 * Procore, Pin and ZENROVEXLinks parts of a marker. It also defines small wrapper classes that
 * hold markups, base64 text, a scene id or external link data as public fields. Every message
 * class follows one pattern: byte-array and stream overloads funnel into a Deserialize that reads
 * one-byte keys until the stream ends, while the LengthDelimited and Length variants stop at a
 * byte limit computed from the current Position. Reading fills a caller-supplied or freshly made
 * instance in place, so fields absent from the input keep the values the instance already had.
 * Serialize writes each key byte and then a ProtocolParser-encoded value, and ZENROVEXLinkWrap
 * converts between ZENROVEXLink and a flat object with external-id names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// Each named value except the aliases is a distinct power of two, so several parts of a
        /// marker can be combined with | into one int and tested with &amp;. For example, Title |
        /// Status is 8 | 16 = 24, and 24 &amp; Status is nonzero. The enum carries no Flags
        /// attribute, so ToString on a combined value such as 24 prints the number rather than the
        /// member names.
        /// </summary>
        public enum Field
        {
            /// <summary>
            /// None is 0, so it can't be tested with &amp;: (mask &amp; None) is always 0. Compare
            /// the whole mask to None instead.
            /// </summary>
            None = 0,
            /// <summary>
            /// Header takes bit 0, so the shift sequence below starts at 1 &lt;&lt; 1 for Reporter.
            /// </summary>
            Header = 1,

            Reporter = 1 << 1,// 2
            Lines = 1 << 2,

            Title = 1 << 3,// 8
            Status = 1 << 4, // 16
            Assigned = 1 << 5,
            WatcherS = 1 << 6,
            Visibility = 1 << 7,
            Tags = 1 << 8,
            Deadline = 1 << 9,
            Markups = 1 << 10, // 1024

            Camera = 1 << 11,
            Snapshot = 1 << 12,
            Selections = 1 << 13,
            Sectioncuts = 1 << 14,
            Sheet = 1 << 15,
            Clash = 1 << 16,
            VisSelect = 1 << 17,
            ColorSelect = 1 << 18,
            PhaseSelect = 1 << 19,
            Priority = 1 << 20,

            Bind3d = 1 << 21,
            InternalProperties = 1 << 22,
            StampColor = 1 << 23, // 8MB
            StampAbbr = 1 << 24, // 16MB
            StampScale = 1 << 25, // 32MB
            Procore = 1 << 26, // 64MB
            Pin = 1 << 27,// 128MB
            ZENROVEXLinks = 1 << 28,//256MB
            /// <summary>
            /// CompareSheet uses bit 29. The underlying type is int, so only 1 &lt;&lt; 30 is left
            /// as a positive single bit, because 1 &lt;&lt; 31 evaluates to int.MinValue.
            /// </summary>
            CompareSheet = 1 << 29, //512MB
            /// <summary>
            /// Noop repeats 0 and ZenrovexLinks repeats bit 28. A switch therefore can't list both
            /// names of a pair as case labels, and converting either value back to a name may give
            /// either spelling.
            /// </summary>
            Noop = None, ZenrovexLinks = ZENROVEXLinks,
        };


        /// <summary>
        /// The members take implicit values in declaration order, None = 0 through Blocker = 5. So
        /// default(PriorityEnum) is None, and inserting a member in the middle renumbers every
        /// member after it.
        /// </summary>
        public enum PriorityEnum
        {
            None,
            Trivial,
            Minor,
            Major,
            Critical,
            Blocker
        };

        /// <summary>
        /// Open is 0 and therefore the default for an unset StatusEnum; Deleted is 4. The order
        /// fixes the numbers, so new members belong at the end if stored numbers must keep their
        /// meaning.
        /// </summary>
        public enum StatusEnum
        {
            Open,
            InProgress,
            Solved,
            Closed,
            Deleted
        };

        /// <summary>
        /// All is 0 and Watchers is 1, so a VisibilityEnum left at its default is All.
        /// </summary>
        public enum VisibilityEnum
        {
            All,
            Watchers
        };

        /// <summary>
        /// None is set to 0 explicitly, and the shapes follow as Arrow = 1 through Pen = 7.
        /// </summary>
        public enum MarkupType
        {
            None = 0,
            Arrow,
            Rect,
            Ellipse,
            Text,
            Callout,
            Polyline,
            Pen
        };

        /// <summary>
        /// Left is 0, Center 1 and Right 2, so Left is the default.
        /// </summary>
        public enum MarkupAlignment
        {
            Left,
            Center,
            Right
        }


        public partial class PhaseSelect
        {
            /// <summary>
            /// Wraps the buffer in a MemoryStream and reads to its end, so the whole array must be
            /// one PhaseSelect message with no length prefix. The passed instance itself is filled
            /// and returned, not a copy.
            /// </summary>
            public static SMarker.PhaseSelect Deserialize(byte[] buffer, SMarker.PhaseSelect instance)
            {
                using (var ms = new MemoryStream(buffer))
                    SMarker.PhaseSelect.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads key bytes until ReadByte returns -1, so the message ends only where the stream
            /// ends. Each key byte is a protobuf key, field number times 8 plus wire type: 8 is
            /// field 1 as varint, 24 is field 3 as varint and 34 is field 4 as a length-delimited
            /// string. A field that appears twice keeps the later value, and one that never appears
            /// keeps whatever the instance held before the call.
            /// </summary>
            public static SMarker.PhaseSelect Deserialize(Stream stream, SMarker.PhaseSelect instance)
            {
                while (true)
                {
                    // ReadByte returns -1 only at end of stream, which is the normal way this
                    // reader stops; any other result is a byte from 0 to 255.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    // Only keys that fit in one byte, meaning field numbers 1 to 15, can match
                    // these cases. Anything else, including multi-byte keys, falls to default.
                    switch (keyByte)
                    {
                    case 8:
                            // The varint is read as 64 bits and cast to int, keeping the low 32
                            // bits. This round-trips negatives: Serialize writes -1 as (ulong)-1
                            // with all 64 bits set, and the cast here turns that back into -1.
                            instance.sceneState = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                    case 24:
                            instance.filter = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                    // 34 is field 4 with wire type 2, so a byte length comes first and ReadString
                    // reads that many UTF-8 bytes as the name.
                    case 34:
                            instance.activeName = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                        // ReadKey takes the already-read first byte and reads any further key
                        // bytes, giving the field number and wire type.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is not valid in protobuf, so a zero here means the reader
                        // is out of step with the data rather than at an unknown field.
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped according to their wire type, so data written
                        // with extra fields still loads and those extra values are dropped.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
                return instance;
            }

            /// <summary>
            /// Reads a varint length prefix and then fields up to exactly that many bytes, which
            /// lets a PhaseSelect sit inside a larger stream that is followed by other data. The
            /// stream's Position must be readable. For example, a prefix of 5 that leaves Position
            /// at 10 gives a limit of 15.
            /// </summary>
            public static SMarker.PhaseSelect DeserializeLengthDelimited(Stream stream, SMarker.PhaseSelect instance)
            {
                // The prefix is read as a 32-bit value and widened to long, so adding it to
                // Position can't overflow.
                long messageLength = (long)ProtocolParser.ReadUInt32(stream);
                long position = stream.Position;
                long limit = position + messageLength;
                while (true)
                {
                    // With a zero length the limit equals the start, so the loop never runs and
                    // the instance comes back unchanged.
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        // Hitting the end of the stream before the limit means the prefix promised
                        // more bytes than exist. That is an error here, whereas in Deserialize it
                        // is the normal stop.
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                        case 8:
                                instance.sceneState = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                        case 24:
                                instance.filter = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                        case 34:
                                instance.activeName = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                    }
                    else
                        break;
                }
                // A value that starts before the limit but ends past it leaves Position beyond
                // limit. The instance already holds that value when this throws.
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");

                return instance;
            }

            /// <summary>
            /// Performs the same bounded read as DeserializeLengthDelimited, but the caller
            /// supplies the byte count and no prefix is read. A negative length puts the limit
            /// before Position, so the loop exits at once and the final check throws.
            /// </summary>
            public static SMarker.PhaseSelect DeserializeLength(Stream stream, int length, SMarker.PhaseSelect instance)
            {
                long messageLength = (long)length;
                long position = stream.Position;
                long limit = position + messageLength;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                        case 8:
                                instance.sceneState = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                        case 24:
                                instance.filter = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                        case 34:
                                instance.activeName = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0U)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");

                return instance;
            }

            /// <summary>
            /// Writes fields 1, 3 and 4 in that order. sceneState and filter are written even when
            /// zero, so a default instance with a null activeName serializes to the four bytes 8,
            /// 0, 24, 0. A null instance throws NullReferenceException at the first field access.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.PhaseSelect instance)
            {
                stream.WriteByte(8);
                // Casting a negative int to ulong sign-extends it, so the varint for a negative
                // value takes ten bytes.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneState);
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.filter);
                // A null activeName is left out, while an empty string is written as key 34
                // followed by length 0. When read into an existing instance, the omitted case
                // keeps the old name and the empty case overwrites it with an empty string.
                if (instance.activeName != null)
                {
                    stream.WriteByte(34);
                    // WriteBytes emits the UTF-8 byte count and then the bytes, which is the
                    // length-delimited form that ReadString reads back.
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.activeName));
                }
            }

            /// <summary>
            /// ToArray copies only the bytes written, so the result is exactly the serialized
            /// message with no length prefix. Feed it back through Deserialize(byte[], instance),
            /// not DeserializeLengthDelimited.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.PhaseSelect instance)
            {
                using (var ms = new MemoryStream())
                {
                    SMarker.PhaseSelect.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Copies the three fields into a new PhaseSelect. activeName is shared by reference,
            /// but strings are immutable, so reassigning a field on the clone never affects this
            /// instance.
            /// </summary>
            public SMarker.PhaseSelect clone()
            {

                SMarker.PhaseSelect phaseSelect = new SMarker.PhaseSelect();

                phaseSelect.sceneState = this.sceneState;
                phaseSelect.activeName = this.activeName;
                phaseSelect.filter = this.filter;

                return phaseSelect;
            }

            /// <summary>
            /// Two nulls compare equal and a single null compares unequal; otherwise all three
            /// fields must match.
            /// </summary>
            public static bool IsEquals(SMarker.PhaseSelect s0, SMarker.PhaseSelect s1)
            {
                if (s0 == null) {
                    if (s1 == null)
                        return true;
                    else
                        return false;
                }
                else if (s1 == null) {
                    return false;
                }

                if (s0.sceneState != s1.sceneState)
                    return false;

                // The static string.Equals is ordinal and case-sensitive and treats two null names
                // as equal, so a null name and an empty name differ.
                if (!string.Equals(s0.activeName, s1.activeName))
                    return false;

                if (s0.filter != s1.filter)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Holds nine values, eight strings and one bool, read and written as protobuf fields 1 to
        /// 9 in property order. Unlike PhaseSelect, it has overloads that create the instance for
        /// the caller.
        /// </summary>
        public class Procore
        {
            public string id { get; set; }
            public string link { get; set; }
            public string status { get; set; }
            public string RFILink { get; set; }
            public string type { get; set; }
            public string RFINumber { get; set; }
            public bool RFIDraft { get; set; }
            public string RFISubject { get; set; }

            public string officialReply { get; set; }


            /// <summary>
            /// Creates a fresh instance and reads the rest of the stream into it, so every property
            /// not found in the data stays null or false.
            /// </summary>
            public static Procore Deserialize(Stream stream)
            {
                vim.SMarker.Procore instance = new vim.SMarker.Procore();
                vim.SMarker.Procore.Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Creates a fresh instance and reads it with a bound set by the varint length prefix
            /// at the stream's current position.
            /// </summary>
            public static vim.SMarker.Procore DeserializeLengthDelimited(Stream stream)
            {
                vim.SMarker.Procore instance = new vim.SMarker.Procore();
                vim.SMarker.Procore.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Creates a fresh instance and reads exactly length bytes, for callers that already
            /// know the message size.
            /// </summary>
            public static vim.SMarker.Procore DeserializeLength(Stream stream, int length)
            {
                vim.SMarker.Procore instance = new vim.SMarker.Procore();
                vim.SMarker.Procore.DeserializeLength(stream, length, instance);
                return instance;
            }


            /// <summary>
            /// Reads the entire array as one unprefixed Procore message into a new instance.
            /// </summary>
            public static vim.SMarker.Procore Deserialize(byte[] buffer)
            {
                vim.SMarker.Procore instance = new vim.SMarker.Procore();
                using (var ms = new MemoryStream(buffer))
                    vim.SMarker.Procore.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Works like the overload above but merges into the given instance, so values it
            /// already holds survive when their fields are missing from the buffer.
            /// </summary>
            public static vim.SMarker.Procore Deserialize(byte[] buffer, vim.SMarker.Procore instance)
            {
                using (var ms = new MemoryStream(buffer))
                    vim.SMarker.Procore.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Keys 10 through 74 step by 8. Each is a field number times 8 plus wire type 2
            /// (length-delimited) for the strings, except 56, which is field 7 with wire type 0 for
            /// the RFIDraft varint. Reads until the stream ends, and later occurrences of a field
            /// overwrite earlier ones.
            /// </summary>
            public static vim.SMarker.Procore Deserialize(Stream stream, vim.SMarker.Procore instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            instance.id = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.link = ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.status = ProtocolParser.ReadString(stream);
                            continue;
                        case 34:
                            instance.RFILink = ProtocolParser.ReadString(stream);
                            continue;
                        case 42:
                            instance.type = ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.RFINumber = ProtocolParser.ReadString(stream);
                            continue;
                        case 56:
                            // The draft flag arrives as a varint under key 56, matching what
                            // WriteBool emits in Serialize.
                            instance.RFIDraft = ProtocolParser.ReadBool(stream);
                            continue;
                        case 66:
                            instance.RFISubject = ProtocolParser.ReadString(stream);
                            continue;
                        case 74:
                            instance.officialReply = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            // As in the other readers, an unknown key is parsed in full, rejected
                            // if its field number is 0, and otherwise skipped by wire type.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0U)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                return instance;
            }

            /// <summary>
            /// The prefix gives the message size. For example, a prefix of 20 that leaves Position
            /// at 100 lets fields be read while Position is below 120, then requires Position to be
            /// exactly 120.
            /// </summary>
            public static vim.SMarker.Procore DeserializeLengthDelimited(Stream stream, vim.SMarker.Procore instance)
            {
                long messageLength = (long)ProtocolParser.ReadUInt32(stream);
                long position = stream.Position;
                long limit = position + messageLength;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        // Running out of stream inside the promised length is an error, unlike the
                        // unbounded reader, where end of stream is the normal stop.
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.id = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.link = ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                instance.status = ProtocolParser.ReadString(stream);
                                continue;
                            case 34:
                                instance.RFILink = ProtocolParser.ReadString(stream);
                                continue;
                            case 42:
                                instance.type = ProtocolParser.ReadString(stream);
                                continue;
                            case 50:
                                instance.RFINumber = ProtocolParser.ReadString(stream);
                                continue;
                            case 56:
                                instance.RFIDraft = ProtocolParser.ReadBool(stream);
                                continue;
                            case 66:
                                instance.RFISubject = ProtocolParser.ReadString(stream);
                                continue;
                            case 74:
                                instance.officialReply = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Bounded by the caller's length instead of a prefix. A length of 0 reads nothing and
            /// returns the instance as it was.
            /// </summary>
            public static vim.SMarker.Procore DeserializeLength(Stream stream, int length, vim.SMarker.Procore instance)
            {
                long messageLength = (long)length;
                long position = stream.Position;
                long limit = position + messageLength;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.id = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.link = ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                instance.status = ProtocolParser.ReadString(stream);
                                continue;
                            case 34:
                                instance.RFILink = ProtocolParser.ReadString(stream);
                                continue;
                            case 42:
                                instance.type = ProtocolParser.ReadString(stream);
                                continue;
                            case 50:
                                instance.RFINumber = ProtocolParser.ReadString(stream);
                                continue;
                            case 56:
                                instance.RFIDraft = ProtocolParser.ReadBool(stream);
                                continue;
                            case 66:
                                instance.RFISubject = ProtocolParser.ReadString(stream);
                                continue;
                            case 74:
                                instance.officialReply = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Null strings are omitted, so a reader merging into an existing instance keeps that
            /// instance's value for them. RFIDraft has no null state and is always written, so a
            /// Procore with every string null still serializes to the two bytes 56, 0.
            /// </summary>
            public static void Serialize(Stream stream, vim.SMarker.Procore instance)
            {
                // Fields go out in ascending number order, 1 through 9, matching the cases in the
                // readers.
                if (instance.id != null)
                {
                    stream.WriteByte(10);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.id));
                }
                if (instance.link != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.link));
                }
                if (instance.status != null)
                {
                    stream.WriteByte(26);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.status));
                }
                if (instance.RFILink != null)
                {
                    stream.WriteByte(34);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.RFILink));
                }

                if (instance.type != null)
                {
                    stream.WriteByte(42);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.type));
                }

                if (instance.RFINumber != null)
                {
                    stream.WriteByte(50);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.RFINumber));
                }

                stream.WriteByte(56);
                ProtocolParser.WriteBool(stream, instance.RFIDraft);

                if (instance.RFISubject != null)
                {
                    stream.WriteByte(66);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.RFISubject));
                }


                if (instance.officialReply != null)
                {
                    stream.WriteByte(74);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.officialReply));
                }
            }


            /// <summary>
            /// Returns just the message bytes with no length prefix, so reading them needs
            /// Deserialize(byte[]) or DeserializeLength with the array's length.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.Procore instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

        }

        /// <summary>
        /// Holds three values, a bool, a float and an int, stored as protobuf fields 1, 2 and 3.
        /// The float travels as a fixed four-byte value, so the readers and the writer pair
        /// ProtocolParser calls with a BinaryReader or BinaryWriter on the same stream.
        /// </summary>
        public class Pin
        {
            public bool visibility { get; set; }
            /// <summary>
            /// scale is sent as a fixed four-byte float, unlike the varint fields around it.
            /// </summary>
            public float scale { get; set; }
            public int index { get; set; }

            /// <summary>
            /// Creates a new instance and fills it from the rest of the stream.
            /// </summary>
            public static SMarker.Pin Deserialize(Stream stream)
            {
                var instance = new SMarker.Pin();
                Pin.Deserialize(stream, instance);
                return instance;
            }

            public static SMarker.Pin DeserializeLengthDelimited(Stream stream)
            {
                var instance = new SMarker.Pin();
                SMarker.Pin.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static SMarker.Pin DeserializeLength(Stream stream, int length)
            {
                var instance = new SMarker.Pin();
                SMarker.Pin.DeserializeLength(stream, length, instance);
                return instance;
            }


            public static SMarker.Pin Deserialize(byte[] buffer)
            {
                var instance = new SMarker.Pin();
                using (var ms = new MemoryStream(buffer))
                    SMarker.Pin.Deserialize(ms, instance);
                return instance;
            }

            public static SMarker.Pin Deserialize(byte[] buffer, SMarker.Pin instance)
            {
                using (var ms = new MemoryStream(buffer))
                    SMarker.Pin.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Key 8 is field 1 as varint (visibility), 21 is field 2 with wire type 5, a fixed
            /// 32-bit value (scale), and 24 is field 3 as varint (index). Reads until end of
            /// stream.
            /// </summary>
            public static SMarker.Pin Deserialize(Stream stream, SMarker.Pin instance)
            {
                // The BinaryReader wraps the same stream that ReadByte and ProtocolParser use, so
                // all three advance one shared Position.
                BinaryReader binaryReader = new BinaryReader(stream);
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 8:
                            instance.visibility = ProtocolParser.ReadBool(stream);
                            continue;
                        case 21:
                            // ReadSingle consumes the four bytes of the fixed32 payload as a
                            // little-endian IEEE float, which is how protobuf lays out a float
                            // field.
                            instance.scale = binaryReader.ReadSingle();
                            continue;
                        case 24:
                            // The cast keeps the low 32 bits of the varint, so negatives that
                            // Serialize wrote sign-extended come back unchanged.
                            instance.index = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0U)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                return instance;
            }

            /// <summary>
            /// Bounded by the varint prefix, as in the other LengthDelimited readers. Creating the
            /// BinaryReader reads no bytes, so it can come before the prefix is read.
            /// </summary>
            public static SMarker.Pin DeserializeLengthDelimited(Stream stream, SMarker.Pin instance)
            {
                BinaryReader binaryReader = new BinaryReader(stream);
                long messageLength = (long)ProtocolParser.ReadUInt32(stream);
                long position = stream.Position;
                long limit = position + messageLength;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                instance.visibility = ProtocolParser.ReadBool(stream);
                                continue;
                            case 21:
                                instance.scale = binaryReader.ReadSingle();
                                continue;
                            case 24:
                                instance.index = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Reads exactly length bytes of Pin fields. The length must cover whole fields, or the
            /// final Position check throws.
            /// </summary>
            public static SMarker.Pin DeserializeLength(Stream stream, int length, SMarker.Pin instance)
            {
                BinaryReader binaryReader = new BinaryReader(stream);
                long messageLength = (long)length;
                long position = stream.Position;
                long limit = position + messageLength;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                instance.visibility = ProtocolParser.ReadBool(stream);
                                continue;
                            case 21:
                                instance.scale = binaryReader.ReadSingle();
                                continue;
                            case 24:
                                instance.index = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Always writes all three fields, so even a default Pin takes nine bytes: 8, 0, then
            /// 21 and four zero bytes for scale, then 24, 0. With scale 1.0, the four float bytes
            /// are 00 00 80 3F.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.Pin instance)
            {
                // The BinaryWriter writes to the same stream as each Write is called, so the float
                // bytes land between the tag bytes written with WriteByte.
                BinaryWriter binaryWriter = new BinaryWriter(stream);
                stream.WriteByte(8);
                ProtocolParser.WriteBool(stream, instance.visibility);
                // 21 marks field 2 with wire type 5, telling readers that a four-byte fixed value
                // follows.
                stream.WriteByte(21);
                binaryWriter.Write(instance.scale);
                stream.WriteByte(24);
                // A negative index sign-extends to 64 bits and takes ten varint bytes.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.index);

            }

            /// <summary>
            /// ToArray trims to the bytes written, giving the message without a length prefix.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.Pin instance)
            {
                using (var ms = new MemoryStream())
                {
                    SMarker.Pin.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Copies the three value-type properties, so the clone shares nothing with this
            /// instance.
            /// </summary>
            public SMarker.Pin clone()
            {
                SMarker.Pin pin = new SMarker.Pin();
                pin.visibility = this.visibility;
                pin.scale = this.scale;
                pin.index = this.index;
                return pin;
            }

            /// <summary>
            /// Null handling matches PhaseSelect.IsEquals: two nulls are equal, and one null is
            /// not.
            /// </summary>
            public static bool IsEquals(SMarker.Pin s0, SMarker.Pin s1)
            {
                if (s0 == null) {
                    if (s1 == null)
                        return true;
                    else
                        return false;
                }
                else if (s1 == null) {
                    return false;
                }

                if (s0.visibility != s1.visibility)
                    return false;

                // The float comparison is exact. 0.0 and -0.0 count as equal, and a NaN scale
                // never equals anything, so a Pin with a NaN scale is unequal even to its own
                // clone.
                if (s0.scale != s1.scale)
                    return false;

                if (s0.index != s1.index)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// A repeated field 1, where each ZENROVEXLink is nested as a length-prefixed message with tag
        /// 10.
        /// </summary>
        public class ZENROVEXLinks
        {
            /// <summary>
            /// Holds the nested messages in stream order. It is null until a reader runs or a
            /// caller assigns it.
            /// </summary>
            public List<SMarker.ZENROVEXLink> items { get; set; }

            public static SMarker.ZENROVEXLinks Deserialize(Stream stream)
            {
                SMarker.ZENROVEXLinks instance = new SMarker.ZENROVEXLinks();
                SMarker.ZENROVEXLinks.Deserialize(stream, instance);
                return instance;
            }

            public static SMarker.ZENROVEXLinks DeserializeLengthDelimited(Stream stream)
            {
                SMarker.ZENROVEXLinks instance = new SMarker.ZENROVEXLinks();
                SMarker.ZENROVEXLinks.DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static SMarker.ZENROVEXLinks DeserializeLength(Stream stream, int length)
            {
                SMarker.ZENROVEXLinks instance = new SMarker.ZENROVEXLinks();
                SMarker.ZENROVEXLinks.DeserializeLength(stream, length, instance);
                return instance;
            }


            public static SMarker.ZENROVEXLinks Deserialize(byte[] buffer)
            {
                SMarker.ZENROVEXLinks instance = new SMarker.ZENROVEXLinks();
                using (var ms = new MemoryStream(buffer))
                    SMarker.ZENROVEXLinks.Deserialize(ms, instance);
                return instance;
            }

            public static SMarker.ZENROVEXLinks Deserialize(byte[] buffer, SMarker.ZENROVEXLinks instance)
            {
                using (var ms = new MemoryStream(buffer))
                    SMarker.ZENROVEXLinks.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Each key 10, field 1 with wire type 2, carries one ZENROVEXLink, and the stream is
            /// handed to ZENROVEXLink.DeserializeLengthDelimited positioned just after the key.
            /// Reads until the stream ends.
            /// </summary>
            public static SMarker.ZENROVEXLinks Deserialize(Stream stream, SMarker.ZENROVEXLinks instance)
            {
                // The list is created only when missing, so reading into an instance that already
                // has items appends to them. Reuse one instance for two reads and the result holds
                // both sets.
                if (instance.items == null)
                    instance.items = new List<SMarker.ZENROVEXLink>();
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            // Items are added in the order they appear, so the list order follows
                            // the wire order that Serialize produced.
                            instance.items.Add(SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0U)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                return instance;
            }

            /// <summary>
            /// Bounded by the outer varint prefix. Each nested item carries its own prefix inside
            /// that span, and the outer loop checks the limit only between items.
            /// </summary>
            public static SMarker.ZENROVEXLinks DeserializeLengthDelimited(Stream stream, SMarker.ZENROVEXLinks instance)
            {
                if (instance.items == null)
                    instance.items = new List<SMarker.ZENROVEXLink>();
                long messageLength = (long)ProtocolParser.ReadUInt32(stream);
                long position = stream.Position;
                long limit = position + messageLength;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.items.Add(SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream));
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Reads exactly length bytes of items into the list, appending to any already present.
            /// </summary>
            public static SMarker.ZENROVEXLinks DeserializeLength(Stream stream, int length, SMarker.ZENROVEXLinks instance)
            {
                if (instance.items == null)
                    instance.items = new List<SMarker.ZENROVEXLink>();
                long messageLength = (long)length;
                long position = stream.Position;
                long limit = position + messageLength;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.items.Add(SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream));
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// A null list and an empty list both write nothing, and either one reads back as an
            /// empty, non-null list.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.ZENROVEXLinks instance)
            {
                if (instance.items != null)
                {
                    foreach (SMarker.ZENROVEXLink zenrovexLink in instance.items)
                    {
                        // Each item gets its own key 10, so the list is written as a repeated
                        // field with one entry per element.
                        stream.WriteByte(10);
                        // Each item is first serialized into its own MemoryStream because its
                        // length has to be written before its bytes.
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            SMarker.ZENROVEXLink.Serialize(memoryStream, zenrovexLink);
                            // memoryStream.Length is the number of bytes the item wrote. For
                            // example, a 12-byte item goes out as 10, then 12, then its 12 bytes.
                            uint length = (uint)memoryStream.Length;
                            ProtocolParser.WriteUInt32(stream, length);
                            // GetBuffer returns the internal array, which can be longer than the
                            // data, so only length bytes are copied.
                            stream.Write(memoryStream.GetBuffer(), 0, (int)length);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns all items as one unprefixed message, which Deserialize(byte[]) reads back.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.ZENROVEXLinks instance)
            {
                using (var ms = new MemoryStream())
                {
                    SMarker.ZENROVEXLinks.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// A public-field holder that pairs a list of Markup objects with a guid string and has no
        /// logic of its own.
        /// </summary>
        public class MarkupsAndGUID
        {
            public List<Markup> markups;
            public string guid;
        };

        /// <summary>
        /// Holds a single string in protoBase64; nothing in this class encodes or decodes it.
        /// </summary>
        public class Base64Wrap
        {
            public string protoBase64;
        };

        /// <summary>
        /// Holds a single scene_id string and nothing else.
        /// </summary>
        public class Bind3dWrap
        {
            public string scene_id;
        };

        /// <summary>
        /// Maps the external names to the ZENROVEXLink fields and back. create and the copy constructor
        /// pair provider, project, company, file, url and name.
        /// </summary>
        public class ZENROVEXLinkWrap
        {
            /// <summary>
            /// The seven fields are public and settable, so the wrapper can be filled field by
            /// field through the parameterless constructor and then turned into a ZENROVEXLink with
            /// create.
            /// </summary>
            public string provider;
            public string externalProjectId;
            public string externalCompanyId;
            public string externalFileId;
            /// <summary>
            /// Starts as an empty string rather than null, unlike the other fields.
            /// </summary>
            public string externalFileVersionId = string.Empty;
            public string externalFileUrl;
            public string name;

            /// <summary>
            /// Builds a new ZENROVEXLink on each call from the six mapped fields. The strings are
            /// shared by reference, so later reassigning a field on the link doesn't change this
            /// wrapper.
            /// </summary>
            public ZENROVEXLink create()
            {
                var l = new ZENROVEXLink();
                l.provider = provider;
                l.project_id = externalProjectId;
                l.company_id = externalCompanyId;
                l.file_id = externalFileId;
                l.url = externalFileUrl;
                l.name = name;
                return l;
            }

            /// <summary>
            /// Copies the six mapped fields out of s; a null s throws NullReferenceException on the
            /// first access.
            /// </summary>
            public ZENROVEXLinkWrap(ZENROVEXLink s)
            {
                provider = s.provider;
                externalProjectId = s.project_id;
                externalCompanyId = s.company_id;
                externalFileId = s.file_id;
                externalFileUrl = s.url;
                name = s.name;
            }

            /// <summary>
            /// Declaring the ZENROVEXLink constructor removes the implicit parameterless one, so this
            /// keeps new ZENROVEXLinkWrap() available.
            /// </summary>
            public ZENROVEXLinkWrap()
            {
                return;
            }

            /// <summary>
            /// Keeps null apart from empty: a null list gives null, and an empty list gives a new
            /// empty list. Order is kept, and a null element throws when its constructor reads it.
            /// </summary>
            public static List<ZENROVEXLinkWrap> toWrap(List<ZENROVEXLink> s)
            {
                if (s == null)
                    return null;

                List < ZENROVEXLinkWrap > res = new List<ZENROVEXLinkWrap>();

                foreach (var l in s)
                    res.Add(new ZENROVEXLinkWrap(l));

                return res;
            }

            /// <summary>
            /// The inverse of toWrap, with the same rules: null stays null, order is kept, and each
            /// element becomes a fresh ZENROVEXLink through create. A null element throws when
            /// create is called on it.
            /// </summary>
            public static List<ZENROVEXLink> fromWrap(List<ZENROVEXLinkWrap> s)
            {
                if (s == null)
                    return null;
                List<ZENROVEXLink> res = new List<ZENROVEXLink>();

                foreach (var l in s)
                    res.Add(l.create());
                return res;
            }
        }

    }

}
