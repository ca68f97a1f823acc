using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace amazon.lib
{
    /// <summary>
    /// Reads a value at a path of member names in a JSON answer of a linked service; a missing
    /// member (or one of another kind) gives the default.
    /// </summary>
    public static class JsonHelper
    {
        static JToken at(JToken json, string[] path)
        {
            foreach (var name in path)
            {
                var o = json as JObject;
                if (o == null || !o.TryGetValue(name, out json))
                    return null;
            }
            return json;
        }

        public static string tryGetString(JToken json, params string[] path)
        {
            var v = at(json, path) as JValue;
            return v == null || v.Value == null ? null : v.ToString();
        }

        public static long tryGetLong(JToken json, params string[] path)
        {
            var v = at(json, path);
            return v != null && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) ? (long)v : 0;
        }

        public static bool tryGetBool(JToken json, params string[] path)
        {
            var v = at(json, path);
            return v != null && v.Type == JTokenType.Boolean && (bool)v;
        }

        public static List<string> tryGetListString(JToken json, params string[] path)
        {
            var a = at(json, path) as JArray;
            if (a == null)
                return null;
            var list = new List<string>();
            foreach (var item in a)
                list.Add(item.ToString());
            return list;
        }
    }
}
