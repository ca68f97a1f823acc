using System;
using System.Collections.Generic;
using System.Linq;

namespace aux
{
    /// <summary>Enum values from stored numbers (a number the enum does not define gives the default).</summary>
    public static class EnumUtil
    {
        public static T FromInt<T>(this int value, T defaultValue) where T : struct
        {
            return FromLong(value, defaultValue);
        }

        public static T FromInt<T>(this long value, T defaultValue) where T : struct
        {
            return FromLong(value, defaultValue);
        }

        public static T FromInt<T>(this ulong value, T defaultValue) where T : struct
        {
            return value > long.MaxValue ? defaultValue : FromLong((long)value, defaultValue);
        }

        private static T FromLong<T>(long value, T defaultValue) where T : struct
        {
            foreach (T v in Enum.GetValues(typeof(T)))
                if (Convert.ToInt64(v) == value)
                    return v;
            return defaultValue;
        }

        /// <summary>Every value of the enum (each number once, in the enum's order).</summary>
        public static List<T> GetValues<T>() where T : struct
        {
            return Enum.GetValues(typeof(T)).Cast<T>().Distinct().ToList();
        }
    }
}
