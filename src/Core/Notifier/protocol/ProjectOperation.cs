/*
 * Reads and writes the project-change message in protocol buffers wire format, where each field is
 * a varint under a one-byte key. Deserialize reads key by key until the stream ends and skips
 * fields it does not know. Serialize writes all three fields every time, even when they are zero.
 * SerializeToBytes and the byte[] Deserialize wrap these in a MemoryStream.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
    /// <summary>
    /// Message for a change to a project the user has open (fields 1 to 3): code 1 background update, 2
    /// permissions changed, 3 team and permissions changed, 4 the project moved to another license
    /// (oldLicense, newLicense).
    /// </summary>
    public class ProjectOperation
    {
        public int code { get; set; }
        public int oldLicense { get; set; }
        public int newLicense { get; set; }

        public static ProjectOperation Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ProjectOperation());
        }

        /// <summary>Reads until the stream ends; unknown fields are skipped.</summary>
        public static ProjectOperation Deserialize(Stream stream, ProjectOperation instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                // ReadByte returns -1 at the end of the stream, which ends the message.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // A key is the field number shifted left by three, plus the wire type (0 for
                    // varint): field 1 gives 8, field 2 gives 16, field 3 gives 24.
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.oldLicense = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.newLicense = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // ReadKey rebuilds a possibly multi-byte key from its first byte. Field 0
                        // cannot occur in a valid message.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Fields missing from the stream keep the instance's values, which are 0 for a new
            // instance.
            return instance;
        }

        public static void Serialize(Stream stream, ProjectOperation instance)
        {
            stream.WriteByte(8);
            // A negative int becomes a large ulong, written as a ten-byte varint. Reading it back
            // with the int cast restores it: -1 becomes 0xFFFFFFFFFFFFFFFF, then -1 again.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.oldLicense);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.newLicense);
        }

        public static byte[] SerializeToBytes(ProjectOperation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
