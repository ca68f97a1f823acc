/*
 * Converts a sheet id and port id pair to and from a protocol buffer message with two string
 * fields. Serializing writes each id that is not null as a length-prefixed UTF-8 record.
 * Deserializing fills whichever fields appear and skips unknown ones, so a missing field stays
 * null.
 */
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
    /// <summary>
    /// The sheet and the port (view) on it that a camera share's master shows: protocol buffer fields
    /// 1 SheetId and 2 PortId, strings; an unset id is left out.
    /// </summary>
    public class SheetPort
    {
        public string SheetId { get; set; }

        public string PortId { get; set; }

        public static SheetPort Deserialize(byte[] buffer)
        {
            // Both ids start null; a repeated field is overwritten, so its last record wins.
            var instance = new SheetPort();
            using (var stream = new MemoryStream(buffer))
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        // Key 10 is field 1 and key 18 is field 2, both length-delimited.
                        case 10:
                            instance.SheetId = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.PortId = ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            // Any other key is decoded starting from this byte and its field is
                            // skipped; field number 0 is never valid.
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0U)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
            }
            return instance;
        }

        public static byte[] SerializeToBytes(SheetPort instance)
        {
            using (var stream = new MemoryStream())
            {
                // Only null is left out: an empty id is written as its key and a zero length, and
                // reads back as an empty string rather than null.
                if (instance.SheetId != null)
                {
                    stream.WriteByte(10);
                    // Example: SheetId "A" writes 0A 01 41.
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.SheetId));
                }
                if (instance.PortId != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.PortId));
                }
                return stream.ToArray();
            }
        }
    }
}
