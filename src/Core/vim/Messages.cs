// Protocol buffers messages of the scene tree, in the generated SilentOrbit form of the messages
// beside them (VimedTreeNode.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using MessageReader = vimexp.MessageReader;
using MessageWriter = vimexp.MessageWriter;

namespace vim
{
    /// <summary>Counts of a scene kept on its tree node: faces, meshes, mesh objects.</summary>
    public partial class SceneStats
    {
        public ulong faces { get; set; }
        public uint meshes { get; set; }
        public uint objects { get; set; }

        public static SceneStats Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SceneStats());
        }

        public static SceneStats Deserialize(Stream stream, SceneStats instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static SceneStats DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SceneStats());
        }

        public static SceneStats DeserializeLengthDelimited(Stream stream, SceneStats instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static SceneStats ReadFields(Stream stream, SceneStats instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.faces = ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.meshes = ProtocolParser.ReadUInt32(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.objects = ProtocolParser.ReadUInt32(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, SceneStats instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, instance.faces);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.meshes);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.objects);
        }

        public static byte[] SerializeToBytes(SceneStats instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>A pair of string-dictionary indexes (property key and value).</summary>
    public partial class EntryUIntUInt
    {
        public uint key { get; set; }
        public uint value { get; set; }

        public static EntryUIntUInt Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new EntryUIntUInt());
        }

        public static EntryUIntUInt Deserialize(Stream stream, EntryUIntUInt instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static EntryUIntUInt DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new EntryUIntUInt());
        }

        public static EntryUIntUInt DeserializeLengthDelimited(Stream stream, EntryUIntUInt instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static EntryUIntUInt ReadFields(Stream stream, EntryUIntUInt instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.key = ProtocolParser.ReadUInt32(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.value = ProtocolParser.ReadUInt32(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, EntryUIntUInt instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.key);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteUInt32(stream, instance.value);
        }

        public static byte[] SerializeToBytes(EntryUIntUInt instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}
