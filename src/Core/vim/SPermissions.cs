// The rights of the signed-in account in a project: one SPermission (author, assignee, any user) per
// Permissions operation, as the server sends them (SMarker.PermissionsFromJson) and the marker cache keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>The operations of a project whose rights the server sends, in the order of SPermissions.ops.</summary>
    public enum Permissions
    {
        /// <summary>
        /// Values run without gaps from 0, so each one can serve as a position in SPermissions.ops.
        /// </summary>
        CreateMarker = 0,
        CreateTag = 1,
        CreateComment = 2,
        DeleteMarker = 3,
        ChangeReporter = 4,
        ChangeTitle = 5,
        ChangeStatus = 6,
        ChangePriority = 7,
        ChangeAssigned = 8,
        ChangeWatchers = 9,
        WatchMarker = 10,
        ChangeVisibility = 11,
        ChangeTags = 12,
        ChangeDeadline = 13,
        ChangeMarkup = 14,
        CloseIssue = 15,
        Edit3d = 16,
        Append3d = 17,
        Edit2d = 18,
        Append2d = 19,
        ChangeVideotrack = 20,
        ChangeViewpoints = 21,
        ViewPublicIssue = 22,
        ManageProjectRights = 23,
        RevertProjectToOlderRevision = 24,
        ChangeProjectOwner = 25,
        CreateProject = 26,
        DeleteProject = 27,
        InviteNewLicenseMember = 28,
        ChangeGuest = 29,
        ChangeCollaborator = 30,
        ChangeContentCreator = 31,
        ChangeAdministrate = 32,
        ChangeSuperAdministrate = 33,
        ChangeMetadata = 34,
        ControlSyncVimed = 35,
        ArchiveProject = 36,
        ManageIssueTagsAcrossProject = 37,
        ChangeCamera = 38,
        ChangeSelections = 39,
        ChangeSectioncuts = 40,
        ChangeClash = 41,
        ChangeVisibilitySelection = 42,
        ChangePhaseSelection = 43,
        ChangeColorSelection = 44,
        ChangeSheet = 45,
        ManageIssueFilterSet = 46,
        ManageExportSheetsToPdf = 47,
        ManageExportProjectToExe = 48,
        ChangeInternalProperties = 49,
        EditIssueStampColor = 50,
        EditIssueStampAbbr = 51,
        EditIssueStampScale = 52,
        ManageIssuePreset = 53,
        AttachProjectToProcore = 54,
        AttachIssueToProcore = 55,
        DetachIssueFromProcore = 56,
        DetachProjectFromProcore = 57,
        EditIssuePin = 58,
        ChangeProjectConnectionToProcore = 59,
        AttachProjectToBox = 60,
        DetachProjectFromBox = 61,
        ChangeConnectedShortcutsToExternalService = 62,
        AttachZENROVEXLink = 63,
        DetachZENROVEXLink = 64,
        AttachProjectToForge = 65,
        DetachProjectFromForge = 66,
        /// <summary>
        /// Count is one past DetachProjectFromForge, the number of operations listed above, not an
        /// operation itself.
        /// </summary>
        Count = 67,
    }

    public partial class SPermission
    {
        /// <summary>
        /// The three flags answer for the issue's author, its assignee and any other user; IsEnable
        /// picks one of them by role.
        /// </summary>
        public bool author { get; set; }
        public bool assigned { get; set; }
        public bool user { get; set; }

        /// <summary>
        /// Each of these static overloads makes a fresh SPermission and passes it to the matching
        /// instance overload, which in turn calls read.
        /// </summary>
        public static SPermission Deserialize(Stream stream)
        {
            var instance = new SPermission();
            Deserialize(stream, instance);
            return instance;
        }

        public static SPermission DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SPermission();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SPermission DeserializeLength(Stream stream, int length)
        {
            var instance = new SPermission();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SPermission Deserialize(byte[] buffer)
        {
            var instance = new SPermission();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SPermission Deserialize(byte[] buffer, SPermission instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SPermission Deserialize(Stream stream, SPermission instance)
        {
            return read(stream, -1, instance);
        }

        public static SPermission DeserializeLengthDelimited(Stream stream, SPermission instance)
        {
            // The varint prefix is the byte count of the message that follows, turned into an
            // absolute end position: if Position is 10 after the prefix and the prefix is 6, limit
            // is 16.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SPermission DeserializeLength(Stream stream, int length, SPermission instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SPermission read(Stream stream, long limit, SPermission instance)
        {
            var br = new BinaryReader(stream);
            // Because limit < 0 is tested first, an unbounded read never consults Position; a
            // bounded read needs a stream that reports it.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream between fields is a normal finish only for an unbounded read;
                // inside a length-limited message it means the data was cut short.
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                // The byte already read is passed in so ReadKey can finish the key varint and
                // split it into field number and wire type.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        instance.author = ProtocolParser.ReadBool(stream);
                        continue;
                    case 2:
                        instance.assigned = ProtocolParser.ReadBool(stream);
                        continue;
                    case 3:
                        instance.user = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Field number 0 is not valid in protocol buffers, so it signals corrupt
                        // data rather than an unknown field; any other unknown field is skipped by
                        // wire type, so records with extra fields still read.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A field whose value ran past the limit leaves Position beyond it; this check turns
            // that into an error instead of silently reading into the next message.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SPermission instance)
        {
            var bw = new BinaryWriter(stream);
            // 8 is the key of field 1 as a varint (1 << 3 | 0); 16 and 24 are fields 2 and 3 in
            // the same way. All three flags are written even when false.
            ProtocolParser.WriteUInt32(stream, 8);
            ProtocolParser.WriteBool(stream, instance.author);
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteBool(stream, instance.assigned);
            ProtocolParser.WriteUInt32(stream, 24);
            ProtocolParser.WriteBool(stream, instance.user);
        }

        public static byte[] SerializeToBytes(SPermission instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SPermissions
    {
        public string email { get; set; }
        public List<SPermission> ops { get; set; }

        /// <summary>The role the current account (email) has towards an issue.</summary>
        public Marker.PermissionRole Role(SMarker sm)
        {
            // A null issue or an account with no email is always treated as User. The author is
            // checked before the assignee, so someone who both wrote and is assigned the issue is
            // Author; both comparisons ignore case.
            if (sm != null && !string.IsNullOrEmpty(email))
            {
                if (string.Equals(sm.author, email, StringComparison.InvariantCultureIgnoreCase)) return Marker.PermissionRole.Author;
                if (string.Equals(sm.assigned, email, StringComparison.InvariantCultureIgnoreCase)) return Marker.PermissionRole.Assigned;
            }
            return Marker.PermissionRole.User;
        }

        /// <summary>Whether the role may do op; an operation the list does not hold is refused.</summary>
        public bool IsEnable(Marker.PermissionRole role, Marker.OP op)
        {
            int i = (int)op;
            // The integer value of op is the index into ops, so ops must be in operation order; a
            // null or short list, an out-of-range op or a null entry all give false, e.g. with 10
            // entries op 12 is refused.
            if (ops == null || i < 0 || i >= ops.Count || ops[i] == null)
                return false;
            SPermission p = ops[i];
            // Any role other than Author and Assigned falls to the user flag.
            switch (role)
            {
                case Marker.PermissionRole.Author: return p.author;
                case Marker.PermissionRole.Assigned: return p.assigned;
                default: return p.user;
            }
        }

        public static SPermissions Deserialize(Stream stream)
        {
            var instance = new SPermissions();
            Deserialize(stream, instance);
            return instance;
        }

        public static SPermissions DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SPermissions();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SPermissions DeserializeLength(Stream stream, int length)
        {
            var instance = new SPermissions();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SPermissions Deserialize(byte[] buffer)
        {
            var instance = new SPermissions();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SPermissions Deserialize(byte[] buffer, SPermissions instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SPermissions Deserialize(Stream stream, SPermissions instance)
        {
            return read(stream, -1, instance);
        }

        public static SPermissions DeserializeLengthDelimited(Stream stream, SPermissions instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SPermissions DeserializeLength(Stream stream, int length, SPermissions instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SPermissions read(Stream stream, long limit, SPermissions instance)
        {
            var br = new BinaryReader(stream);
            // ops is created before reading, so after any read it is non-null even if no field 2
            // came; reading into an instance that already has entries appends to them rather than
            // replacing them.
            if (instance.ops == null)
                instance.ops = new List<SPermission>();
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
                        instance.email = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        // Entries are appended in the order received, and that order is what ties
                        // each entry to its operation index in IsEnable.
                        instance.ops.Add(SPermission.DeserializeLengthDelimited(stream));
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
        public static void Serialize(Stream stream, SPermissions instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.email != null)
            {
                // 10 is field 1 with the length-delimited wire type (1 << 3 | 2); WriteBytes puts
                // the byte count before the UTF-8 text.
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.email));
            }
            if (instance.ops != null)
                foreach (var item in instance.ops)
                {
                    // 18 is field 2, length-delimited. Each SPermission is first written to a
                    // scratch stream so its length is known before the prefix is written.
                    ProtocolParser.WriteUInt32(stream, 18);
                    using (var ms = new MemoryStream())
                    {
                        SPermission.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        // GetBuffer returns the stream's whole internal array, which can be longer
                        // than the data, so only the first Length bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        public static byte[] SerializeToBytes(SPermissions instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
