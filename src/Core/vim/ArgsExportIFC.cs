// What the IFC exporter (001) is asked to export: the project, the IFC file and schema, the visibility
// to keep, and which issues (domain, users, dates) go along.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class ArgsExportIFC
    {
        public string project_path { get; set; }
        public string ifc_path { get; set; }
        public int ifc_type { get; set; }
        public VisGroup visibilityRoot { get; set; }
        public string domain { get; set; }
        public List<string> users { get; set; }
        public int date_by { get; set; }
        public int timeoutSec { get; set; }
        /// <summary>
        /// A value of 0 means no lower date bound; minDate maps it to null and back.
        /// </summary>
        public long min_date_ticks { get; set; }
        public long max_date_ticks { get; set; }
        /// <summary>The IFC exporter's answer (001): 0, or -3 with the error's message.</summary>
        public int res { get; set; }
        public string error_message { get; set; }
        /// <summary>
        /// IFC is an alias of IFC4, so both stand for 1 in ifc_type.
        /// </summary>
        public enum IFCType { IFC2x3 = 0, IFC4 = 1, IFC = IFC4, IFC4_xml = 2, kFederateXML = 3 }

        /// <summary>The issue dates the export keeps (by date_by); null for no bound. Carried as ticks, 0 for none.</summary>
        public DateTime? minDate { get { return min_date_ticks == 0 ? (DateTime?)null : new DateTime(min_date_ticks); } set { min_date_ticks = value.HasValue ? value.Value.Ticks : 0; } }
        /// <summary>
        /// Setting null stores 0 ticks, and 0 always reads back as null: for example, maxDate =
        /// null writes max_date_ticks = 0, and the getter then returns null.
        /// </summary>
        public DateTime? maxDate { get { return max_date_ticks == 0 ? (DateTime?)null : new DateTime(max_date_ticks); } set { max_date_ticks = value.HasValue ? value.Value.Ticks : 0; } }

        public static ArgsExportIFC Deserialize(Stream stream)
        {
            var instance = new ArgsExportIFC();
            // Reads fields until the stream ends, so the stream must hold this one message and
            // nothing after it.
            Deserialize(stream, instance);
            return instance;
        }

        public static ArgsExportIFC DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ArgsExportIFC();
            // The message is preceded by its byte length as a varint, so several messages can
            // follow one another in one stream.
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ArgsExportIFC DeserializeLength(Stream stream, int length)
        {
            var instance = new ArgsExportIFC();
            // The caller supplies the length here, in place of a prefix in the stream.
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ArgsExportIFC Deserialize(byte[] buffer)
        {
            var instance = new ArgsExportIFC();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields found in the buffer overwrite those of the given instance, but users are appended
        /// to any list it already holds, because read never clears that list.
        /// </summary>
        public static ArgsExportIFC Deserialize(byte[] buffer, ArgsExportIFC instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static ArgsExportIFC Deserialize(Stream stream, ArgsExportIFC instance)
        {
            return read(stream, -1, instance);
        }

        public static ArgsExportIFC DeserializeLengthDelimited(Stream stream, ArgsExportIFC instance)
        {
            // The limit counts from the position after the length prefix, so the stream must
            // report its Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static ArgsExportIFC DeserializeLength(Stream stream, int length, ArgsExportIFC instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static ArgsExportIFC read(Stream stream, long limit, ArgsExportIFC instance)
        {
            var br = new BinaryReader(stream);
            // Creating the list here lets field 6 add to it without a null check on every entry.
            if (instance.users == null)
                instance.users = new List<string>();
            while (limit < 0 || stream.Position < limit)
            {
                // Reading the key's first byte by hand tells a clean end of stream (-1) apart from
                // a truncated key; ReadKey then continues the varint from that byte.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    // A limited read that runs out of bytes before its limit is a truncated
                    // message.
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        instance.project_path = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        instance.ifc_path = ProtocolParser.ReadString(stream);
                        continue;
                    case 3:
                        // Varints are cast back with wrap-around, so negative ints written as
                        // sign-extended 64-bit values return intact: for example, -3 is written as
                        // 18446744073709551613 and read back as -3.
                        instance.ifc_type = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 4:
                        // The nested group is length-prefixed and reads only its own bytes.
                        instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
                        continue;
                    case 5:
                        instance.domain = ProtocolParser.ReadString(stream);
                        continue;
                    case 6:
                        // Each occurrence of field 6 adds one entry, keeping the order in which
                        // the entries were written.
                        instance.users.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 7:
                        instance.date_by = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 8:
                        instance.timeoutSec = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 9:
                        instance.min_date_ticks = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 10:
                        instance.max_date_ticks = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 11:
                        instance.res = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 12:
                        instance.error_message = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Field number 0 cannot occur in a valid protobuf key, so it signals a
                        // stream that is out of step.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped by their wire type, so a sender that adds
                        // fields does not break this reader.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A field that straddles the limit leaves the position past it, and the read fails
            // here rather than returning a partial message.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, ArgsExportIFC instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.project_path != null)
            {
                // Key 10 is field 1 shifted left by 3 with wire type 2 (length-delimited);
                // WriteBytes puts the byte count ahead of the UTF-8 text.
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.project_path));
            }
            if (instance.ifc_path != null)
            {
                ProtocolParser.WriteUInt32(stream, 18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.ifc_path));
            }
            // Key 24 is field 3 with wire type 0 (varint); it is written even when ifc_type is 0.
            ProtocolParser.WriteUInt32(stream, 24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.ifc_type);
            if (instance.visibilityRoot != null)
            {
                // Key 34 is field 4, length-delimited: the group is first written to a scratch
                // stream so that its length is known before the prefix.
                ProtocolParser.WriteUInt32(stream, 34);
                using (var ms = new MemoryStream())
                {
                    VisGroup.Serialize(ms, instance.visibilityRoot);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    // GetBuffer avoids a copy, but only its first Length bytes are valid, so only
                    // those are written.
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.domain != null)
            {
                ProtocolParser.WriteUInt32(stream, 42);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.domain));
            }
            if (instance.users != null)
                foreach (var item in instance.users)
                {
                    // Key 50 is field 6: each user gets its own key and length, and the entries
                    // are not packed.
                    ProtocolParser.WriteUInt32(stream, 50);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(item));
                }
            // Keys 56, 64, 72, 80 and 88 are fields 7 to 11 as varints; negative values go out
            // sign-extended to 10 bytes.
            ProtocolParser.WriteUInt32(stream, 56);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.date_by);
            ProtocolParser.WriteUInt32(stream, 64);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.timeoutSec);
            ProtocolParser.WriteUInt32(stream, 72);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.min_date_ticks);
            ProtocolParser.WriteUInt32(stream, 80);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.max_date_ticks);
            ProtocolParser.WriteUInt32(stream, 88);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
            if (instance.error_message != null)
            {
                // Key 98 is field 12, length-delimited.
                ProtocolParser.WriteUInt32(stream, 98);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.error_message));
            }
        }

        public static byte[] SerializeToBytes(ArgsExportIFC instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray returns exactly the bytes written, without the stream's unused capacity.
                return ms.ToArray();
            }
        }
    }
}
