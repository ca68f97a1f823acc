/*
 * Defines a scene tree node that carries ids, names, two transforms, a bounding box, statistics, a
 * visibility flag and a list of child nodes. It converts nodes to and from the protocol buffers
 * wire format with SilentOrbit.ProtocolBuffers helpers. Children are embedded messages of the same
 * type under field 3, so reading and writing recurse down the tree. The three read loops share one
 * switch over key bytes and differ only in where they stop, and Serialize writes fields in
 * ascending field order. The traverseChilds overloads walk the loaded tree depth first, in
 * pre-order, with an optional depth cap and early stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ralveto.scene;

namespace vim
{
    /// <summary>
    /// Each serialized member is a private field behind a plain property. The [Hidden] members have
    /// no key in the read or write code.
    /// </summary>
    public class VimedTreeNode
    {
        /// <summary>
        /// Computed once at type initialization as the string form of Hash.Long applied to a fixed
        /// text.
        /// </summary>
        [Hidden]
        public static readonly string NavisRootNodeId = Hash.Long("NavisRootNode").ToString();

        /// <summary>
        /// _index, _unique_id and _invisible are value types, so Serialize writes them even when
        /// they are 0 or false. The reference fields are written only when non-null.
        /// </summary>
        private int _index;
        private Transform_d _transform = null;
        private string _vimed_id;
        private string _source_id;
        private string _source_name;
        private BoundingBoxXYZ _aabb = null;
        private string _ref_scene_id;
        private ulong _unique_id = default;
        private string _cad_model_id;
        private Transform_d _cad_transform = null;
        private string _display_name;
        private SceneStats _stats = null;
        private bool _invisible = default;

        public int index { get => _index; set => _index = value; }

        public Transform_d transform { get => _transform; set => _transform = value; }

        /// <summary>
        /// May be null on a node built in code. Every deserialize path creates an empty list before
        /// reading, and both Serialize and the traversals treat null as no children.
        /// </summary>
        private List<VimedTreeNode> _childs;
        public List<VimedTreeNode> childs
        {
            get => _childs;
            set => _childs = value;
        }

        public string vimed_id { get => _vimed_id; set => _vimed_id = value; }

        public string source_id { get => _source_id; set => _source_id = value; }

        public string source_name { get => _source_name; set => _source_name = value; }

        public BoundingBoxXYZ aabb { get => _aabb; set => _aabb = value; }

        public string ref_scene_id { get => _ref_scene_id; set => _ref_scene_id = value; }

        public ulong unique_id { get => _unique_id; set => _unique_id = value; }

        public string cad_model_id { get => _cad_model_id; set => _cad_model_id = value; }

        public Transform_d cad_transform { get => _cad_transform; set => _cad_transform = value; }

        public string display_name { get => _display_name; set => _display_name = value; }

        public SceneStats stats { get => _stats; set => _stats = value; }

        public bool invisible { get => _invisible; set => _invisible = value; }

        /// <summary>
        /// origTransform, nestedLinks and hasSheets have no key byte, so they do not survive a
        /// serialize and deserialize round trip.
        /// </summary>
        [Hidden]
        public Transform_d origTransform { get; set; }

        [Hidden]
        public HashSet<string> nestedLinks;

        [Hidden]
        public bool hasSheets;

        #region vimed serializable functions

        /// <summary>
        /// Reads to end of stream, so the stream must contain a single node message and nothing
        /// after it.
        /// </summary>
        public static VimedTreeNode Deserialize(Stream stream)
        {
            var instance = new VimedTreeNode();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Used for each child under field 3 and for LinkLocation.root. It reads a varint byte
        /// count first.
        /// </summary>
        public static VimedTreeNode DeserializeLengthDelimited(Stream stream)
        {
            VimedTreeNode instance = new VimedTreeNode();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static VimedTreeNode DeserializeLength(Stream stream, int length)
        {
            VimedTreeNode instance = new VimedTreeNode();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static VimedTreeNode Deserialize(byte[] buffer)
        {
            var instance = new VimedTreeNode();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing node. Scalars and strings found in the buffer overwrite, embedded
        /// messages merge, and children are appended after any already in childs.
        /// </summary>
        public static VimedTreeNode Deserialize(byte[] buffer, VimedTreeNode instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static VimedTreeNode Deserialize(Stream stream, VimedTreeNode instance)
        {
            // This reader is used only for field 10, whose fixed64 value is 8 little-endian bytes,
            // the byte order BinaryReader uses.
            var br = new BinaryReader(stream);
            // The list is created if missing but never cleared, so reading into a populated node
            // appends to its existing children.
            if (instance.childs == null)
                instance.childs = new List<VimedTreeNode>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 8 is field 1 as a varint. The value is read as 64 bits and cast to int,
                    // keeping the low 32 bits, which undoes Serialize's (ulong) cast. Example: -1
                    // is written as 0xFFFFFFFFFFFFFFFF and reads back as -1.
                    case 8:
                        instance.index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key 18 is field 2, length-delimited. A second occurrence merges into the
                    // transform already read.
                    case 18:
                        if (instance.transform == null)
                            instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                        continue;
                    // Key 26 is field 3. Each occurrence adds one child in stream order through
                    // the length-delimited reader, so recursion here goes as deep as the tree.
                    case 26:
                        instance.childs.Add(DeserializeLengthDelimited(stream));
                        continue;
                    // Keys 34, 42, 50, 74, 90 and 106 are the string fields 4, 5, 6, 9, 11 and 13.
                    // A repeated one replaces the earlier value.
                    case 34:
                        instance.vimed_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.source_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Key 66 is field 8. Field 7 has no case, so like any unknown field it goes to
                    // the default branch and is skipped.
                    case 66:
                        if (instance.aabb == null)
                            instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                        else
                            BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                        continue;
                    case 74:
                        instance.ref_scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Key 81 is field 10 with wire type 1 (fixed64). Exactly 8 bytes follow, with
                    // no length prefix or varint encoding.
                    case 81:
                        instance.unique_id = br.ReadUInt64();
                        continue;
                    case 90:
                        instance.cad_model_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Key 98 is field 12, the second transform, merged the same way as field 2.
                    case 98:
                        if (instance.cad_transform == null)
                            instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
                        continue;
                    case 106:
                        instance.display_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Key 114 is field 14, the embedded stats message.
                    case 114:
                        if (instance.stats == null)
                            instance.stats = SceneStats.DeserializeLengthDelimited(stream);
                        else
                            SceneStats.DeserializeLengthDelimited(stream, instance.stats);
                        continue;
                    // Key 120 is field 15 as a varint, which ReadBool turns into invisible.
                    case 120:
                        instance.invisible = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;

                    default:
                        // Decodes any key not matched above, including multi-byte keys for field
                        // 16 or higher. SkipKey can then skip the value by its wire type, so
                        // fields this class does not know are ignored.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        var field = key.Field;
                        if (field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;

                }
            }
            return instance;
        }


        /// <summary>
        /// Same switch as Deserialize, bounded by the varint length prefix read first. The limit is
        /// an absolute position, so the stream must support Position. Example: a prefix of 40 that
        /// leaves Position at 100 gives a limit of 140.
        /// </summary>
        public static VimedTreeNode DeserializeLengthDelimited(Stream stream, VimedTreeNode instance)
        {
            var br = new BinaryReader(stream);
            if (instance.childs == null)
                instance.childs = new List<VimedTreeNode>();
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;

            while (true)
            {
                // Reading stops exactly at the limit. A nested read that overshoots it reaches the
                // final branch and throws, which catches a length prefix that disagrees with the
                // content.
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 8:
                            instance.index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            if (instance.transform == null)
                                instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                            else
                                Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                            continue;
                        case 26:
                            instance.childs.Add(DeserializeLengthDelimited(stream));
                            continue;
                        case 34:
                            instance.vimed_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 42:
                            instance.source_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 66:
                            if (instance.aabb == null)
                                instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                            else
                                BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                            continue;
                        case 74:
                            instance.ref_scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 81:
                            instance.unique_id = br.ReadUInt64();
                            continue;
                        case 90:
                            instance.cad_model_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 98:
                            if (instance.cad_transform == null)
                                instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
                            else
                                Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
                            continue;
                        case 106:
                            instance.display_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 114:
                            if (instance.stats == null)
                                instance.stats = SceneStats.DeserializeLengthDelimited(stream);
                            else
                                SceneStats.DeserializeLengthDelimited(stream, instance.stats);
                            continue;
                        case 120:
                            instance.invisible = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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
        /// Same as the length-delimited form, but the caller passes the byte count and nothing is
        /// read before the first key.
        /// </summary>
        public static VimedTreeNode DeserializeLength(Stream stream, int length, VimedTreeNode instance)
        {
            var br = new BinaryReader(stream);
            if (instance.childs == null)
                instance.childs = new List<VimedTreeNode>();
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
                        case 8:
                            instance.index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            if (instance.transform == null)
                                instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                            else
                                Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                            continue;
                        case 26:
                            instance.childs.Add(DeserializeLengthDelimited(stream));
                            continue;
                        case 34:
                            instance.vimed_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 42:
                            instance.source_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 66:
                            if (instance.aabb == null)
                                instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                            else
                                BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                            continue;
                        case 74:
                            instance.ref_scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 81:
                            instance.unique_id = br.ReadUInt64();
                            continue;
                        case 90:
                            instance.cad_model_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 98:
                            if (instance.cad_transform == null)
                                instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
                            else
                                Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
                            continue;
                        case 106:
                            instance.display_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 114:
                            if (instance.stats == null)
                                instance.stats = SceneStats.DeserializeLengthDelimited(stream);
                            else
                                SceneStats.DeserializeLengthDelimited(stream, instance.stats);
                            continue;
                        case 120:
                            instance.invisible = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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
        /// Writes fields 1 to 15 in ascending order. Strings and embedded messages are written only
        /// when non-null, so an empty string is still emitted with length 0 while a null one is
        /// left out. A node with every reference field null and zero or false values takes 13
        /// bytes: 8,0 for index, 81 plus eight zero bytes, then 120,0.
        /// </summary>
        public static void Serialize(Stream stream, VimedTreeNode instance)
        {
            // Used only for unique_id. BinaryWriter writes a ulong as 8 little-endian bytes, which
            // is the fixed64 layout.
            var bw = new BinaryWriter(stream);
            //Key 1, WireType Varint
            stream.WriteByte(8);
            // The (ulong) cast sign-extends a negative index, so -1 is written as a 10-byte
            // varint.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.index);
            if (instance.transform != null)
            {
                stream.WriteByte(18);
                using (var ms = new MemoryStream())
                {
                    Transform_d.Serialize(ms, instance.transform);
                    uint transformLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, transformLength);
                    stream.Write(ms.GetBuffer(), 0, (int)transformLength);
                }
            }
            // Each child is serialized recursively into its own scratch stream to learn its length
            // before the 26 key and the varint length are written. This repeats at every level, so
            // a deep descendant's bytes are copied once per ancestor.
            if (instance.childs != null)
                foreach (var childsi in instance.childs)
                {
                    stream.WriteByte(26);
                    using (var ms = new MemoryStream())
                    {
                        Serialize(ms, childsi);
                        uint childsiLength = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, childsiLength);
                        // Only childsiLength bytes of GetBuffer are data. The rest of the array is
                        // spare capacity.
                        stream.Write(ms.GetBuffer(), 0, (int)childsiLength);
                    }
                }

            //Key 4, WireType LengthDelimited
            if (instance.vimed_id != null)
            {
                // Strings are UTF-8 encoded and written by WriteBytes with a varint byte-length
                // prefix, which ReadString reverses.
                stream.WriteByte(34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.vimed_id));
            }

            //Key 5, WireType LengthDelimited
            if (instance.source_id != null)
            {
                stream.WriteByte(42);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.source_id));
            }

            //Key 6, WireType LengthDelimited
            if (instance.source_name != null)
            {
                stream.WriteByte(50);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.source_name));
            }
            if (instance.aabb != null)
            {
                stream.WriteByte(66);
                using (var ms = new MemoryStream())
                {
                    BoundingBoxXYZ.Serialize(ms, instance.aabb);
                    uint aabbLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, aabbLength);
                    stream.Write(ms.GetBuffer(), 0, (int)aabbLength);
                }
            }

            //Key 9, WireType LengthDelimited
            if (instance.ref_scene_id != null)
            {
                stream.WriteByte(74);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ref_scene_id));
            }

            //Key 10, WireType Fixed64
            stream.WriteByte(81);
            // Written even when 0, so every serialized node carries 9 bytes for field 10.
            bw.Write(instance.unique_id);

            //Key 11, WireType LengthDelimited
            if (instance.cad_model_id != null)
            {
                stream.WriteByte(90);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.cad_model_id));
            }
            if (instance.cad_transform != null)
            {
                stream.WriteByte(98);
                using (var ms = new MemoryStream())
                {
                    Transform_d.Serialize(ms, instance.cad_transform);
                    uint cad_transformLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, cad_transformLength);
                    stream.Write(ms.GetBuffer(), 0, (int)cad_transformLength);
                }
            }

            //Key 13, WireType LengthDelimited
            if (instance.display_name != null)
            {
                stream.WriteByte(106);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.display_name));
            }
            if (instance.stats != null)
            {
                stream.WriteByte(114);
                using (var ms = new MemoryStream())
                {
                    SceneStats.Serialize(ms, instance.stats);
                    uint statsLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, statsLength);
                    stream.Write(ms.GetBuffer(), 0, (int)statsLength);
                }
            }

            //Key 15, WireType Varint
            stream.WriteByte(120);
            // Always written, so a false invisible still appears on the wire as key 120 followed
            // by a 0 byte.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.invisible);
        }

        /// <summary>
        /// ToArray copies only the written bytes of the scratch stream.
        /// </summary>
        public static byte[] SerializeToBytes(VimedTreeNode instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion
        /// <summary>
        /// Falls back to source_id when source_name is null or empty, then strips any directory
        /// part. Example: an empty source_name with source_id "a/b.dat" gives "b.dat". If both are
        /// null, Path.GetFileName returns null.
        /// </summary>
        public string SceneName
        {
            get => Path.GetFileName(string.IsNullOrEmpty(source_name) ? source_id : source_name);
        }

        /// <summary>
        /// Calls action on this node and its descendants down to max_depth. The wrapper always
        /// returns true, so the walk never stops early, and this node counts as depth 0.
        /// </summary>
        public void traverseChilds(Action<VimedTreeNode> action, int max_depth = 99999)
        {
            traverseChilds(node =>
            {
                action(node);
                return true;
            }, max_depth, 0);
        }

        /// <summary>
        /// Traverse tree
        /// </summary>
        /// <param name="action">function to be called on each node, if return false, stop traversing</param>
        public bool traverseChilds(Func<VimedTreeNode, bool> action, int max_depth = 99999, int depth = 0)
        {
            // Pre-order: action sees a node before its children, and a false result ends the walk
            // before any child is visited.
            if (!action(this))
                return false;

            // The depth check comes after the action, so nodes at max_depth are visited but their
            // children are not. Example: max_depth 1 visits this node (depth 0) and its direct
            // children (depth 1) but no grandchildren, and max_depth 0 visits only this node.
            if (depth >= max_depth)
                return true;

            if (childs != null)
                foreach (var child in childs)
                {
                    // A false from any descendant is returned straight up, so no later siblings at
                    // any level are visited and the top call returns false.
                    if (!child.traverseChilds(action, max_depth, depth + 1))
                        return false;
                }

            return true;
        }

        /// <summary>
        /// Traverse tree with depth
        /// </summary>
        /// <param name="action">function to be called on each node, if return false, stop traversing</param>
        public bool traverseChilds(Func<VimedTreeNode, int, bool> action, int max_depth = 99999, int depth = 0)
        {
            // Same walk as the overload above, but action also receives the depth. Depth counts
            // from the depth argument, and max_depth is compared against that same count. Example:
            // starting at depth 2 with max_depth 3 goes only one level below this node.
            if (!action(this, depth))
                return false;

            if (depth >= max_depth)
                return true;

            if (childs != null)
                foreach (var child in childs)
                {
                    if (!child.traverseChilds(action, max_depth, depth + 1))
                        return false;
                }

            return true;
        }
    }
}
