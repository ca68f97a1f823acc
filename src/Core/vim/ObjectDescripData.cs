using System.Collections.Generic;

namespace vim
{
    /// <summary>Descriptions (key, value) of an object or sheet; ObjectDescripDataSerializer reads and writes it.</summary>
    public class ObjectDescripData
    {
        public List<EntryStringString> descriptions { get; set; }

        /// <summary>The descriptions by key (a later key wins); empty for none.</summary>
        public static Dictionary<string, string> ToDictionary(ObjectDescripData data)
        {
            var dict = new Dictionary<string, string>();
            if (data != null && data.descriptions != null)
                foreach (var e in data.descriptions)
                    dict[e.key] = e.value;
            return dict;
        }
    }

    /// <summary>
    /// A key and value; EntryStringStringSerializer reads and writes it. group is kept in memory
    /// only. Properties, so that sqlite-net can fill them from a query.
    /// </summary>
    public class EntryStringString
    {
        public string key { get; set; }
        public string value { get; set; }
        public string group { get; set; }
        /// <summary>The key without its group (029 Utils splits it off); in memory only.</summary>
        public string key0 { get; set; }
    }
}
