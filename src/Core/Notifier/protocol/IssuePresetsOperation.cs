/*
 * Converts a two-field protocol buffers message, an int code and an optional presets string, to
 * and from bytes through SilentOrbit's ProtocolParser. The Deserialize overloads share three
 * reading loops: one runs to the end of the stream, one first reads a varint length prefix, and
 * one takes its byte count from the caller. Serialize always emits field 1 and emits field 2 only
 * when presets is non-null.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace Notifier.protocol
{
    public class IssuePresetsOperation
    {
        #region Properties
        /// <summary>
        /// Field 1, a varint. Code has Add = 0, so a message without field 1 reads as Add.
        /// </summary>
        public int code { get; set; }

        /// <summary>
        /// Field 2, UTF-8 text; null when absent.
        /// </summary>
        public string presets { get; set; }
        #endregion
        #region Static Deserialize methods
        /// <summary>
        /// Uses the unbounded loop, so no other data may follow the message in the stream.
        /// </summary>
        public static IssuePresetsOperation Deserialize(Stream stream)
        {
            IssuePresetsOperation instance = new IssuePresetsOperation();
            Deserialize(stream, instance);
            return instance;
        }

        public static IssuePresetsOperation DeserializeLengthDelimited(Stream stream)
        {
            IssuePresetsOperation instance = new IssuePresetsOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static IssuePresetsOperation DeserializeLength(Stream stream, int length)
        {
            IssuePresetsOperation instance = new IssuePresetsOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static IssuePresetsOperation Deserialize(byte[] buffer)
        {
            IssuePresetsOperation instance = new IssuePresetsOperation();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reusing an instance merges: only fields present in the buffer overwrite existing values.
        /// </summary>
        public static IssuePresetsOperation Deserialize(byte[] buffer, IssuePresetsOperation instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static IssuePresetsOperation Deserialize(Stream stream, IssuePresetsOperation instance)
        {
            while(true)
            {
                // A -1 from ReadByte at a key position ends the message normally.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 8 is field 1 with the varint wire type (1 << 3 | 0).
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key 18 is field 2 with the length-delimited wire type (2 << 3 | 2). If it
                    // appears twice, the last value wins.
                    case 18:
                        instance.presets = ProtocolParser.ReadString(stream);
                        continue;
                    // Any other key is decoded fully and its value skipped. This includes field 1
                    // or 2 sent with an unexpected wire type.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static IssuePresetsOperation DeserializeLengthDelimited(Stream stream, IssuePresetsOperation instance)
        {
            // ReadUInt32 consumes the varint prefix, and the end offset is measured from the
            // position after it. Example: a one-byte prefix of 4 read from offset 0 leaves
            // Position at 1, so the limit is 5.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                // Reaching the limit exactly ends the loop. Going past it throws, because a value
                // crossed the boundary.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Hitting the end of the stream inside the declared length means the input is
                // truncated.
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                switch (keyByte)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.presets = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                        {
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static IssuePresetsOperation DeserializeLength(Stream stream, int length, IssuePresetsOperation instance)
        {
            // The caller's length sets the stop point. For example, Position 20 and length 6 stop
            // the loop at 26.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new EndOfStreamException();
                }
                switch (keyByte)
                {
                    case 8:
                        instance.code = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.presets = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                        {
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        #endregion
        #region Static Serialize method
        /// <summary>
        /// Example: code 1 and presets "ab" give 08 01 12 02 61 62.
        /// </summary>
        public static void Serialize(Stream stream, IssuePresetsOperation instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            // A null presets writes nothing, so it is still null after reading the bytes back.
            if (instance.presets != null)
            {
                stream.WriteByte(18);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(instance.presets);
                ProtocolParser.WriteBytes(stream, bytes);
            }
        }
        #endregion
        #region Static SerializeToBytes method
        public static byte[] SerializeToBytes(IssuePresetsOperation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
        /// <summary>
        /// Values meant for code. Add is 0 and so matches a code that was never set.
        /// </summary>
        public enum Code
        {
            Add = 0,
            Edit = 1,
            Remove = 2,
        }
    }
}
