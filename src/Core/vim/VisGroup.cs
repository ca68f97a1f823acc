// The visibility tree (VisGroup) and colour tree (ColorGroup) that an issue or viewpoint records of the
// scene: a group per scene, level, category, family or object, with its state and children.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class VisGroup
    {
        /// <summary>
        /// Field 1 on the wire. Serialize writes it only when it is not null, so a null name reads
        /// back as null, and isEquals compares names with string.Equals, which is ordinal and
        /// case-sensitive.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// The cast from the read varint does no range check, so bits that no Flags name covers
        /// survive a read and a later Serialize unchanged.
        /// </summary>
        public Flags proto3_flags;
        public GroupType proto3_type;
        /// <summary>
        /// read() replaces a null list with an empty one, so a deserialized group never has null
        /// childs. A group built with new keeps null until it is filled, and Serialize and isEquals
        /// treat null the same as an empty list.
        /// </summary>
        public List<VisGroup> childs { get; set; }
        /// <summary>
        /// Field 5. It is written even when it is 0, and isEquals compares it.
        /// </summary>
        public ulong hash { get; set; }
        public ulong unique { get; set; }
        /// <summary>
        /// Many names below share one value, so Enum.ToString or GetName on such a value returns
        /// only one of its names. Text output cannot tell, for example, Ghost from IsTransparent.
        /// </summary>
        [Flags]
        public enum Flags
        {
            /// <summary>
            /// None, Hidden, GroupHidden, HIDDEN and Invisible are all 0. HasFlag with any of them
            /// returns true for every value, so test those states with == instead.
            /// </summary>
            None = 0,
            Visible = 1,
            /// <summary>What 016 writes to hide a node (None) and reads as hidden (an object's flags 0).</summary>
            Hidden = None,
            /// <summary>
            /// Ghost (4) is the same value as GroupVisible, Undefined2, IsTransparent and
            /// AllTransparent. Setting one of them sets all of them.
            /// </summary>
            Ghost = 4,
            // A node's state as 016's object tree reads it back (GetHierarchyFlags): visible, transparent, hidden.
            GroupVisible = Ghost,
            GroupHidden = Hidden,
            GroupVisibleMixed = Visible,
            /// <summary>
            /// Undefined is a bit of its own (32), unlike Undefined2, which is Ghost.
            /// </summary>
            Undefined = 32,
            Undefined2 = Ghost,
            Default = Visible,
            AllVisible = Visible,
            /// <summary>001's IFC export: the scenes listed under a VISIBILITY_INVISIBLE_PROPETIES group are the only ones exported.</summary>
            WhiteList = 128,
            /// <summary>The Revit sheets window's sheet tree (ExportParams.sheetGroup): a sheet taken into the export, one exported as an image, a choice made by sheet sets.</summary>
            FLAG_HIDDEN = 2,
            /// <summary>
            /// The sheet bits 2, 256 and 512 do not overlap Visible (1) or Ghost (4), so they can
            /// be OR-ed into the same value as a node state.
            /// </summary>
            FLAG_RASTERIZED = 256,
            FLAG_SELECT_SHEET_SETS = 512,
            // names of the viewer (016): node states of its object tree
            Normal = Default,
            Show = Visible,
            VISIBLE = Visible,
            HIDDEN = Hidden,
            Invisible = Hidden,
            /// <summary>Visible itself while its group is hidden.</summary>
            VISIBLE_BLOCKED = Visible | GroupHidden,
            IsTransparent = Ghost,
            /// <summary>Turns ghosted nodes back to visible, leaving the others as they are.</summary>
            Opaque = 1024,
            /// <summary>
            /// Opaque and AllOpaque are the separate bit 1024. They are not the absence of Ghost.
            /// </summary>
            AllOpaque = Opaque,
            AllTransparent = Ghost,
        }

        /// <summary>VISIBILITY_INVISIBLE_PROPETIES: a group listing scenes by unique id (001's IFC export filter).</summary>
        public enum GroupType { None = 0, Root = 1, Scene = 2, Level = 3, Category = 4, Family = 5, Object = 6, VISIBILITY_INVISIBLE_PROPETIES = 7, GROUP_ROOT = Root, GROUP_SHEET = 8 }

        /// <summary>The state of the group; proto3_flags and proto3_type are what the message carries.</summary>
        public Flags flags { get { return proto3_flags; } set { proto3_flags = value; } }
        /// <summary>
        /// This wraps proto3_type like flags does. The property and the public field are the same
        /// storage, so writing either one changes what Serialize emits.
        /// </summary>
        public GroupType type { get { return proto3_type; } set { proto3_type = value; } }

        /// <summary>The children by hash (or by the hash of the lowercased name) and by unique id, filled by the callers that look them up.</summary>
        public Dictionary<ulong, VisGroup> childsMap;
        /// <summary>
        /// Neither map is serialized or compared by isEquals. clone sets both to null in the copy,
        /// because they would otherwise point at the original's children, so a caller must rebuild
        /// them before looking up a cloned tree.
        /// </summary>
        public Dictionary<ulong, VisGroup> childsMapUnique;

        /// <summary>
        /// MemberwiseClone copies name, flags, type, hash and unique. childs is then rebuilt by
        /// cloning each child recursively, so editing the copy's subtree never touches the
        /// original.
        /// </summary>
        public VisGroup clone()
        {
            var c = (VisGroup)MemberwiseClone();
            c.childsMap = null;
            c.childsMapUnique = null;
            if (childs != null)
            {
                c.childs = new List<VisGroup>(childs.Count);
                foreach (var child in childs) c.childs.Add(child.clone());
            }
            return c;
        }

        public bool IsEquals(VisGroup other)
        {
            return isEquals(this, other);
        }

        /// <summary>The same tree: name, flags, type and children in order; two nulls are equal.</summary>
        public static bool isEquals(VisGroup g0, VisGroup g1)
        {
            // Both null gives true, and exactly one null gives false, before any member is read.
            if (g0 == null || g1 == null) return g0 == g1;
            // hash and unique are compared too, so two groups with the same name and state but
            // different ids are not equal.
            if (!string.Equals(g0.name, g1.name) || g0.flags != g1.flags || g0.type != g1.type || g0.hash != g1.hash || g0.unique != g1.unique)
                return false;
            // A null list counts as zero children, so null and an empty list compare equal.
            int n0 = g0.childs == null ? 0 : g0.childs.Count, n1 = g1.childs == null ? 0 : g1.childs.Count;
            if (n0 != n1) return false;
            // Children are matched by position, so the same children in a different order make the
            // trees unequal.
            for (int i = 0; i < n0; i++)
                if (!isEquals(g0.childs[i], g1.childs[i])) return false;
            return true;
        }

        public static VisGroup Deserialize(Stream stream)
        {
            var instance = new VisGroup();
            Deserialize(stream, instance);
            return instance;
        }

        public static VisGroup DeserializeLengthDelimited(Stream stream)
        {
            var instance = new VisGroup();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static VisGroup DeserializeLength(Stream stream, int length)
        {
            var instance = new VisGroup();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole buffer is one message, and reading stops at its end.
        /// </summary>
        public static VisGroup Deserialize(byte[] buffer)
        {
            var instance = new VisGroup();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields absent from the buffer keep the instance's old values, and decoded children are
        /// appended to any list it already has rather than replacing it.
        /// </summary>
        public static VisGroup Deserialize(byte[] buffer, VisGroup instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static VisGroup Deserialize(Stream stream, VisGroup instance)
        {
            // A limit of -1 means unbounded, so the stream must hold nothing after this message,
            // or the following bytes are parsed as more fields.
            return read(stream, -1, instance);
        }

        public static VisGroup DeserializeLengthDelimited(Stream stream, VisGroup instance)
        {
            // The varint length prefix is turned into an absolute end position. This uses
            // stream.Position, so the stream must support it.
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static VisGroup DeserializeLength(Stream stream, int length, VisGroup instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static VisGroup read(Stream stream, long limit, VisGroup instance)
        {
            var br = new BinaryReader(stream);
            // Existing children are kept and new ones are appended after them.
            if (instance.childs == null)
                instance.childs = new List<VisGroup>();
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream is a normal finish only when unbounded. Inside a length-delimited
                // child it means the data was cut short, and it throws.
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                // The key is (field << 3) | wire type. For example, 34 = (4 << 3) | 2 is field 4,
                // length-delimited.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        instance.proto3_flags = (Flags)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 3:
                        instance.proto3_type = (GroupType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 4:
                        // Each child is read by a recursive call with its own length limit, so
                        // nesting depth equals tree depth.
                        instance.childs.Add(VisGroup.DeserializeLengthDelimited(stream));
                        continue;
                    case 5:
                        instance.hash = ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 6:
                        instance.unique = ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Field number 0 is never valid in protobuf, so it is taken as a corrupt
                        // stream rather than skipped.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // SkipKey moves past the payload according to its wire type, so fields
                        // this reader does not know do not stop it.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Landing past the limit means a field overran the message length. That throws, rather
            // than going on to consume the parent's next field.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, VisGroup instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.name != null)
            {
                // 10 = (1 << 3) | 2, which is field 1, length-delimited. It pairs with ReadString
                // in read().
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            // 16 = (2 << 3) | 0, which is field 2 as a varint. Even a value of 0 costs two bytes
            // here.
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.proto3_flags);
            // 24 = (3 << 3) | 0, which is field 3 as a varint.
            ProtocolParser.WriteUInt32(stream, 24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.proto3_type);
            if (instance.childs != null)
                foreach (var item in instance.childs)
                {
                    // 34 is field 4, length-delimited. One key is written per child, which is the
                    // repeated-field form that read() appends from.
                    ProtocolParser.WriteUInt32(stream, 34);
                    // The child is written to a scratch buffer first, because its length prefix
                    // must come before its body. A tree of depth d therefore copies its deepest
                    // bytes d times.
                    using (var ms = new MemoryStream())
                    {
                        VisGroup.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        // GetBuffer can be longer than the data, so only ms.Length bytes are
                        // copied.
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            // 40 and 48 are fields 5 and 6. They are written after the children, which read()
            // accepts because it does not depend on field order.
            ProtocolParser.WriteUInt32(stream, 40);
            ProtocolParser.WriteUInt64(stream, instance.hash);
            ProtocolParser.WriteUInt32(stream, 48);
            ProtocolParser.WriteUInt64(stream, instance.unique);
        }

        public static byte[] SerializeToBytes(VisGroup instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray returns exactly the written bytes, unlike GetBuffer.
                return ms.ToArray();
            }
        }
    }

    public partial class ColorGroup
    {
        public string name { get; set; }
        public GroupType proto3_type;
        /// <summary>
        /// Field 3, written and read as a 32-bit varint. Any value of 2^28 or more, such as one
        /// with the top byte 0xFF, takes five bytes.
        /// </summary>
        public uint color_argb { get; set; }
        public List<ColorGroup> childs { get; set; }
        public ulong hash { get; set; }
        public ulong unique { get; set; }
        /// <summary>
        /// This is a separate enum from VisGroup.GroupType and has no values 7 or 8, so converting
        /// between the two needs a cast by number.
        /// </summary>
        public enum GroupType { None = 0, Root = 1, Scene = 2, Level = 3, Category = 4, Family = 5, Object = 6 }

        public GroupType type { get { return proto3_type; } set { proto3_type = value; } }

        /// <summary>The children by hash (or by the hash of the lowercased name) and by unique id, filled by the callers that look them up.</summary>
        public Dictionary<ulong, ColorGroup> childsMap;
        /// <summary>
        /// Like VisGroup's maps, these are not serialized or compared, and clone resets them.
        /// </summary>
        public Dictionary<ulong, ColorGroup> childsMapUnique;

        /// <summary>
        /// The scalars come from MemberwiseClone and the children are cloned recursively, so the
        /// copy shares no child nodes with the original.
        /// </summary>
        public ColorGroup clone()
        {
            var c = (ColorGroup)MemberwiseClone();
            c.childsMap = null;
            c.childsMapUnique = null;
            if (childs != null)
            {
                c.childs = new List<ColorGroup>(childs.Count);
                foreach (var child in childs) c.childs.Add(child.clone());
            }
            return c;
        }

        public bool IsEquals(ColorGroup other)
        {
            return isEquals(this, other);
        }

        /// <summary>The same tree: name, type, colour and children in order; two nulls are equal.</summary>
        public static bool isEquals(ColorGroup g0, ColorGroup g1)
        {
            if (g0 == null || g1 == null) return g0 == g1;
            // Colours are compared as the raw uint, so any difference in any channel makes the
            // groups unequal.
            if (!string.Equals(g0.name, g1.name) || g0.type != g1.type || g0.color_argb != g1.color_argb || g0.hash != g1.hash || g0.unique != g1.unique)
                return false;
            // Null and empty child lists compare equal, and children must match in order.
            int n0 = g0.childs == null ? 0 : g0.childs.Count, n1 = g1.childs == null ? 0 : g1.childs.Count;
            if (n0 != n1) return false;
            for (int i = 0; i < n0; i++)
                if (!isEquals(g0.childs[i], g1.childs[i])) return false;
            return true;
        }

        public static ColorGroup Deserialize(Stream stream)
        {
            var instance = new ColorGroup();
            Deserialize(stream, instance);
            return instance;
        }

        public static ColorGroup DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ColorGroup();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ColorGroup DeserializeLength(Stream stream, int length)
        {
            var instance = new ColorGroup();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ColorGroup Deserialize(byte[] buffer)
        {
            var instance = new ColorGroup();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ColorGroup Deserialize(byte[] buffer, ColorGroup instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static ColorGroup Deserialize(Stream stream, ColorGroup instance)
        {
            return read(stream, -1, instance);
        }

        public static ColorGroup DeserializeLengthDelimited(Stream stream, ColorGroup instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            // Same bounded read as VisGroup: a varint length prefix, then an absolute end
            // position.
            return read(stream, stream.Position + limit, instance);
        }

        public static ColorGroup DeserializeLength(Stream stream, int length, ColorGroup instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static ColorGroup read(Stream stream, long limit, ColorGroup instance)
        {
            var br = new BinaryReader(stream);
            if (instance.childs == null)
                instance.childs = new List<ColorGroup>();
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
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        // In this message field 2 is the type. In VisGroup the type is field 3 and
                        // the flags are field 2, so the two messages are not interchangeable on
                        // the wire.
                        instance.proto3_type = (GroupType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 3:
                        instance.color_argb = ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 4:
                        // Children are appended recursively, each bounded by its own length
                        // prefix.
                        instance.childs.Add(ColorGroup.DeserializeLengthDelimited(stream));
                        continue;
                    case 5:
                        instance.hash = ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 6:
                        instance.unique = ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Same overrun check as VisGroup.read: a field that runs past its message length
            // throws.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, ColorGroup instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.name != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            ProtocolParser.WriteUInt32(stream, 16);
            // 16 here is field 2 carrying the type, and 24 below is field 3 carrying the colour.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.proto3_type);
            ProtocolParser.WriteUInt32(stream, 24);
            ProtocolParser.WriteUInt32(stream, instance.color_argb);
            if (instance.childs != null)
                foreach (var item in instance.childs)
                {
                    ProtocolParser.WriteUInt32(stream, 34);
                    using (var ms = new MemoryStream())
                    {
                        // Each child is buffered so its length can be written before it, and only
                        // ms.Length bytes of GetBuffer are copied.
                        ColorGroup.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            // hash and unique are written even when 0, so a round trip keeps them and isEquals
            // still matches.
            ProtocolParser.WriteUInt32(stream, 40);
            ProtocolParser.WriteUInt64(stream, instance.hash);
            ProtocolParser.WriteUInt32(stream, 48);
            ProtocolParser.WriteUInt64(stream, instance.unique);
        }

        public static byte[] SerializeToBytes(ColorGroup instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
