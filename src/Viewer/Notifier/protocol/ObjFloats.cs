/*
 * Converts a float list to and from a protocol buffer message with one repeated float field.
 * Serializing writes one packed record. Deserializing accepts packed and unpacked records in any
 * mix, appends the values in stream order and skips other fields. Floats are 4-byte little-endian
 * values, as BinaryReader and BinaryWriter use them and as the fixed32 encoding requires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
    /// <summary>
    /// A list of floats as the bytes of a room player's custom property (the camera share's clipping
    /// planes, sheet port position): protocol buffer field 1, repeated float, written packed (key 10);
    /// unpacked values (key 13) are read too.
    /// </summary>
    public class ObjFloats
    {
        public List<float> val { get; set; }

        public static ObjFloats Deserialize(byte[] buffer)
        {
            // The list starts empty, so an empty buffer gives an empty list, as does a null or
            // empty list once serialized.
            var instance = new ObjFloats { val = new List<float>() };
            using (var stream = new MemoryStream(buffer))
            {
                // The reader shares the stream, so each ReadSingle moves stream.Position on by
                // four bytes.
                var reader = new BinaryReader(stream);
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        // Key 13 is field 1 with the 32-bit wire type, so a single float follows.
                        case 13:
                            instance.val.Add(reader.ReadSingle());
                            continue;
                        // Key 10 is field 1, length-delimited: a varint byte count, then packed
                        // floats. Example: a count of 6 reads one float up to position 4 and a
                        // second up to 8, which passes the end and throws.
                        case 10:
                            long end = ProtocolParser.ReadUInt32(stream) + stream.Position;
                            while (stream.Position < end)
                                instance.val.Add(reader.ReadSingle());
                            if (stream.Position != end)
                                throw new InvalidOperationException("Read past max limit");
                            continue;
                        default:
                            // Any other key is decoded starting from this byte and its field is
                            // skipped; field number 0 is never valid in protocol buffers.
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

        public static byte[] SerializeToBytes(ObjFloats instance)
        {
            using (var stream = new MemoryStream())
            {
                // Nothing is written for a null or empty list, so the output is empty.
                if (instance.val != null && instance.val.Count > 0)
                {
                    stream.WriteByte(10);
                    // The byte count is four per float: three values write 10, 12 and twelve
                    // bytes, fourteen bytes in all.
                    ProtocolParser.WriteUInt32(stream, (uint)(instance.val.Count * 4));
                    var writer = new BinaryWriter(stream);
                    foreach (float value in instance.val)
                        writer.Write(value);
                    writer.Flush();
                }
                return stream.ToArray();
            }
        }
    }
}
