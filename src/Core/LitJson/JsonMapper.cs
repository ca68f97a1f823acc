// Static members of the LitJson fork's JsonMapper that the served LitJson 0.19.0 lacks: TryToObject and
// the IsMemberSkiped rule. A static member can't be added to a served class, so this subclass in the
// global namespace takes the name for every caller that imports LitJson (a global type wins over a
// using directive); every other JsonMapper member is LitJson's own, inherited.
using System;
using System.Collections;
using System.Reflection;
using LitJson;

public class JsonMapper : LitJson.JsonMapper
{
    /// <summary>A rule that keeps fields and properties out of ToJson; null writes every member.</summary>
    public static Func<MemberInfo, bool> IsMemberSkiped;

    /// <summary>The object that json holds, or null when it does not map to T.</summary>
    public static object TryToObject<T>(string json)
    {
        try
        {
            return LitJson.JsonMapper.ToObject<T>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static new string ToJson(object obj)
    {
        if (IsMemberSkiped == null)
            return LitJson.JsonMapper.ToJson(obj);
        JsonWriter writer = new JsonWriter();
        ToJson(obj, writer);
        return writer.ToString();
    }

    public static new void ToJson(object obj, JsonWriter writer)
    {
        Func<MemberInfo, bool> skip = IsMemberSkiped;
        // A Guid goes to LitJson too, whose exporter writes it as text (SMarker registers it).
        if (skip == null || obj == null || obj is IJsonWrapper || obj is IConvertible || obj is Guid)
        {
            LitJson.JsonMapper.ToJson(obj, writer);
            return;
        }
        if (obj is IDictionary)
        {
            writer.WriteObjectStart();
            foreach (DictionaryEntry entry in (IDictionary)obj)
            {
                writer.WritePropertyName(Convert.ToString(entry.Key));
                ToJson(entry.Value, writer);
            }
            writer.WriteObjectEnd();
            return;
        }
        if (obj is IEnumerable)
        {
            writer.WriteArrayStart();
            foreach (object item in (IEnumerable)obj)
                ToJson(item, writer);
            writer.WriteArrayEnd();
            return;
        }
        writer.WriteObjectStart();
        Type type = obj.GetType();
        foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0 || skip(property))
                continue;
            writer.WritePropertyName(property.Name);
            ToJson(property.GetValue(obj, null), writer);
        }
        foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (skip(field))
                continue;
            writer.WritePropertyName(field.Name);
            ToJson(field.GetValue(obj), writer);
        }
        writer.WriteObjectEnd();
    }
}
