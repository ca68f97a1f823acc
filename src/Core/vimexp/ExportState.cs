/*
 * Holds export progress and converts it to and from protocol buffers wire format by hand. Readers
 * either consume a whole stream, a varint length prefix plus that many bytes, or a given byte
 * count. Every reader first applies SetDefaults and then dispatches each key byte to ReadField.
 * Serialize writes the same field numbers back, so a written state can be read again, except for
 * the initial_* settings, which are never written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    // export progress, stored in protocol buffers format
    public class ExportState
    {
        /// <summary>
        /// These are message fields 1 to 8 in declaration order; field 7 appears once per sheet
        /// name.
        /// </summary>
        public bool model3d { get; set; }
        public bool views { get; set; }
        public int sheet_index { get; set; }
        public int sheet_batch_size { get; set; }
        public bool commited { get; set; }
        public string userInfo { get; set; }
        public List<string> existing_sheets { get; set; }
        public bool has_more_sheets { get; set; }

        // initial settings, not serialized

        public bool initial_model3d { get; set; }
        public bool initial_views { get; set; }
        public bool initial_sheets { get; set; }

        public static ExportState Deserialize(Stream stream)
        {
            ExportState instance = new ExportState();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message and stops exactly at its end.
        /// </summary>
        public static ExportState DeserializeLengthDelimited(Stream stream)
        {
            ExportState instance = new ExportState();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current stream position; the stream must support
        /// Position.
        /// </summary>
        public static ExportState DeserializeLength(Stream stream, int length)
        {
            ExportState instance = new ExportState();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ExportState Deserialize(byte[] buffer)
        {
            ExportState instance = new ExportState();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        public static ExportState Deserialize(byte[] buffer, ExportState instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        /// <summary>
        /// Reads keys until ReadByte returns -1, so the rest of the stream is taken as one message
        /// and no byte count is checked.
        /// </summary>
        public static ExportState Deserialize(Stream stream, ExportState instance)
        {
            SetDefaults(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static ExportState DeserializeLengthDelimited(Stream stream, ExportState instance)
        {
            SetDefaults(instance);
            // The prefix counts the bytes after itself, so it is added to the position reached
            // after reading it. For example, a prefix of 10 read at offset 0 leaves the position
            // at 1 and sets the limit to 11.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, instance);
        }

        public static ExportState DeserializeLength(Stream stream, int length, ExportState instance)
        {
            SetDefaults(instance);
            long limit = stream.Position + length;
            return ReadUntil(stream, limit, instance);
        }

        /// <summary>
        /// Batch size defaults to 1 when field 4 is absent. Other properties on a reused instance
        /// keep their values. A reused list keeps its entries, so sheet names read later are
        /// appended after them.
        /// </summary>
        private static void SetDefaults(ExportState instance)
        {
            instance.sheet_batch_size = 1;
            if (instance.existing_sheets == null)
                instance.existing_sheets = new List<string>();
        }

        private static ExportState ReadUntil(Stream stream, long limit, ExportState instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // The stream ended before the limit, so the message is truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                ReadField(stream, keyByte, instance);
            }

            // A field whose value crosses the limit leaves the position beyond it, for example a
            // limit of 11 with a string that ends at 13.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");

            return instance;
        }

        private static void ReadField(Stream stream, int keyByte, ExportState instance)
        {
            // Each case is a one-byte protobuf key, equal to field number times 8 plus the wire
            // type. Keys 8, 16, 24, 32, 40 and 64 are fields 1 to 5 and 8 as varints. Keys 50 and
            // 58 are fields 6 and 7 as length-delimited strings.
            switch (keyByte)
            {
                case 8:
                    instance.model3d = ProtocolParser.ReadBool(stream);
                    return;
                case 16:
                    instance.views = ProtocolParser.ReadBool(stream);
                    return;
                case 24:
                    // The value is read as a 64-bit varint and cut to int by the cast, which
                    // mirrors the (ulong) write in Serialize.
                    instance.sheet_index = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 32:
                    instance.sheet_batch_size = (int)ProtocolParser.ReadUInt64(stream);
                    return;
                case 40:
                    instance.commited = ProtocolParser.ReadBool(stream);
                    return;
                case 50:
                    instance.userInfo = ProtocolParser.ReadString(stream);
                    return;
                case 58:
                    instance.existing_sheets.Add(ProtocolParser.ReadString(stream));
                    return;
                case 64:
                    instance.has_more_sheets = ProtocolParser.ReadBool(stream);
                    return;
            }

            // Any other key, including a multi-byte one, is decoded in full and its value skipped
            // by wire type, so unknown fields are tolerated. Field number 0 never occurs in valid
            // protobuf.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");

            ProtocolParser.SkipKey(stream, key);
        }

        /// <summary>
        /// Fields are written in ascending number, with fields 1 to 5 and 8 present even when false
        /// or zero. The initial_* properties are not written, so they are lost on a round trip.
        /// </summary>
        public static void Serialize(Stream stream, ExportState instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.model3d);
            stream.WriteByte(16);
            ProtocolParser.WriteBool(stream, instance.views);
            stream.WriteByte(24);
            // A negative index is written as its 64-bit two's complement, for example -1 becomes
            // 18446744073709551615. The unchecked (int) cast on read turns it back into -1.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sheet_index);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sheet_batch_size);
            stream.WriteByte(40);
            ProtocolParser.WriteBool(stream, instance.commited);

            // A null userInfo writes no field, so a reader leaves the property as it was, which is
            // null on a fresh instance.
            if (instance.userInfo != null)
            {
                stream.WriteByte(50);
                // WriteBytes puts the byte count before the bytes, producing the length-delimited
                // form that case 50 reads; case 58 reads field 7 the same way.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.userInfo));
            }

            if (instance.existing_sheets != null)
            {
                foreach (string sheet in instance.existing_sheets)
                {
                    stream.WriteByte(58);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(sheet));
                }
            }

            stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.has_more_sheets);
        }

        public static byte[] SerializeToBytes(ExportState instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Only model3d, sheet_index, has_more_sheets and views are compared. Batch size, the
        /// commit flag, user info, the sheet list and the initial settings are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == (object)this)
                return true;

            ExportState other = obj as ExportState;
            if (other == null)
                return false;

            return other.model3d == model3d
                && other.sheet_index == sheet_index
                && other.has_more_sheets == has_more_sheets
                && other.views == views;
        }

        /// <summary>
        /// Copies the same four fields that Equals compares, and other properties, including
        /// existing_sheets, stay unchanged; other must not be null.
        /// </summary>
        public void CopyFrom(ExportState other)
        {
            model3d = other.model3d;
            sheet_index = other.sheet_index;
            has_more_sheets = other.has_more_sheets;
            views = other.views;
        }
    }
}
