/*
 * Reads and writes a mesh record in the same protocol-buffers wire format: an id, any number of
 * surfaces, an optional storage block and a few scalar settings. Each Deserialize overload reaches
 * ReadFields, which applies the PrepareForRead defaults and then loops over keys until the stream
 * ends or a computed limit is hit, passing each key byte to ReadField. Serialize emits the fields
 * in field-number order, writing nested messages through WriteLengthDelimited so each carries its
 * byte length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public class MeshDesc
    {
        public Guid id;

        /// <summary>
        /// A repeated field: each key 18 in the input appends one surface, so reading into a reused
        /// instance adds to the surfaces already there.
        /// </summary>
        public List<SurfaceDef> surfaces { get; set; }
        public StorageDef storage { get; set; }
        public TopologyType topology { get; set; }
        public string sourceFile { get; set; }
        public int partIndex { get; set; }
        public PointCloudSource pointCloudSource { get; set; }

        public MeshDesc()
        {
        }

        public static MeshDesc Deserialize(Stream stream)
        {
            MeshDesc instance = new MeshDesc();
            Deserialize(stream, instance);
            return instance;
        }

        public static MeshDesc DeserializeLengthDelimited(Stream stream)
        {
            MeshDesc instance = new MeshDesc();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MeshDesc DeserializeLength(Stream stream, int length)
        {
            MeshDesc instance = new MeshDesc();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MeshDesc Deserialize(byte[] buffer)
        {
            MeshDesc instance = new MeshDesc();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        public static MeshDesc Deserialize(byte[] buffer, MeshDesc instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        public static MeshDesc Deserialize(Stream stream, MeshDesc instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static MeshDesc DeserializeLengthDelimited(Stream stream, MeshDesc instance)
        {
            PrepareForRead(instance);
            // The prefix gives the body length, and the limit is taken after the prefix, e.g.
            // prefix 40 read ending at position 10 gives limit 50.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadFields(stream, instance, true, limit);
        }

        public static MeshDesc DeserializeLength(Stream stream, int length, MeshDesc instance)
        {
            long limit = stream.Position + length;
            return ReadFields(stream, instance, true, limit);
        }

        /// <summary>
        /// Sets the values used when a field is absent: topology becomes Triangles and
        /// pointCloudSource its zero member, while an existing surfaces list is kept rather than
        /// cleared.
        /// </summary>
        private static void PrepareForRead(MeshDesc instance)
        {
            if (instance.surfaces == null)
                instance.surfaces = new List<SurfaceDef>();
            instance.topology = TopologyType.Triangles;
            instance.pointCloudSource = PointCloudSource.Recap;
        }

        private static MeshDesc ReadFields(Stream stream, MeshDesc instance, bool bounded, long limit)
        {
            PrepareForRead(instance);
            while (true)
            {
                if (bounded && stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (!bounded)
                        break;
                    throw new EndOfStreamException();
                }
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, MeshDesc instance)
        {
            switch (keyByte)
            {
                case 10:
                    Guid.DeserializeLengthDelimited(stream, ref instance.id);
                    return;
                case 18:
                    // One length-delimited surface per key, so list order follows the order of
                    // keys in the stream.
                    instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
                    return;
                case 26:
                    // An existing storage object is merged into rather than replaced, matching
                    // protocol-buffers rules for a repeated embedded message.
                    if (instance.storage == null)
                        instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                    else
                        StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                    return;
                case 32:
                    // 32 = field 4, varint; the value is cast straight to TopologyType without a
                    // range check.
                    instance.topology = (TopologyType)(int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 42:
                    instance.sourceFile = ProtocolParser.ReadString(stream);
                    return;
                case 48:
                    // The varint is truncated to 32 bits, so a negative index written as a 10-byte
                    // sign-extended value comes back unchanged.
                    instance.partIndex = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 56:
                    instance.pointCloudSource = (PointCloudSource)(int)ProtocolParser.ReadUInt64(stream);
                    return;
            }

            // Any other key, including fields 1–7 with an unexpected wire type, is decoded and
            // skipped; field 0 can only come from corrupt data.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(Stream stream, MeshDesc instance)
        {
            stream.WriteByte(10);
            WriteLengthDelimited(stream, ms => Guid.Serialize(ms, instance.id));
            // Each surface gets its own key, and a null list writes nothing, which reads back as
            // an empty list.
            if (instance.surfaces != null)
            {
                foreach (SurfaceDef surface in instance.surfaces)
                {
                    stream.WriteByte(18);
                    WriteLengthDelimited(stream, ms => SurfaceDef.Serialize(ms, surface));
                }
            }
            // A null storage is omitted, so reading into a new instance leaves storage null.
            if (instance.storage != null)
            {
                stream.WriteByte(26);
                WriteLengthDelimited(stream, ms => StorageDef.Serialize(ms, instance.storage));
            }
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.topology);
            if (instance.sourceFile != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.sourceFile));
            }
            stream.WriteByte(48);
            // Casting a negative int to ulong sign-extends it, e.g. -1 becomes a 10-byte varint
            // that ReadField's int cast turns back into -1.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.partIndex);
            stream.WriteByte(56);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.pointCloudSource);
        }

        public static byte[] SerializeToBytes(MeshDesc instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Buffers the nested message to measure it, writes the varint length, then copies only the
        /// measured bytes from the backing array.
        /// </summary>
        private static void WriteLengthDelimited(Stream stream, Action<MemoryStream> write)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                write(buffer);
                uint length = (uint)buffer.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(buffer.GetBuffer(), 0, (int)length);
            }
        }

        public enum Settings
        {
            MaxPoints = 64000
        }
        public enum TopologyType
        {
            Triangles, Points, Quads, Lines, LineStrip,
            /// <summary>
            /// Shares the value 1 with Points, so both names read and write identically.
            /// </summary>
            PointCloud = Points, // the Navisworks exporter's name (008)
        }

        public enum PointCloudSource
        {
            Recap, Faro
        }
    }
}
