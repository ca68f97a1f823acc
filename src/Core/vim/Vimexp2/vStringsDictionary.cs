/*
 * Thin front over the Saver's shared string store: it turns strings into indices and index pairs
 * back into strings. Null or empty strings are handled before they reach the store. Save writes no
 * bytes itself; it only records the writer's current position in sceneDef as the string
 * dictionary's storage offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using vimexp;
using vim;

namespace vim.Vimexp2
{
    public class vStringsDictionary : IVIMEXP_Object
    {
        private Project.Scene m_scene;
        private Saver m_saver;
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.STRING_DICTIONARY; }
        }

        public UInt16 VIMEXP_object_version
        {
            get { return 1; }
        }

        
        public vStringsDictionary(Project.Scene scene, Saver saver)
        {
            m_saver = saver;
            m_scene = scene;
        }

        public void Clear()
        {
            // Empties the saver's store, which is shared with everything else using the same
            // saver.
            m_saver.m_store.Clear();
        }

        public KeyValuePair<string, string> GetPairString(KeyValuePair<uint, uint> pair)
        {
            return new KeyValuePair<string, string>(m_saver.GetString(pair.Key), m_saver.GetString(pair.Value));
        }
        
        // return index in StringsDictionary
        public UInt32 AddStringToDict(string s_key, bool bValue = false)
        {
            // For null or empty input, a key returns UInt32.MaxValue as the "no string" index. A
            // value is stored as the literal "NULL", so values always get a real index.
            if (string.IsNullOrEmpty(s_key))
            {
                if (bValue)
                {
                    s_key = "NULL";
                }
                else
                {
                    return UInt32.MaxValue;
                }
            }

            return m_saver.AddString(s_key, ThreadSaver.asyncSave);
        }

        /// <summary>
        /// Unlike AddStringToDict, both sides are replaced with "NULL" when empty, so a pair always
        /// maps to two real indices.
        /// </summary>
        public KeyValuePair<uint, uint> AddPairStrings(string s_key, string s_value)
        {
            if (string.IsNullOrEmpty(s_key))
            {
                s_key = "NULL";
            }

            if (string.IsNullOrEmpty(s_value))
            {
                s_value = "NULL";
            }

            var key = m_saver.AddString(s_key, ThreadSaver.asyncSave);
            var value = m_saver.AddString(s_value, ThreadSaver.asyncSave);
            return new KeyValuePair<uint, uint>(key, value);
        }

        public void AddPairToDictionary(string s_key, string s_value, Dictionary<uint, uint> dict)
        {
            var kv = AddPairStrings(s_key, s_value);
            // The first value stored for a key index wins; a later pair with the same key is
            // ignored.
            if (!dict.ContainsKey(kv.Key))
            {
                dict.Add(kv.Key, kv.Value);
            }
        }

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            try
            {
                // Only the start position is recorded here; the dictionary's bytes are not written
                // by this method.
                vimexp.StorageDef stringsDictDef = new vimexp.StorageDef { offset = writer.BaseStream.Position };
                sceneDef.string_dict = new StringDict { storage = stringsDictDef };
            }
            catch (Exception e)
            {
                Log.WriteError("Save", e);
                return false;
            }

            return true;
        }

    }
}
