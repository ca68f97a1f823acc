/*
 * Interns strings as sequential uint ids: each new key gets the current Count (0, then 1, and so
 * on), and a repeated key returns its existing id.
 */
using System;
using System.Collections.Generic;
using vim;

namespace Evvirel
{
    public class remoteStringStore : Dictionary<string, uint>
    {
        /// <summary>
        /// Adds a string to dictionary
        /// </summary>
        public uint AddStringToDict(string s_key, bool bValue = false)
        {
            // Null or empty keys return UInt32.MaxValue unless bValue is set, in which case they
            // are stored under the key "NULL".
            if (string.IsNullOrEmpty(s_key))
            {
                if (bValue)
                    s_key = "NULL";
                else
                {
                    return UInt32.MaxValue;
                }
            }

            uint value;
            if (!TryGetValue(s_key, out value))
            {
                value = (uint)Count;
                Add(s_key, value);
            }

            return value;
        }
    }
}
