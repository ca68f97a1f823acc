// Records the issue cache keeps per project: the team, the tags, the cache id, the cloud sync point, and
// the last access of each project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SProjectTeamUser
    {
        /// <summary>
        /// Field numbers 1 to 9 follow the order of these properties: the three ints and two bools
        /// are varints, the four strings length-delimited.
        /// </summary>
        public int id { get; set; }
        public int member_id { get; set; }
        public string email { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string avatar { get; set; }
        public int accesslevel { get; set; }
        public bool invited { get; set; }
        public bool suspended { get; set; }

        /// <summary>
        /// Convenience overloads: each makes a fresh user and delegates to the overload that fills
        /// a given instance.
        /// </summary>
        public static SProjectTeamUser Deserialize(Stream stream)
        {
            var instance = new SProjectTeamUser();
            Deserialize(stream, instance);
            return instance;
        }

        public static SProjectTeamUser DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectTeamUser();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SProjectTeamUser DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectTeamUser();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole buffer is read as one message with no length prefix; the MemoryStream is
        /// disposed when reading ends.
        /// </summary>
        public static SProjectTeamUser Deserialize(byte[] buffer)
        {
            var instance = new SProjectTeamUser();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance rather than a new one, so properties the buffer doesn't
        /// contain keep their earlier values.
        /// </summary>
        public static SProjectTeamUser Deserialize(byte[] buffer, SProjectTeamUser instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SProjectTeamUser Deserialize(Stream stream, SProjectTeamUser instance)
        {
            // Unbounded read: everything up to the end of the stream is taken as fields of this
            // one user, so the record must be last in the stream.
            return read(stream, -1, instance);
        }

        public static SProjectTeamUser DeserializeLengthDelimited(Stream stream, SProjectTeamUser instance)
        {
            // The varint prefix gives the record's byte count; limit becomes the absolute position
            // where this user ends.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SProjectTeamUser DeserializeLength(Stream stream, int length, SProjectTeamUser instance)
        {
            // The caller supplies the byte count, so no prefix is read; a length of 0 reads
            // nothing and returns the instance unchanged.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SProjectTeamUser read(Stream stream, long limit, SProjectTeamUser instance)
        {
            var br = new BinaryReader(stream);
            // Fields may come in any order and may repeat; for these single-valued fields the last
            // occurrence wins.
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
                        // The varint is read as 64 bits and cast to int, which undoes the sign
                        // extension done on write: -1 goes out as 18446744073709551615 and the
                        // cast gives -1 back.
                        instance.id = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 2:
                        instance.member_id = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 3:
                        // Strings are UTF-8 with a length prefix; a string that was never sent
                        // stays null.
                        instance.email = ProtocolParser.ReadString(stream);
                        continue;
                    case 4:
                        instance.firstname = ProtocolParser.ReadString(stream);
                        continue;
                    case 5:
                        instance.lastname = ProtocolParser.ReadString(stream);
                        continue;
                    case 6:
                        instance.avatar = ProtocolParser.ReadString(stream);
                        continue;
                    case 7:
                        instance.accesslevel = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 8:
                        instance.invited = ProtocolParser.ReadBool(stream);
                        continue;
                    case 9:
                        instance.suspended = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Zero can't be a field number; any other unknown number, such as a field
                        // 10 from a newer sender, is skipped by its wire type.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Catches a field that overran the end of the user record.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SProjectTeamUser instance)
        {
            var bw = new BinaryWriter(stream);
            // Keys 8 and 16 are fields 1 and 2 as varints; id and member_id are always written,
            // even when 0.
            ProtocolParser.WriteUInt32(stream, 8);
            // A negative id becomes a large unsigned value and takes ten varint bytes; the (int)
            // cast on read restores it.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.member_id);
            // Key 26 is field 3 length-delimited (3 << 3 | 2); 34, 42 and 50 are fields 4, 5 and
            // 6. Only a null string is left out, and it reads back as null.
            if (instance.email != null)
            {
                ProtocolParser.WriteUInt32(stream, 26);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.email));
            }
            if (instance.firstname != null)
            {
                ProtocolParser.WriteUInt32(stream, 34);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.firstname));
            }
            if (instance.lastname != null)
            {
                ProtocolParser.WriteUInt32(stream, 42);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.lastname));
            }
            if (instance.avatar != null)
            {
                ProtocolParser.WriteUInt32(stream, 50);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.avatar));
            }
            // 56 is field 7 as a varint; 64 and 72 are fields 8 and 9 carrying the bools, written
            // whether true or false.
            ProtocolParser.WriteUInt32(stream, 56);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.accesslevel);
            ProtocolParser.WriteUInt32(stream, 64);
            ProtocolParser.WriteBool(stream, instance.invited);
            ProtocolParser.WriteUInt32(stream, 72);
            ProtocolParser.WriteBool(stream, instance.suspended);
        }

        /// <summary>
        /// ToArray copies just the written bytes, so the result is the message alone with no length
        /// prefix.
        /// </summary>
        public static byte[] SerializeToBytes(SProjectTeamUser instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SProjectTeam
    {
        /// <summary>
        /// The team's only field: every member is one field-1 record.
        /// </summary>
        public List<SProjectTeamUser> users { get; set; }

        /// <summary>
        /// Fresh instance per call; all read paths of the team end in the one read routine below.
        /// </summary>
        public static SProjectTeam Deserialize(Stream stream)
        {
            var instance = new SProjectTeam();
            Deserialize(stream, instance);
            return instance;
        }

        public static SProjectTeam DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectTeam();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SProjectTeam DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectTeam();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SProjectTeam Deserialize(byte[] buffer)
        {
            var instance = new SProjectTeam();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading into an existing team keeps its users and adds the buffer's users after them.
        /// </summary>
        public static SProjectTeam Deserialize(byte[] buffer, SProjectTeam instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SProjectTeam Deserialize(Stream stream, SProjectTeam instance)
        {
            return read(stream, -1, instance);
        }

        public static SProjectTeam DeserializeLengthDelimited(Stream stream, SProjectTeam instance)
        {
            // The prefix is the byte count of the whole team message, users included.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SProjectTeam DeserializeLength(Stream stream, int length, SProjectTeam instance)
        {
            // Used when the byte count is known from outside the message; Position plus length
            // marks where the team ends.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SProjectTeam read(Stream stream, long limit, SProjectTeam instance)
        {
            var br = new BinaryReader(stream);
            // users is never left null after a read; incoming users are appended after any already
            // held, with no check for duplicates.
            if (instance.users == null)
                instance.users = new List<SProjectTeamUser>();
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
                        // Each user is length-delimited, so the nested read stops at the user's
                        // own limit and this loop resumes at the next key.
                        instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SProjectTeam instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.users != null)
                foreach (var item in instance.users)
                {
                    // Key 10 is field 1, length-delimited; each user goes to a scratch stream
                    // first because its byte count must precede its bytes. A null entry in users
                    // throws inside SProjectTeamUser.Serialize when it reads id.
                    ProtocolParser.WriteUInt32(stream, 10);
                    using (var ms = new MemoryStream())
                    {
                        SProjectTeamUser.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        // Only Length bytes are copied, since the array from GetBuffer may have
                        // spare capacity beyond the data.
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        public static byte[] SerializeToBytes(SProjectTeam instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SProjectTag
    {
        /// <summary>
        /// tags and added_tags are separate repeated string fields, 1 and 2, and every string is
        /// its own record.
        /// </summary>
        public List<string> tags { get; set; }
        public List<string> added_tags { get; set; }

        public static SProjectTag Deserialize(Stream stream)
        {
            var instance = new SProjectTag();
            Deserialize(stream, instance);
            return instance;
        }

        public static SProjectTag DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectTag();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SProjectTag DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectTag();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SProjectTag Deserialize(byte[] buffer)
        {
            var instance = new SProjectTag();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance: both lists keep their items and the buffer's strings are
        /// added after them.
        /// </summary>
        public static SProjectTag Deserialize(byte[] buffer, SProjectTag instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SProjectTag Deserialize(Stream stream, SProjectTag instance)
        {
            return read(stream, -1, instance);
        }

        public static SProjectTag DeserializeLengthDelimited(Stream stream, SProjectTag instance)
        {
            // A prefix of 0 gives a tag set with both lists empty, not null, since read creates
            // them before looking at any field.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SProjectTag DeserializeLength(Stream stream, int length, SProjectTag instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SProjectTag read(Stream stream, long limit, SProjectTag instance)
        {
            var br = new BinaryReader(stream);
            // Both lists are created up front, so after a read each is non-null even when empty,
            // and reading into an existing instance appends.
            if (instance.tags == null)
                instance.tags = new List<string>();
            if (instance.added_tags == null)
                instance.added_tags = new List<string>();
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
                        // Each occurrence of field 1 adds one string, so wire order is list order
                        // and duplicates are kept.
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 2:
                        instance.added_tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SProjectTag instance)
        {
            var bw = new BinaryWriter(stream);
            // All tags are written before any added_tags; on read the two lists are filled
            // separately, so the order between them does not matter.
            if (instance.tags != null)
                foreach (var item in instance.tags)
                {
                    ProtocolParser.WriteUInt32(stream, 10);
                    // Encoding.UTF8.GetBytes throws ArgumentNullException on a null string, so
                    // list items must be non-null.
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(item));
                }
            if (instance.added_tags != null)
                foreach (var item in instance.added_tags)
                {
                    ProtocolParser.WriteUInt32(stream, 18);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(item));
                }
        }

        public static byte[] SerializeToBytes(SProjectTag instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SProjectReference
    {
        /// <summary>
        /// Two optional strings, fields 1 and 2; this message is nested as field 1 of
        /// SProjectLastAccess.
        /// </summary>
        public string bucketName { get; set; }
        public string filePath { get; set; }

        public static SProjectReference Deserialize(Stream stream)
        {
            var instance = new SProjectReference();
            Deserialize(stream, instance);
            return instance;
        }

        public static SProjectReference DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectReference();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SProjectReference DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectReference();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SProjectReference Deserialize(byte[] buffer)
        {
            var instance = new SProjectReference();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SProjectReference Deserialize(byte[] buffer, SProjectReference instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SProjectReference Deserialize(Stream stream, SProjectReference instance)
        {
            return read(stream, -1, instance);
        }

        public static SProjectReference DeserializeLengthDelimited(Stream stream, SProjectReference instance)
        {
            // A reference nested in SProjectLastAccess comes through this path, starting just
            // after the key of that outer field 1.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SProjectReference DeserializeLength(Stream stream, int length, SProjectReference instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SProjectReference read(Stream stream, long limit, SProjectReference instance)
        {
            var br = new BinaryReader(stream);
            // No list to prepare: both fields are plain strings that stay null when absent.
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
                        // A repeated field 1 replaces the earlier string; the last one read wins.
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SProjectReference instance)
        {
            var bw = new BinaryWriter(stream);
            // Only non-null strings are written, so a reference with both null serializes to zero
            // bytes and reads back with both null.
            if (instance.bucketName != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.bucketName));
            }
            if (instance.filePath != null)
            {
                ProtocolParser.WriteUInt32(stream, 18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.filePath));
            }
        }

        public static byte[] SerializeToBytes(SProjectReference instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SProjectLastAccess
    {
        /// <summary>
        /// projectReference is nested as field 1; lastAccess is field 2, stored as DateTime ticks.
        /// </summary>
        public SProjectReference projectReference { get; set; }
        public DateTime lastAccess { get; set; }

        public static SProjectLastAccess Deserialize(Stream stream)
        {
            var instance = new SProjectLastAccess();
            Deserialize(stream, instance);
            return instance;
        }

        public static SProjectLastAccess DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectLastAccess();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SProjectLastAccess DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectLastAccess();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SProjectLastAccess Deserialize(byte[] buffer)
        {
            var instance = new SProjectLastAccess();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SProjectLastAccess Deserialize(byte[] buffer, SProjectLastAccess instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SProjectLastAccess Deserialize(Stream stream, SProjectLastAccess instance)
        {
            return read(stream, -1, instance);
        }

        public static SProjectLastAccess DeserializeLengthDelimited(Stream stream, SProjectLastAccess instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The prefix covers the whole entry, nested reference included, so the reference's own
            // limit must fall inside this one.
            return read(stream, stream.Position + limit, instance);
        }

        public static SProjectLastAccess DeserializeLength(Stream stream, int length, SProjectLastAccess instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SProjectLastAccess read(Stream stream, long limit, SProjectLastAccess instance)
        {
            var br = new BinaryReader(stream);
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
                        // The nested reference is read up to its own length prefix; a second field
                        // 1 replaces the first rather than merging into it.
                        instance.projectReference = SProjectReference.DeserializeLengthDelimited(stream);
                        continue;
                    case 2:
                        // new DateTime(ticks) gives Kind Unspecified, so a UTC or local value
                        // comes back without its Kind; a tick count beyond DateTime.MaxValue
                        // throws ArgumentOutOfRangeException.
                        instance.lastAccess = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SProjectLastAccess instance)
        {
            var bw = new BinaryWriter(stream);
            // A null reference is left out, and the reader then leaves projectReference null.
            if (instance.projectReference != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                using (var ms = new MemoryStream())
                {
                    // The reference is written to a scratch stream so its byte count can be
                    // written first, as the prefix.
                    SProjectReference.Serialize(ms, instance.projectReference);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            // 16 is field 2 as a varint; lastAccess is always written, so a default DateTime goes
            // out as 0 ticks, a single zero byte.
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.lastAccess.Ticks);
        }

        public static byte[] SerializeToBytes(SProjectLastAccess instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SProjectsLastAccess
    {
        /// <summary>
        /// One entry per project; every entry is a field-1 record holding an SProjectLastAccess.
        /// </summary>
        public List<SProjectLastAccess> list { get; set; }

        public static SProjectsLastAccess Deserialize(Stream stream)
        {
            var instance = new SProjectsLastAccess();
            Deserialize(stream, instance);
            return instance;
        }

        public static SProjectsLastAccess DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectsLastAccess();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SProjectsLastAccess DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectsLastAccess();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SProjectsLastAccess Deserialize(byte[] buffer)
        {
            var instance = new SProjectsLastAccess();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SProjectsLastAccess Deserialize(byte[] buffer, SProjectsLastAccess instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SProjectsLastAccess Deserialize(Stream stream, SProjectsLastAccess instance)
        {
            return read(stream, -1, instance);
        }

        public static SProjectsLastAccess DeserializeLengthDelimited(Stream stream, SProjectsLastAccess instance)
        {
            // Reading through this path sets three nested limits at once: the list's, each entry's
            // and each entry's reference.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SProjectsLastAccess DeserializeLength(Stream stream, int length, SProjectsLastAccess instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SProjectsLastAccess read(Stream stream, long limit, SProjectsLastAccess instance)
        {
            var br = new BinaryReader(stream);
            // list is non-null after any read; existing entries are kept and new ones appended,
            // with no check for a project already listed.
            if (instance.list == null)
                instance.list = new List<SProjectLastAccess>();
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
                        // Entries keep wire order, so the list reads back in the order it was
                        // written.
                        instance.list.Add(SProjectLastAccess.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SProjectsLastAccess instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.list != null)
                foreach (var item in instance.list)
                {
                    ProtocolParser.WriteUInt32(stream, 10);
                    using (var ms = new MemoryStream())
                    {
                        // Entries are written in list order; a null entry throws inside
                        // SProjectLastAccess.Serialize when it reads projectReference.
                        SProjectLastAccess.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        public static byte[] SerializeToBytes(SProjectsLastAccess instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SMarkerCacheId
    {
        /// <summary>
        /// guid is the string that is serialized; GUID is a parsed copy that read and Serialize
        /// never touch, so the two agree only after update_guid or update_GUID.
        /// </summary>
        public string guid { get; set; }
        public Guid GUID;

        /// <summary>
        /// Call before serializing when GUID was set: Guid.Empty gives null, so no field is
        /// written; any other value is stored in ToString's default hyphenated form.
        /// </summary>
        public void update_guid() { guid = GUID != Guid.Empty ? GUID.ToString() : null; }

        /// <summary>
        /// Call after reading: a null, empty or unparsable string gives Guid.Empty instead of
        /// throwing.
        /// </summary>
        public void update_GUID()
        {
            Guid g;
            GUID = !string.IsNullOrEmpty(guid) && Guid.TryParse(guid, out g) ? g : Guid.Empty;
        }

        public static SMarkerCacheId Deserialize(Stream stream)
        {
            var instance = new SMarkerCacheId();
            Deserialize(stream, instance);
            return instance;
        }

        public static SMarkerCacheId DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SMarkerCacheId();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SMarkerCacheId DeserializeLength(Stream stream, int length)
        {
            var instance = new SMarkerCacheId();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SMarkerCacheId Deserialize(byte[] buffer)
        {
            var instance = new SMarkerCacheId();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SMarkerCacheId Deserialize(byte[] buffer, SMarkerCacheId instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SMarkerCacheId Deserialize(Stream stream, SMarkerCacheId instance)
        {
            return read(stream, -1, instance);
        }

        public static SMarkerCacheId DeserializeLengthDelimited(Stream stream, SMarkerCacheId instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SMarkerCacheId DeserializeLength(Stream stream, int length, SMarkerCacheId instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SMarkerCacheId read(Stream stream, long limit, SMarkerCacheId instance)
        {
            var br = new BinaryReader(stream);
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
                        // Only the string is filled; GUID keeps whatever it held until update_GUID
                        // runs.
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SMarkerCacheId instance)
        {
            var bw = new BinaryWriter(stream);
            // A null guid writes nothing, so an id never set serializes to an empty byte array.
            if (instance.guid != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
            }
        }

        public static byte[] SerializeToBytes(SMarkerCacheId instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SMarkerCloudSync
    {
        /// <summary>
        /// synchronized is field 1, kept as the string received; version is field 2.
        /// </summary>
        public string synchronized { get; set; }
        public Version version { get; set; }
        /// <summary>Ver45: the server sends the comments changed since synchronized with the issues.</summary>
        public enum Version { Ver0 = 0, Ver45 = 45 }

        public static SMarkerCloudSync Deserialize(Stream stream)
        {
            var instance = new SMarkerCloudSync();
            Deserialize(stream, instance);
            return instance;
        }

        public static SMarkerCloudSync DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SMarkerCloudSync();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SMarkerCloudSync DeserializeLength(Stream stream, int length)
        {
            var instance = new SMarkerCloudSync();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SMarkerCloudSync Deserialize(byte[] buffer)
        {
            var instance = new SMarkerCloudSync();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SMarkerCloudSync Deserialize(byte[] buffer, SMarkerCloudSync instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SMarkerCloudSync Deserialize(Stream stream, SMarkerCloudSync instance)
        {
            return read(stream, -1, instance);
        }

        public static SMarkerCloudSync DeserializeLengthDelimited(Stream stream, SMarkerCloudSync instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // The prefix is the byte count of the sync record; a prefix of 0 leaves synchronized
            // null and version Ver0.
            return read(stream, stream.Position + limit, instance);
        }

        public static SMarkerCloudSync DeserializeLength(Stream stream, int length, SMarkerCloudSync instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SMarkerCloudSync read(Stream stream, long limit, SMarkerCloudSync instance)
        {
            var br = new BinaryReader(stream);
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
                        instance.synchronized = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        // The number is cast to Version without a check, so values other than 0
                        // and 45 are kept as bare numbers; an absent field leaves Ver0.
                        instance.version = (Version)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SMarkerCloudSync instance)
        {
            var bw = new BinaryWriter(stream);
            // A null synchronized is left out and reads back as null.
            if (instance.synchronized != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.synchronized));
            }
            // 16 is field 2 as a varint; version is always written, so Ver0 goes out as 0 rather
            // than being left out.
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
        }

        /// <summary>
        /// The same bytes Serialize writes, as a standalone array with no length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(SMarkerCloudSync instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
