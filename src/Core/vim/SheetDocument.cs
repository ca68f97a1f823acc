/*
 * Reads and writes a sheet document as a protocol buffers message with a string id in field 1 and
 * a nested transform in field 2. The three Deserialize families differ only in how they find the
 * message's end: the end of the stream, a varint length prefix, or a length the caller passes.
 * Each fills a new or given instance and skips unknown fields. Serialize writes the same layout,
 * nesting the transform behind its own length prefix.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;


namespace vim{
public class SheetDocument
{
    public string id { get; set; }
    public Transform_d transform { get; set; }

    public static SheetDocument Deserialize(Stream stream) {
        var instance = new SheetDocument();
        Deserialize(stream, instance);
        return instance;
    }

    public static SheetDocument DeserializeLengthDelimited(Stream stream) {
        SheetDocument instance = new SheetDocument();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static SheetDocument DeserializeLength(Stream stream, int length) {
        SheetDocument instance = new SheetDocument();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static SheetDocument Deserialize(byte[] buffer) {
        SheetDocument instance = new SheetDocument();
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Fills an existing instance, so fields absent from the buffer keep their current values.
    /// </summary>
    public static SheetDocument Deserialize(byte[] buffer, SheetDocument instance) {
        using (var ms = new MemoryStream(buffer)) {
            Deserialize(ms, instance);
            return instance;
        }
    }

    public static SheetDocument Deserialize(Stream stream, SheetDocument instance) {
        while(true) {
#pragma warning disable 164
            int keyByte = stream.ReadByte();
#pragma warning restore 164
            // Without a length limit the loop reads until the stream ends, so the message must
            // fill the rest of the stream.
            if (keyByte == -1)
                break;

            switch (keyByte) {
            // Key byte 10 is field 1 with wire type 2 (1<<3|2), and the id is a length-prefixed
            // UTF-8 string.
            case 10:
                instance.id = ProtocolParser.ReadString(stream);
                continue;
            case 18:
                // A repeated field 2 merges into the existing transform instead of replacing it,
                // following protocol buffers merge rules.
                if (instance.transform == null) {
                    instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                    continue;
                }
                Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                continue;
            default:
                // Unknown keys are decoded in full, since a key may span more than this first
                // byte, and their values are skipped so fields this class does not know are passed
                // over; field number 0 is never valid.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint seenID = key.Field;
                if (seenID == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
                continue;
            }
        }
        return instance;
    }

    public static SheetDocument DeserializeLengthDelimited(Stream stream, SheetDocument instance) {
        // The end is the prefix plus the position after reading it: a prefix of 5 read from
        // position 0 leaves Position at 1, so reading stops at 6, and the stream must support
        // Position.
        long length = (long)ProtocolParser.ReadUInt32(stream);
        length += stream.Position;
        while(stream.Position < length) {
#pragma warning disable 0164
            int keyByte = stream.ReadByte();
#pragma warning restore 0164
            // Running out of bytes before the declared end means the message is truncated.
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();

            switch (keyByte) {
            case 10:
                instance.id = ProtocolParser.ReadString(stream);
                continue;
            case 18:
                if (instance.transform == null) {
                    instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                    continue;
                }
                Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                continue;
            default:
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint seenID = key.Field;
                if (seenID == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
                continue;
            }
        }
        // A field whose value crosses the declared end leaves Position beyond it, which is
        // rejected here.
        if (stream.Position != length)
            throw new System.InvalidOperationException("Read past max limit");
        return instance;
    }

    public static SheetDocument DeserializeLength(Stream stream, int length, SheetDocument instance) {
        // Same loop as the length-prefixed form, but the caller supplies the length and no prefix
        // is read.
        long targetPosition = stream.Position + length;
        while(stream.Position < targetPosition) {
#pragma warning disable 0164
            int keyByte = stream.ReadByte();
#pragma warning restore 0164
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();

            switch (keyByte) {
            case 10:
                instance.id = ProtocolParser.ReadString(stream);
                continue;
            case 18:
                if (instance.transform == null) {
                    instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                    continue;
                }
                Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                continue;
            default:
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint seenID = key.Field;
                if (seenID == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
                continue;
            }
        }
        if (stream.Position != targetPosition)
            throw new System.InvalidOperationException("Read past max limit");
        return instance;
    }

    public static void Serialize(Stream stream, SheetDocument instance) {
        // Null fields are left out entirely, which reads back as null.
        if (instance.id != null) {
            stream.WriteByte(10);
            ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.id));
        }
        if (instance.transform != null) {
            stream.WriteByte(18);
            // The transform is encoded into a scratch stream first because its byte length must be
            // written before its bytes.
            using (MemoryStream ms = new MemoryStream()) {
                Transform_d.Serialize(ms, instance.transform);
                uint assignedTransformLength = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, assignedTransformLength);
                // GetBuffer can be longer than the data written, so only the first Length bytes
                // are copied.
                stream.Write(ms.GetBuffer(), 0, (int)assignedTransformLength);
            }
        }
    }

    public static byte[] SerializeToBytes(SheetDocument instance) {
        using (var ms = new MemoryStream()) {
            Serialize(ms, instance);
            // ToArray returns exactly the written bytes, unlike the underlying buffer.
            return ms.ToArray();
        }
    }

}
} //vim
