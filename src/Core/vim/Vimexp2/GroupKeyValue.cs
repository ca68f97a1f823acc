/*
 * A plain value type that holds three unsigned integers, a group, a key and a value, which the
 * constructor sets together.
 */
using amazon;

namespace vim.Vimexp2
{
    public struct GroupKeyValue
    {
        public uint Group;
        public uint Key;
        public uint Value;
        public GroupKeyValue( uint group, uint key, uint value )
        {
            Group = group;
            Key = key;
            Value = value;
        }
    }
}
