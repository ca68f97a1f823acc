/*
 * Builds a multi-line dump of any object through reflection. ToString2 walks the public instance
 * fields first, then the readable, non-indexed public instance properties. AppendMember writes
 * each one as an indented "name = value" line.
 */
using System.Collections;
using System.Reflection;
using System.Text;

namespace aux
{
    public static partial class TypeHelper
    {
        /// <summary>
        /// A readable dump of an object for logs: its public fields and properties, one per line,
        /// lists by their items (null: "null").
        /// </summary>
        public static string ToString2(object obj)
        {
            if (obj == null)
                return "null";
            var sb = new StringBuilder();
            var type = obj.GetType();
            sb.Append(type.Name).Append(" {\n");
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                AppendMember(sb, field.Name, field.GetValue(obj));
            foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped because GetValue with no index arguments cannot read them.
                if (!prop.CanRead || prop.GetIndexParameters().Length != 0)
                    continue;
                object value;
                try { value = prop.GetValue(obj, null); }
                catch (TargetInvocationException) { continue; }
                AppendMember(sb, prop.Name, value);
            }
            return sb.Append('}').ToString();
        }

        static void AppendMember(StringBuilder sb, string name, object value)
        {
            sb.Append("  ").Append(name).Append(" = ");
            if (value == null)
                sb.Append("null");
            else if (value is string || !(value is IEnumerable))
                sb.Append(value);
            else
            {
                sb.Append('[');
                bool first = true;
                foreach (var item in (IEnumerable)value)
                {
                    if (!first)
                        sb.Append(", ");
                    // Items are printed one level deep with their own ToString, so a List<string>
                    // of "a" and null gives "[a, null]".
                    sb.Append(item == null ? "null" : item.ToString());
                    first = false;
                }
                sb.Append(']');
            }
            sb.Append('\n');
        }
    }
}
