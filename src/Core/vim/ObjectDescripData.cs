using System.Collections.Generic;

namespace vim
{
    /// <summary>Descriptions (key, value) of an object or sheet; ObjectDescripDataSerializer reads and writes it.</summary>
    public class ObjectDescripData
    {
        public List<EntryStringString> descriptions;
    }

    /// <summary>A key and value; EntryStringStringSerializer reads and writes it. group is kept in memory only.</summary>
    public class EntryStringString
    {
        public string key;
        public string value;
        public string group;
    }
}
