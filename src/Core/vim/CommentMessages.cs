using System.IO;
using DorviLin;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>Names an issue (or comment) of a project to a viewer: the project's slot and the issue id.</summary>
    public class Id_holder : ProtoMessage<Id_holder>
    {
        public int project { get; set; }
        public ulong id { get; set; }

        public Id_holder() { }

        public Id_holder(int project, ulong id)
        {
            this.project = project;
            this.id = id;
        }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: project = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 2: id = ProtocolParser.ReadUInt64(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteVarint(stream, 1, (ulong)(long)project);
            WriteVarint(stream, 2, id);
        }
    }

    /// <summary>
    /// An issue as a viewer reads it for a browser link (rpcRequestCommentRead): id, title and
    /// whether it was made automatically to be mailed (a view the model no longer has).
    /// </summary>
    public class VimComment : ProtoMessage<VimComment>
    {
        public ulong id { get; set; }
        public string title { get; set; }
        public bool sent_in_email { get; set; }

        public bool isSentInEmail() { return sent_in_email; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: id = ProtocolParser.ReadUInt64(stream); return true;
                case 2: title = ProtocolParser.ReadString(stream); return true;
                case 3: sent_in_email = ProtocolParser.ReadUInt64(stream) != 0; return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteVarint(stream, 1, id);
            WriteString(stream, 2, title);
            WriteVarint(stream, 3, sent_in_email ? 1UL : 0UL);
        }
    }
}
