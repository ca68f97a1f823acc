using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// Connect handshake and the router's notices of apps coming and going. An app sends one with
    /// master and connect set; the router echoes it with router_id, the peer id given to the app,
    /// then sends one (master unset) for each other app, and one with connect unset when an app
    /// leaves. Fields: 1 config, 2 connect, 3 master, 4 router_id, 5 environment.
    /// </summary>
    public class MsgConnect : ProtoMessage<MsgConnect>
    {
        public AppConfig config { get; set; }
        public bool connect { get; set; }
        public bool master { get; set; }
        public int router_id { get; set; }
        /// <summary>EVVIREL_CLIENT of the app's process: the launch counter when the service started it.</summary>
        public string environment { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: config = AppConfig.DeserializeLengthDelimited(stream); return true;
                case 2: connect = ProtocolParser.ReadBool(stream); return true;
                case 3: master = ProtocolParser.ReadBool(stream); return true;
                case 4: router_id = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 5: environment = ProtocolParser.ReadString(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteBytes(stream, 1, config == null ? null : AppConfig.SerializeToBytes(config));
            WriteVarint(stream, 2, connect ? 1UL : 0UL);
            WriteVarint(stream, 3, master ? 1UL : 0UL);
            WriteVarint(stream, 4, (ulong)router_id);
            WriteString(stream, 5, environment);
        }
    }
}
