/*
 * Reads and writes a list of saved viewpoints plus a home id in protobuf wire format, using
 * ProtocolParser for varints, keys and strings. The three stream readers share one tag dispatch
 * and differ only in how they find the message end: the end of the stream, a varint length prefix,
 * or a length the caller passes in. Tag 10 appends a length-delimited SViewPoint, tag 26 reads a
 * string, other fields are skipped, and field 0 is rejected. Serialize produces the same tags, so
 * its output reads back through Deserialize.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;


namespace vim{
/// <summary>
/// Saved viewpoints plus the id of the one used as the home view.
/// </summary>
public partial class SViewPoints
{
    /// <summary>
    /// Every Deserialize overload creates this list if it is null, so it is never null afterwards,
    /// and entries are appended, so reading into a reused instance adds to the old viewpoints
    /// instead of replacing them.
    /// </summary>
    public List<SViewPoint> viewpoints { get; set; }
    /// <summary>
    /// Each tag-26 entry overwrites this, so when the field repeats the last value wins.
    /// </summary>
    public string homeGuid { get; set; }

    /// <summary>
    /// Reads until the stream ends, so the stream must hold only this message, with no length
    /// prefix.
    /// </summary>
    public static SViewPoints Deserialize(Stream stream) {
        var instance = new SViewPoints();
        Deserialize(stream, instance);
        return instance;
    }

    public static SViewPoints DeserializeLengthDelimited(Stream stream) {
        SViewPoints instance = new SViewPoints();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static SViewPoints DeserializeLength(Stream stream, int length) {
        SViewPoints instance = new SViewPoints();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static SViewPoints Deserialize(byte[] buffer) {
        SViewPoints instance = new SViewPoints();
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Merges into the given instance, following the same append and overwrite rules as the stream
    /// reader.
    /// </summary>
    public static SViewPoints Deserialize(byte[] buffer, SViewPoints instance) {
        using (var ms = new MemoryStream(buffer)) {
            Deserialize(ms, instance);
            return instance;
        }
    }

    public static SViewPoints Deserialize(Stream stream, SViewPoints instance) {
        // The list is created before the loop, so a message with no tag-10 entries yields an empty
        // list rather than null.
        if (instance.viewpoints == null)
            instance.viewpoints = new List<SViewPoint>();
        while(true) {
#pragma warning disable 164
            int keyByte = stream.ReadByte();
#pragma warning restore 164
            // Here the end of the stream is the normal end of the message, whereas the bounded
            // readers throw EndOfStreamException on -1.
            if (keyByte == -1)
                break;

            switch (keyByte) {
            case 10:
                instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
                continue;
            // Tag 26 is field 3; field 2 is not read here and falls through to the skip path.
            case 26:
                instance.homeGuid = ProtocolParser.ReadString(stream);
                continue;
            default:
                // ReadKey decodes the full varint key starting from the byte already read; for
                // example tag 18 (field 2, wire type 2) reaches here, and SkipKey then consumes
                // its length-delimited body.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint seenID = key.Field;
                // Field number 0 cannot occur in valid protobuf data, so seeing it usually means
                // the reader has lost its place in the stream.
                if (seenID == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
                continue;
            }
        }
        return instance;
    }

    public static SViewPoints DeserializeLengthDelimited(Stream stream, SViewPoints instance) {
        if (instance.viewpoints == null)
            instance.viewpoints = new List<SViewPoint>();
        // The declared length bounds the read so a nested message cannot consume bytes belonging
        // to its parent.
        long length = (long)ProtocolParser.ReadUInt32(stream);
        // Example: a one-byte prefix of 5 read at position 0 leaves the position at 1, so the
        // limit becomes 6.
        length += stream.Position;
        while(stream.Position < length) {
#pragma warning disable 0164
            int keyByte = stream.ReadByte();
#pragma warning restore 0164
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();

            switch (keyByte) {
            case 10:
                instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
                continue;
            case 26:
                instance.homeGuid = ProtocolParser.ReadString(stream);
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
        // Position past the end means the last field overran the declared length, which indicates
        // corrupt or mismatched data.
        if (stream.Position != length)
            throw new System.InvalidOperationException("Read past max limit");
        return instance;
    }

    public static SViewPoints DeserializeLength(Stream stream, int length, SViewPoints instance) {
        if (instance.viewpoints == null)
            instance.viewpoints = new List<SViewPoint>();
        // The caller supplies the length, so no prefix is read and the limit counts from the
        // current position.
        long targetPosition = stream.Position + length;
        while(stream.Position < targetPosition) {
#pragma warning disable 0164
            int keyByte = stream.ReadByte();
#pragma warning restore 0164
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();

            switch (keyByte) {
            case 10:
                instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
                continue;
            case 26:
                instance.homeGuid = ProtocolParser.ReadString(stream);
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

    public static void Serialize(Stream stream, SViewPoints instance) {
        // Each viewpoint is written as its own tag-10 entry with a length prefix, the protobuf
        // encoding of a repeated message field.
        if (instance.viewpoints != null) {
            foreach (var element in instance.viewpoints) {
                stream.WriteByte(10);
                using (MemoryStream ms = new MemoryStream()) {
                    SViewPoint.Serialize(ms, element);
                    uint assignedViewpointsLength = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, assignedViewpointsLength);
                    // GetBuffer returns the underlying array, which can be longer than the data
                    // written, so only the measured length is copied out.
                    stream.Write(ms.GetBuffer(), 0, (int)assignedViewpointsLength);
                }
            }
        }
        // A null homeGuid is omitted, so readers see null rather than an empty string.
        if (instance.homeGuid != null) {
            stream.WriteByte(26);
            // The string is written as UTF-8 bytes behind a varint length, which is the form
            // ReadString expects at tag 26.
            ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.homeGuid));
        }
    }

    public static byte[] SerializeToBytes(SViewPoints instance) {
        using (var ms = new MemoryStream()) {
            Serialize(ms, instance);
            // ToArray copies only the bytes written, unlike GetBuffer.
            return ms.ToArray();
        }
    }

}
} //vim
