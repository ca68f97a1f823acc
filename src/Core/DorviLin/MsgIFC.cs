using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// A moment in a message: its ticks (0 stands for none, like vim.ArgsExportIFC's dates) and
    /// kind, so a local time stays local on the other side.
    /// </summary>
    public struct SerializableDateTime
    {
        public long ticks;
        public DateTimeKind kind;

        public SerializableDateTime(DateTime value)
        {
            ticks = value.Ticks;
            kind = value.Kind;
        }

        public DateTime Value { get { return new DateTime(ticks, kind); } }

        public static implicit operator DateTime(SerializableDateTime d) { return d.Value; }
    }

    /// <summary>
    /// An IFC export job for the service (RevisionControl.ExportToIFC): which project (bucket,
    /// local storage, file), who exports it, and which issues go along (domain, date range by
    /// date_by, users), with the exporter's time limit, and the viewer's choices: the output path,
    /// the IFC type (vim.ArgsExportIFC.IFCType) and the scenes shown. Fields: 1 bucketName,
    /// 2 localStoragePath, 3 filePath, 4 authorName, 5 authorEMail, 6 domain, 7 minDate ticks,
    /// 8 minDate kind, 9 maxDate ticks, 10 maxDate kind, 11 Dateby, 12 users (repeated),
    /// 13 timeoutSec, 14 ifc_path, 15 ifc_type, 16 visibilityRoot.
    /// </summary>
    public class MsgIFC : ProtoMessage<MsgIFC>
    {
        public string bucketName { get; set; }
        public string localStoragePath { get; set; }
        public string filePath { get; set; }
        public string authorName { get; set; }
        public string authorEMail { get; set; }
        public string domain { get; set; }
        public SerializableDateTime? minDate { get; set; }
        public SerializableDateTime? maxDate { get; set; }
        public int Dateby { get; set; }
        public List<string> users { get; set; }
        public int timeoutSec { get; set; }
        public string ifc_path { get; set; }
        public int ifc_type { get; set; }
        public vim.VisGroup visibilityRoot { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: bucketName = ProtocolParser.ReadString(stream); return true;
                case 2: localStoragePath = ProtocolParser.ReadString(stream); return true;
                case 3: filePath = ProtocolParser.ReadString(stream); return true;
                case 4: authorName = ProtocolParser.ReadString(stream); return true;
                case 5: authorEMail = ProtocolParser.ReadString(stream); return true;
                case 6: domain = ProtocolParser.ReadString(stream); return true;
                case 7: minDate = new SerializableDateTime { ticks = (long)ProtocolParser.ReadUInt64(stream), kind = minDate.HasValue ? minDate.Value.kind : DateTimeKind.Unspecified }; return true;
                case 8: minDate = new SerializableDateTime { ticks = minDate.HasValue ? minDate.Value.ticks : 0, kind = (DateTimeKind)ProtocolParser.ReadUInt64(stream) }; return true;
                case 9: maxDate = new SerializableDateTime { ticks = (long)ProtocolParser.ReadUInt64(stream), kind = maxDate.HasValue ? maxDate.Value.kind : DateTimeKind.Unspecified }; return true;
                case 10: maxDate = new SerializableDateTime { ticks = maxDate.HasValue ? maxDate.Value.ticks : 0, kind = (DateTimeKind)ProtocolParser.ReadUInt64(stream) }; return true;
                case 11: Dateby = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 12: (users ?? (users = new List<string>())).Add(ProtocolParser.ReadString(stream)); return true;
                case 13: timeoutSec = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 14: ifc_path = ProtocolParser.ReadString(stream); return true;
                case 15: ifc_type = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 16: visibilityRoot = vim.VisGroup.DeserializeLengthDelimited(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, bucketName);
            WriteString(stream, 2, localStoragePath);
            WriteString(stream, 3, filePath);
            WriteString(stream, 4, authorName);
            WriteString(stream, 5, authorEMail);
            WriteString(stream, 6, domain);
            if (minDate.HasValue)
            {
                WriteVarint(stream, 7, (ulong)minDate.Value.ticks);
                WriteVarint(stream, 8, (ulong)minDate.Value.kind);
            }
            if (maxDate.HasValue)
            {
                WriteVarint(stream, 9, (ulong)maxDate.Value.ticks);
                WriteVarint(stream, 10, (ulong)maxDate.Value.kind);
            }
            WriteVarint(stream, 11, (ulong)(long)Dateby);
            if (users != null)
                foreach (var u in users) WriteString(stream, 12, u ?? "");
            WriteVarint(stream, 13, (ulong)(long)timeoutSec);
            WriteString(stream, 14, ifc_path);
            WriteVarint(stream, 15, (ulong)(long)ifc_type);
            WriteBytes(stream, 16, visibilityRoot == null ? null : vim.VisGroup.SerializeToBytes(visibilityRoot));
        }
    }
}
