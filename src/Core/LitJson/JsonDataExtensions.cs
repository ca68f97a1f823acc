// Members of the LitJson fork that the suite was written against and that the served LitJson 0.19.0
// lacks: typed look-ups on JsonData (TryGetValue, GetInt, GetString, GetDouble). They stand in the
// global namespace so that every caller reaches them, with or without `using LitJson;`.
using System;
using System.Globalization;
using LitJson;

public static class JsonDataExtensions
{
    /// <summary>The member named key of an object; true when it is there, even when it holds null.</summary>
    public static bool TryGetValue(this JsonData data, string key, out JsonData value)
    {
        value = null;
        if (data == null || !data.IsObject || !data.ContainsKey(key))
            return false;
        value = data[key];
        return true;
    }

    /// <summary>The member named key converted to T; false when it is missing or does not convert
    /// (a null member gives true with null for reference types).</summary>
    public static bool TryGetValue<T>(this JsonData data, string key, out T value)
    {
        value = default(T);
        JsonData item;
        if (!data.TryGetValue(key, out item))
            return false;
        if (item == null)
            return !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null;
        try
        {
            value = (T)ConvertTo(item, typeof(T));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static int GetInt(this JsonData data)
    {
        return (int)ConvertTo(data, typeof(int));
    }

    public static string GetString(this JsonData data)
    {
        return (string)ConvertTo(data, typeof(string));
    }

    public static double GetDouble(this JsonData data)
    {
        return (double)ConvertTo(data, typeof(double));
    }

    /// <summary>The value of a JSON item as the given type: scalars convert between number, string,
    /// bool and enum; objects and arrays go through JsonMapper.</summary>
    public static object ConvertTo(JsonData data, Type type)
    {
        if (data == null)
            return null;
        if (type == typeof(JsonData) || type == typeof(object) && (data.IsObject || data.IsArray))
            return data;
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (data.IsObject || data.IsArray)
            return LitJson.JsonMapper.ToObject(data.ToJson(), type);

        object scalar = Scalar(data);
        if (type.IsInstanceOfType(scalar))
            return scalar;
        if (type.IsEnum)
            return scalar is string ? Enum.Parse(type, (string)scalar, true) : Enum.ToObject(type, Convert.ToInt64(scalar));
        if (type == typeof(DateTime) && scalar is string)
            return DateTime.Parse((string)scalar, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(Guid))
            return new Guid(scalar.ToString());
        if (type == typeof(string))
            return Convert.ToString(scalar, CultureInfo.InvariantCulture);
        return Convert.ChangeType(scalar, type, CultureInfo.InvariantCulture);
    }

    static object Scalar(JsonData data)
    {
        if (data.IsString) return (string)data;
        if (data.IsInt) return (int)data;
        if (data.IsLong) return (long)data;
        if (data.IsDouble) return (double)data;
        if (data.IsBoolean) return (bool)data;
        throw new InvalidCastException("JSON item has no value");
    }
}

/// <summary>The fork's `ref` form of TryGetValue: the variable keeps its value unless the member is
/// there and converts. (A class of its own: C# can't overload on ref against out.)</summary>
public static class JsonDataRefExtensions
{
    public static bool TryGetValue<T>(this JsonData data, string key, ref T value)
    {
        T found;
        if (!data.TryGetValue(key, out found))
            return false;
        value = found;
        return true;
    }
}
