/*
 * Converts six proxy settings (an on flag, host, port, a local-bypass flag, password and user
 * name) to and from the protocol buffers wire format as fields 1 to 6, using the SilentOrbit
 * ProtocolParser helpers. MsgOnline embeds it as its length-prefixed field 2, calling
 * DeserializeLengthDelimited when reading and Serialize when writing. Every field key fits in one
 * byte, so each reader's switch handles them directly, and only other keys go through ReadKey and
 * SkipKey. Readers keep the instance's current values for fields absent from the input.
 */
using System;
using System.Text;

namespace DorviLin
{
    public class MsgProxySetting
    {
        /// <summary>
        /// Field 1, a bool sent as a varint and always written.
        /// </summary>
        public bool IsOn { get; set; }

        /// <summary>
        /// Field 2, a UTF-8 string written only when non-null.
        /// </summary>
        public string host { get; set; }

        /// <summary>
        /// Field 3, varint. It is cast through ulong when written, so a negative port becomes a
        /// ten-byte varint, and it is truncated back to 32 bits when read.
        /// </summary>
        public int port { get; set; }

        /// <summary>
        /// Field 4, a bool that is always written.
        /// </summary>
        public bool BypassOnLocal { get; set; }

        /// <summary>
        /// Field 5, a UTF-8 string written only when non-null.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Field 6, a UTF-8 string written only when non-null.
        /// </summary>
        public string UserName { get; set; }

        public static MsgProxySetting Deserialize(System.IO.Stream stream)
        {
            MsgProxySetting instance = new MsgProxySetting();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgProxySetting DeserializeLengthDelimited(System.IO.Stream stream)
        {
            MsgProxySetting instance = new MsgProxySetting();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgProxySetting DeserializeLength(System.IO.Stream stream, int length)
        {
            MsgProxySetting instance = new MsgProxySetting();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgProxySetting Deserialize(byte[] buffer)
        {
            MsgProxySetting instance = new MsgProxySetting();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance, so values for fields not present in the buffer are kept.
        /// </summary>
        public static MsgProxySetting Deserialize(byte[] buffer, MsgProxySetting instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgProxySetting Deserialize(System.IO.Stream stream, MsgProxySetting instance)
        {
            while (true)
            {
                // Reads to end of stream, so any bytes after this message in the stream are taken
                // as more fields.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // One-byte keys are field * 8 + wire type: 8 and 32 are the bools (fields 1 and
                // 4), 24 is the port varint (field 3), and 18, 42 and 50 are the strings (fields
                // 2, 5 and 6).
                switch (keyByte)
                {
                    case 8:
                        instance.IsOn = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                // Other keys, including multi-byte ones, are decoded in full and skipped by wire
                // type; field 0 cannot be a valid key, so it throws.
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

        public static MsgProxySetting DeserializeLengthDelimited(System.IO.Stream stream, MsgProxySetting instance)
        {
            // MsgOnline reaches here with the stream just after key byte 18, and the varint read
            // now is the nested byte count: 20 read leaving Position at 30 puts the end at 50.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // Stopping exactly at the end is normal; going past it throws, because a field
                // overran the nested message.
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                    {
                        break;
                    }
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // End of stream before the computed end throws EndOfStreamException.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.IsOn = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

        public static MsgProxySetting DeserializeLength(System.IO.Stream stream, int length, MsgProxySetting instance)
        {
            // The caller supplies the byte count; otherwise the loop is the same as in the
            // prefixed reader.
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
                switch (keyByte)
                {
                    case 8:
                        instance.IsOn = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

        /// <summary>
        /// Writes the fields in number order without a length prefix; MsgOnline adds the prefix
        /// when it embeds this message. IsOn, port and BypassOnLocal are always present, and the
        /// strings only when non-null.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, MsgProxySetting instance)
        {
            stream.WriteByte((byte)8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsOn);
            if (instance.host != null)
            {
                stream.WriteByte((byte)18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.host));
            }
            stream.WriteByte((byte)24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.port);
            stream.WriteByte((byte)32);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.BypassOnLocal);
            if (instance.Password != null)
            {
                stream.WriteByte((byte)42);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Password));
            }
            if (instance.UserName != null)
            {
                stream.WriteByte((byte)50);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.UserName));
            }
        }

        public static byte[] SerializeToBytes(MsgProxySetting instance)
        {
            // Returns the unprefixed bytes, which the unbounded Deserialize(byte[]) reads back.
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
