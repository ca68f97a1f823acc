/*
 * Writes an object's fields to Unity PlayerPrefs and reads them back. Save and Load both walk the
 * fields that TypeHelper reports for the static type T, skip those it marks as not serializable,
 * and use TypeHelper's per-field key. SetPref and GetPref map each supported field type to a
 * PlayerPrefs call. Those types are float, int, string, bool, enums, and EventedProperty wrappers
 * around them. Because both sides use the same key and type mapping, a value saved by Save is
 * restored by Load.
 */
using System;
using System.Reflection;
using aux;
using UnityEngine;

namespace settings
{
    public static class SettingsSerializer
    {
        /// <summary>
        /// Supported types are float, int, string, bool and enum, plus EventedProperty of one of
        /// those; any other type falls through every branch and nothing is stored. A bool is stored
        /// as int 1 or 0, and an enum is cast to int before storing.
        /// </summary>
        private static void SetPref(string key, Type type, object value)

        {
            if (type == typeof(float))
            {
                PlayerPrefs.SetFloat(key, (float) value);
                return;
            }

            if (type == typeof(int))
            {
                PlayerPrefs.SetInt(key, (int) value);
                return;
            }

            if (type == typeof(string))
            {
                PlayerPrefs.SetString(key, value as string);
                return;
            }

            if (type == typeof(bool))
            {
                PlayerPrefs.SetInt(key, (bool) value ? 1 : 0);
                return;
            }

            if (type.IsEnum)
            {
                PlayerPrefs.SetInt(key, (int) value);
                return;
            }

            // EventedProperty values are unwrapped through IEventedProperty<T>.Value, so the
            // stored entry holds the bare inner value, not the wrapper.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EventedProperty<>))
            {
                try
                {
                    var valueType = type.GetGenericArguments()[0];
                    if (valueType == typeof(float))
                    {
                        PlayerPrefs.SetFloat(key, ((IEventedProperty<float>) value).Value);
                        return;
                    }

                    if (valueType == typeof(int))
                    {
                        PlayerPrefs.SetInt(key, ((IEventedProperty<int>) value).Value);
                        return;
                    }

                    if (valueType == typeof(string))
                    {
                        PlayerPrefs.SetString(key, ((IEventedProperty<string>) value).Value);
                        return;
                    }

                    if (valueType == typeof(bool))
                    {
                        PlayerPrefs.SetInt(key, ((IEventedProperty<bool>) value).Value ? 1 : 0);
                        return;
                    }

                    // An enum inner type has no fixed closed interface to cast to, so its Value is
                    // read through reflection and then cast to int.
                    if (valueType.IsEnum)
                    {
                        var valueProperty = type.GetProperty("Value", valueType);
                        var x = valueProperty.GetValue(value,null);
                        PlayerPrefs.SetInt(key, (int) x);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

            }
        }

        /// <summary>
        /// Returns null when the key is absent or the type is unsupported; Load treats null as
        /// "leave the field unchanged".
        /// </summary>
        private static object GetPref(string key, Type type)

        {
            if (!PlayerPrefs.HasKey(key))
            {
                return null;
            }
            if (type == typeof(float))
            {
                return PlayerPrefs.GetFloat(key);
            }

            if (type == typeof(int))
            {
                return PlayerPrefs.GetInt(key);
            }

            if (type == typeof(string))
            {
                return PlayerPrefs.GetString(key);
            }

            if (type == typeof(bool))
            {
                // Only a stored 1 reads back as true; any other int, such as 2, reads as false.
                return  PlayerPrefs.GetInt(key) == 1;
            }

            if (type.IsEnum)
            {
                // An enum comes back as a boxed int, not as an enum value; the setter in Load
                // receives that int.
                return PlayerPrefs.GetInt(key);
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EventedProperty<>))
            {
                Type[] childTypes = type.GetGenericArguments();
                if (childTypes == null || childTypes.Length != 1)
                {
                    return null;
                }

                // Recurses on the single generic argument, so for EventedProperty<bool> the key is
                // read with the bool rule and returns a bare bool.
                return GetPref(key, childTypes[0]);
            }

            return null;
        }

        /// <summary>
        /// Uses typeof(T), not instance.GetType(), so only fields of the declared type are saved.
        /// Each field has its own try, so one failing field is logged and the rest are still
        /// written.
        /// </summary>
        public static void Save<T>(T instance)

        {
            try
            {
                var fields = TypeHelper.GetFields(typeof(T));

                foreach (var field in fields)
                {
                    try
                    {
                        if (!TypeHelper.Serializable(field))
                        {
                            continue;
                        }

                        var key = TypeHelper.GetPlayerPrefKey(field);
                        var value = TypeHelper.GetFieldValue(field, instance);

                        SetPref(key, TypeHelper.GetFieldType(field), value);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Returns false only when the outer loop itself throws, for example while listing fields.
        /// A failure on a single field is logged, that field is skipped, and the method still
        /// returns true.
        /// </summary>
        public static bool Load<T>(T instance)
        {
            try
            {
                var fields = TypeHelper.GetFields(typeof(T));

                foreach (var field in fields)
                {
                    try
                    {
                        if (!TypeHelper.Serializable(field))
                        {
                            continue;
                        }

                        var key = TypeHelper.GetPlayerPrefKey(field);
                        var fieldType = TypeHelper.GetFieldType(field);

                        var value = GetPref(key, fieldType);
                        if (value == null)
                        {
                            continue;
                        }
                        var valueProperty = field;

                        // For a wrapped field the wrapper object already on the instance is kept,
                        // and only its Value property is set. The field itself is never replaced,
                        // so the wrapper object stays the same one.
                        if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(EventedProperty<>))
                        {
                            valueProperty = fieldType.GetProperty("Value", BindingFlags.Instance|BindingFlags.Public|BindingFlags.GetProperty|BindingFlags.SetProperty);
                            var target = TypeHelper.GetFieldValue(field, instance);
                            TypeHelper.SetFieldValue(valueProperty,target, value);
                        }
                        else
                        {
                            TypeHelper.SetFieldValue(valueProperty,instance, value);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                // Logs the loaded instance's string form as a warning once every field has been
                // processed.
                Debug.LogWarning(instance.ToString());
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;

            }

            return true;
        }
    }
}
