using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// State a viewer posts to the other apps (message type 0): its window and the project it has
    /// open. Fields: 1 code, 2 hwnd, 3 projectRef, 4 projectTitle, 5 projectPositioning.
    /// </summary>
    public class MsgViewer : ProtoMessage<MsgViewer>
    {
        public enum Code
        {
            SetHwnd = 0,
            CurProjectOpen = 1,
            CurProjectClose = 2,
        }

        public Code code { get; set; }
        public ulong hwnd { get; set; }
        public ProjectRef projectRef { get; set; }
        public string projectTitle { get; set; }
        public int projectPositioning { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: code = (Code)ProtocolParser.ReadUInt64(stream); return true;
                case 2: hwnd = ProtocolParser.ReadUInt64(stream); return true;
                case 3: projectRef = ProjectRef.DeserializeLengthDelimited(stream); return true;
                case 4: projectTitle = ProtocolParser.ReadString(stream); return true;
                case 5: projectPositioning = (int)ProtocolParser.ReadUInt64(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteVarint(stream, 1, (ulong)code);
            WriteVarint(stream, 2, hwnd);
            WriteBytes(stream, 3, projectRef == null ? null : ProjectRef.SerializeToBytes(projectRef));
            WriteString(stream, 4, projectTitle);
            WriteVarint(stream, 5, (ulong)(long)projectPositioning);
        }
    }

    /// <summary>A project as apps name it to each other: cloud bucket (empty for a local one) and file. Fields: 1 bucketName, 2 filePath.</summary>
    public class ProjectRef : ProtoMessage<ProjectRef>
    {
        public string bucketName { get; set; }
        public string filePath { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: bucketName = ProtocolParser.ReadString(stream); return true;
                case 2: filePath = ProtocolParser.ReadString(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, bucketName);
            WriteString(stream, 2, filePath);
        }
    }
}
