/*
 * Reads and writes a VimedTreeNode tree paired with a ModelBasePoints value in the protocol
 * buffers wire format, using SilentOrbit.ProtocolBuffers helpers. The root is field 1 and
 * base_points is field 2. Both are length-delimited embedded messages, so each key byte is (field
 * << 3) | 2, which gives 10 and 18. Every Deserialize overload creates or fills an instance and
 * then runs one of three read loops. The loops differ only in where they stop: at end of stream,
 * at a length read from the stream, or at a length the caller passes. Serialize is the inverse,
 * and SerializeToBytes runs it into a memory buffer.
 */
using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// Both fields start null. Serialize skips a null field, and a field is created only when its
    /// key appears in the input.
    /// </summary>
    public class LinkLocation
    {
        private VimedTreeNode _root = null;
        private ModelBasePoints _base_points = null;
        public VimedTreeNode root { get => _root; set => _root = value; }

        public ModelBasePoints base_points { get => _base_points; set => _base_points = value; }
        
        #region vimed serializable functions

        /// <summary>
        /// Reads until the stream ends, so anything after the message in the stream is parsed as
        /// more LinkLocation fields.
        /// </summary>
        public static LinkLocation Deserialize(Stream stream)
        {
            var instance = new LinkLocation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message, the same form Serialize uses for
        /// embedded messages.
        /// </summary>
        public static LinkLocation DeserializeLengthDelimited(Stream stream)
        {
            LinkLocation instance = new LinkLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static LinkLocation DeserializeLength(Stream stream, int length)
        {
            LinkLocation instance = new LinkLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static LinkLocation Deserialize(byte[] buffer)
        {
            var instance = new LinkLocation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance instead of a new one, so fields absent from the buffer keep
        /// their current values.
        /// </summary>
        public static LinkLocation Deserialize(byte[] buffer, LinkLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The only normal exit is reaching end of stream exactly where the next key byte would be.
        /// </summary>
        public static LinkLocation Deserialize(Stream stream, LinkLocation instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // A repeated field 1 is merged into the existing tree rather than
                        // replacing it, so children from both occurrences end up in one childs
                        // list.
                        if (instance.root == null)
                            instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
                        else
                            VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
                        continue;
                    case 18:
                        if (instance.base_points == null)
                            instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
                        else
                            ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
                        continue;

                    default:
                        // Any other key byte goes back to ReadKey, which decodes the full key so
                        // that SkipKey can step over the unknown value by its wire type. Keys for
                        // field 16 and above take more than one byte.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        var field = key.Field;
                        // Field number 0 is never valid in the wire format, so it indicates
                        // misaligned or corrupt input.
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;

                }
            }
            return instance;
        }


        /// <summary>
        /// Reads the varint length prefix and turns it into an absolute end position, so the stream
        /// must support Position. Example: a prefix of 20 that leaves Position at 7 gives a limit
        /// of 27. The loop stops exactly at 27 and throws if a nested read runs past it.
        /// </summary>
        public static LinkLocation DeserializeLengthDelimited(Stream stream, LinkLocation instance)
        {
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;

            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of data before the limit means the prefix promised more bytes
                    // than the stream holds.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            if (instance.root == null)
                                instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
                            else
                                VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
                            continue;
                        case 18:
                            if (instance.base_points == null)
                                instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
                            else
                                ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
                            continue;

                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            var field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;

                    }
                }
                else if (stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        /// <summary>
        /// Same bounded loop as the length-delimited form, but the caller supplies the byte count,
        /// so nothing is read before the first key.
        /// </summary>
        public static LinkLocation DeserializeLength(Stream stream, int length, LinkLocation instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            if (instance.root == null)
                                instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
                            else
                                VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
                            continue;
                        case 18:
                            if (instance.base_points == null)
                                instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
                            else
                                ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
                            continue;

                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            var field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;

                    }
                }
                else if (stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        /// <summary>
        /// Each present field is first serialized into a scratch MemoryStream, because its varint
        /// length has to be written before its bytes.
        /// </summary>
        public static void Serialize(Stream stream, LinkLocation instance)
        {
            if (instance.root != null)
            {
                stream.WriteByte(10);
                using (var ms = new MemoryStream())
                {
                    VimedTreeNode.Serialize(ms, instance.root);
                    uint rootLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, rootLength);
                    // GetBuffer returns the whole internal array, which can be longer than the
                    // data, so only rootLength bytes are copied.
                    stream.Write(ms.GetBuffer(), 0, (int)rootLength);
                }
            }
            if (instance.base_points != null)
            {
                stream.WriteByte(18);
                using (var ms = new MemoryStream())
                {
                    ModelBasePoints.Serialize(ms, instance.base_points);
                    uint base_pointsLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, base_pointsLength);
                    stream.Write(ms.GetBuffer(), 0, (int)base_pointsLength);
                }
            }
        }

        /// <summary>
        /// ToArray copies just the written bytes, unlike GetBuffer.
        /// </summary>
        public static byte[] SerializeToBytes(LinkLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
    }
}
