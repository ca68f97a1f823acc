/*
 * Attribute holding one string key, set once by its constructor and read-only afterwards.
 */
using System;

namespace settings
{

    public sealed class PlayerPrefsKeyAttributeAttribute : Attribute
    {
        public string Key
        {
            get;
            private set;
        }

        public PlayerPrefsKeyAttributeAttribute(string key)
        {
            Key = key;
        }
    }
}
