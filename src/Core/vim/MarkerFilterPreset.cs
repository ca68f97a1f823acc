// Issue filter presets (MarkerFilterPreset: rules and sorting, shared or personal), their order, the
// operations the preset cache logs, and the preset file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class MarkerFilterPreset
    {
        /// <summary>
        /// The raw id as stored on the wire; GUID parses it, and null or text that is not a valid
        /// GUID reads as Guid.Empty.
        /// </summary>
        public string guid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Share is a varint on the wire (field 3) and is cast back with no range check, so a
        /// number outside the enum, such as 7, stays as an undefined ShareEnum value.
        /// </summary>
        public ShareEnum Share { get; set; }
        /// <summary>
        /// Rule order is kept: Serialize writes the rules in list order as repeated field 4, and
        /// read appends them in the order it meets them.
        /// </summary>
        public List<MarkerFilterPreset.Rule> Rules { get; set; }
        /// <summary>
        /// Sorting may be null; Serialize then omits field 5, and a read leaves it null unless the
        /// stream carries that field.
        /// </summary>
        public MarkerFilterPreset.SortingPreset Sorting { get; set; }
        /// <summary>
        /// PERSONAL is a second name for the value 0, so it equals Personal and a switch cannot
        /// list both as separate cases.
        /// </summary>
        public enum ShareEnum { Personal = 0, PERSONAL = Personal, Everyone = 1, PriviledUsers = 2 }

        /// <summary>
        /// Flags combine with OR, for example Name | Rules is 5; None (0) means no field.
        /// </summary>
        [Flags]
        public enum Field { None = 0, Name = 1, Share = 2, Rules = 4, Sorting = 8 }

        /// <summary>
        /// Setting Guid.Empty stores null, so Serialize then leaves field 1 out; any other value is
        /// stored as the text of Guid.ToString.
        /// </summary>
        public Guid GUID { get { Guid g; return Guid.TryParse(guid, out g) ? g : Guid.Empty; } set { guid = value == Guid.Empty ? null : value.ToString(); } }

        /// <summary>
        /// The parameterless form starts with an empty Rules list and no id, name or sorting; every
        /// Deserialize overload fills an instance made this way.
        /// </summary>
        public MarkerFilterPreset() { Rules = new List<Rule>(); }

        /// <summary>A new preset: it gets its own id, as a new MarkerPreset does.</summary>
        public MarkerFilterPreset(string name, ShareEnum share, List<Rule> rules, SortingPreset sorting)
        {
            // Set through the GUID setter, so guid holds the text of the new id.
            GUID = Guid.NewGuid();
            Name = name;
            Share = share;
            // The caller's list is stored as it is, not copied, so later changes to that list show
            // in this preset; null becomes an empty list.
            Rules = rules ?? new List<Rule>();
            // sorting is also kept by reference; the copy constructor gives a fully separate
            // preset.
            Sorting = sorting;
        }

        /// <summary>A deep copy of src.</summary>
        public MarkerFilterPreset(MarkerFilterPreset src)
        {
            // The id is copied as well, so the copy keeps src's identity until AssignNewGuid is
            // called on it.
            guid = src.guid;
            Name = src.Name;
            Share = src.Share;
            // Each rule is cloned with Rule(Rule), which also copies its Items, so editing the
            // copy's rules or items leaves src unchanged; a null list in src becomes an empty one.
            Rules = src.Rules == null ? new List<Rule>() : src.Rules.ConvertAll(r => new Rule(r));
            // New gives null for a null Sorting and otherwise copies both options into new
            // objects.
            Sorting = SortingPreset.New(src.Sorting);
        }

        /// <summary>
        /// Replaces the id with a fresh random one through the GUID setter; name, share, rules and
        /// sorting stay as they are.
        /// </summary>
        public void AssignNewGuid() { GUID = Guid.NewGuid(); }

        /// <summary>The same rules in the same order (type, set and items); null equals an empty list.</summary>
        public static bool IsEquals(List<Rule> r0, List<Rule> r1)
        {
            // A null list counts as zero rules, so null matches an empty list but not a list with
            // one rule.
            int n0 = r0 == null ? 0 : r0.Count, n1 = r1 == null ? 0 : r1.Count;
            if (n0 != n1) return false;
            // Rules are compared by index, so the same rules in another order, [A, B] against [B,
            // A], are not equal; name, share and sorting play no part here.
            for (int i = 0; i < n0; i++)
                if (r0[i].RuleType != r1[i].RuleType || r0[i].FilterSet != r1[i].FilterSet || !itemsEquals(r0[i].Items, r1[i].Items))
                    return false;
            return true;
        }

        /// <summary>
        /// Items are compared position by position with string.Equals, which is ordinal and
        /// case-sensitive; as with rules, null and empty lists match.
        /// </summary>
        static bool itemsEquals(List<string> l0, List<string> l1)
        {
            int n0 = l0 == null ? 0 : l0.Count, n1 = l1 == null ? 0 : l1.Count;
            if (n0 != n1) return false;
            for (int i = 0; i < n0; i++)
                if (!string.Equals(l0[i], l1[i])) return false;
            return true;
        }

        public static bool IsEquals(SortingPreset s0, SortingPreset s1)
        {
            // Two nulls are equal, but a null and a non-null preset are not, even when the
            // non-null one has no options and UnreadFirst is false.
            if (s0 == null || s1 == null) return s0 == s1;
            return s0.UnreadFirst == s1.UnreadFirst && optionEquals(s0.Primary, s1.Primary) && optionEquals(s0.Secondary, s1.Secondary);
        }

        /// <summary>
        /// Options follow the same null rule; when both exist, Type and IsAscending must both
        /// match.
        /// </summary>
        static bool optionEquals(SortingPreset.Option o0, SortingPreset.Option o1)
        {
            if (o0 == null || o1 == null) return o0 == o1;
            return o0.Type == o1.Type && o0.IsAscending == o1.IsAscending;
        }
        public partial class Rule
        {
            /// <summary>
            /// RuleType and FilterSet are only copied, written as varints and compared here;
            /// nothing in this file gives them a meaning.
            /// </summary>
            public int RuleType { get; set; }
            public int FilterSet { get; set; }
            public List<string> Items { get; set; }
            public Rule() { Items = new List<string>(); }

            /// <summary>
            /// Scalars are copied and Items is cloned into a new list (null becomes empty), so the
            /// two rules share no list.
            /// </summary>
            public Rule(Rule other)
            {
                RuleType = other.RuleType;
                FilterSet = other.FilterSet;
                Items = other.Items != null ? new List<string>(other.Items) : new List<string>();
            }

            /// <summary>
            /// Like the other convenience overloads, this one makes a fresh Rule and hands it to
            /// the matching instance form; it reads to the end of the stream.
            /// </summary>
            public static MarkerFilterPreset.Rule Deserialize(Stream stream)
            {
                var instance = new MarkerFilterPreset.Rule();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads a varint length and then exactly that many bytes, leaving the stream just
            /// after the rule; presets read their nested rules this way.
            /// </summary>
            public static MarkerFilterPreset.Rule DeserializeLengthDelimited(Stream stream)
            {
                var instance = new MarkerFilterPreset.Rule();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// For callers that already know the byte count: no length prefix is read from the
            /// stream.
            /// </summary>
            public static MarkerFilterPreset.Rule DeserializeLength(Stream stream, int length)
            {
                var instance = new MarkerFilterPreset.Rule();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The buffer must hold exactly one rule with no length prefix; the MemoryStream is
            /// disposed once the read returns.
            /// </summary>
            public static MarkerFilterPreset.Rule Deserialize(byte[] buffer)
            {
                var instance = new MarkerFilterPreset.Rule();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Fills an existing rule: scalars found in the buffer are overwritten and items are
            /// appended to whatever Items already holds.
            /// </summary>
            public static MarkerFilterPreset.Rule Deserialize(byte[] buffer, MarkerFilterPreset.Rule instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>Reads fields until the stream ends.</summary>
            public static MarkerFilterPreset.Rule Deserialize(Stream stream, MarkerFilterPreset.Rule instance)
            {
                return read(stream, -1, instance);
            }

            public static MarkerFilterPreset.Rule DeserializeLengthDelimited(Stream stream, MarkerFilterPreset.Rule instance)
            {
                // The limit is absolute: if the length varint ends at position 10 and gives 5,
                // reading stops at position 15.
                long limit = ProtocolParser.ReadUInt32(stream);
                return read(stream, stream.Position + limit, instance);
            }

            public static MarkerFilterPreset.Rule DeserializeLength(Stream stream, int length, MarkerFilterPreset.Rule instance)
            {
                // length counts from the current position, as in the length-delimited form, but no
                // prefix is read.
                return read(stream, stream.Position + length, instance);
            }

            /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
            static MarkerFilterPreset.Rule read(Stream stream, long limit, MarkerFilterPreset.Rule instance)
            {
                var br = new BinaryReader(stream);
                // A list set to null by the caller is recreated so that field 3 entries can be
                // appended.
                if (instance.Items == null)
                    instance.Items = new List<string>();
                while (limit < 0 || stream.Position < limit)
                {
                    // The first key byte is read on its own so a clean end can be told from a cut:
                    // with no limit, -1 ends the message normally, but inside a limit it means the
                    // data is cut short.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        if (limit < 0)
                            break;
                        throw new EndOfStreamException();
                    }
                    // ReadKey starts from the byte already read, reads any further key bytes and
                    // yields the field number and wire type.
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    switch (key.Field)
                    {
                        case 1:
                            // The varint is cast to int. A negative value written as (ulong) of an
                            // int, such as -1 sent as ten varint bytes of 0xFFFFFFFFFFFFFFFF, is
                            // truncated back to -1.
                            instance.RuleType = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 2:
                            instance.FilterSet = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 3:
                            // Each occurrence of field 3 adds one item, so items keep the order of
                            // the stream.
                            instance.Items.Add(ProtocolParser.ReadString(stream));
                            continue;
                        default:
                            // No protocol buffer field has number 0, so it can only come from
                            // corrupt or misaligned data and the read stops; other unknown fields
                            // are skipped by wire type, so data with extra fields still loads.
                            if (key.Field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                // The loop only ends at the limit or past it, so this fires when a field's value
                // ran past the end given for the message.
                if (limit >= 0 && stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
            public static void Serialize(Stream stream, MarkerFilterPreset.Rule instance)
            {
                var bw = new BinaryWriter(stream);
                // A key is the field number shifted left by three plus the wire type: 8 and 16 are
                // fields 1 and 2 as varints (type 0), and 26 is field 3, length-delimited (type
                // 2).
                ProtocolParser.WriteUInt32(stream, 8);
                // Zero is written too, so a serialized rule always carries fields 1 and 2, even
                // when it has no items.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.RuleType);
                ProtocolParser.WriteUInt32(stream, 16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.FilterSet);
                if (instance.Items != null)
                    foreach (var item in instance.Items)
                    {
                        ProtocolParser.WriteUInt32(stream, 26);
                        // Each item gets its own key and a length-prefixed UTF-8 body; Items must
                        // hold no null entry, because GetBytes throws on null.
                        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(item));
                    }
            }

            /// <summary>
            /// Writes into a fresh MemoryStream and returns exactly the bytes written, since
            /// ToArray copies only up to Length.
            /// </summary>
            public static byte[] SerializeToBytes(MarkerFilterPreset.Rule instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }
        public partial class SortingPreset
        {
            /// <summary>
            /// Primary and Secondary are optional nested messages (fields 1 and 2); either may be
            /// null, and Serialize then omits it.
            /// </summary>
            public MarkerFilterPreset.SortingPreset.Option Primary { get; set; }
            public MarkerFilterPreset.SortingPreset.Option Secondary { get; set; }
            /// <summary>
            /// Field 3; Serialize always writes it, false included.
            /// </summary>
            public bool UnreadFirst { get; set; }
            /// <summary>A copy of s, or null for none.</summary>
            public static SortingPreset New(SortingPreset s)
            {
                // Each option is rebuilt field by field, so the copy shares no object with s.
                if (s == null) return null;
                return new SortingPreset
                {
                    Primary = s.Primary == null ? null : new Option { Type = s.Primary.Type, IsAscending = s.Primary.IsAscending },
                    Secondary = s.Secondary == null ? null : new Option { Type = s.Secondary.Type, IsAscending = s.Secondary.IsAscending },
                    UnreadFirst = s.UnreadFirst,
                };
            }
            public partial class Option
            {
                /// <summary>
                /// Type is written as a varint and IsAscending as a varint bool; both are always
                /// present in a serialized option.
                /// </summary>
                public int Type { get; set; }
                public bool IsAscending { get; set; }

                /// <summary>
                /// Makes a fresh Option and reads it to the end of the stream.
                /// </summary>
                public static MarkerFilterPreset.SortingPreset.Option Deserialize(Stream stream)
                {
                    var instance = new MarkerFilterPreset.SortingPreset.Option();
                    Deserialize(stream, instance);
                    return instance;
                }

                /// <summary>
                /// SortingPreset.read uses this form for fields 1 and 2, where each option sits
                /// behind its own length prefix.
                /// </summary>
                public static MarkerFilterPreset.SortingPreset.Option DeserializeLengthDelimited(Stream stream)
                {
                    var instance = new MarkerFilterPreset.SortingPreset.Option();
                    DeserializeLengthDelimited(stream, instance);
                    return instance;
                }

                /// <summary>
                /// Reads exactly length bytes from the current position into a new option.
                /// </summary>
                public static MarkerFilterPreset.SortingPreset.Option DeserializeLength(Stream stream, int length)
                {
                    var instance = new MarkerFilterPreset.SortingPreset.Option();
                    DeserializeLength(stream, length, instance);
                    return instance;
                }

                /// <summary>
                /// The buffer holds one option with no length prefix.
                /// </summary>
                public static MarkerFilterPreset.SortingPreset.Option Deserialize(byte[] buffer)
                {
                    var instance = new MarkerFilterPreset.SortingPreset.Option();
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }

                /// <summary>
                /// Fields that are not in the buffer keep the values the given option already had.
                /// </summary>
                public static MarkerFilterPreset.SortingPreset.Option Deserialize(byte[] buffer, MarkerFilterPreset.SortingPreset.Option instance)
                {
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }

                /// <summary>Reads fields until the stream ends.</summary>
                public static MarkerFilterPreset.SortingPreset.Option Deserialize(Stream stream, MarkerFilterPreset.SortingPreset.Option instance)
                {
                    return read(stream, -1, instance);
                }

                public static MarkerFilterPreset.SortingPreset.Option DeserializeLengthDelimited(Stream stream, MarkerFilterPreset.SortingPreset.Option instance)
                {
                    // The prefix is a varint read as UInt32; limit becomes the absolute position
                    // where this option ends.
                    long limit = ProtocolParser.ReadUInt32(stream);
                    return read(stream, stream.Position + limit, instance);
                }

                public static MarkerFilterPreset.SortingPreset.Option DeserializeLength(Stream stream, int length, MarkerFilterPreset.SortingPreset.Option instance)
                {
                    // No prefix is read; length counts from the current position.
                    return read(stream, stream.Position + length, instance);
                }

                /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
                static MarkerFilterPreset.SortingPreset.Option read(Stream stream, long limit, MarkerFilterPreset.SortingPreset.Option instance)
                {
                    var br = new BinaryReader(stream);
                    // Option has no list fields, so nothing needs setting up before the loop.
                    while (limit < 0 || stream.Position < limit)
                    {
                        // Reading the key's first byte apart lets a missing byte end an unlimited
                        // read normally but fail a bounded one with EndOfStreamException.
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                        {
                            if (limit < 0)
                                break;
                            throw new EndOfStreamException();
                        }
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 1:
                                // Cast from the 64-bit varint to int, as for Rule.RuleType.
                                instance.Type = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 2:
                                instance.IsAscending = ProtocolParser.ReadBool(stream);
                                continue;
                            default:
                                // Field 0 cannot appear in valid data, so the read stops; unknown
                                // fields with other numbers are skipped.
                                if (key.Field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    // Reached when the last field read ran past the end given by the length
                    // prefix.
                    if (limit >= 0 && stream.Position != limit)
                        throw new InvalidOperationException("Read past max limit");
                    return instance;
                }

                /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
                public static void Serialize(Stream stream, MarkerFilterPreset.SortingPreset.Option instance)
                {
                    var bw = new BinaryWriter(stream);
                    // 8 is field 1 and 16 is field 2, both as varints; both are written even when
                    // 0 or false.
                    ProtocolParser.WriteUInt32(stream, 8);
                    ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
                    ProtocolParser.WriteUInt32(stream, 16);
                    ProtocolParser.WriteBool(stream, instance.IsAscending);
                }

                /// <summary>
                /// Returns only the bytes written, with no length prefix; DeserializeLength or
                /// Deserialize(byte[]) can read them back.
                /// </summary>
                public static byte[] SerializeToBytes(MarkerFilterPreset.SortingPreset.Option instance)
                {
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }
            }

            /// <summary>
            /// Makes a fresh SortingPreset and reads it to the end of the stream.
            /// </summary>
            public static MarkerFilterPreset.SortingPreset Deserialize(Stream stream)
            {
                var instance = new MarkerFilterPreset.SortingPreset();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// The form MarkerFilterPreset.read uses for field 5: a varint length, then the sorting
            /// message.
            /// </summary>
            public static MarkerFilterPreset.SortingPreset DeserializeLengthDelimited(Stream stream)
            {
                var instance = new MarkerFilterPreset.SortingPreset();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads a sorting message of known length with no prefix.
            /// </summary>
            public static MarkerFilterPreset.SortingPreset DeserializeLength(Stream stream, int length)
            {
                var instance = new MarkerFilterPreset.SortingPreset();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The buffer holds one sorting message with no prefix.
            /// </summary>
            public static MarkerFilterPreset.SortingPreset Deserialize(byte[] buffer)
            {
                var instance = new MarkerFilterPreset.SortingPreset();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Options read from the buffer replace the instance's options; UnreadFirst is
            /// overwritten only if field 3 is present.
            /// </summary>
            public static MarkerFilterPreset.SortingPreset Deserialize(byte[] buffer, MarkerFilterPreset.SortingPreset instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>Reads fields until the stream ends.</summary>
            public static MarkerFilterPreset.SortingPreset Deserialize(Stream stream, MarkerFilterPreset.SortingPreset instance)
            {
                return read(stream, -1, instance);
            }

            public static MarkerFilterPreset.SortingPreset DeserializeLengthDelimited(Stream stream, MarkerFilterPreset.SortingPreset instance)
            {
                // Prefix read as a varint; limit is absolute, as in the other length-delimited
                // readers.
                long limit = ProtocolParser.ReadUInt32(stream);
                return read(stream, stream.Position + limit, instance);
            }

            public static MarkerFilterPreset.SortingPreset DeserializeLength(Stream stream, int length, MarkerFilterPreset.SortingPreset instance)
            {
                // length counts from the current position.
                return read(stream, stream.Position + length, instance);
            }

            /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
            static MarkerFilterPreset.SortingPreset read(Stream stream, long limit, MarkerFilterPreset.SortingPreset instance)
            {
                var br = new BinaryReader(stream);
                // SortingPreset has no list fields, so the loop starts at once.
                while (limit < 0 || stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        if (limit < 0)
                            break;
                        throw new EndOfStreamException();
                    }
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    switch (key.Field)
                    {
                        case 1:
                            // A field 1 that comes twice is read twice, and the later option
                            // replaces the earlier; Secondary works the same way.
                            instance.Primary = MarkerFilterPreset.SortingPreset.Option.DeserializeLengthDelimited(stream);
                            continue;
                        case 2:
                            instance.Secondary = MarkerFilterPreset.SortingPreset.Option.DeserializeLengthDelimited(stream);
                            continue;
                        case 3:
                            // Field 3 is a varint read as a bool.
                            instance.UnreadFirst = ProtocolParser.ReadBool(stream);
                            continue;
                        default:
                            // Field 0 marks broken data; any other unknown field is skipped so the
                            // rest can still be read.
                            if (key.Field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                // Signals that the last field crossed the limit given for this message.
                if (limit >= 0 && stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
            public static void Serialize(Stream stream, MarkerFilterPreset.SortingPreset instance)
            {
                var bw = new BinaryWriter(stream);
                if (instance.Primary != null)
                {
                    // 10 and 18 are fields 1 and 2 with wire type 2 (length-delimited); 24 below
                    // is field 3 as a varint.
                    ProtocolParser.WriteUInt32(stream, 10);
                    // The option is written to a scratch stream first because its length has to be
                    // written before it; GetBuffer can be longer than the data, so only ms.Length
                    // bytes are copied.
                    using (var ms = new MemoryStream())
                    {
                        MarkerFilterPreset.SortingPreset.Option.Serialize(ms, instance.Primary);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
                if (instance.Secondary != null)
                {
                    ProtocolParser.WriteUInt32(stream, 18);
                    using (var ms = new MemoryStream())
                    {
                        MarkerFilterPreset.SortingPreset.Option.Serialize(ms, instance.Secondary);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
                // UnreadFirst is written whatever its value, so even a sorting with no options
                // serializes to this one field.
                ProtocolParser.WriteUInt32(stream, 24);
                ProtocolParser.WriteBool(stream, instance.UnreadFirst);
            }

            /// <summary>
            /// Returns only the bytes written, with no length prefix.
            /// </summary>
            public static byte[] SerializeToBytes(MarkerFilterPreset.SortingPreset instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Makes a new preset and reads it to the end of the stream; the result starts with an
        /// empty Rules list.
        /// </summary>
        public static MarkerFilterPreset Deserialize(Stream stream)
        {
            var instance = new MarkerFilterPreset();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Presets nested in an operation or a presets file are read this way: a varint length,
        /// then the preset.
        /// </summary>
        public static MarkerFilterPreset DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerFilterPreset();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a preset of known length with no prefix.
        /// </summary>
        public static MarkerFilterPreset DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerFilterPreset();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The buffer holds exactly one preset with no length prefix, as SerializeToBytes produces
        /// it.
        /// </summary>
        public static MarkerFilterPreset Deserialize(byte[] buffer)
        {
            var instance = new MarkerFilterPreset();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading into an existing preset appends the rules from the buffer to its current rules
        /// instead of replacing them.
        /// </summary>
        public static MarkerFilterPreset Deserialize(byte[] buffer, MarkerFilterPreset instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static MarkerFilterPreset Deserialize(Stream stream, MarkerFilterPreset instance)
        {
            return read(stream, -1, instance);
        }

        public static MarkerFilterPreset DeserializeLengthDelimited(Stream stream, MarkerFilterPreset instance)
        {
            // The varint prefix gives the byte count; limit is the absolute end position of this
            // preset.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static MarkerFilterPreset DeserializeLength(Stream stream, int length, MarkerFilterPreset instance)
        {
            // length counts from the current position.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static MarkerFilterPreset read(Stream stream, long limit, MarkerFilterPreset instance)
        {
            var br = new BinaryReader(stream);
            // Rules is recreated if null so that field 4 entries can be appended.
            if (instance.Rules == null)
                instance.Rules = new List<MarkerFilterPreset.Rule>();
            while (limit < 0 || stream.Position < limit)
            {
                // The lone first key byte lets an unlimited read end cleanly at the end of the
                // stream, while a bounded read fails there.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // The text is stored with no check; a value that is not a valid GUID only
                        // shows up as Guid.Empty through GUID.
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    case 3:
                        // Cast without a range check, so unknown share numbers are kept as they
                        // are.
                        instance.Share = (ShareEnum)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 4:
                        // Each field 4 holds one rule behind its own length prefix and is appended
                        // in stream order.
                        instance.Rules.Add(MarkerFilterPreset.Rule.DeserializeLengthDelimited(stream));
                        continue;
                    case 5:
                        // Only one sorting is kept; if field 5 comes twice, the later one replaces
                        // the earlier.
                        instance.Sorting = MarkerFilterPreset.SortingPreset.DeserializeLengthDelimited(stream);
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Signals that a nested value ran past the end given for this preset.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, MarkerFilterPreset instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.guid != null)
            {
                // Keys: 10 is guid and 18 is Name (fields 1 and 2, length-delimited), 24 is Share
                // as a varint, 34 is each rule (field 4) and 42 is Sorting (field 5).
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
            }
            if (instance.Name != null)
            {
                ProtocolParser.WriteUInt32(stream, 18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Name));
            }
            ProtocolParser.WriteUInt32(stream, 24);
            // Written even for Personal (0), so field 3 is always present.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Share);
            if (instance.Rules != null)
                foreach (var item in instance.Rules)
                {
                    // Each rule gets its own key and length prefix, so 34 comes once per rule; an
                    // empty list writes nothing.
                    ProtocolParser.WriteUInt32(stream, 34);
                    using (var ms = new MemoryStream())
                    {
                        // The rule is built in a scratch stream so its length can be written
                        // first; only ms.Length bytes of the buffer are copied.
                        MarkerFilterPreset.Rule.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            if (instance.Sorting != null)
            {
                // Sorting is one nested message, prefixed the same way as a rule.
                ProtocolParser.WriteUInt32(stream, 42);
                using (var ms = new MemoryStream())
                {
                    MarkerFilterPreset.SortingPreset.Serialize(ms, instance.Sorting);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Returns the preset's bytes with no length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerFilterPreset instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class MarkerFilterPresetsOrder
    {
        /// <summary>
        /// A list of entries that each pair a preset id with an Order number; nothing here sorts by
        /// Order or checks for duplicate ids.
        /// </summary>
        public List<MarkerFilterPresetsOrder.Item> Items { get; set; }
        public partial class Item
        {
            public string guid { get; set; }
            /// <summary>
            /// Field 2 as a varint, always written; a negative Order is cast through ulong and
            /// reads back the same.
            /// </summary>
            public int Order { get; set; }
            /// <summary>
            /// Parsed like MarkerFilterPreset.GUID: null or invalid text gives Guid.Empty, and
            /// setting Guid.Empty clears guid so field 1 is not written.
            /// </summary>
            public Guid GUID { get { Guid g; return Guid.TryParse(guid, out g) ? g : Guid.Empty; } set { guid = value == Guid.Empty ? null : value.ToString(); } }

            /// <summary>
            /// Makes a new entry and reads it to the end of the stream.
            /// </summary>
            public static MarkerFilterPresetsOrder.Item Deserialize(Stream stream)
            {
                var instance = new MarkerFilterPresetsOrder.Item();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// The form used for entries inside an order list or an operation: a varint length,
            /// then the entry.
            /// </summary>
            public static MarkerFilterPresetsOrder.Item DeserializeLengthDelimited(Stream stream)
            {
                var instance = new MarkerFilterPresetsOrder.Item();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads an entry of known length with no prefix.
            /// </summary>
            public static MarkerFilterPresetsOrder.Item DeserializeLength(Stream stream, int length)
            {
                var instance = new MarkerFilterPresetsOrder.Item();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The buffer holds one entry with no prefix.
            /// </summary>
            public static MarkerFilterPresetsOrder.Item Deserialize(byte[] buffer)
            {
                var instance = new MarkerFilterPresetsOrder.Item();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Fields missing from the buffer keep their current values in the given entry.
            /// </summary>
            public static MarkerFilterPresetsOrder.Item Deserialize(byte[] buffer, MarkerFilterPresetsOrder.Item instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>Reads fields until the stream ends.</summary>
            public static MarkerFilterPresetsOrder.Item Deserialize(Stream stream, MarkerFilterPresetsOrder.Item instance)
            {
                return read(stream, -1, instance);
            }

            public static MarkerFilterPresetsOrder.Item DeserializeLengthDelimited(Stream stream, MarkerFilterPresetsOrder.Item instance)
            {
                // The varint prefix gives the length, turned into an absolute end position.
                long limit = ProtocolParser.ReadUInt32(stream);
                return read(stream, stream.Position + limit, instance);
            }

            public static MarkerFilterPresetsOrder.Item DeserializeLength(Stream stream, int length, MarkerFilterPresetsOrder.Item instance)
            {
                // length counts from the current position.
                return read(stream, stream.Position + length, instance);
            }

            /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
            static MarkerFilterPresetsOrder.Item read(Stream stream, long limit, MarkerFilterPresetsOrder.Item instance)
            {
                var br = new BinaryReader(stream);
                // The entry has no lists, so reading starts at once.
                while (limit < 0 || stream.Position < limit)
                {
                    // The first key byte is read on its own so the end of an unlimited stream can
                    // be told from a cut inside a bounded one.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        if (limit < 0)
                            break;
                        throw new EndOfStreamException();
                    }
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    switch (key.Field)
                    {
                        case 1:
                            // The id is taken as text with no check; GUID reads a bad value as
                            // Guid.Empty.
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 2:
                            // The 64-bit varint is cast to int.
                            instance.Order = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            // Field 0 cannot be valid; unknown numbers above it are skipped.
                            if (key.Field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                // Signals that a field ran past the length given for this entry.
                if (limit >= 0 && stream.Position != limit)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
            public static void Serialize(Stream stream, MarkerFilterPresetsOrder.Item instance)
            {
                var bw = new BinaryWriter(stream);
                if (instance.guid != null)
                {
                    // 10 is field 1 (length-delimited text) and 16 is field 2 (varint); Order is
                    // written even when 0.
                    ProtocolParser.WriteUInt32(stream, 10);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
                }
                ProtocolParser.WriteUInt32(stream, 16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.Order);
            }

            /// <summary>
            /// Returns the entry's bytes with no length prefix.
            /// </summary>
            public static byte[] SerializeToBytes(MarkerFilterPresetsOrder.Item instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Makes a new order list and reads it to the end of the stream.
        /// </summary>
        public static MarkerFilterPresetsOrder Deserialize(Stream stream)
        {
            var instance = new MarkerFilterPresetsOrder();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// The presets file reads its field 5 this way.
        /// </summary>
        public static MarkerFilterPresetsOrder DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerFilterPresetsOrder();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads an order list of known length with no prefix.
        /// </summary>
        public static MarkerFilterPresetsOrder DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerFilterPresetsOrder();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The buffer holds one order list with no prefix.
        /// </summary>
        public static MarkerFilterPresetsOrder Deserialize(byte[] buffer)
        {
            var instance = new MarkerFilterPresetsOrder();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading into an existing order list appends the entries found to its current Items.
        /// </summary>
        public static MarkerFilterPresetsOrder Deserialize(byte[] buffer, MarkerFilterPresetsOrder instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static MarkerFilterPresetsOrder Deserialize(Stream stream, MarkerFilterPresetsOrder instance)
        {
            return read(stream, -1, instance);
        }

        public static MarkerFilterPresetsOrder DeserializeLengthDelimited(Stream stream, MarkerFilterPresetsOrder instance)
        {
            // The varint prefix gives the length; limit is absolute.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static MarkerFilterPresetsOrder DeserializeLength(Stream stream, int length, MarkerFilterPresetsOrder instance)
        {
            // length counts from the current position.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static MarkerFilterPresetsOrder read(Stream stream, long limit, MarkerFilterPresetsOrder instance)
        {
            var br = new BinaryReader(stream);
            // Items is recreated if null so that entries can be appended in stream order.
            if (instance.Items == null)
                instance.Items = new List<MarkerFilterPresetsOrder.Item>();
            while (limit < 0 || stream.Position < limit)
            {
                // A missing key byte ends an unlimited read and fails a bounded one.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Each field 1 is one entry behind its own length prefix.
                        instance.Items.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Field 0 stops the read; unknown fields are skipped.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Signals that an entry ran past the end of this list.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, MarkerFilterPresetsOrder instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.Items != null)
                foreach (var item in instance.Items)
                {
                    // 10 is field 1, length-delimited, repeated once per entry; an empty or null
                    // Items list writes nothing at all.
                    ProtocolParser.WriteUInt32(stream, 10);
                    using (var ms = new MemoryStream())
                    {
                        // The entry is built in a scratch stream so its length can go first; only
                        // ms.Length bytes are copied.
                        MarkerFilterPresetsOrder.Item.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        /// <summary>
        /// Returns the list's bytes with no length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerFilterPresetsOrder instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>The fields a change of a filter preset touched.</summary>
    public class MarkerFilterPresetChanges
    {
        /// <summary>
        /// The preset the change refers to; Fields holds the touched fields combined with OR, as in
        /// Field.
        /// </summary>
        public MarkerFilterPreset Preset;
        public MarkerFilterPreset.Field Fields;
    }

    public partial class MarkerFilterPresetOperation
    {
        /// <summary>
        /// code is field 1 and is always written, so an operation whose code was never set goes out
        /// as GetAll (0).
        /// </summary>
        public Code code { get; set; }
        /// <summary>
        /// Presets travel as fields 2 (in) and 3 (out), and order entries as fields 4 (in) and 5
        /// (out), each as repeated length-delimited messages.
        /// </summary>
        public List<MarkerFilterPreset> in_presets { get; set; }
        public List<MarkerFilterPreset> out_presets { get; set; }
        public List<MarkerFilterPresetsOrder.Item> in_orders { get; set; }
        public List<MarkerFilterPresetsOrder.Item> out_orders { get; set; }
        /// <summary>
        /// These numbers are the values on the wire; an unknown number read back is kept as an
        /// undefined Code.
        /// </summary>
        public enum Code { GetAll = 0, Add = 1, Edit = 2, Delete = 3, Visibility = 4, Reorder = 5 }

        /// <summary>Not stored: set while the operation runs, and the project it belongs to.</summary>
        public bool execute;
        /// <summary>
        /// Serialize and read never touch execute or projectReference, so a freshly read operation
        /// has execute false and projectReference null.
        /// </summary>
        public ralveto.ProjectReference projectReference;

        /// <summary>
        /// Makes a new operation and reads it to the end of the stream.
        /// </summary>
        public static MarkerFilterPresetOperation Deserialize(Stream stream)
        {
            var instance = new MarkerFilterPresetOperation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// MarkerFilterPresetOperations.read uses this form for each operation it holds.
        /// </summary>
        public static MarkerFilterPresetOperation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerFilterPresetOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads an operation of known length with no prefix.
        /// </summary>
        public static MarkerFilterPresetOperation DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerFilterPresetOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The buffer holds one operation with no length prefix.
        /// </summary>
        public static MarkerFilterPresetOperation Deserialize(byte[] buffer)
        {
            var instance = new MarkerFilterPresetOperation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading into an existing operation appends to its four lists and overwrites code only if
        /// field 1 is present.
        /// </summary>
        public static MarkerFilterPresetOperation Deserialize(byte[] buffer, MarkerFilterPresetOperation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static MarkerFilterPresetOperation Deserialize(Stream stream, MarkerFilterPresetOperation instance)
        {
            return read(stream, -1, instance);
        }

        public static MarkerFilterPresetOperation DeserializeLengthDelimited(Stream stream, MarkerFilterPresetOperation instance)
        {
            // The varint prefix gives the length; limit is absolute.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static MarkerFilterPresetOperation DeserializeLength(Stream stream, int length, MarkerFilterPresetOperation instance)
        {
            // length counts from the current position.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static MarkerFilterPresetOperation read(Stream stream, long limit, MarkerFilterPresetOperation instance)
        {
            var br = new BinaryReader(stream);
            // All four lists are created when null, so after a read none of them is null, even if
            // the stream carried none of their fields.
            if (instance.in_presets == null)
                instance.in_presets = new List<MarkerFilterPreset>();
            if (instance.out_presets == null)
                instance.out_presets = new List<MarkerFilterPreset>();
            if (instance.in_orders == null)
                instance.in_orders = new List<MarkerFilterPresetsOrder.Item>();
            if (instance.out_orders == null)
                instance.out_orders = new List<MarkerFilterPresetsOrder.Item>();
            while (limit < 0 || stream.Position < limit)
            {
                // A missing first key byte ends an unlimited read and fails a bounded one.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Cast with no range check, as Code's comment describes.
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 2:
                        // Each field 2 is one whole preset behind its own length prefix; field 3
                        // below works the same way for out_presets.
                        instance.in_presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 3:
                        instance.out_presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 4:
                        // Fields 4 and 5 carry one order entry each, appended in stream order.
                        instance.in_orders.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                    case 5:
                        instance.out_orders.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Field 0 stops the read; unknown fields are skipped by wire type.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Signals that a nested message ran past the operation's length.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, MarkerFilterPresetOperation instance)
        {
            var bw = new BinaryWriter(stream);
            // 8 is code as a field 1 varint; 18, 26, 34 and 42 below are fields 2 to 5, all
            // length-delimited.
            ProtocolParser.WriteUInt32(stream, 8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.in_presets != null)
                foreach (var item in instance.in_presets)
                {
                    ProtocolParser.WriteUInt32(stream, 18);
                    using (var ms = new MemoryStream())
                    {
                        // Each preset is built in a scratch stream so its length can be written
                        // first; only ms.Length bytes are copied.
                        MarkerFilterPreset.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            if (instance.out_presets != null)
                foreach (var item in instance.out_presets)
                {
                    ProtocolParser.WriteUInt32(stream, 26);
                    using (var ms = new MemoryStream())
                    {
                        MarkerFilterPreset.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            // Order entries follow the presets, in list order, in and out alike.
            if (instance.in_orders != null)
                foreach (var item in instance.in_orders)
                {
                    ProtocolParser.WriteUInt32(stream, 34);
                    using (var ms = new MemoryStream())
                    {
                        MarkerFilterPresetsOrder.Item.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            if (instance.out_orders != null)
                foreach (var item in instance.out_orders)
                {
                    ProtocolParser.WriteUInt32(stream, 42);
                    using (var ms = new MemoryStream())
                    {
                        MarkerFilterPresetsOrder.Item.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        /// <summary>
        /// Returns the operation's bytes with no length prefix; execute and projectReference are
        /// not part of them.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerFilterPresetOperation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class MarkerFilterPresetOperations
    {
        /// <summary>
        /// The operations in list order; each is written and read as repeated field 1.
        /// </summary>
        public List<MarkerFilterPresetOperation> operations { get; set; }

        /// <summary>
        /// Makes a new container and reads it to the end of the stream.
        /// </summary>
        public static MarkerFilterPresetOperations Deserialize(Stream stream)
        {
            var instance = new MarkerFilterPresetOperations();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length, then the operations within it.
        /// </summary>
        public static MarkerFilterPresetOperations DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerFilterPresetOperations();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a container of known length with no prefix.
        /// </summary>
        public static MarkerFilterPresetOperations DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerFilterPresetOperations();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The buffer holds the whole container with no prefix.
        /// </summary>
        public static MarkerFilterPresetOperations Deserialize(byte[] buffer)
        {
            var instance = new MarkerFilterPresetOperations();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Operations read from the buffer are appended after any the instance already holds.
        /// </summary>
        public static MarkerFilterPresetOperations Deserialize(byte[] buffer, MarkerFilterPresetOperations instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static MarkerFilterPresetOperations Deserialize(Stream stream, MarkerFilterPresetOperations instance)
        {
            return read(stream, -1, instance);
        }

        public static MarkerFilterPresetOperations DeserializeLengthDelimited(Stream stream, MarkerFilterPresetOperations instance)
        {
            // The varint prefix gives the length; limit is absolute.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static MarkerFilterPresetOperations DeserializeLength(Stream stream, int length, MarkerFilterPresetOperations instance)
        {
            // length counts from the current position.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static MarkerFilterPresetOperations read(Stream stream, long limit, MarkerFilterPresetOperations instance)
        {
            var br = new BinaryReader(stream);
            // operations is created when null so that entries can be appended.
            if (instance.operations == null)
                instance.operations = new List<MarkerFilterPresetOperation>();
            while (limit < 0 || stream.Position < limit)
            {
                // A missing first key byte ends an unlimited read and fails a bounded one.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Each field 1 holds one whole operation behind its own length prefix.
                        instance.operations.Add(MarkerFilterPresetOperation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Field 0 stops the read; other unknown fields are skipped.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Signals that an operation ran past the container's end.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, MarkerFilterPresetOperations instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.operations != null)
                foreach (var item in instance.operations)
                {
                    // 10 is field 1, length-delimited, once per operation; a null or empty list
                    // writes no bytes.
                    ProtocolParser.WriteUInt32(stream, 10);
                    using (var ms = new MemoryStream())
                    {
                        MarkerFilterPresetOperation.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        /// <summary>
        /// Returns the container's bytes with no length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerFilterPresetOperations instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class MarkerFilterPresetsFile
    {
        /// <summary>
        /// Ident is text in field 1 and is left out when null; neither it nor the version numbers
        /// are checked by anything in this file.
        /// </summary>
        public string Ident { get; set; }
        /// <summary>
        /// VersionMajor and VersionMinor are fields 2 and 3 and are always written as varints, even
        /// when 0.
        /// </summary>
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        /// <summary>
        /// Presets is repeated field 4 and PresetsOrder is the single field 5; the two are stored
        /// apart, and nothing here matches order entries to presets.
        /// </summary>
        public List<MarkerFilterPreset> Presets { get; set; }
        public MarkerFilterPresetsOrder PresetsOrder { get; set; }

        /// <summary>
        /// Makes a new file object and reads it to the end of the stream, the usual way to load a
        /// whole presets file.
        /// </summary>
        public static MarkerFilterPresetsFile Deserialize(Stream stream)
        {
            var instance = new MarkerFilterPresetsFile();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length, then the file message.
        /// </summary>
        public static MarkerFilterPresetsFile DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerFilterPresetsFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a file message of known length with no prefix.
        /// </summary>
        public static MarkerFilterPresetsFile DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerFilterPresetsFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The buffer holds the whole file with no prefix, as SerializeToBytes writes it.
        /// </summary>
        public static MarkerFilterPresetsFile Deserialize(byte[] buffer)
        {
            var instance = new MarkerFilterPresetsFile();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading into an existing object appends presets and overwrites the header fields found
        /// in the buffer.
        /// </summary>
        public static MarkerFilterPresetsFile Deserialize(byte[] buffer, MarkerFilterPresetsFile instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static MarkerFilterPresetsFile Deserialize(Stream stream, MarkerFilterPresetsFile instance)
        {
            return read(stream, -1, instance);
        }

        public static MarkerFilterPresetsFile DeserializeLengthDelimited(Stream stream, MarkerFilterPresetsFile instance)
        {
            // The varint prefix gives the length; limit is absolute.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static MarkerFilterPresetsFile DeserializeLength(Stream stream, int length, MarkerFilterPresetsFile instance)
        {
            // length counts from the current position.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static MarkerFilterPresetsFile read(Stream stream, long limit, MarkerFilterPresetsFile instance)
        {
            var br = new BinaryReader(stream);
            // Presets is recreated if null; PresetsOrder stays null unless field 5 appears.
            if (instance.Presets == null)
                instance.Presets = new List<MarkerFilterPreset>();
            while (limit < 0 || stream.Position < limit)
            {
                // A missing first key byte ends an unlimited read and fails a bounded one.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Text read as it is, with no check against any expected value.
                        instance.Ident = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        // Both version numbers are varints cast to int.
                        instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 3:
                        instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 4:
                        // Each field 4 is one preset behind its own length prefix, appended in
                        // stream order.
                        instance.Presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 5:
                        // Only one order list is kept; if field 5 comes twice, the later one
                        // replaces the earlier.
                        instance.PresetsOrder = MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream);
                        continue;
                    default:
                        // Field 0 stops the read; unknown fields are skipped, so extra fields do
                        // not stop a file from loading.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Signals that a nested message ran past the file's length.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, MarkerFilterPresetsFile instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.Ident != null)
            {
                // Keys: 10 is Ident (field 1, length-delimited), 16 and 24 are the version varints
                // (fields 2 and 3), 34 is each preset (field 4) and 42 is PresetsOrder (field 5).
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Ident));
            }
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
            ProtocolParser.WriteUInt32(stream, 24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
            if (instance.Presets != null)
                foreach (var item in instance.Presets)
                {
                    // Each preset gets its own key and length prefix, in list order.
                    ProtocolParser.WriteUInt32(stream, 34);
                    using (var ms = new MemoryStream())
                    {
                        MarkerFilterPreset.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            // The order list is written once, after all presets, and only when it is set.
            if (instance.PresetsOrder != null)
            {
                ProtocolParser.WriteUInt32(stream, 42);
                using (var ms = new MemoryStream())
                {
                    MarkerFilterPresetsOrder.Serialize(ms, instance.PresetsOrder);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Returns the whole file's bytes with no length prefix; Deserialize(byte[]) reads them
        /// back.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerFilterPresetsFile instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
