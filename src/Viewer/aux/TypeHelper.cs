using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace aux
{
    /// <summary>Small conversions and helpers shared by the viewer's screens, settings and filters.</summary>
    public static partial class TypeHelper
    {
        /// <summary>A property that is always true (never changes).</summary>
        public static readonly IGetEventedProperty<bool> TRUE_PROP = new EventedPropertyGet<bool>(true);
        /// <summary>A property that is always false (never changes).</summary>
        public static readonly IGetEventedProperty<bool> FALSE_PROP = new EventedPropertyGet<bool>(false);

        public static IGetEventedProperty<bool> CreateTrueProp() { return new EventedPropertyGet<bool>(true); }

        /// <summary>Subscribes the handler and calls it at once with the current value.</summary>
        public static void SetHandlerAndRefresh<T>(this IGetEventedProperty<T> prop, Action<T> handler)
        {
            prop.OnChanged += handler;
            handler(prop.Value);
        }

        public static bool ContainsCaseInsensitive(this string text, string part)
        {
            if (text == null || part == null) return false;
            return text.IndexOf(part, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public static bool EqualsCaseInsensitive(string a, string b)
        {
            return string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>A date stored without a kind is UTC: it gets that kind (a local or UTC date is converted).</summary>
        public static DateTime ConvertUnspecifiedUtc_To_Utc(DateTime value)
        {
            return value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
        }

        /// <summary>The short date pattern of the current culture.</summary>
        public static string currentCultureDateFormat { get { return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern; } }

        /// <summary>Accepts a change of a numeric field only when the new text is digits (or empty).</summary>
        public static bool ValidateDigits(string before, string after)
        {
            return after != null && after.All(char.IsDigit);
        }

        /// <summary>"0" repeated as many times as count has digits (a format for numbering count items).</summary>
        public static string GetZeroesStringForCount(int count)
        {
            return new string('0', Math.Max(1, Math.Abs(count).ToString(CultureInfo.InvariantCulture).Length));
        }

        /// <summary>Seconds as m:ss (or h:mm:ss from one hour).</summary>
        public static string FormatDuration(float seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
            return t.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds) : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }

        /// <summary>A byte count in B, KB, MB, GB or TB (1024 based, one decimal from KB up).</summary>
        public static string size2string(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return u == 0 ? string.Format(CultureInfo.InvariantCulture, "{0} {1}", bytes, units[0]) : string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", v, units[u]);
        }

        /// <summary>The extension without the dot, in lower case ("" when there is none).</summary>
        /// <summary>A project document's path in the document tree: its folders and its name, joined by '/'.</summary>
        public static string FullPath(ralveto.Project.IDocument document)
        {
            return document.path == null ? string.Empty : string.Join("/", document.path);
        }

        public static string GetFileExtensionNoDot(string path)
        {
            string ext = Path.GetExtension(path ?? string.Empty);
            return string.IsNullOrEmpty(ext) ? string.Empty : ext.Substring(1).ToLowerInvariant();
        }

        /// <summary>Escapes the characters of a URL that may not stand in one (spaces, non-ASCII), keeping its structure.</summary>
        public static string Escape(string url)
        {
            return Uri.EscapeUriString(Uri.UnescapeDataString(url));
        }

        public static bool HasCommandLineArg(string flag)
        {
            return Environment.GetCommandLineArgs().Any(a => string.Equals(a.TrimStart('-', '/'), flag.TrimStart('-', '/'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Makes target hold exactly the items of source; true when its content changed.</summary>
        public static bool ReplaceHashSetInPlace<T>(HashSet<T> target, IEnumerable<T> source)
        {
            var items = new HashSet<T>(source ?? Enumerable.Empty<T>());
            if (target.SetEquals(items)) return false;
            target.Clear();
            target.UnionWith(items);
            return true;
        }

        public static bool IsEquals(Color32 a, Color32 b) { return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a; }

        public static string ToJson(object value) { return LitJson.JsonMapper.ToJson(value); }

        public static string language2string(settings.SupportedLanguageEnum language)
        {
            switch (language)
            {
                case settings.SupportedLanguageEnum.Chinese: return "zh_CN";
                case settings.SupportedLanguageEnum.French: return "fr_FR";
                case settings.SupportedLanguageEnum.German: return "de_DE";
                case settings.SupportedLanguageEnum.Japanese: return "ja_JP";
                case settings.SupportedLanguageEnum.Portuguese: return "pt_PT";
                case settings.SupportedLanguageEnum.Russian: return "ru_RU";
                case settings.SupportedLanguageEnum.Spanish: return "es_ES";
                default: return "en_US";
            }
        }

        /// <summary>Opens the system's file browser on the file's folder; false when none can be started.</summary>
        public static bool TryShowPathInExplorer(string path)
        {
            try
            {
                string folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (Application.platform == RuntimePlatform.WindowsPlayer) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Application.platform == RuntimePlatform.OSXPlayer) Process.Start("open", "-R \"" + path + "\"");
                else Process.Start("xdg-open", "\"" + folder + "\"");
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return false;
            }
        }

        // Settings persistence: the public instance fields and properties of a settings class.

        public static IEnumerable<MemberInfo> GetFields(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            return type.GetFields(flags).Cast<MemberInfo>()
                .Concat(type.GetProperties(flags).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0));
        }

        /// <summary>A member is stored unless it is marked [NonSerialized] or [NonSerializedProperty].</summary>
        public static bool Serializable(MemberInfo member)
        {
            if (member.IsDefined(typeof(settings.NonSerializedPropertyAttribute), true)) return false;
            var field = member as FieldInfo;
            return field == null || !field.IsNotSerialized;
        }

        /// <summary>The PlayerPrefs key: the member's [PlayerPrefsKeyAttribute] key, else its name.</summary>
        public static string GetPlayerPrefKey(MemberInfo member)
        {
            var attr = (settings.PlayerPrefsKeyAttributeAttribute)Attribute.GetCustomAttribute(member, typeof(settings.PlayerPrefsKeyAttributeAttribute), true);
            return attr != null ? attr.Key : member.Name;
        }

        public static Type GetFieldType(MemberInfo member)
        {
            var f = member as FieldInfo;
            return f != null ? f.FieldType : ((PropertyInfo)member).PropertyType;
        }

        public static object GetFieldValue(MemberInfo member, object instance)
        {
            var f = member as FieldInfo;
            return f != null ? f.GetValue(instance) : ((PropertyInfo)member).GetValue(instance, null);
        }

        /// <summary>Sets the member; an int read back for an enum member becomes that enum.</summary>
        public static void SetFieldValue(MemberInfo member, object instance, object value)
        {
            Type type = GetFieldType(member);
            if (type.IsEnum && value != null && !type.IsInstanceOfType(value))
                value = Enum.ToObject(type, value);
            var f = member as FieldInfo;
            if (f != null) f.SetValue(instance, value);
            else ((PropertyInfo)member).SetValue(instance, value, null);
        }
    }
}
