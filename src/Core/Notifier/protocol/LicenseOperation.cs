/*
 * Encodes and decodes a three-field protocol buffers message (an int code, a uuid string and a
 * 64-bit license_id) through SilentOrbit's ProtocolParser. Three reading loops sit behind the
 * Deserialize overloads and differ only in their stopping rule: end of stream, a varint length
 * prefix, or a byte count passed by the caller. Unrecognised keys are decoded and skipped.
 * Serialize writes code and license_id every time but uuid only when it is non-null.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace Notifier.protocol
{
    public class LicenseOperation
    {
        #region Properties
        /// <summary>
        /// Field 1, holding a Code value as int. Code has no 0 member, so a message missing field 1
        /// leaves a value outside it.
        /// </summary>
        public int code { get; set; }

        /// <summary>
        /// Field 2, a UTF-8 string that stays null when absent.
        /// </summary>
        public string uuid { get; set; }

        /// <summary>
        /// Field 3, a varint. A negative long is written as a ten-byte varint, and the (long) cast
        /// on reading restores the same value.
        /// </summary>
        public long license_id { get; set; }
        #endregion
        #region Static Deserialize methods
        public static LicenseOperation Deserialize(Stream stream)
        {
            LicenseOperation instance = new LicenseOperation();
            Deserialize(stream, instance);
            return instance;
        }

        public static LicenseOperation DeserializeLengthDelimited(Stream stream)
        {
            LicenseOperation instance = new LicenseOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static LicenseOperation DeserializeLength(Stream stream, int length)
        {
            LicenseOperation instance = new LicenseOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static LicenseOperation Deserialize(byte[] buffer)
        {
            LicenseOperation instance = new LicenseOperation();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static LicenseOperation Deserialize(byte[] buffer, LicenseOperation instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The loop stops only when the stream itself ends, so the caller must give it a stream
        /// holding just this message.
        /// </summary>
        public static LicenseOperation Deserialize(Stream stream, LicenseOperation instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.uuid = ProtocolParser.ReadString(stream);
                        continue;
                    // 24 is field 3 with the varint wire type (3 << 3 | 0).
                    case 24:
                        instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // A decoded field number of 0 is never legal, so the method throws instead
                        // of skipping it.
                        uint field = key.Field;
                        if (field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static LicenseOperation DeserializeLengthDelimited(Stream stream, LicenseOperation instance)
        {
            // num becomes the absolute end offset: the varint prefix value plus the position right
            // after the prefix.
            long num = (long)ProtocolParser.ReadUInt32(stream);
            num += stream.Position;
            while(true)
            {
                // Stopping exactly at num is the expected exit. Overshooting means the last value
                // crossed the message end.
                if (stream.Position >= num)
                {
                    if (stream.Position == num)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                // num2 holds the key byte, or -1 if the stream ran out before num.
                int num2 = stream.ReadByte();
                if (num2 == -1)
                {
                    throw new EndOfStreamException();
                }
                switch (num2)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.uuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)num2, stream);
                        uint field = key.Field;
                        if (field == 0U)
                        {
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static LicenseOperation DeserializeLength(Stream stream, int length, LicenseOperation instance)
        {
            // A negative length puts num below Position, so the first check throws at once instead
            // of reading anything.
            long num = stream.Position + (long)length;
            while(true)
            {
                if (stream.Position >= num)
                {
                    if (stream.Position == num)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int num2 = stream.ReadByte();
                if (num2 == -1)
                {
                    throw new EndOfStreamException();
                }
                switch (num2)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.uuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.license_id = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)num2, stream);
                        uint field = key.Field;
                        if (field == 0U)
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
        /// A default instance serialises as 08 00 18 00, because code and license_id are written
        /// even when zero.
        /// </summary>
        public static void Serialize(Stream stream, LicenseOperation instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.uuid != null)
            {
                stream.WriteByte(18);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(instance.uuid);
                ProtocolParser.WriteBytes(stream, bytes);
            }
            // The (ulong) cast keeps the bit pattern, so negative ids survive the round trip.
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.license_id);
        }
        #endregion
        #region Static SerializeToBytes method
        public static byte[] SerializeToBytes(LicenseOperation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
        /// <summary>
        /// Values meant for code. They start at 1, so 0 names none of them.
        /// </summary>
        public enum Code
        {
            NewRole = 1,
            EditRole = 2,
            DeleteRole = 3,
            ProjectAdded = 4,
            ProjectDeleted = 5,
        }
    }
}
