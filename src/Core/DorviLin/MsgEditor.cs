/*
 * Reads and writes a one-field message in the protocol buffers wire format through the SilentOrbit
 * ProtocolParser helpers. The only stored value is code, carried as a varint in field 1 (key byte
 * 8), and any other field met while reading is skipped. The convenience overloads either create a
 * new instance or wrap a byte array in a MemoryStream, then hand off to one of three readers. The
 * readers differ only in where they stop: at end of stream, at a varint length prefix read from
 * the stream, or at a length the caller passes.
 */
using System;

namespace DorviLin
{
    public class MsgEditor
    {
        /// <summary>
        /// Only Unknown is declared, yet a read casts whatever number arrives into this type, so
        /// code can hold values with no named member and they are written back unchanged.
        /// </summary>
        public enum Code
        {
            Unknown = 0,
        }

        public enum Result
        {
            Unknown = 0,
        }

        public Code code { get; set; }

        public static MsgEditor Deserialize(System.IO.Stream stream)
        {
            MsgEditor instance = new MsgEditor();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgEditor DeserializeLengthDelimited(System.IO.Stream stream)
        {
            MsgEditor instance = new MsgEditor();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgEditor DeserializeLength(System.IO.Stream stream, int length)
        {
            MsgEditor instance = new MsgEditor();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The MemoryStream is disposed once reading ends; the returned instance keeps no reference
        /// to it.
        /// </summary>
        public static MsgEditor Deserialize(byte[] buffer)
        {
            MsgEditor instance = new MsgEditor();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgEditor Deserialize(byte[] buffer, MsgEditor instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgEditor Deserialize(System.IO.Stream stream, MsgEditor instance)
        {
            // Resetting first means a message without field 1 yields Unknown instead of keeping a
            // value the passed instance already had.
            instance.code = Code.Unknown;
            while (true)
            {
                // Runs until ReadByte reports end of stream, so everything after the current
                // position is taken as one message.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Key byte 8 is field 1 with wire type 0 (1 * 8 + 0), a varint.
                if (keyByte == 8)
                {
                    instance.code = (Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                }
                // Any other key may span several bytes; ReadKey starts from the byte already read
                // and continues from the stream.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0u)
                {
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                // Unknown fields are skipped by their wire type so that later keys stay aligned.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgEditor DeserializeLengthDelimited(System.IO.Stream stream, MsgEditor instance)
        {
            instance.code = Code.Unknown;
            // The prefix is a varint byte count, and adding the position after it gives the
            // absolute end: a prefix of 2 read leaving Position at 7 gives an end of 9. The stream
            // must support Position.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // Landing exactly on the end is success; landing beyond it means a field ran
                // across the boundary, which throws.
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                    {
                        break;
                    }
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // End of stream before the limit is an error here, unlike in the unbounded reader.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                if (keyByte == 8)
                {
                    instance.code = (Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0u)
                {
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgEditor DeserializeLength(System.IO.Stream stream, int length, MsgEditor instance)
        {
            instance.code = Code.Unknown;
            // Same bounded loop as the length-prefixed reader, but the byte count comes from the
            // caller instead of from the stream; a length of 0 returns at once with code reset to
            // Unknown.
            long limit = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                    {
                        break;
                    }
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                if (keyByte == 8)
                {
                    instance.code = (Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0u)
                {
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static void Serialize(System.IO.Stream stream, MsgEditor instance)
        {
            // code is always written, even when it is Unknown (0), so the output is never empty.
            stream.WriteByte((byte)8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
        }

        public static byte[] SerializeToBytes(MsgEditor instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray copies only the bytes written, not the whole internal buffer.
                return ms.ToArray();
            }
        }
    }
}
