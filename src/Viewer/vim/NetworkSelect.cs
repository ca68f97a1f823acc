// The visibility, colour and phase state a camera-sharing master publishes to its room (NetworkClient's custom
// properties 27, 28, 29): like an issue's VisSelect/ColorSelect/PhaseSelect, but nodes are named by their index in
// the loaded hierarchy instead of by name or hash. Written as protocol buffers by protobuf-net.
using System.Collections.Generic;
using System.IO;
using ProtoBuf;

namespace vim
{
    [ProtoContract]
    public class NVisGroup
    {
        [ProtoMember(1)] public VisGroup.Flags flags;
        [ProtoMember(2)] public VisGroup.GroupType type;
        [ProtoMember(3)] public int index;
        [ProtoMember(4)] public List<NVisGroup> childs;
    }

    [ProtoContract]
    public class NColorGroup
    {
        [ProtoMember(1)] public uint color_argb;
        [ProtoMember(2)] public ColorGroup.GroupType type;
        [ProtoMember(3)] public int index;
        [ProtoMember(4)] public List<NColorGroup> childs;
    }

    [ProtoContract]
    public class NVisSelect : NetworkMessage<NVisSelect>
    {
        [ProtoMember(1)] public int sceneVisibility;
        [ProtoMember(2)] public int discipline;
        [ProtoMember(3)] public NVisGroup group;
    }

    [ProtoContract]
    public class NColorSelect : NetworkMessage<NColorSelect>
    {
        [ProtoMember(1)] public NColorGroup group;
    }

    [ProtoContract]
    public class NPhaseSelect : NetworkMessage<NPhaseSelect>
    {
        [ProtoMember(1)] public int sceneState;
        [ProtoMember(2)] public int activeId;
        [ProtoMember(3)] public int filter;
    }

    public abstract class NetworkMessage<T> where T : NetworkMessage<T>
    {
        public static byte[] SerializeToBytes(T instance)
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        public static T Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Serializer.Deserialize<T>(ms);
        }
    }
}
