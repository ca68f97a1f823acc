/*
 * Converts a sixteen-field message to and from the protocol buffers wire format using the
 * SilentOrbit ProtocolParser helpers, with field 2 holding a nested MsgProxySetting encoded by
 * that class. Each reader matches the single key byte of fields 1 to 15 directly in a switch. It
 * falls back to ReadKey only for other keys, where field 16 is picked out and the rest skipped.
 * Readers never clear the instance first, so reading into an existing object merges: absent fields
 * keep their old values and a repeated field overwrites. Serialize emits the fields in number
 * order.
 */
using System;
using System.Text;

namespace DorviLin
{
    public class MsgOnline
    {
        /// <summary>
        /// Field 1, varint, always written. A negative value travels as the ten-byte varint of its
        /// sign-extended 64-bit form and comes back intact because the read truncates to the low 32
        /// bits: -1 goes out as 0xFFFFFFFFFFFFFFFF, and (int) of that is -1.
        /// </summary>
        public int connected { get; set; }

        /// <summary>
        /// Field 2, a length-prefixed nested message, left out of the output when null.
        /// </summary>
        public MsgProxySetting proxy_setting { get; set; }

        /// <summary>
        /// Field 3, a UTF-8 length-delimited string; fields 3 and 5 to 9 and 12 to 16 are all
        /// strings that are written only when non-null.
        /// </summary>
        public string ticket { get; set; }

        /// <summary>
        /// Field 4, a bool sent as a varint and always written, so false is sent explicitly.
        /// </summary>
        public bool doesErrorHappenLogout { get; set; }

        public string email { get; set; }

        public string region { get; set; }

        public string avatar { get; set; }

        public string caps { get; set; }

        public string pwd { get; set; }

        /// <summary>
        /// Field 10, a bool that is always written, like field 4.
        /// </summary>
        public bool remember_me { get; set; }

        /// <summary>
        /// Field 11, varint, always written and cast the same way as connected.
        /// </summary>
        public int res { get; set; }

        public string res_info { get; set; }

        public string key { get; set; }

        public string code { get; set; }

        public string method { get; set; }

        /// <summary>
        /// Field 16 is the only field whose key needs two bytes. It is therefore read through the
        /// ReadKey path and written with an explicit two-byte key.
        /// </summary>
        public string source { get; set; }

