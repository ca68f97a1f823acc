/*
 * Stores a list of string-keyed byte-array entries and converts it to and from Protocol Buffers
 * wire format. KeyValue is one entry, encoded as field 1 (key string) and field 2 (value bytes);
 * the container encodes each entry as a length-delimited repeated field 1. The readers append
 * entries to list without clearing it, and Serialize writes each entry through a scratch buffer so
 * its length prefix can come first. set and tryGet turn strings (as UTF-8) and Guids into bytes
 * and look entries up by the first matching key. set nulls list once its last entry is removed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace vim
{
    public partial class SMarker
    {
        public partial class InternalProperties
        {
            /// <summary>
            /// One entry. Its readers do not reset key or value, so reading into a reused KeyValue
            /// keeps any field the message omits.
            /// </summary>
            public class KeyValue
            {
                public string key { get; set; }

                public byte[] value { get; set; }

                /// <summary>
                /// Reads to end of stream, so the stream must hold just this one entry.
                /// </summary>
                public static SMarker.InternalProperties.KeyValue Deserialize(Stream stream)
                {
                    SMarker.InternalProperties.KeyValue instance = new SMarker.InternalProperties.KeyValue();
                    Deserialize(stream, instance);
                    return instance;
                }
                public static SMarker.InternalProperties.KeyValue DeserializeLengthDelimited(Stream stream)
                {
                    SMarker.InternalProperties.KeyValue instance = new SMarker.InternalProperties.KeyValue();
                    DeserializeLengthDelimited(stream, instance);
                    return instance;
                }
                public static SMarker.InternalProperties.KeyValue DeserializeLength(Stream stream, int length)
                {
                    SMarker.InternalProperties.KeyValue instance = new SMarker.InternalProperties.KeyValue();
                    DeserializeLength(stream, length, instance);
                    return instance;
                }
                public static SMarker.InternalProperties.KeyValue Deserialize(byte[] buffer)
                {
                    SMarker.InternalProperties.KeyValue instance = new SMarker.InternalProperties.KeyValue();
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }
                /// <summary>
                /// Fills the given entry from the buffer and returns that same object.
                /// </summary>
                public static SMarker.InternalProperties.KeyValue Deserialize(byte[] buffer, SMarker.InternalProperties.KeyValue instance)
                {
                    using (var ms = new MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }
                /// <summary>
                /// Ends quietly at end of stream; unknown fields are skipped and field 0 throws.
                /// </summary>
                public static SMarker.InternalProperties.KeyValue Deserialize(Stream stream, SMarker.InternalProperties.KeyValue instance)
                {
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            break;
                        switch (keyByte)
                        {
                            // 10 = field 1 << 3 | 2, a length-delimited string.
                            case 10:
                                instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                break;
                            // 18 = field 2 << 3 | 2, length-delimited bytes.
                            case 18:
                                instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                break;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                    }
                    return instance;
                }
                public static SMarker.InternalProperties.KeyValue DeserializeLengthDelimited(Stream stream, SMarker.InternalProperties.KeyValue instance)
                {
                    // The varint prefix gives the entry's byte count; adding Position after
                    // reading it makes the limit absolute.
                    long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                    limit += stream.Position;
                    while (true)
                    {
                        // The loop stops exactly at the limit; a field that ran past it throws
                        // InvalidOperationException.
                        if (stream.Position >= limit)
                        {
                            if (stream.Position == limit)
                                break;
                            else
                                throw new InvalidOperationException("Read past max limit");
                        }
                        int keyByte = stream.ReadByte();
                        // Reaching end of stream inside a declared length is an error.
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                break;
                            case 18:
                                instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                break;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                    }
                    return instance;
                }
                public static SMarker.InternalProperties.KeyValue DeserializeLength(Stream stream, int length, SMarker.InternalProperties.KeyValue instance)
                {
                    // The length is counted from the current Position; a length of 0 returns the
                    // entry untouched.
                    long limit = stream.Position + length;
                    while (true)
                    {
                        if (stream.Position >= limit)
                        {
                            if (stream.Position == limit)
                                break;
                            else
                                throw new InvalidOperationException("Read past max limit");
                        }
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                break;
                            case 18:
                                instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                break;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                    }
                    return instance;
                }
                /// <summary>
                /// Null members are left out entirely, and the readers accept that because they
                /// require no field. 0x0a and 0x12 are the same keys the readers match as 10 and
                /// 18.
                /// </summary>
                public static void Serialize(Stream stream, SMarker.InternalProperties.KeyValue instance)
                {
                    if (instance.key != null)
                    {
                        stream.WriteByte(0x0a);
                        // The key is written as UTF-8 bytes with a length prefix, which ReadString
                        // decodes back. An empty key is still written, because only null is
                        // skipped.
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.key));
                    }
                    if (instance.value != null)
                    {
                        stream.WriteByte(0x12);
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.value);
                    }
                }
                public static byte[] SerializeToBytes(SMarker.InternalProperties.KeyValue instance)
                {
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms, instance);
                        // ToArray returns just the bytes that were written, not the whole internal
                        // buffer.
                        return ms.ToArray();
                    }
                }
            }

            /// <summary>
            /// Entries are appended to list, which is created when null but never cleared, so
            /// reading into a populated instance adds to it. A repeated key becomes a second entry
            /// that Find-based lookups never reach.
            /// </summary>
            public static SMarker.InternalProperties Deserialize(Stream stream, SMarker.InternalProperties instance)
            {
                if (instance.list == null)
                    instance.list = new List<KeyValue>();
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10:
                            // Each key 10 introduces one length-prefixed KeyValue sub-message.
                            instance.list.Add(KeyValue.DeserializeLengthDelimited(stream));
                            break;
                        default:
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                return instance;
            }
            public static SMarker.InternalProperties DeserializeLengthDelimited(Stream stream, SMarker.InternalProperties instance)
            {
                if (instance.list == null)
                    instance.list = new List<KeyValue>();
                // The limit is computed as an absolute position, the same way as in
                // KeyValue.DeserializeLengthDelimited.
                long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.list.Add(KeyValue.DeserializeLengthDelimited(stream));
                            break;
                        default:
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                return instance;
            }
            public static SMarker.InternalProperties DeserializeLength(Stream stream, int length, SMarker.InternalProperties instance)
            {
                if (instance.list == null)
                    instance.list = new List<KeyValue>();
                // Uses the length the caller supplies and reads no prefix.
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position >= limit)
                    {
                        if (stream.Position == limit)
                            break;
                        else
                            throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.list.Add(KeyValue.DeserializeLengthDelimited(stream));
                            break;
                        default:
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                return instance;
            }

            /// <summary>
            /// A null list writes nothing, and reading zero bytes back gives a non-null empty list.
            /// </summary>
            public static void Serialize(Stream stream, SMarker.InternalProperties instance)
            {
                if (instance.list != null)
                {
                    foreach (var element in instance.list)
                    {
                        stream.WriteByte(0x0a);
                        // Each entry is written to a scratch stream first, because its length
                        // prefix must come before its bytes and is known only after encoding.
                        using (var ms = new MemoryStream())
                        {
                            KeyValue.Serialize(ms, element);
                            uint length = (uint)ms.Length;
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                            // GetBuffer exposes the scratch stream's whole backing array, which
                            // can be longer than what was written, so only length bytes are
                            // copied.
                            stream.Write(ms.GetBuffer(), 0, (int)length);
                        }
                    }
                }
            }
            public static byte[] SerializeToBytes(SMarker.InternalProperties instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// A null string takes the removal path of set(string, byte[]); any other value is
            /// stored as its UTF-8 bytes.
            /// </summary>
            public bool set(string key, string value)
            {
                byte[] buffer = null;
                if (value != null)
                    buffer = Encoding.UTF8.GetBytes(value);
                return set(key, buffer);
            }
            /// <summary>
            /// Stores the 16 bytes from Guid.ToByteArray, which tryGet(string, out Guid) turns back
            /// into the same Guid.
            /// </summary>
            public bool set(string key, Guid value)
            {
                byte[] buffer = value.ToByteArray();
                return set(key, buffer);
            }
            /// <summary>
            /// Returns true only when the list changed. A null or empty key is refused with false;
            /// a non-null value adds or replaces an entry, and a null value removes one.
            /// </summary>
            public bool set(string key, byte[] value)
            {
                if (string.IsNullOrEmpty(key) == true)
                    return false;
                if (value != null)
                {
                    if (list == null)
                        list = new List<KeyValue>();
                    // Find returns the first entry with this key, so only that entry is compared
                    // and updated.
                    KeyValue item = list.Find(item0 => item0.key == key);
                    if (item != null)
                    {
                        // Storing equal bytes again counts as no change: set("a", {1,2}) on an
                        // entry that already holds {1,2} returns false.
                        if (IsEquals(value, item.value) == true)
                            return false;
                        // The caller's array is stored by reference, so later changes to it show
                        // through tryGet.
                        item.value = value;
                    }
                    else
                    {
                        item = new KeyValue();
                        item.key = key;
                        item.value = value;
                        list.Add(item);
                    }
                    return true;
                }
                else
                {
                    if (list != null)
                    {
                        // Only the first entry with the key is removed.
                        var index = list.FindIndex(item => item.key == key);
                        if (index >= 0)
                        {
                            list.RemoveAt(index);
                            // Dropping the list once it is empty keeps isEmpty true after the last
                            // removal. Removing the only key, for example, leaves list null and
                            // returns true.
                            if (list.Count == 0)
                                list = null;
                            return true;
                        }
                    }
                    // There was nothing to remove, including when list is already null.
                    return false;
                }
            }


            /// <summary>
            /// Decodes the stored bytes as UTF-8, and a missing key returns false. An entry whose
            /// value is null makes GetString throw, which the catch turns into false with value
            /// null.
            /// </summary>
            public bool tryGet(string key, out string value)
            {
                value = null;
                byte[] buffer;
                if (tryGet(key, out buffer) == true)
                {
                    try
                    {
                        value = Encoding.UTF8.GetString(buffer);
                        return true;
                    }
                    catch { }
                }
                return false;
            }
            /// <summary>
            /// new Guid(byte[]) requires exactly 16 bytes, so any other stored length, or a null
            /// value, ends in the catch and returns false with Guid.Empty.
            /// </summary>
            public bool tryGet(string key, out Guid value)
            {
                value = Guid.Empty;
                byte[] buffer;
                if (tryGet(key, out buffer) == true)
                {
                    try
                    {
                        value = new Guid(buffer);
                        return true;
                    }
                    catch { }
                }
                return false;
            }
            /// <summary>
            /// Returns the stored array itself, not a copy. An entry read from a message without
            /// field 2 has a null value, and this still returns true with value null.
            /// </summary>
            public bool tryGet(string key, out byte[] value)
            {
                value = null;
                if (list == null || string.IsNullOrEmpty(key) == true)
                    return false;
                var item = list.Find(item0 => item0.key == key);
                if (item == null)
                    return false;
                value = item.value;
                return true;
            }
            /// <summary>
            /// Only a null list counts as empty. A non-null list with no entries, as left by a
            /// reader that found no field 1, returns false, though isEquals treats the two alike.
            /// </summary>
            public bool isEmpty()
            {
                if (list == null)
                    return true;
                return false;
            }
            /// <summary>
            /// Two null arrays are equal, and a null array never equals a non-null one. Lengths
            /// are compared first, then byte by byte.
            /// </summary>
            public static bool IsEquals(byte[] a0, byte[] a1)
            {
                if (a0 == null || a1 == null)
                    return a0 == a1;
                if (a0.Length != a1.Length)
                    return false;
                for(var i = 0; i < a0.Length; i++)
                {
                    if (a0[i] != a1[i])
                        return false;
                }
                return true;
            }
            /// <summary>
            /// Null instances, null lists and empty lists all compare equal to each other.
            /// Otherwise the counts must match, and each entry of p0 must have a key in p1 whose
            /// first match holds equal bytes, so entry order does not matter.
            /// </summary>
            public static bool isEquals(InternalProperties p0, InternalProperties p1)
            {
                if ((p0 == null || p0.list == null || p0.list.Count == 0) && (p1 == null || p1.list == null || p1.list.Count == 0))
                    return true;
                if ((p0 == null || p0.list == null || p0.list.Count == 0))
                    return false;
                if ((p1 == null || p1.list == null || p1.list.Count == 0))
                    return false;
                if (p0.list.Count != p1.list.Count)
                    return false;
                foreach (var entry0 in p0.list)
                {
                    var entry1 = p1.list.Find(item => item.key == entry0.key);
                    if (entry1 == null)
                        return false;
                    if (IsEquals(entry0.value, entry1.value) == false)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Copies the list into new KeyValue objects, so adding or removing entries on one
            /// instance does not affect the other, but each value array is shared by reference. A
            /// null list stays null.
            /// </summary>
            public InternalProperties(InternalProperties other)
            {
                if (other.list != null)
                {
                    this.list = new List<KeyValue>(other.list.Count);
                    foreach (var item in other.list)
                    {
                        KeyValue c = new KeyValue();
                        c.key = item.key;
                        c.value = item.value;
                        this.list.Add(c);
                    }
                }
            }
            /// <summary>
            /// Leaves list null, so a new instance reports isEmpty as true.
            /// </summary>
            public InternalProperties()
            {
            }
        }
    }
}
