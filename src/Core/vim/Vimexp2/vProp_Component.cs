/*
 * Holds a component's properties as interned string indices and derives the component id from
 * their content. AddProperty and RemoveProperty keep two maps in step. Props is keyed by a hash of
 * the group and key indices; Props2 is keyed by the group and key strings in ordinal order.
 * CalculateGuid folds Props2 into a 64-bit hash, mixed with the parent's id when a parent is set,
 * so equal property sets yield equal ids whatever order they were added in. Save only registers
 * the descriptor with an empty property list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using amazon.lib;
using vimexp;
using vim;

namespace vim.Vimexp2
{
    /// <summary>
    /// свойства Vimexp-объекта
    /// </summary>
    public class vProp_Component : IVIMEXP_Object, IComponent
    {
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.PROP_COMPONENT; }
        }

        public UInt16 VIMEXP_object_version
        {
            get { return 1; }
        }

        public vimexp.Component data = new vimexp.Component { type = vimexp.ComponentType.PROPS };
        public SceneObject m_Object { get; set; }

        public vimexp.Guid Id
        {
            get { return data.id; }
            set { data.id = value; }
        }

        public ComponentType ComponentType
        {
            get { return ComponentType.PROPS; }
        }

        private IComponent parent = null;
        public IComponent Parent
        {
            get { return parent; }
            set
            {
                parent = value;
                // Clearing the parent stores an empty Guid as parent_id, so data never keeps the
                // old link.
                data.parent_id = value == null ? new vimexp.Guid() : value.Id;
            }
        }


        public List<vProp_Component> Childs { get; set; }

        private static readonly vimexp.Guid parentPropsGuid = vimexp.Utils.LongToGUID(Hash.Long("ParentPropComp"), 0);

        public SortedDictionary<UInt32, GroupKeyValue> Props = new SortedDictionary<UInt32, GroupKeyValue>();

        protected SortedDictionary<KeyValuePair<string, string>, string> Props2 = new SortedDictionary<KeyValuePair<string, string>, string>(new KVCompaper());
        /// <summary>
        /// Orders pairs by key, then by value, using ordinal comparison, so the order does not
        /// depend on culture. A null string sorts before any other string, which lets a null group
        /// be a key.
        /// </summary>
        class KVCompaper : IComparer<KeyValuePair<string, string>>
        {
            public int Compare(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                int val = String.CompareOrdinal(a.Key, b.Key);
                return val == 0 ? String.CompareOrdinal(a.Value, b.Value) : val;
            }
        }

        protected void CalculateGuid()
        {
            ulong id = 0;
            foreach (var pn in Props2)
            {
                // Each property feeds group, key and value into the hash in that order. Because
                // Props2 is sorted, the result does not depend on insertion order.
                id = Hash.incLong(id, pn.Key.Key);
                id = Hash.incLong(id, pn.Key.Value);
                id = Hash.incLong(id, pn.Value);
            }

            // With a parent, only the low half is set, to the hash mixed with the parent id's
            // bytes. Without one, the whole Id is rebuilt from the hash.
            if (Parent != null)
                data.id.lo = Hash.incLong(id, Parent.Id.ToByteArray());
            else
                Id = vimexp.Utils.LongToGUID(id, 0);

            // In both branches the high half ends at zero.
            data.id.hi = 0;
        }

        /// <summary>
        /// Interns group, key and value; a null or empty group yields the UInt32.MaxValue index,
        /// and an empty value is stored as "NULL". Returns true only when the hash was new. An
        /// existing entry keeps its old value even if s_value differs.
        /// </summary>
        protected bool AddProperty(vStringsDictionary store, string s_key, string s_value, string s_group = null)
        {
            var key_group = store.AddStringToDict(s_group);
            var key = store.AddStringToDict(s_key);
            var value = store.AddStringToDict(s_value, true);

            uint key_as_uint = Hash.incInt(key_group, key);
            GroupKeyValue kv;
            if (!Props.TryGetValue(key_as_uint, out kv))
            {
                Props.Add(key_as_uint, new GroupKeyValue(key_group, key, value));
                Props2.Add(new KeyValuePair<string, string>(s_group, s_key), s_value);

                return true;
            }
            // The same hash for a different group and key pair is a collision: it is logged, and
            // the new property is not added.
            if (kv.Key != key || kv.Group != key_group)
            {
                Log.Write("AddProperty : hash mismatch [{0}.{1}],[{2}.{3}] has hash {4}", kv.Group, kv.Key, key_group, key, key_as_uint);
            }

            return false;
        }

        protected void RemoveProperty(vStringsDictionary store, string s_key, string s_value, string s_group = null)
        {
            var key_group = store.AddStringToDict(s_group);
            var key = store.AddStringToDict(s_key);
            var value = store.AddStringToDict(s_value, true);

            uint key_as_uint = Hash.incInt(key_group, key);
            if (Props.ContainsKey(key_as_uint))
            {
                Props.Remove(key_as_uint);

            }
            // The Props2 entry is removed even when the hash was not found in Props.
            Props2.Remove(new KeyValuePair<string, string>(s_group, s_key));
        }

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.components == null)
                    sceneDef.components = new List<vimexp.Component>();
                // props is replaced with a fresh empty list on every save; entries from Props are
                // not copied into it here.
                data.props = new List<EntryUIntUInt>();
                sceneDef.components.Add(data);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void RecomputeGuid()
        {
            CalculateGuid();
        }
    }

}
