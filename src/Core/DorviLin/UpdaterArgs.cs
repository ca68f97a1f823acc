/*
 * Encodes the project job arguments and their answer as a protocol-buffer message. Write emits
 * fields 1 to 21 in number order, and ReadField sets a property for each field number it meets.
 * Integers go out as varints after widening through long, bools as 0 or 1, and names as a repeated
 * string field.
 */
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// Arguments and answer of the ShareGUI's project jobs for other apps (issue spreadsheet export,
    /// upload and sync for the viewer): the project (bucket, folder, shared_location_path), the
    /// issues (names: their ids; none = all), the output file (path), the project's name (cr_name)
    /// and, for an upload, the new cloud project's licence and kind (cr_*); for a sync, the revision
    /// (-1 newest), update_only and check_permission; answered with result/result_info and the
    /// project's licence (license_id, license_role).
    /// Fields: 1 bucket, 2 folder, 3 shared_location_path, 4 names, 5 path, 6 cr_name, 7 result, 8 result_info,
    /// 9 cr_lic_id, 10 cr_lic_name, 11 cr_lic_role, 12 cr_lic_region, 13 cr_lic_frozen, 14 cr_is_cloud,
    /// 15 cr_shared_location_path, 16 cr_is_full_scene, 17 update_only, 18 revision, 19 check_permission,
    /// 20 license_id, 21 license_role.
    /// </summary>
    public class UpdaterArgs : ProtoMessage<UpdaterArgs>
    {
        public string bucket { get; set; }
        public string folder { get; set; }
        public string shared_location_path { get; set; }
        /// <summary>
        /// Null and an empty list both write no field 4, so after a round trip an empty list reads
        /// back as null.
        /// </summary>
        public List<string> names { get; set; }
        public string path { get; set; }
        public string cr_name { get; set; }
        public int result { get; set; }
        public string result_info { get; set; }
        public int cr_lic_id { get; set; }
        public string cr_lic_name { get; set; }
        public int cr_lic_role { get; set; }
        public string cr_lic_region { get; set; }
        public bool cr_lic_frozen { get; set; }
        public bool cr_is_cloud { get; set; }
        public string cr_shared_location_path { get; set; }
        public bool cr_is_full_scene { get; set; }
        public bool update_only { get; set; }
        /// <summary>
        /// A message without field 18 reads as -1. Write always emits field 18, so messages built
        /// here carry their revision explicitly.
        /// </summary>
        public int revision { get; set; } = -1;
        public bool check_permission { get; set; }
        public int license_id { get; set; }
        public int license_role { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: bucket = ProtocolParser.ReadString(stream); return true;
                case 2: folder = ProtocolParser.ReadString(stream); return true;
                case 3: shared_location_path = ProtocolParser.ReadString(stream); return true;
                // Each occurrence of field 4 appends one name. The list is created on the first
                // name, so a message with names "a" and "b" reads back as ["a", "b"] in wire
                // order.
                case 4: (names = names ?? new List<string>()).Add(ProtocolParser.ReadString(stream)); return true;
                case 5: path = ProtocolParser.ReadString(stream); return true;
                case 6: cr_name = ProtocolParser.ReadString(stream); return true;
                case 7: result = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 8: result_info = ProtocolParser.ReadString(stream); return true;
                case 9: cr_lic_id = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 10: cr_lic_name = ProtocolParser.ReadString(stream); return true;
                case 11: cr_lic_role = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 12: cr_lic_region = ProtocolParser.ReadString(stream); return true;
                // Any nonzero varint reads as true, which matches the 1 that Write emits.
                case 13: cr_lic_frozen = ProtocolParser.ReadUInt64(stream) != 0; return true;
                case 14: cr_is_cloud = ProtocolParser.ReadUInt64(stream) != 0; return true;
                case 15: cr_shared_location_path = ProtocolParser.ReadString(stream); return true;
                case 16: cr_is_full_scene = ProtocolParser.ReadUInt64(stream) != 0; return true;
                case 17: update_only = ProtocolParser.ReadUInt64(stream) != 0; return true;
                // Casting the 64-bit value to int undoes the sign extension: the default -1 is
                // written as ten bytes of all-ones varint and read back as -1.
                case 18: revision = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 19: check_permission = ProtocolParser.ReadUInt64(stream) != 0; return true;
                case 20: license_id = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 21: license_role = (int)ProtocolParser.ReadUInt64(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, bucket);
            WriteString(stream, 2, folder);
            WriteString(stream, 3, shared_location_path);
            // One field-4 record is written per name, so the receiver's order matches the list.
            if (names != null)
                foreach (var name in names)
                    WriteString(stream, 4, name);
            WriteString(stream, 5, path);
            WriteString(stream, 6, cr_name);
            // Widening through long sign-extends a negative int, so the cast back to int on read
            // restores it exactly.
            WriteVarint(stream, 7, (ulong)(long)result);
            WriteString(stream, 8, result_info);
            WriteVarint(stream, 9, (ulong)(long)cr_lic_id);
            WriteString(stream, 10, cr_lic_name);
            WriteVarint(stream, 11, (ulong)(long)cr_lic_role);
            WriteString(stream, 12, cr_lic_region);
            WriteVarint(stream, 13, cr_lic_frozen ? 1UL : 0UL);
            WriteVarint(stream, 14, cr_is_cloud ? 1UL : 0UL);
            WriteString(stream, 15, cr_shared_location_path);
            WriteVarint(stream, 16, cr_is_full_scene ? 1UL : 0UL);
            WriteVarint(stream, 17, update_only ? 1UL : 0UL);
            WriteVarint(stream, 18, (ulong)(long)revision);
            WriteVarint(stream, 19, check_permission ? 1UL : 0UL);
            WriteVarint(stream, 20, (ulong)(long)license_id);
            WriteVarint(stream, 21, (ulong)(long)license_role);
        }
    }
}
