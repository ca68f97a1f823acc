/*
 * Turns a six-field protocol buffers message into objects and back using SilentOrbit's
 * ProtocolParser. The message holds a code, sender and recipient strings, a raw byte body and two
 * 64-bit ids. Every Deserialize overload ends in one of three loops: read until the stream ends,
 * read a varint length prefix and stop there, or stop after a byte count from the caller. In each
 * loop, one-byte keys for fields 1 to 6 are matched directly and all other keys are skipped by
 * wire type. Serialize writes the three numeric fields every time and the three reference fields
 * only when non-null, in field order.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace Notifier.protocol
{
    public class MailOperation
    {
        #region Properties
        public int code { get; set; }

        /// <summary>
        /// Fields 2 and 3 are UTF-8 strings. Each stays null if its field is absent.
        /// </summary>
        public string from { get; set; }

        public string to { get; set; }

        /// <summary>
        /// Field 4 holds raw bytes as read, with no text decoding; null when absent.
        /// </summary>
        public byte[] body { get; set; }

        /// <summary>
        /// Fields 5 and 6 are varints read back through a (long) cast, so negative values
        /// round-trip.
        /// </summary>
        public long license_id { get; set; }

        public long project_id { get; set; }
        #endregion
        #region Static Deserialize methods
        public static MailOperation Deserialize(Stream stream)
        {
            MailOperation instance = new MailOperation();
            Deserialize(stream, instance);
            return instance;
        }

        public static MailOperation DeserializeLengthDelimited(Stream stream)
        {
            MailOperation instance = new MailOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MailOperation DeserializeLength(Stream stream, int length)
        {
            MailOperation instance = new MailOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wrapping the buffer in a MemoryStream makes the unbounded loop stop at the buffer's end.
        /// </summary>
        public static MailOperation Deserialize(byte[] buffer)
        {
            MailOperation instance = new MailOperation();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MailOperation Deserialize(byte[] buffer, MailOperation instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MailOperation Deserialize(Stream stream, MailOperation instance)
        {
            while(true)
            {
                // -1 is the only normal exit from this loop.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.from = ProtocolParser.ReadString(stream);
                        continue;
                    // 26 is field 3 as a length-delimited value (3 << 3 | 2). A varint field 3
                    // would use key 24, which falls to the default branch and is skipped.
                    case 26:
                        instance.to = ProtocolParser.ReadString(stream);
                        continue;
                    // 34 is field 4, length-delimited. ReadBytes returns the payload as a byte
                    // array rather than a string.
                    case 34:
                        instance.body = ProtocolParser.ReadBytes(stream);
                        continue;
                    // 40 and 48 are fields 5 and 6 with the varint wire type.
                    case 40:
                        instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.project_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Longer keys and unexpected wire types are decoded here, then their values
                    // are skipped.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MailOperation DeserializeLengthDelimited(Stream stream, MailOperation instance)
        {
            // End offset = varint prefix + position after the prefix. Reading Position requires a
            // seekable stream such as a MemoryStream.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                // Equality with the limit ends the message. Passing the limit throws.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Running out of bytes before the declared length is treated as truncation.
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                switch (keyByte)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.from = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.to = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.body = ProtocolParser.ReadBytes(stream);
                        continue;
                    case 40:
                        instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.project_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                        {
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static MailOperation DeserializeLength(Stream stream, int length, MailOperation instance)
        {
            // The caller's length is added to the current position; a length of 0 reads nothing.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                switch (keyByte)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.from = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.to = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.body = ProtocolParser.ReadBytes(stream);
                        continue;
                    case 40:
                        instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.project_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                        {
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        #endregion
        #region Static Serialize method
        /// <summary>
        /// Example: code 1, from "a" and everything else default give 08 01 12 01 61 28 00 30 00.
        /// </summary>
        public static void Serialize(Stream stream, MailOperation instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.from != null)
            {
                stream.WriteByte(18);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(instance.from);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            if (instance.to != null)
            {
                stream.WriteByte(26);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(instance.to);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            // body is written as-is behind a length prefix. An empty array still writes key 34 and
            // a zero length.
            if (instance.body != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, instance.body);
            }
            // Both ids are written even when 0, so the output always ends with these two fields.
            stream.WriteByte(40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.license_id);
            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.project_id);
        }
        #endregion
        #region Static SerializeToBytes method
        /// <summary>
        /// ToArray copies the written bytes before the stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(MailOperation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
        /// <summary>
        /// The only value meant for code; 0 has no name here.
        /// </summary>
        public enum Code
        {
            ProjectInvite = 1,
        }
    }
}
