/*
 * Reads and writes an AppConfig record in the Protocol Buffers wire format. The record has four
 * fields: type, major_version, minor_version and custom_id. Every Deserialize variant first resets
 * the instance through SetDefaults and then passes each key byte to ReadField. The variants differ
 * only in where reading stops: at the end of the stream, at a varint length prefix, or at a length
 * the caller gives. Serialize writes the same keys that ReadField matches, so SerializeToBytes
 * followed by Deserialize(byte[]) gives back the numeric fields and any non-null custom_id.
 */
using System;
using System.Text;

using amazon.lib;
using ralveto;
using System.IO;

using vim;
using amazon;

using MessageBox = System.Windows.Forms.MessageBox;
using Path = System.IO.Path;
using System.Diagnostics.Contracts;
using Evvirel;
using SilentOrbit.ProtocolBuffers;


namespace DorviLin
{
    public class AppConfig
    {
        public AppConfig() { }
        /// <summary>
        /// custom_id is set from AppCadMasterClient.GetCheckClientRegistryName applied to the given
        /// id. type, major_version and minor_version stay at their zero defaults here, not at the
        /// values SetDefaults gives.
        /// </summary>
        public AppConfig(string cad_custom_id)
        {
            this.custom_id = AppCadMasterClient.GetCheckClientRegistryName(cad_custom_id);
        }

        public AppType type { get; set; }
        public int major_version { get; set; }
        public int minor_version { get; set; }
        public string custom_id { get; set; }

        public static AppConfig Deserialize(Stream stream)
        {
            AppConfig config = new AppConfig();
            Deserialize(stream, config);
            return config;
        }

        public static AppConfig DeserializeLengthDelimited(Stream stream)
        {
            AppConfig config = new AppConfig();
            DeserializeLengthDelimited(stream, config);
            return config;
        }

        public static AppConfig DeserializeLength(Stream stream, int length)
        {
            AppConfig config = new AppConfig();
            DeserializeLength(stream, length, config);
            return config;
        }

        public static AppConfig Deserialize(byte[] buffer)
        {
            AppConfig config = new AppConfig();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, config);
            return config;
        }

        public static AppConfig Deserialize(byte[] buffer, AppConfig instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads until ReadByte returns -1, so the stream must hold exactly one record. Any bytes
        /// after it would be parsed as more fields.
        /// </summary>
        public static AppConfig Deserialize(Stream stream, AppConfig instance)
        {
            SetDefaults(instance);
            for (;;)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static AppConfig DeserializeLengthDelimited(Stream stream, AppConfig instance)
        {
            SetDefaults(instance);
            // The prefix counts the bytes after itself, so the limit is taken from Position once
            // the prefix is read. For example, a prefix of 6 read from position 0 leaves Position
            // at 1 and gives limit 7. Reading Position needs a seekable stream.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadUntil(stream, limit, instance);
            return instance;
        }

        public static AppConfig DeserializeLength(Stream stream, int length, AppConfig instance)
        {
            SetDefaults(instance);
            long limit = stream.Position + length;
            ReadUntil(stream, limit, instance);
            return instance;
        }

        static void SetDefaults(AppConfig instance)
        {
            // These are the values a record keeps for any of the three numeric fields that the
            // input leaves out.
            instance.type = AppType.Share;
            instance.major_version = 1;
            instance.minor_version = 0;
        }

        static void ReadUntil(Stream stream, long limit, AppConfig instance)
        {
            // Each field must end exactly at the limit. A value that runs past the limit fails the
            // check below the loop, and a stream that ends early throws EndOfStreamException.
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
        }

        static void ReadField(Stream stream, int keyByte, AppConfig instance)
        {
            // Each single-byte key is the field number shifted left three bits plus the wire type.
            // So 8, 16 and 24 are fields 1 to 3 as varints, and 34 is field 4 as a
            // length-delimited string.
            switch (keyByte)
            {
                case 8:
                    instance.type = (AppType)(int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 16:
                    instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 24:
                    instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 34:
                    instance.custom_id = ProtocolParser.ReadString(stream);
                    return;
            }

            // Any other key, including multi-byte keys for higher field numbers, is decoded in
            // full and its value is skipped, so unknown fields are ignored. Field 0 never occurs
            // in valid input.
            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(Stream stream, AppConfig instance)
        {
            stream.WriteByte(8);
            // Negative values are sign-extended when cast to ulong. For example, -1 becomes
            // 0xFFFFFFFFFFFFFFFF, which takes ten varint bytes, and the (int) cast in ReadField
            // turns it back into -1.
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);
            // A null custom_id leaves field 4 out. The three numeric fields are written even when
            // they equal the SetDefaults values.
            if (instance.custom_id != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.custom_id));
            }
        }

        public static byte[] SerializeToBytes(AppConfig instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
