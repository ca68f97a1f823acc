// Protocol buffers message of a content's file list, in the generated SilentOrbit form of the
// messages beside it (ItemLocation.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using MessageReader = vimexp.MessageReader;
using MessageWriter = vimexp.MessageWriter;

namespace vim
{
    /// <summary>Locations of the files of a cad content, one per scene node index.</summary>
    public partial class VimedsLocation
    {
        public List<ItemLocation> list { get; set; }

        /// <summary>
        /// Reads an unprefixed message from the whole buffer into a new instance; the other
        /// overloads fill an instance the caller supplies.
        /// </summary>
        public static VimedsLocation Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new VimedsLocation());
        }

        public static VimedsLocation Deserialize(byte[] buffer, VimedsLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static VimedsLocation Deserialize(Stream stream, VimedsLocation instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static VimedsLocation DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new VimedsLocation());
        }

        public static VimedsLocation DeserializeLengthDelimited(Stream stream, VimedsLocation instance)
        {
            // The varint prefix is the body length, so the end is that length plus the position
            // after it, e.g. prefix 40 ending at position 2 bounds reading at 42.
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static VimedsLocation ReadFields(Stream stream, VimedsLocation instance, bool bounded, long limit)
        {
            // Items are only ever appended, so deserializing into an instance that already has
            // items adds to them instead of replacing them.
            if (instance.list == null)
                instance.list = new List<ItemLocation>();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        // Field 1 is repeated, and each occurrence is one length-delimited
                        // ItemLocation; returning false for a wrong wire type or another field
                        // number hands that key back to MessageReader.ReadFields.
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.list.Add(ItemLocation.DeserializeLengthDelimited(stream));
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, VimedsLocation instance)
        {
            // A null or empty list writes nothing, an empty message that reads back as an empty
            // list.
            if (instance.list != null)
                foreach (var item in instance.list)
                {
                    MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                    MessageWriter.WriteLengthDelimited(stream, ms => ItemLocation.Serialize(ms, item));
                }
        }

        public static byte[] SerializeToBytes(VimedsLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }


    public partial class VimedsLocation
    {
        /// <summary>Same number of items, each with the same local file (ItemLocation.IsLocalEquals); two nulls are equal.</summary>
        public static bool IsLocalEquals(VimedsLocation a, VimedsLocation b)
        {
            if (a == null || b == null) return a == b;
            int na = a.list == null ? 0 : a.list.Count, nb = b.list == null ? 0 : b.list.Count;
            if (na != nb) return false;
            // Items are compared index by index, so the same items in another order are unequal; a
            // null list counts as empty, so a null list matches an empty one.
            for (int i = 0; i < na; ++i)
                if (!ItemLocation.IsLocalEquals(a.list[i], b.list[i])) return false;
            return true;
        }
    }
}
