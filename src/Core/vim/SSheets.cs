/*
 * Reads and writes one node of a sheet category tree in protocol buffer wire format, covering five
 * fields: sheets (tag 10), child nodes (18), name (26), modified date as ticks (32) and documents
 * (42). The public Deserialize overloads all funnel into three read loops. One stops at end of
 * stream, one reads a varint length prefix first, and one takes the length from the caller. Nested
 * messages are handed to the SSheet and SheetDocument length-delimited readers, and child nodes
 * recurse through this class's own length-delimited reader. Serialize mirrors this by writing each
 * nested message into a scratch buffer, so its byte length can precede it.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;


namespace vim{
public partial class SSheets
{
    /// <summary>
    /// A node in the category tree: sheets directly in it, child nodes, and the documents that
    /// sheets in it refer to.
    /// </summary>
    public List<SSheet> sheets { get; set; }
    /// <summary>
    /// Each child is a full node, so the tree can be any depth; serialized as repeated field 2.
    /// </summary>
    public List<SSheets> nodes { get; set; }
    /// <summary>
    /// synced, index and forceUpdate are not part of the wire format and are lost on a round trip.
    /// </summary>
    public bool synced;
    /// <summary>
    /// Field 3; the parameterless constructor leaves it null, and a null name is left out when
    /// writing.
    /// </summary>
    public string nodeName { get; set; }
    public string index = "";
    public DateTime dateModifiedUTC { get; set; }
    /// <summary>
    /// Field 5; sheets are linked to these entries by matching their owningSourceId against each
    /// document id.
    /// </summary>
    public List<SheetDocument> documents { get; set; }
    public bool forceUpdate;
    /// <summary>
    /// Leaves every list null; the deserializers create them, and Serialize treats a null list as
    /// having no entries.
    /// </summary>
    public SSheets() { }

    /// <summary>
    /// Reads until end of stream, so the stream must hold exactly one top-level message.
    /// </summary>
    public static SSheets Deserialize(Stream stream) {
        var instance = new SSheets();
        Deserialize(stream, instance);
        return instance;
    }

    public static SSheets DeserializeLengthDelimited(Stream stream) {
        SSheets instance = new SSheets();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    /// <summary>
    /// Reads exactly the given number of bytes, which the caller must already know since no prefix
    /// is read.
    /// </summary>
    public static SSheets DeserializeLength(Stream stream, int length) {
        SSheets instance = new SSheets();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    public static SSheets Deserialize(byte[] buffer) {
        SSheets instance = new SSheets();
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Fills an existing instance, so lists it already holds are appended to rather than replaced.
    /// </summary>
    public static SSheets Deserialize(byte[] buffer, SSheets instance) {
        using (var ms = new MemoryStream(buffer)) {
            Deserialize(ms, instance);
            return instance;
        }
    }

    public static SSheets Deserialize(Stream stream, SSheets instance) {
        // The lists are created before reading so repeated fields can be appended and so a message
        // with no such entries still yields empty lists rather than null.
        if (instance.sheets == null)
            instance.sheets = new List<SSheet>();
        if (instance.nodes == null)
            instance.nodes = new List<SSheets>();
        if (instance.documents == null)
            instance.documents = new List<SheetDocument>();
        while(true) {
#pragma warning disable 164
            // Field numbers 1 to 5 with their wire types give tags below 128, which fit in one
            // varint byte, so they can be matched on a single byte.
            int keyByte = stream.ReadByte();
#pragma warning restore 164
            // At top level, end of stream is the normal terminator rather than an error.
            if (keyByte == -1)
                break;

            switch (keyByte) {
            // Tag 10 is (1 << 3) | 2, that is field 1 with the length-delimited wire type; 18, 26
            // and 42 follow the same rule for fields 2, 3 and 5.
            case 10:
                instance.sheets.Add(SSheet.DeserializeLengthDelimited(stream));
                continue;
            case 18:
                // Child nodes are read recursively, so nesting depth in the data sets the
                // recursion depth here.
                instance.nodes.Add(SSheets.DeserializeLengthDelimited(stream));
                continue;
            case 26:
                // A repeated field 3 overwrites the earlier value, so the last name read wins.
                instance.nodeName = ProtocolParser.ReadString(stream);
                continue;
            // Tag 32 is field 4 as a varint holding DateTime ticks; the Kind is not stored, so
            // read values come back as Unspecified.
            case 32:
                instance.dateModifiedUTC = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                continue;
            case 42:
                instance.documents.Add(SheetDocument.DeserializeLengthDelimited(stream));
                continue;
            default:
                // Any other key is completed from the stream and skipped, so data with extra
                // fields still reads; field number 0 is never valid and marks a corrupt stream.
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

    public static SSheets DeserializeLengthDelimited(Stream stream, SSheets instance) {
        if (instance.sheets == null)
            instance.sheets = new List<SSheet>();
        if (instance.nodes == null)
            instance.nodes = new List<SSheets>();
        if (instance.documents == null)
            instance.documents = new List<SheetDocument>();
        // The length is read only after the lists exist, keeping the bounded loop identical to the
        // unbounded one.
        long length = (long)ProtocolParser.ReadUInt32(stream);
        // The prefix becomes an absolute end offset: a length of 20 read when Position is 100
        // gives an end of 120, and the stream must support Position.
        length += stream.Position;
        while(stream.Position < length) {
#pragma warning disable 0164
            int keyByte = stream.ReadByte();
#pragma warning restore 0164
            // Running out of bytes before the declared end means truncated data, unlike the
            // unbounded reader.
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();

            switch (keyByte) {
            case 10:
                instance.sheets.Add(SSheet.DeserializeLengthDelimited(stream));
                continue;
            case 18:
                instance.nodes.Add(SSheets.DeserializeLengthDelimited(stream));
                continue;
            case 26:
                instance.nodeName = ProtocolParser.ReadString(stream);
                continue;
            case 32:
                instance.dateModifiedUTC = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                continue;
            case 42:
                instance.documents.Add(SheetDocument.DeserializeLengthDelimited(stream));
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
        // A field whose encoding crosses the end leaves Position past it; this is rejected rather
        // than letting it eat into the next message.
        if (stream.Position != length)
            throw new System.InvalidOperationException("Read past max limit");
        return instance;
    }

    public static SSheets DeserializeLength(Stream stream, int length, SSheets instance) {
        if (instance.sheets == null)
            instance.sheets = new List<SSheet>();
        if (instance.nodes == null)
            instance.nodes = new List<SSheets>();
        if (instance.documents == null)
            instance.documents = new List<SheetDocument>();
        // The end is computed from the caller's length instead of a prefix read from the stream.
        long targetPosition = stream.Position + length;
        while(stream.Position < targetPosition) {
#pragma warning disable 0164
            int keyByte = stream.ReadByte();
#pragma warning restore 0164
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();

            switch (keyByte) {
            case 10:
                instance.sheets.Add(SSheet.DeserializeLengthDelimited(stream));
                continue;
            case 18:
                instance.nodes.Add(SSheets.DeserializeLengthDelimited(stream));
                continue;
            case 26:
                instance.nodeName = ProtocolParser.ReadString(stream);
                continue;
            case 32:
                instance.dateModifiedUTC = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                continue;
            case 42:
                instance.documents.Add(SheetDocument.DeserializeLengthDelimited(stream));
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

    /// <summary>
    /// Field order on write follows field numbers, except documents (field 5) come after the date;
    /// readers accept any order.
    /// </summary>
    public static void Serialize(Stream stream, SSheets instance) {
        // Each sheet is written as its own tag 10 entry, matching how the readers append one
        // element per occurrence.
        if (instance.sheets != null) {
            foreach (var element in instance.sheets) {
                stream.WriteByte(10);
                // The element is written to a scratch buffer first, because its byte length must
                // come before it on the wire.
                using (MemoryStream ms = new MemoryStream()) {
                    SSheet.Serialize(ms, element);
                    uint assignedSheetsLength = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, assignedSheetsLength);
                    // GetBuffer can be longer than the data written, so only the first Length
                    // bytes are copied.
                    stream.Write(ms.GetBuffer(), 0, (int)assignedSheetsLength);
                }
            }
        }
        if (instance.nodes != null) {
            foreach (var element in instance.nodes) {
                stream.WriteByte(18);
                using (MemoryStream ms = new MemoryStream()) {
                    // The recursion mirrors the reader, so nesting depth in the tree sets the
                    // recursion depth here too.
                    SSheets.Serialize(ms, element);
                    uint assignedNodesLength = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, assignedNodesLength);
                    stream.Write(ms.GetBuffer(), 0, (int)assignedNodesLength);
                }
            }
        }
        // A null name is omitted and reads back as null, while an empty string is written with a
        // zero length and reads back as empty.
        if (instance.nodeName != null) {
            stream.WriteByte(26);
            // WriteBytes adds the varint length before the UTF-8 bytes, which ReadString consumes
            // on the way back.
            ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.nodeName));
        }
        // The date is always written, even when it is default(DateTime), which encodes as 0 ticks.
        stream.WriteByte(32);
        // Ticks are non-negative for any valid DateTime, so the cast to ulong does not lose sign.
        ProtocolParser.WriteUInt64(stream, (ulong)instance.dateModifiedUTC.Ticks);
        if (instance.documents != null) {
            foreach (var element in instance.documents) {
                stream.WriteByte(42);
                using (MemoryStream ms = new MemoryStream()) {
                    SheetDocument.Serialize(ms, element);
                    uint assignedDocumentsLength = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, assignedDocumentsLength);
                    stream.Write(ms.GetBuffer(), 0, (int)assignedDocumentsLength);
                }
            }
        }
    }

    /// <summary>
    /// ToArray returns only the bytes written, unlike the GetBuffer calls used for nested messages.
    /// </summary>
    public static byte[] SerializeToBytes(SSheets instance) {
        using (var ms = new MemoryStream()) {
            Serialize(ms, instance);
            return ms.ToArray();
        }
    }

}
} //vim
