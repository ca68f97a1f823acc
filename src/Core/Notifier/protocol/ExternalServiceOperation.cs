/*
 * Converts a five-field protocol buffers message to and from bytes using SilentOrbit's
 * ProtocolParser. Every Deserialize overload ends in one of three loops that differ only in where
 * they stop: at the end of the stream, at the end given by a varint length prefix read first, or
 * after a byte count from the caller. Each loop matches the one-byte keys for fields 1 to 5
 * directly and passes any other key to ReadKey and SkipKey, so unknown fields are passed over.
 * Serialize writes the fields back in field order.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace Notifier.protocol
{
    public class ExternalServiceOperation
    {
        #region Properties
        /// <summary>
        /// Field 1, read and written as a varint. It holds a Code value as a plain int, so callers
        /// cast to and from the enum.
        /// </summary>
        public int code { get; set; }

        /// <summary>
        /// Field 2, a UTF-8 string. It stays null when the input has no field 2, and Serialize then
        /// leaves it out.
        /// </summary>
        public string service { get; set; }

        /// <summary>
        /// Field 3, a varint holding a Status value. If field 3 is missing it stays 0, which is not
        /// among the Status values.
        /// </summary>
        public int status { get; set; }

        public string name { get; set; }

        public string login { get; set; }
        #endregion
        #region Static Deserialize methods
        public static ExternalServiceOperation Deserialize(Stream stream)
        {
            ExternalServiceOperation instance = new ExternalServiceOperation();
            Deserialize(stream, instance);
            return instance;
        }

        public static ExternalServiceOperation DeserializeLengthDelimited(Stream stream)
        {
            ExternalServiceOperation instance = new ExternalServiceOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ExternalServiceOperation DeserializeLength(Stream stream, int length)
        {
            ExternalServiceOperation instance = new ExternalServiceOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ExternalServiceOperation Deserialize(byte[] buffer)
        {
            ExternalServiceOperation instance = new ExternalServiceOperation();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills a caller-supplied instance, so fields absent from the buffer keep the values the
        /// instance already held.
        /// </summary>
        public static ExternalServiceOperation Deserialize(byte[] buffer, ExternalServiceOperation instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ExternalServiceOperation Deserialize(Stream stream, ExternalServiceOperation instance)
        {
            while(true)
            {
                // Each key is (field number << 3) | wire type. A -1 here means the stream ended
                // between fields, which is the normal way this loop finishes.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 8 = field 1 << 3 | wire type 0, a varint.
                    case 8:
                        // Serialize sign-extends a negative int to 64 bits. This unchecked cast
                        // keeps the low 32 bits, so -1 round-trips: 0xFFFFFFFFFFFFFFFF becomes -1
                        // again.
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // 18 = field 2 << 3 | wire type 2, a length-prefixed UTF-8 string. A repeated
                    // field overwrites the earlier value.
                    case 18:
                        instance.service = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.status = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // 34 and 42 are fields 4 and 5, also length-prefixed strings.
                    case 34:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.login = ProtocolParser.ReadString(stream);
                        continue;
                    // Keys longer than one byte (field numbers above 15) and known fields sent
                    // with another wire type land here. ReadKey decodes the rest of the key from
                    // the byte already read, and SkipKey consumes the value by its wire type.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is never valid in protocol buffers, so it points to
                        // misaligned or corrupt input rather than an unknown field.
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static ExternalServiceOperation DeserializeLengthDelimited(Stream stream, ExternalServiceOperation instance)
        {
            // The varint prefix counts the bytes after itself, so adding Position turns it into an
            // absolute end offset. Example: a prefix of 7 that ends at position 3 gives limit 10.
            // Reading Position needs a seekable stream.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                // Landing exactly on the limit is the normal exit. Going past it means a value ran
                // across the boundary, for instance a string ending at 12 with limit 10, and the
                // method throws.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Here the stream ending before the limit means the message was cut short.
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
                        instance.service = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.status = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.login = ProtocolParser.ReadString(stream);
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

        public static ExternalServiceOperation DeserializeLength(Stream stream, int length, ExternalServiceOperation instance)
        {
            // This is the same bounded loop, but the caller supplies the byte count. A length of 0
            // returns the instance unchanged.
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
                        instance.service = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.status = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.login = ProtocolParser.ReadString(stream);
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
        public static void Serialize(Stream stream, ExternalServiceOperation instance)
        {
            // code and status are written even when 0, so a default instance still produces 08 00
            // 18 00.
            stream.WriteByte(8);
            // Casting a negative int to ulong sign-extends it, so a negative code takes ten bytes
            // on the wire.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            byte[] bytes;
            // A null string is left out entirely. An empty string is written as key 18 plus a zero
            // length, so the two produce different bytes.
            if (instance.service != null)
            {
                stream.WriteByte(18);
                bytes = System.Text.Encoding.UTF8.GetBytes(instance.service);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
            if (instance.name != null)
            {
                stream.WriteByte(34);
                bytes = System.Text.Encoding.UTF8.GetBytes(instance.name);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            if (instance.login != null)
            {
                stream.WriteByte(42);
                bytes = System.Text.Encoding.UTF8.GetBytes(instance.login);
                ProtocolParser.WriteBytes(stream, bytes);
            }
        }
        #endregion
        #region Static SerializeToBytes method
        /// <summary>
        /// ToArray copies the written bytes, so the array stays usable after the MemoryStream is
        /// disposed.
        /// </summary>
        public static byte[] SerializeToBytes(ExternalServiceOperation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
        public enum Code
        {
            Undefined = 0,
            CreateConnection = 1,
            UpdateStatus = 2,
            DeleteConnection = 3,
        }

        /// <summary>
        /// Values meant for status; none of them is 0.
        /// </summary>
        public enum Status
        {
            BROKEN = 1,
            INITIALIZE = 2,
            ACTIVE = 3,
            DEACTIVATED = 4,
        }
    }
}
