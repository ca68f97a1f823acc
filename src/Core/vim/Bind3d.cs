/*
 * Reads and writes the single scene_id field of Bind3d in the protocol-buffers wire format, using
 * the SilentOrbit ProtocolBuffers helpers. The static factory overloads either create a fresh
 * instance or wrap a byte array in a MemoryStream. All of them end in one of three stream readers:
 * one parses until the stream ends, one first reads a varint length prefix, and one takes the
 * length as an argument. Each reader recognises the one key byte for scene_id and hands any other
 * key to ProtocolParser to be skipped. Serialize writes that key and value, and SerializeToBytes
 * gathers the output into an array.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace vim
{
    public partial class SMarker
    {
        public class Bind3d
        {
            /// <summary>
            /// Serialize writes this on every call, even when it is zero, so a serialized Bind3d is
            /// always nine bytes: one key byte plus eight value bytes.
            /// </summary>
            public UInt64 scene_id { get; set; }

            public static Bind3d Deserialize(Stream stream)
            {
                var instance = new Bind3d();
                Deserialize(stream, instance);
                return instance;
            }

            public static Bind3d DeserializeLengthDelimited(Stream stream)
            {
                var instance = new Bind3d();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static Bind3d DeserializeLength(Stream stream, int length)
            {
                var instance = new Bind3d();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static Bind3d Deserialize(byte[] buffer)
            {
                var instance = new Bind3d();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            public static Bind3d Deserialize(byte[] buffer, Bind3d instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }
            /// <summary>
            /// Merges into the given instance: a field found in the stream overwrites the old
            /// value, and anything absent keeps its prior value. Parsing stops only when ReadByte
            /// reports end of stream, so the rest of the stream is consumed as one message.
            /// </summary>
            public static Bind3d Deserialize(Stream stream, Bind3d instance)
            {
                var br = new BinaryReader(stream);
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        return instance;
                    }
                    switch (keyByte)
                    {
                        // Key byte 9 is field 1 with wire type 1 (fixed64), so the value is eight
                        // little-endian bytes, which BinaryReader.ReadUInt64 reads directly.
                        case 9: instance.scene_id = br.ReadUInt64(); continue;
                    }
                    // Any other byte starts a key this class does not handle. ReadKey completes
                    // the key, and SkipKey moves past its value so that later fields can still be
                    // read.
                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    // Field number 0 cannot occur in a valid key, so it signals a corrupt or
                    // misaligned stream.
                    if (field == 0u)
                    {
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                    ProtocolParser.SkipKey(stream, key);
                }
            }

            public static Bind3d DeserializeLengthDelimited(Stream stream, Bind3d instance)
            {
                var br = new BinaryReader(stream);
                // The varint prefix gives the message size. Adding the current position turns it
                // into the absolute offset where the message must end.
                long limit = (long)ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        // Unlike the plain reader, end of stream is an error here, because the
                        // prefix promised more bytes.
                        throw new EndOfStreamException();
                    }
                    switch (keyByte)
                    {
                        case 9: instance.scene_id = br.ReadUInt64(); continue;

                    }
                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    if (field == 0u)
                    {
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                    ProtocolParser.SkipKey(stream, key);
                }
                // A field that runs past the limit leaves Position beyond it. This check rejects
                // that case instead of returning a message that has swallowed following bytes.
                if (stream.Position != limit)
                {
                    throw new InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            /// <summary>
            /// Works like the length-delimited reader, except that the caller supplies the byte
            /// count and no prefix is read. Reading Position means the stream must support it.
            /// </summary>
            public static Bind3d DeserializeLength(Stream stream, int length, Bind3d instance)
            {
                var br = new BinaryReader(stream);
                long limit = stream.Position + (long)length;
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        throw new EndOfStreamException();
                    }
                    switch (keyByte)
                    {
                        case 9: instance.scene_id = br.ReadUInt64();  continue;
                    }
                    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    if (field == 0u)
                    {
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                    ProtocolParser.SkipKey(stream, key);
                }
                if (stream.Position != limit)
                {
                    throw new InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            /// <summary>
            /// The BinaryWriter is not disposed, which leaves the caller's stream open after the
            /// nine bytes are written.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.Bind3d instance)
            {
                var bw = new BinaryWriter(stream);
                stream.WriteByte(9);
                bw.Write((UInt64)instance.scene_id);
            }

            /// <summary>
            /// ToArray copies only the bytes written, not the MemoryStream's larger internal
            /// buffer.
            /// </summary>
            public static byte[] SerializeToBytes(Bind3d instance)
            {
                using (var memoryStream = new MemoryStream())
                {
                    Serialize(memoryStream, instance);
                    return memoryStream.ToArray();
                }
            }

        }
    }
}