        public static MsgOnline Deserialize(System.IO.Stream stream)
        {
            MsgOnline instance = new MsgOnline();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgOnline DeserializeLengthDelimited(System.IO.Stream stream)
        {
            MsgOnline instance = new MsgOnline();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgOnline DeserializeLength(System.IO.Stream stream, int length)
        {
            MsgOnline instance = new MsgOnline();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgOnline Deserialize(byte[] buffer)
        {
            MsgOnline instance = new MsgOnline();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance, so values for fields not present in the buffer are kept.
        /// </summary>
        public static MsgOnline Deserialize(byte[] buffer, MsgOnline instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgOnline Deserialize(System.IO.Stream stream, MsgOnline instance)
        {
            // Unbounded reader: it runs until ReadByte reports end of stream, so it consumes
            // everything after the current position.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    // A key byte is field number * 8 + wire type: 8 is field 1 as a varint, 18 is
                    // field 2 length-delimited, and so on up to 122 for field 15 length-delimited.
                    // A known field sent with another wire type gives a different byte and so
                    // falls through to ReadKey.
                    case 8:
                        instance.connected = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // An existing nested object is filled in place, so its fields absent from
                        // this message keep their values; otherwise a new one is created. Either
                        // way the nested reader consumes its own length prefix.
                        if (instance.proxy_setting == null)
                        {
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                            continue;
                        }
                        MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                // Keys not matched above, including any key whose varint needs more than one byte,
                // are decoded here from the first byte plus the bytes that follow.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0:
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    // Field 16 has key value 130, which is the two varint bytes 130 and 1, so it
                    // can never match the one-byte switch.
                    case 16:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        instance.source = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                // Skipping by wire type stops unknown fields from desynchronising the reader.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgOnline DeserializeLengthDelimited(System.IO.Stream stream, MsgOnline instance)
        {
            // The varint prefix counts the message's bytes, and adding the Position after it gives
            // the absolute end: prefix 40 read leaving Position at 12 gives 52. The stream must
            // support Position.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // Reaching the end exactly finishes the message; going past it means a field's
                // payload crossed the boundary, and InvalidOperationException is thrown.
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                    {
                        break;
                    }
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Running out of data before the computed end is an error here.
                if (keyByte == -1)
                {
                    throw new System.IO.EndOfStreamException();
                }
                // Same field mapping as the unbounded reader; only the stop conditions differ.
                switch (keyByte)
                {
                    case 8:
                        instance.connected = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.proxy_setting == null)
                        {
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                            continue;
                        }
                        MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0:
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    case 16:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        instance.source = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgOnline DeserializeLength(System.IO.Stream stream, int length, MsgOnline instance)
        {
            // The bound comes from the caller's byte count instead of a prefix; a length of 0
            // returns at once with the instance unchanged.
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
                {
                    throw new System.IO.EndOfStreamException();
                }
                switch (keyByte)
                {
                    case 8:
                        instance.connected = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.proxy_setting == null)
                        {
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                            continue;
                        }
                        MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0:
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    case 16:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        instance.source = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }

                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Integer and bool fields always appear in the output; string and nested fields appear
        /// only when non-null, in ascending field order.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, MsgOnline instance)
        {
            stream.WriteByte((byte)8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.connected);
            if (instance.proxy_setting != null)
            {
                stream.WriteByte((byte)18);
                // The nested message is first written to a scratch stream so that its byte count
                // is known, because that count has to precede it.
                using (var ms = new System.IO.MemoryStream())
                {
                    MsgProxySetting.Serialize(ms, instance.proxy_setting);
                    uint proxy_length = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, proxy_length);
                    // GetBuffer can be longer than the data written, so only proxy_length bytes
                    // are copied.
                    stream.Write(ms.GetBuffer(), 0, (int)proxy_length);
                }
            }
            if (instance.ticket != null)
            {
                stream.WriteByte((byte)26);
                // WriteBytes writes the UTF-8 byte count as a varint and then the bytes, which is
                // the layout ReadString reads back.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.ticket));
            }
            stream.WriteByte((byte)32);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.doesErrorHappenLogout);
            if (instance.email != null)
            {
                stream.WriteByte((byte)42);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.email));
            }
            if (instance.region != null)
            {
                stream.WriteByte((byte)50);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.region));
            }
            if (instance.avatar != null)
            {
                stream.WriteByte((byte)58);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.avatar));
            }
            if (instance.caps != null)
            {
                stream.WriteByte((byte)66);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.caps));
            }
            if (instance.pwd != null)
            {
                stream.WriteByte((byte)74);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.pwd));
            }
            stream.WriteByte((byte)80);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.remember_me);
            stream.WriteByte((byte)88);
            // res is cast through ulong, so a negative value is sign-extended into a ten-byte
            // varint.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
            if (instance.res_info != null)
            {
                stream.WriteByte((byte)98);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.res_info));
            }
            if (instance.key != null)
            {
                stream.WriteByte((byte)106);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.key));
            }
            if (instance.code != null)
            {
                stream.WriteByte((byte)114);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.code));
            }
            if (instance.method != null)
            {
                stream.WriteByte((byte)122);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.method));
            }
            if (instance.source != null)
            {
                // Key 130 is field 16 with wire type 2 (16 * 8 + 2) and needs two varint bytes.
                // The first, 130, has the continuation bit set with low bits 2, and the second, 1,
                // adds the remaining 128.
                stream.Write(new byte[] { 130, 1 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.source));
            }
        }

        public static byte[] SerializeToBytes(MsgOnline instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray returns only the bytes written.
                return ms.ToArray();
            }
        }
    }
}
