/*
 * Converts an int list to and from a protocol buffer message with one repeated int32 field.
 * Serializing writes all values as one packed varint record. Deserializing accepts packed and
 * single varint records in any mix, appends them in stream order and skips other fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
    /// <summary>
    /// A list of ints as the bytes of a room player's custom property (the camera share's highlighted
    /// objects): protocol buffer field 1, repeated int32, written packed (key 10); unpacked values (key 8)
    /// are read too.
    /// </summary>
    public class ObjInts
    {
        public List<int> val { get; set; }

        public static ObjInts Deserialize(byte[] buffer)
        {
            // An empty buffer gives an empty list, just as a null or empty list serializes to
            // empty bytes.
            var instance = new ObjInts { val = new List<int>() };
            using (var stream = new MemoryStream(buffer))
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        // Key 8 is field 1 as a single varint; the cast keeps the low 32 bits, so
                        // the ten-byte form of -1 comes back as -1.
                        case 8:
                            instance.val.Add((int)ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 10:
                            // A varint byte count, then varints back to back; a count that ends
                            // inside a varint leaves the position past end and throws.
                            long end = ProtocolParser.ReadUInt32(stream) + stream.Position;
                            while (stream.Position < end)
                                instance.val.Add((int)ProtocolParser.ReadUInt64(stream));
                            if (stream.Position != end)
                                throw new InvalidOperationException("Read past max limit");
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

        public static byte[] SerializeToBytes(ObjInts instance)
        {
            using (var stream = new MemoryStream())
            {
                if (instance.val != null && instance.val.Count > 0)
                {
                    // Values are packed into a separate stream first, because their total length
                    // has to be written before them.
                    using (var packed = new MemoryStream())
                    {
                        // int32 negatives take ten bytes, as protocol buffers write them.
                        foreach (int value in instance.val)
                            ProtocolParser.WriteUInt64(packed, (ulong)(long)value);
                        // Example: values 5 and 300 pack to the three bytes 05 AC 02, so the
                        // output is 0A 03 05 AC 02.
                        stream.WriteByte(10);
                        ProtocolParser.WriteBytes(stream, packed.ToArray());
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
