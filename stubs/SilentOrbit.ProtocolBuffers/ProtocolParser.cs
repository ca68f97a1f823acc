// Stand-in for the SilentOrbit.ProtocolBuffers runtime, which no registry serves: the members that the
// generated serializers of this suite call, doing the protocol buffers wire encoding (varints,
// length-delimited fields, fixed32/64, skipping unknown fields). Written from its callers.
using System;
using System.IO;
using System.Text;

namespace SilentOrbit.ProtocolBuffers
{
    /// <summary>Wire types of a field key.</summary>
    public enum Wire
    {
        Varint = 0,
        Fixed64 = 1,
        LengthDelimited = 2,
        Start = 3,
        End = 4,
        Fixed32 = 5,
    }

    /// <summary>Wire type numbers as plain constants, for switch cases on raw key bytes.</summary>
    public static class WireFormat
    {
        public const int WIRETYPE_VARINT = 0;
        public const int WIRETYPE_FIXED64 = 1;
        public const int WIRETYPE_LENGTH_DELIMITED = 2;
        public const int WIRETYPE_FIXED32 = 5;
    }

    /// <summary>A field key: field number and wire type.</summary>
    public class Key
    {
        public uint Field { get; set; }
        public Wire WireType { get; set; }

        public Key(uint field, Wire wireType)
        {
            Field = field;
            WireType = wireType;
        }

        public override string ToString()
        {
            return "[Key: " + Field + ", " + WireType + "]";
        }
    }

    public static class ProtocolParser
    {
        /// <summary>Reads the rest of a key whose first byte was already read.</summary>
        public static Key ReadKey(byte firstByte, Stream stream)
        {
            if (firstByte < 128)
                return new Key((uint)(firstByte >> 3), (Wire)(firstByte & 0x07));
            uint fieldID = (uint)ReadUInt32(stream) << 4 | ((uint)(firstByte >> 3) & 0x0F);
            return new Key(fieldID, (Wire)(firstByte & 0x07));
        }

        public static void WriteKey(Stream stream, Key key)
        {
            WriteUInt32(stream, key.Field << 3 | (uint)key.WireType);
        }

        /// <summary>Skips the payload of a field of the key's wire type.</summary>
        public static void SkipKey(Stream stream, Key key)
        {
            switch (key.WireType)
            {
                case Wire.Fixed32:
                    Skip(stream, 4);
                    return;
                case Wire.Fixed64:
                    Skip(stream, 8);
                    return;
                case Wire.LengthDelimited:
                    Skip(stream, ReadUInt32(stream));
                    return;
                case Wire.Varint:
                    ReadUInt64(stream);
                    return;
                default:
                    throw new NotSupportedException("Unknown wire type: " + key.WireType);
            }
        }

        static void Skip(Stream stream, long count)
        {
            if (stream.CanSeek)
            {
                if (stream.Position + count > stream.Length)
                    throw new EndOfStreamException();
                stream.Seek(count, SeekOrigin.Current);
                return;
            }
            ReadExactly(stream, new byte[count]);
        }

        static void ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int r = stream.Read(buffer, read, buffer.Length - read);
                if (r <= 0)
                    throw new EndOfStreamException("Expected " + buffer.Length + " bytes, got " + read);
                read += r;
            }
        }

        public static byte[] ReadBytes(Stream stream)
        {
            var buffer = new byte[ReadUInt32(stream)];
            ReadExactly(stream, buffer);
            return buffer;
        }

        public static void WriteBytes(Stream stream, byte[] val)
        {
            WriteUInt32(stream, (uint)val.Length);
            stream.Write(val, 0, val.Length);
        }

        public static string ReadString(Stream stream)
        {
            return Encoding.UTF8.GetString(ReadBytes(stream));
        }

        /// <summary>
        /// Any nonzero varint reads as true here, and a multi-byte varint is consumed whole.
        /// SilentOrbit's ReadBool reads a single byte and rejects any value other than 0 or 1.
        /// </summary>
        public static bool ReadBool(Stream stream)
        {
            return ReadUInt64(stream) != 0;
        }

        public static void WriteBool(Stream stream, bool val)
        {
            stream.WriteByte(val ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// This stub keeps only the low 32 bits of a wider varint, whereas SilentOrbit's ReadUInt32
        /// throws when the value does not fit in 32 bits.
        /// </summary>
        public static uint ReadUInt32(Stream stream)
        {
            return (uint)ReadUInt64(stream);
        }

        public static void WriteUInt32(Stream stream, uint val)
        {
            WriteUInt64(stream, val);
        }

        public static ulong ReadUInt64(Stream stream)
        {
            ulong val = 0;
            for (int n = 0; n < 10; n++)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException("Stream ended inside a varint");
                val |= (ulong)(b & 0x7F) << (7 * n);
                if ((b & 0x80) == 0)
                    return val;
            }
            throw new InvalidDataException("Varint longer than 10 bytes");
        }

        public static void WriteUInt64(Stream stream, ulong val)
        {
            do
            {
                byte b = (byte)(val & 0x7F);
                val >>= 7;
                if (val != 0)
                    b |= 0x80;
                stream.WriteByte(b);
            } while (val != 0);
        }
    }
}
