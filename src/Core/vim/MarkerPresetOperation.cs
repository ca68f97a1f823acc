// The operations the issue preset cache logs (MarkerPresetOperation) and the preset file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class MarkerPresetOperation
    {
        /// <summary>
        /// Field 1 of the message. Serialize writes it every time, even when it is GetAll (0). If
        /// field 1 is missing on read, the instance keeps whatever value it already had.
        /// </summary>
        public Code code { get; set; }
        /// <summary>
        /// Field 2 holds one length-delimited MarkerPreset per item. Reading appends to this list,
        /// so deserializing into an existing instance adds presets to the ones it already has
        /// instead of replacing them.
        /// </summary>
        public List<MarkerPreset> in_presets { get; set; }
        /// <summary>
        /// Field 3 is encoded the same way as in_presets. The read method creates an empty list
        /// when this is null, so a deserialized operation never has null lists.
        /// </summary>
        public List<MarkerPreset> out_presets { get; set; }
        /// <summary>
        /// The number read from field 1 is cast straight to Code, so a value outside 0 to 3 is kept
        /// as that raw number and raises no error.
        /// </summary>
        public enum Code { GetAll = 0, Add = 1, Edit = 2, Delete = 3 }

        /// <summary>Not stored: set while the operation runs, the project it belongs to, and the last answer of a listing.</summary>
        public bool execute;
        /// <summary>
        /// None of the three unstored fields is read or written by the methods below. An operation
        /// deserialized into a new instance therefore has them at false or null.
        /// </summary>
        public ralveto.ProjectReference projectReference;
        public bool sync_complete;

        /// <summary>
        /// Treats everything from the current position to the end of the stream as one operation.
        /// </summary>
        public static MarkerPresetOperation Deserialize(Stream stream)
        {
            var instance = new MarkerPresetOperation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message, as MarkerPresetOperations.Serialize
        /// writes before each of its items.
        /// </summary>
        public static MarkerPresetOperation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerPresetOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// For a caller that already knows the message's byte count, where the stream holds no
        /// length prefix.
        /// </summary>
        public static MarkerPresetOperation DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerPresetOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream, so the whole array is read as one message.
        /// </summary>
        public static MarkerPresetOperation Deserialize(byte[] buffer)
        {
            var instance = new MarkerPresetOperation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance. Its lists are kept and added to, and any scalar present in the
        /// buffer overwrites the old value.
        /// </summary>
        public static MarkerPresetOperation Deserialize(byte[] buffer, MarkerPresetOperation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static MarkerPresetOperation Deserialize(Stream stream, MarkerPresetOperation instance)
        {
            // A limit of -1 tells read to stop at the end of the stream rather than at a byte
            // position.
            return read(stream, -1, instance);
        }

        public static MarkerPresetOperation DeserializeLengthDelimited(Stream stream, MarkerPresetOperation instance)
        {
            // The prefix is a varint byte count, and adding it to the position after the prefix
            // gives the absolute end. For example, a prefix of 12 that leaves Position at 40 makes
            // read stop at 52.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static MarkerPresetOperation DeserializeLength(Stream stream, int length, MarkerPresetOperation instance)
        {
            // Takes length as a byte count from the current position and reads no prefix.
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static MarkerPresetOperation read(Stream stream, long limit, MarkerPresetOperation instance)
        {
            var br = new BinaryReader(stream);
            // The lists are created before the loop so the repeated fields below can call Add
            // without null checks. A message with no presets still yields empty lists.
            if (instance.in_presets == null)
                instance.in_presets = new List<MarkerPreset>();
            if (instance.out_presets == null)
                instance.out_presets = new List<MarkerPreset>();
            // With a limit, the loop ends as soon as the position reaches it. Without one, it ends
            // only when ReadByte reports the end of the stream.
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // ReadByte gives -1 at the end of the stream. That is the normal stop when
                // unbounded, but inside a limited message it means the data ends before the
                // declared length.
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                // The first key byte is already consumed, so it is passed to ReadKey, which reads
                // any further varint bytes and splits the field number from the wire type.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // If field 1 appears more than once, the last value read wins.
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 2:
                        // Each field 2 entry carries its own length prefix, which bounds the
                        // nested read to that preset's bytes.
                        instance.in_presets.Add(MarkerPreset.DeserializeLengthDelimited(stream));
                        continue;
                    case 3:
                        instance.out_presets.Add(MarkerPreset.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Field number 0 is not valid in protocol buffers, so meeting it means the
                        // bytes are not aligned on a key. It is not treated as an unknown field.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Other field numbers are skipped according to their wire type, so data
                        // carrying extra fields still loads.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A nested read or a skip can run beyond the limit. Stopping anywhere but exactly on
            // it means the length prefix and the content disagree.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, MarkerPresetOperation instance)
        {
            var bw = new BinaryWriter(stream);
            // 8 is the protocol buffers key for field 1 with varint wire type (1 << 3 | 0).
            ProtocolParser.WriteUInt32(stream, 8);
            // The enum is written as its number, and reading casts it back.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.in_presets != null)
                foreach (var item in instance.in_presets)
                {
                    // 18 is field 2 with length-delimited wire type (2 << 3 | 2).
                    ProtocolParser.WriteUInt32(stream, 18);
                    // Each preset is first written into its own buffer so its byte count is known
                    // and can be written before its bytes.
                    using (var ms = new MemoryStream())
                    {
                        MarkerPreset.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        // GetBuffer can return an array longer than the data, so only ms.Length
                        // bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            if (instance.out_presets != null)
                foreach (var item in instance.out_presets)
                {
                    // 26 is field 3, length-delimited (3 << 3 | 2).
                    ProtocolParser.WriteUInt32(stream, 26);
                    using (var ms = new MemoryStream())
                    {
                        MarkerPreset.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        /// <summary>
        /// Returns the bytes with no outer length prefix, matching Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(MarkerPresetOperation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class MarkerPresetOperations
    {
        /// <summary>
        /// Field 1, repeated. Each entry is a length-prefixed MarkerPresetOperation, and reading
        /// adds entries after any already in the list.
        /// </summary>
        public List<MarkerPresetOperation> operations { get; set; }

        public static MarkerPresetOperations Deserialize(Stream stream)
        {
            var instance = new MarkerPresetOperations();
            Deserialize(stream, instance);
            return instance;
        }

        public static MarkerPresetOperations DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerPresetOperations();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MarkerPresetOperations DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerPresetOperations();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MarkerPresetOperations Deserialize(byte[] buffer)
        {
            var instance = new MarkerPresetOperations();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerPresetOperations Deserialize(byte[] buffer, MarkerPresetOperations instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static MarkerPresetOperations Deserialize(Stream stream, MarkerPresetOperations instance)
        {
            // Uses the same -1 convention as MarkerPresetOperation: no limit, stop at the end of
            // the stream.
            return read(stream, -1, instance);
        }

        public static MarkerPresetOperations DeserializeLengthDelimited(Stream stream, MarkerPresetOperations instance)
        {
            // Gives an absolute end position: the byte count from the prefix plus the position
            // right after the prefix.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static MarkerPresetOperations DeserializeLength(Stream stream, int length, MarkerPresetOperations instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static MarkerPresetOperations read(Stream stream, long limit, MarkerPresetOperations instance)
        {
            var br = new BinaryReader(stream);
            // Creating the list first means a message with no operations deserializes to an empty
            // list rather than null.
            if (instance.operations == null)
                instance.operations = new List<MarkerPresetOperation>();
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Each nested operation is read only up to its own prefix, so the outer
                        // loop resumes at the next key.
                        instance.operations.Add(MarkerPresetOperation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Landing past the limit means the last nested operation's prefix claimed more bytes
            // than the outer length allowed.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, MarkerPresetOperations instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.operations != null)
                foreach (var item in instance.operations)
                {
                    // 10 is field 1, length-delimited (1 << 3 | 2).
                    ProtocolParser.WriteUInt32(stream, 10);
                    using (var ms = new MemoryStream())
                    {
                        // The nested Serialize always writes code, so every entry is at least two
                        // bytes. For example, GetAll with both lists empty gives key 8 and varint
                        // 0.
                        MarkerPresetOperation.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        public static byte[] SerializeToBytes(MarkerPresetOperations instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class MarkerPresetsFile
    {
        /// <summary>
        /// Field 1. Reading leaves it null when absent, and Serialize skips it only when null, so
        /// an empty string is still written.
        /// </summary>
        public string Ident { get; set; }
        /// <summary>
        /// Fields 2 and 3 are varints written on every Serialize. A negative int is cast to ulong
        /// first, so -1 becomes 18446744073709551615, and the (int) cast on read turns that back
        /// into -1.
        /// </summary>
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        /// <summary>
        /// Field 4, repeated presets. Reading appends to an existing list.
        /// </summary>
        public List<MarkerPreset> Presets { get; set; }

        public static MarkerPresetsFile Deserialize(Stream stream)
        {
            var instance = new MarkerPresetsFile();
            Deserialize(stream, instance);
            return instance;
        }

        public static MarkerPresetsFile DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MarkerPresetsFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MarkerPresetsFile DeserializeLength(Stream stream, int length)
        {
            var instance = new MarkerPresetsFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MarkerPresetsFile Deserialize(byte[] buffer)
        {
            var instance = new MarkerPresetsFile();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerPresetsFile Deserialize(byte[] buffer, MarkerPresetsFile instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static MarkerPresetsFile Deserialize(Stream stream, MarkerPresetsFile instance)
        {
            return read(stream, -1, instance);
        }

        public static MarkerPresetsFile DeserializeLengthDelimited(Stream stream, MarkerPresetsFile instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static MarkerPresetsFile DeserializeLength(Stream stream, int length, MarkerPresetsFile instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static MarkerPresetsFile read(Stream stream, long limit, MarkerPresetsFile instance)
        {
            var br = new BinaryReader(stream);
            // Created up front so a file with no presets still reads back with an empty list.
            if (instance.Presets == null)
                instance.Presets = new List<MarkerPreset>();
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Field 1 is read as a length-prefixed string, the counterpart of the
                        // UTF-8 bytes Serialize writes.
                        instance.Ident = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        // The varint is read as 64 bits and narrowed to int, which undoes the sign
                        // extension applied on write.
                        instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 3:
                        instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 4:
                        // Each preset is bounded by its own length prefix, just as in the
                        // operation lists.
                        instance.Presets.Add(MarkerPreset.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Landing anywhere but exactly on the limit means a prefix and the content disagree.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, MarkerPresetsFile instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.Ident != null)
            {
                // 10 is field 1, length-delimited. WriteBytes puts the UTF-8 byte count before the
                // bytes.
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Ident));
            }
            // 16 and 24 are fields 2 and 3 as varints. Both versions are written even when they
            // are 0.
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
            ProtocolParser.WriteUInt32(stream, 24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
            if (instance.Presets != null)
                foreach (var item in instance.Presets)
                {
                    // 34 is field 4, length-delimited (4 << 3 | 2), written once per preset.
                    ProtocolParser.WriteUInt32(stream, 34);
                    using (var ms = new MemoryStream())
                    {
                        MarkerPreset.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
        }

        public static byte[] SerializeToBytes(MarkerPresetsFile instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
