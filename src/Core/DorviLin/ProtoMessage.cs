using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// The serializer members of a protocol buffers message of the service protocol, in the form
    /// the SilentOrbit generated messages of the suite have them. A message reads its known fields
    /// in ReadField (unknown ones are skipped) and writes them in Write.
    /// </summary>
    /// <summary>Any message of the service protocol (MsgArg.asObject carries one).</summary>
    public abstract class ProtoMessage
    {
        public abstract byte[] SerializeToBytes();
    }

    public abstract class ProtoMessage<T> : ProtoMessage where T : ProtoMessage<T>, new()
    {
        /// <summary>Reads the value of one field; false for a field this message does not know.</summary>
        protected abstract bool ReadField(Key key, Stream stream);
        protected abstract void Write(Stream stream);

        public static T Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer ?? new byte[0]))
                return Deserialize(ms, new T(), -1);
        }

        public static T Deserialize(Stream stream)
        {
            return Deserialize(stream, new T(), -1);
        }

        public static T DeserializeLengthDelimited(Stream stream)
        {
            long length = ProtocolParser.ReadUInt32(stream);
            return Deserialize(stream, new T(), stream.Position + length);
        }

        /// <summary>Reads to the end of the stream (limit below 0) or exactly to limit.</summary>
        static T Deserialize(Stream stream, T instance, long limit)
        {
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
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                if (!instance.ReadField(key, stream))
                    ProtocolParser.SkipKey(stream, key);
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        public static void Serialize(Stream stream, T instance)
        {
            instance.Write(stream);
        }

        public static byte[] SerializeToBytes(T instance)
        {
            using (var ms = new MemoryStream())
            {
                instance.Write(ms);
                return ms.ToArray();
            }
        }

        public override byte[] SerializeToBytes()
        {
            return SerializeToBytes((T)this);
        }

        public static void SerializeLengthDelimited(Stream stream, T instance)
        {
            ProtocolParser.WriteBytes(stream, SerializeToBytes(instance));
        }

        protected static void WriteVarint(Stream stream, uint field, ulong val)
        {
            ProtocolParser.WriteKey(stream, new Key(field, Wire.Varint));
            ProtocolParser.WriteUInt64(stream, val);
        }

        protected static float ReadFloat(Stream stream)
        {
            var raw = new byte[4];
            if (stream.Read(raw, 0, 4) != 4)
                throw new EndOfStreamException();
            return BitConverter.ToSingle(raw, 0);
        }

        /// <summary>A float field: fixed32, little-endian.</summary>
        protected static void WriteFloat(Stream stream, uint field, float val)
        {
            ProtocolParser.WriteKey(stream, new Key(field, Wire.Fixed32));
            stream.Write(BitConverter.GetBytes(val), 0, 4);
        }

        /// <summary>Writes nothing for null.</summary>
        protected static void WriteBytes(Stream stream, uint field, byte[] val)
        {
            if (val == null)
                return;
            ProtocolParser.WriteKey(stream, new Key(field, Wire.LengthDelimited));
            ProtocolParser.WriteBytes(stream, val);
        }

        protected static void WriteString(Stream stream, uint field, string val)
        {
            WriteBytes(stream, field, val == null ? null : Encoding.UTF8.GetBytes(val));
        }
    }
}
