/*
 * Reads and writes the Protocol Buffers wire format by hand for the snapshot links, snapshot,
 * link, sheet revision and sheet types, using the SilentOrbit ProtocolParser helpers for varints,
 * strings and skipping unknown fields. Each type has three read modes: to the end of the stream,
 * length-prefixed (a varint byte count read first), and bounded by a length the caller passes in.
 * Where convenience overloads exist, they create a fresh instance or wrap a byte array in a
 * MemoryStream, then fill it through the stream overloads. The writers emit fields in ascending
 * field order and nest a child message by buffering it in a MemoryStream, so its byte count can go
 * before it. A parent's reader calls the child's length-prefixed reader, and the bounded readers
 * read Stream.Position, so they need a stream that supports seeking.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
        public partial class Snapshot
        {
            /// <summary>
            /// Value type holding the two strings carried in field 1 of a Snapshot. Because it is a
            /// struct, every reader that fills an existing one takes it by ref. A copy passed by
            /// value would be filled and then thrown away.
            /// </summary>
            public struct LinksStruct
            {
                /// <summary>
                /// Field 1 on the wire, key byte 10. Null means absent, and Serialize does not
                /// write it.
                /// </summary>
                public string original { get; set; }
                /// <summary>
                /// Field 2, key byte 18. It follows the same null rule as original.
                /// </summary>
                public string small { get; set; }
                /// <summary>
                /// Starts from a default struct in which both strings are null, so a field missing
                /// from the input stays null.
                /// </summary>
                public static SMarker.Snapshot.LinksStruct Deserialize(Stream stream)
                {
                    SMarker.Snapshot.LinksStruct instance = new SMarker.Snapshot.LinksStruct();
                    SMarker.Snapshot.LinksStruct.Deserialize(stream, ref instance);
                    return instance;
                }

                /// <summary>
                /// Reads a varint byte count first and then exactly that many bytes. This is the
                /// form Snapshot uses when the struct is nested as its field 1.
                /// </summary>
                public static SMarker.Snapshot.LinksStruct DeserializeLengthDelimited(Stream stream)
                {
                    SMarker.Snapshot.LinksStruct instance = new SMarker.Snapshot.LinksStruct();
                    SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance);
                    return instance;
                }

                /// <summary>
                /// Like the length-prefixed reader, but the caller supplies the byte count, so no
                /// prefix is read from the stream.
                /// </summary>
                public static SMarker.Snapshot.LinksStruct DeserializeLength(Stream stream, int length)
                {
                    SMarker.Snapshot.LinksStruct instance = new SMarker.Snapshot.LinksStruct();
                    SMarker.Snapshot.LinksStruct.DeserializeLength(stream, length, ref instance);
                    return instance;
                }

                /// <summary>
                /// Treats the whole array as one message. The MemoryStream is disposed before the
                /// filled copy is returned.
                /// </summary>
                public static SMarker.Snapshot.LinksStruct Deserialize(byte[] buffer)
                {
                    SMarker.Snapshot.LinksStruct instance = new SMarker.Snapshot.LinksStruct();
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, ref instance);
                    return instance;
                }

                /// <summary>
                /// Fills the caller's struct through ref, so fields missing from the buffer keep
                /// their existing values. It also returns a copy of the result.
                /// </summary>
                public static SMarker.Snapshot.LinksStruct Deserialize(byte[] buffer, ref SMarker.Snapshot.LinksStruct instance)
                {
                    using (var ms = new MemoryStream(buffer))
                        SMarker.Snapshot.LinksStruct.Deserialize(ms, ref instance);
                    return instance;
                }

                /// <summary>
                /// Reads until ReadByte returns -1, so the struct must be the last thing in the
                /// stream. Running out of data cleanly between fields is the normal end here, not
                /// an error. A field that appears twice overwrites the earlier value, so the last
                /// one wins.
                /// </summary>
                public static SMarker.Snapshot.LinksStruct Deserialize(Stream stream, ref SMarker.Snapshot.LinksStruct instance)
                {
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            break;
                        // Each key byte is (field number << 3) | wire type. So 10 is field 1 and
                        // 18 is field 2, both with wire type 2 (length-delimited). Matching the
                        // single byte directly avoids decoding a varint for the known fields.
                        switch (keyByte)
                        {
                            case 10:
                                instance.original = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.small = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                // Any other byte begins a key that may be a multi-byte varint,
                                // such as fields 16 and above. It may also be a known field number
                                // with an unexpected wire type: byte 8 would be field 1 as a
                                // varint. ReadKey continues from the byte already consumed, and
                                // SkipKey discards the value so that later fields are still read
                                // in alignment.
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                // Field 0 is never valid in this format, so it signals corrupt or
                                // misaligned input rather than an unknown field.
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    return instance;
                }

                public static SMarker.Snapshot.LinksStruct DeserializeLengthDelimited(Stream stream, ref SMarker.Snapshot.LinksStruct instance)
                {
                    // The limit is an absolute stream position. For example, if the prefix 5 is
                    // read and Position is then 10, reading stops at 15.
                    long length = (long)ProtocolParser.ReadUInt32(stream);
                    long limit = length + stream.Position;
                    while (true)
                    {
                        // Stopping exactly on the limit is the normal end. Landing beyond it means
                        // the last value read ran past the declared span into bytes that belong to
                        // whatever follows, and that is reported as an error.
                        if (stream.Position >= limit)
                        {
                            if (stream.Position == limit)
                                break;
                            throw new InvalidOperationException("Read past max limit");
                        }
                        int keyByte = stream.ReadByte();
                        // Unlike the unbounded reader, the stream ending before the limit is an
                        // error, because the prefix promised more bytes.
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.original = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.small = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    return instance;
                }

                public static SMarker.Snapshot.LinksStruct DeserializeLength(Stream stream, int length, ref SMarker.Snapshot.LinksStruct instance)
                {
                    // The limit is fixed before any read. A length of 0 returns the instance
                    // unchanged, and a negative length leaves Position already past the limit, so
                    // it throws at once.
                    long limit = stream.Position + (long) length;
                    while (true)
                    {
                        if (stream.Position >= limit)
                        {
                            if (stream.Position == limit)
                                break;
                            throw new InvalidOperationException("Read past max limit");
                        }
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.original = ProtocolParser.ReadString(stream);
                                continue;
                            case 18:
                                instance.small = ProtocolParser.ReadString(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    return instance;
                }

                /// <summary>
                /// Writes only non-null strings, in field order. An empty string is still written
                /// as its key followed by a zero length, so it is not treated like null. A struct
                /// with both strings null writes zero bytes.
                /// </summary>
                public static void Serialize(Stream stream, SMarker.Snapshot.LinksStruct instance)
                {
                    if (instance.original != null)
                    {
                        stream.WriteByte(10);
                        // The UTF-8 encoding here matches ReadString on the reading side, and
                        // WriteBytes puts the byte count before the bytes.
                        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.original));
                    }
                    if (instance.small == null)
                        return;
                    stream.WriteByte(18);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.small));
                }

                /// <summary>
                /// ToArray copies only up to Length, so the result holds exactly the serialized
                /// bytes.
                /// </summary>
                public static byte[] SerializeToBytes(SMarker.Snapshot.LinksStruct instance)
                {
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }
            }

            /// <summary>
            /// Fills the supplied Snapshot until the stream ends. It never creates one, so instance
            /// must not be null. Key bytes 26 and 34 are fields 3 and 4 as raw byte arrays, and 40
            /// is field 5 with wire type 0, a varint.
            /// </summary>
            public static SMarker.Snapshot Deserialize(Stream stream, SMarker.Snapshot instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte >= 0)
                    {
                        switch (keyByte)
                        {
                            case 10:
                                // Passing instance.links by ref fills the struct in place. A
                                // second field-1 entry therefore merges into the first: strings
                                // present later overwrite earlier ones, and the others keep their
                                // values.
                                SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                                continue;
                            case 18:
                                instance.filename = ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                instance.buffer_original = ProtocolParser.ReadBytes(stream);
                                continue;
                            case 34:
                                instance.buffer_small = ProtocolParser.ReadBytes(stream);
                                continue;
                            case 40:
                                // The varint is read as 64 bits and narrowed to int. A negative
                                // value written by Serialize comes back intact; for example,
                                // 18446744073709551615 narrows to -1 under unchecked conversion,
                                // the C# default.
                                instance.sub_markups_type = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                uint field = key.Field;
                                if (field == 0)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                return instance;
            }

            /// <summary>
            /// Handles the same fields as Deserialize, bounded by a leading varint byte count. It
            /// throws EndOfStreamException if the stream ends before the limit, and
            /// InvalidOperationException if it overruns the limit.
            /// </summary>
            public static SMarker.Snapshot DeserializeLengthDelimited(Stream stream, SMarker.Snapshot instance)
            {
                long length = (long)ProtocolParser.ReadUInt32(stream);
                long limit = length + stream.Position;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            continue;
                        case 18:
                            instance.filename = ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.buffer_original = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 34:
                            instance.buffer_small = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 40:
                            instance.sub_markups_type = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                return instance;
            }

            public static SMarker.Snapshot DeserializeLength(Stream stream, int length, SMarker.Snapshot instance)
            {
                // Bounded by a byte count the caller passes in, with no prefix. A length of 0
                // leaves instance as it was, and a negative length throws
                // InvalidOperationException at once.
                long limit = stream.Position + (long) length;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            continue;
                        case 18:
                            instance.filename = ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.buffer_original = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 34:
                            instance.buffer_small = ProtocolParser.ReadBytes(stream);
                            continue;
                        case 40:
                            instance.sub_markups_type = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                return instance;
            }

            /// <summary>
            /// Field 1 is written on every call, because links is a struct and cannot be absent. A
            /// default links writes key 10 and a zero length, which reads back as both strings
            /// null. Field 5 is also always written, even when it is 0, while filename and the two
            /// byte arrays are skipped when null.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.Snapshot instance)
            {
                stream.WriteByte(10);
                // The nested struct is written to a scratch stream first, because its byte count
                // must come before it on the wire. GetBuffer avoids a copy, but its array can be
                // longer than the data, so exactly length bytes are written.
                using (var memoryStream = new MemoryStream())
                {
                    SMarker.Snapshot.LinksStruct.Serialize(memoryStream, instance.links);
                    uint length = (uint)memoryStream.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(memoryStream.GetBuffer(), 0, (int)length);
                }
                if (instance.filename != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.filename));
                }
                // Byte arrays are written as they are. An empty array is still written, unlike a
                // null one.
                if (instance.buffer_original != null)
                {
                    stream.WriteByte(26);
                    ProtocolParser.WriteBytes(stream, instance.buffer_original);
                }
                if (instance.buffer_small != null)
                {
                    stream.WriteByte(34);
                    ProtocolParser.WriteBytes(stream, instance.buffer_small);
                }
                // Casting to ulong sign-extends a negative int; for example, -1 becomes
                // 18446744073709551615, which takes ten varint bytes. The readers narrow it back
                // to int.
                stream.WriteByte(40);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.sub_markups_type);
            }

            /// <summary>
            /// Serializes into a fresh MemoryStream and returns a copy of exactly the bytes
            /// written.
            /// </summary>
            public static byte[] SerializeToBytes(SMarker.Snapshot instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Compares two snapshots with nulls allowed: two nulls are equal, and exactly one null
            /// is not. Otherwise it compares filename, both link strings and sub_markups_type.
            /// buffer_original and buffer_small take no part, so snapshots that differ only in
            /// those bytes are reported equal.
            /// </summary>
            public static bool IsEquals(SMarker.Snapshot s0, SMarker.Snapshot s1)
            {
                if (s0 == null)
                {
                    if (s1 == null)
                        return true;
                    else
                        return false;
                }
                else if (s1 == null)
                {
                    return false;
                }

                // The static string.Equals used here is ordinal and case-sensitive, and two null
                // strings count as equal.
                if (!string.Equals(s0.filename, s1.filename))
                    return false;
                else if (!string.Equals(s0.links.original, s1.links.original))
                    return false;
                else if (!string.Equals(s0.links.small, s1.links.small))
                    return false;
                else if (!s0.sub_markups_type.Equals(s1.sub_markups_type))
                    return false;

                return true;
            }
        }

        public partial class ZENROVEXLink
		{
			/// <summary>
			/// Every property of this type is a string field with wire type 2. The field numbers
			/// run 1, 2, then 4 to 8 in declaration order, and each key byte is field * 8 + 2; for
			/// example, url is field 5, key 42. Field 3 has no case in the readers, so it reaches
			/// the default branch and is skipped.
			/// </summary>
			public string provider { get; set; }
			public string file_id { get; set; }
			public string name { get; set; }
			public string url { get; set; }
			public string company_id { get; set; }
			public string project_id { get; set; }
			public string version_id { get; set; }
			/// <summary>
			/// Creates a fresh instance and reads to the end of the stream, so properties missing
			/// from the input stay null.
			/// </summary>
			public static SMarker.ZENROVEXLink Deserialize(Stream stream)
			{
				SMarker.ZENROVEXLink instance = new SMarker.ZENROVEXLink();
				SMarker.ZENROVEXLink.Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates a fresh instance and reads one message preceded by its varint byte count.
			/// SheetRevision calls it this way for its first field-3 entry.
			/// </summary>
			public static SMarker.ZENROVEXLink DeserializeLengthDelimited(Stream stream)
			{
				SMarker.ZENROVEXLink instance = new SMarker.ZENROVEXLink();
				SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates a fresh instance and reads exactly length bytes, with no prefix read from
			/// the stream.
			/// </summary>
			public static SMarker.ZENROVEXLink DeserializeLength(Stream stream, int length)
			{
				SMarker.ZENROVEXLink instance = new SMarker.ZENROVEXLink();
				SMarker.ZENROVEXLink.DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Treats the whole array as one message. The stream is disposed before the instance is
			/// returned.
			/// </summary>
			public static SMarker.ZENROVEXLink Deserialize(byte[] buffer)
			{
				SMarker.ZENROVEXLink instance = new SMarker.ZENROVEXLink();
				using (MemoryStream stream = new MemoryStream(buffer))
				{
					SMarker.ZENROVEXLink.Deserialize(stream, instance);
				}
				return instance;
			}

			/// <summary>
			/// Fills the given instance, so properties missing from the buffer keep their current
			/// values. The same object is returned.
			/// </summary>
			public static SMarker.ZENROVEXLink Deserialize(byte[] buffer, SMarker.ZENROVEXLink instance)
			{
				using (MemoryStream stream = new MemoryStream(buffer))
				{
					SMarker.ZENROVEXLink.Deserialize(stream, instance);
				}
				return instance;
			}

			/// <summary>
			/// ReadByte returning -1 between fields ends the message normally. If a field appears
			/// more than once, its last value is kept.
			/// </summary>
			public static SMarker.ZENROVEXLink Deserialize(Stream stream, SMarker.ZENROVEXLink instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte >= 0)
					{
						switch (keyByte)
						{
						case 10:
							instance.provider = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.file_id = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.name = ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.url = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							instance.company_id = ProtocolParser.ReadString(stream);
							continue;
						case 58:
							instance.project_id = ProtocolParser.ReadString(stream);
							continue;
						case 66:
							instance.version_id = ProtocolParser.ReadString(stream);
							continue;
						default:
							// Multi-byte keys, field 3 and known fields with another wire type are
							// decoded here, and their values are skipped.
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0u)
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
					else
					{
						break;
					}
				}
				return instance;
			}

			/// <summary>
			/// Unlike the struct readers, this one leaves the loop as soon as Position reaches or
			/// passes the limit, then checks for overrun afterwards. The outcome is the same:
			/// ending exactly at the limit returns, and ending beyond it throws
			/// InvalidOperationException.
			/// </summary>
			public static SMarker.ZENROVEXLink DeserializeLengthDelimited(Stream stream, SMarker.ZENROVEXLink instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				// limit starts as the prefix value and becomes an absolute position. For example,
				// a prefix of 12 read with Position then at 40 gives 52.
				limit += stream.Position;
				while (true)
				{
					if (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte != -1)
						{
							switch (keyByte)
							{
							case 10:
								instance.provider = ProtocolParser.ReadString(stream);
								continue;
							case 18:
								instance.file_id = ProtocolParser.ReadString(stream);
								continue;
							case 34:
								instance.name = ProtocolParser.ReadString(stream);
								continue;
							case 42:
								instance.url = ProtocolParser.ReadString(stream);
								continue;
							case 50:
								instance.company_id = ProtocolParser.ReadString(stream);
								continue;
							case 58:
								instance.project_id = ProtocolParser.ReadString(stream);
								continue;
							case 66:
								instance.version_id = ProtocolParser.ReadString(stream);
								continue;
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0u)
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
							}
						}
						else
						{
							// The stream ending inside the declared span means the prefix claimed
							// more bytes than exist.
							throw new EndOfStreamException();
						}
					}
					else
					{
						break;
					}
				}
				if (stream.Position != limit)
				{
					throw new InvalidOperationException("Read past max limit");
				}
				return instance;
			}

			public static SMarker.ZENROVEXLink DeserializeLength(Stream stream, int length, SMarker.ZENROVEXLink instance)
			{
				// A length of 0 returns instance unchanged. A negative length skips the loop and
				// then fails the limit check.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte != -1)
						{
							switch (keyByte)
							{
							case 10:
								instance.provider = ProtocolParser.ReadString(stream);
								continue;
							case 18:
								instance.file_id = ProtocolParser.ReadString(stream);
								continue;
							case 34:
								instance.name = ProtocolParser.ReadString(stream);
								continue;
							case 42:
								instance.url = ProtocolParser.ReadString(stream);
								continue;
							case 50:
								instance.company_id = ProtocolParser.ReadString(stream);
								continue;
							case 58:
								instance.project_id = ProtocolParser.ReadString(stream);
								continue;
							case 66:
								instance.version_id = ProtocolParser.ReadString(stream);
								continue;
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0u)
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
							}
						}
						else
						{
							throw new EndOfStreamException();
						}
					}
					else
					{
						break;
					}
				}
				if (stream.Position != limit)
				{
					throw new InvalidOperationException("Read past max limit");
				}
				return instance;
			}

			/// <summary>
			/// Skips null properties and writes the rest in ascending field order. An instance with
			/// every property null serializes to zero bytes, which the length-prefixed reader
			/// accepts as an empty message.
			/// </summary>
			public static void Serialize(Stream stream, SMarker.ZENROVEXLink instance)
			{
				if (instance.provider != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.provider));
				}
				if (instance.file_id != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_id));
				}
				if (instance.name != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
				}
				if (instance.url != null)
				{
					stream.WriteByte(42);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.url));
				}
				if (instance.company_id != null)
				{
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.company_id));
				}
				if (instance.project_id != null)
				{
					stream.WriteByte(58);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.project_id));
				}
				if (instance.version_id != null)
				{
					stream.WriteByte(66);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.version_id));
				}
			}

			/// <summary>
			/// Returns a copy of exactly the bytes written, not the stream's larger internal
			/// buffer.
			/// </summary>
			public static byte[] SerializeToBytes(SMarker.ZENROVEXLink instance)
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					SMarker.ZENROVEXLink.Serialize(memoryStream, instance);
					return memoryStream.ToArray();
				}
			}
		}

		/// <summary>
		/// A sheet revision with an optional embedded ZENROVEXLink in field 3, which is nested with a
		/// length prefix.
		/// </summary>
		public class SheetRevision
		{
			/// <summary>
			/// Field 1, key byte 10, written as a UTF-8 string.
			/// </summary>
			public string uuid { get; set; }
			/// <summary>
			/// Field 2, key byte 18, written as a UTF-8 string.
			/// </summary>
			public string project_revision_uuid { get; set; }
			/// <summary>
			/// Field 3, key byte 26. It is null until a field-3 entry is read, and while it stays
			/// null nothing is written for it.
			/// </summary>
			public SMarker.ZENROVEXLink zenrovex_link { get; set; }
			/// <summary>
			/// Starts from a new instance whose zenrovex_link is null, so the first field-3 entry
			/// allocates the link.
			/// </summary>
			public static SMarker.SheetRevision Deserialize(Stream stream)
			{
				SMarker.SheetRevision instance = new SMarker.SheetRevision();
				SMarker.SheetRevision.Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates a new revision and reads one message preceded by its varint byte count.
			/// </summary>
			public static SMarker.SheetRevision DeserializeLengthDelimited(Stream stream)
			{
				SMarker.SheetRevision instance = new SMarker.SheetRevision();
				SMarker.SheetRevision.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates a new revision and reads exactly length bytes, with no prefix read.
			/// </summary>
			public static SMarker.SheetRevision DeserializeLength(Stream stream, int length)
			{
				SMarker.SheetRevision instance = new SMarker.SheetRevision();
				SMarker.SheetRevision.DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Treats the whole array as one message and disposes the stream afterwards.
			/// </summary>
			public static SMarker.SheetRevision Deserialize(byte[] buffer)
			{
				SMarker.SheetRevision instance = new SMarker.SheetRevision();
				using (MemoryStream stream = new MemoryStream(buffer))
				{
					SMarker.SheetRevision.Deserialize(stream, instance);
				}
				return instance;
			}

			/// <summary>
			/// Reads into the caller's revision, so values missing from the buffer, including an
			/// existing link, are kept.
			/// </summary>
			public static SMarker.SheetRevision Deserialize(byte[] buffer, SMarker.SheetRevision instance)
			{
				using (MemoryStream stream = new MemoryStream(buffer))
				{
					SMarker.SheetRevision.Deserialize(stream, instance);
				}
				return instance;
			}

			/// <summary>
			/// Reads until the stream ends. The nested link is read with its own length prefix, so
			/// the link's reader stops at its own boundary and never consumes the fields that
			/// follow it.
			/// </summary>
			public static SMarker.SheetRevision Deserialize(Stream stream, SMarker.SheetRevision instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte >= 0)
					{
						switch (keyByte)
						{
						case 10:
							instance.uuid = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.project_revision_uuid = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							// A second field-3 entry is merged into the existing zenrovex_link rather
							// than replacing it. Strings present in the later entry overwrite
							// earlier ones, and those missing keep their earlier values.
							if (instance.zenrovex_link == null)
							{
								instance.zenrovex_link = SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream);
							}
							else
							{
								SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream, instance.zenrovex_link);
							}
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0u)
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
					else
					{
						break;
					}
				}
				return instance;
			}

			/// <summary>
			/// Bounded by a leading varint byte count. If a nested link's own prefix reaches past
			/// this outer limit and its read succeeds, Position ends beyond the limit, and the loop
			/// exits with InvalidOperationException.
			/// </summary>
			public static SMarker.SheetRevision DeserializeLengthDelimited(Stream stream, SMarker.SheetRevision instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte != -1)
						{
							switch (keyByte)
							{
							case 10:
								instance.uuid = ProtocolParser.ReadString(stream);
								continue;
							case 18:
								instance.project_revision_uuid = ProtocolParser.ReadString(stream);
								continue;
							case 26:
								if (instance.zenrovex_link == null)
								{
									instance.zenrovex_link = SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream);
								}
								else
								{
									SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream, instance.zenrovex_link);
								}
								continue;
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0u)
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
							}
						}
						else
						{
							throw new EndOfStreamException();
						}
					}
					else
					{
						break;
					}
				}
				if (stream.Position != limit)
				{
					throw new InvalidOperationException("Read past max limit");
				}
				return instance;
			}

			public static SMarker.SheetRevision DeserializeLength(Stream stream, int length, SMarker.SheetRevision instance)
			{
				// Bounded by a length the caller passes in, with no prefix. A length of 0 returns
				// instance unchanged, and a negative length throws InvalidOperationException.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte != -1)
						{
							switch (keyByte)
							{
							case 10:
								instance.uuid = ProtocolParser.ReadString(stream);
								continue;
							case 18:
								instance.project_revision_uuid = ProtocolParser.ReadString(stream);
								continue;
							case 26:
								if (instance.zenrovex_link == null)
								{
									instance.zenrovex_link = SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream);
								}
								else
								{
									SMarker.ZENROVEXLink.DeserializeLengthDelimited(stream, instance.zenrovex_link);
								}
								continue;
							default:
							{
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if (field == 0u)
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
							}
						}
						else
						{
							throw new EndOfStreamException();
						}
					}
					else
					{
						break;
					}
				}
				if (stream.Position != limit)
				{
					throw new InvalidOperationException("Read past max limit");
				}
				return instance;
			}

			public static void Serialize(Stream stream, SMarker.SheetRevision instance)
			{
				// The two strings are written only when non-null, each as UTF-8 bytes preceded by
				// their count. An empty string is still written.
				if (instance.uuid != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.uuid));
				}
				if (instance.project_revision_uuid != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.project_revision_uuid));
				}
				// A null zenrovex_link writes nothing and reads back as null. The link is buffered
				// first so its byte count can precede it.
				if (instance.zenrovex_link != null)
				{
					stream.WriteByte(26);
					using (MemoryStream memoryStream = new MemoryStream())
					{
						SMarker.ZENROVEXLink.Serialize(memoryStream, instance.zenrovex_link);
						// Length is the link's encoded size. GetBuffer can return a longer array,
						// so only length bytes are copied into the output.
						uint length = (uint)memoryStream.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(memoryStream.GetBuffer(), 0, (int)length);
					}
				}
			}

			/// <summary>
			/// Serializes into a fresh MemoryStream and returns a copy of exactly the bytes
			/// written.
			/// </summary>
			public static byte[] SerializeToBytes(SMarker.SheetRevision instance)
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					SMarker.SheetRevision.Serialize(memoryStream, instance);
					return memoryStream.ToArray();
				}
			}
		}

		public partial class Sheet
		{
			/// <summary>
			/// viewCenter, viewMarker, position3d and position3d_bind are plain fields while the
			/// rest are properties. Only fields can be passed by ref, as Snapshot does with links.
			/// </summary>
			public SMarker.Vector2 viewCenter;
			public SMarker.Vector2 viewMarker;
			public Vector3 position3d;
			public Vector3d position3d_bind;
			public string name { get; set; }
			public string number { get; set; }
			public int id { get; set; }
			public string guid { get; set; }
			public float viewScale { get; set; }
			public string portId { get; set; }
			public bool is3d { get; set; }
			public float aspect { get; set; }
			public string uuid { get; set; }
			public bool exist_bind { get; set; }
			public SMarker.SheetRevision revision { get; set; }
			/// <summary>
			/// Creates a new Sheet and hands it to the overload of the same read mode that takes an
			/// instance.
			/// </summary>
			public static SMarker.Sheet Deserialize(Stream stream)
			{
				SMarker.Sheet instance = new SMarker.Sheet();
				SMarker.Sheet.Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates a new Sheet and hands it to the length-prefixed overload that fills an
			/// instance.
			/// </summary>
			public static SMarker.Sheet DeserializeLengthDelimited(Stream stream)
			{
				SMarker.Sheet instance = new SMarker.Sheet();
				SMarker.Sheet.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates a new Sheet and hands it, with the caller's length, to the bounded overload
			/// that fills an instance.
			/// </summary>
			public static SMarker.Sheet DeserializeLength(Stream stream, int length)
			{
				SMarker.Sheet instance = new SMarker.Sheet();
				SMarker.Sheet.DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Wraps the array in a MemoryStream that is disposed once reading finishes, then
			/// returns the new Sheet.
			/// </summary>
			public static SMarker.Sheet Deserialize(byte[] buffer)
			{
				SMarker.Sheet instance = new SMarker.Sheet();
				using (MemoryStream stream = new MemoryStream(buffer))
				{
					SMarker.Sheet.Deserialize(stream, instance);
				}
				return instance;
			}

			/// <summary>
			/// Reads into the caller's Sheet rather than a new one and returns that same object.
			/// </summary>
			public static SMarker.Sheet Deserialize(byte[] buffer, SMarker.Sheet instance)
			{
				using (MemoryStream stream = new MemoryStream(buffer))
				{
					SMarker.Sheet.Deserialize(stream, instance);
				}
				return instance;
			}
		}
	}
}
