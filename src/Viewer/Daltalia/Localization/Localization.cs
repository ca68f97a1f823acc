/*
 * Loads a CSV translation table into one dictionary per language column, keyed by the first
 * column's text, and answers lookups in the current language. English is always registered but
 * gets a column only if the header names one, so without one every English lookup returns its key.
 * LocalizationImpl loads the table in Awake and then follows the settings' language, raising
 * OnLanguageWasChanged on each switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Daltalia.Localization
{
    /// <summary>A language that the translation table holds.</summary>
    public class Language
    {
        public string name;
        public CultureInfo culture;
    }

    /// <summary>
    /// Translates the viewer's texts. The table is a CSV file (first row: "key", then one language name
    /// per column; each next row: the English text as key and its translations). A text with no entry,
    /// or an empty one, stays as it is. Keys may be given with a context ("Element/Name"): a translation
    /// under "context|key" wins over the one under the key alone.
    /// </summary>
    public abstract class Localization : MonoBehaviour
    {
        private readonly Dictionary<string, Dictionary<string, string>> table = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Language names match ignoring case, but columns are keyed by the exact trimmed header
        /// text. For that reason current always takes the stored name, so that Column finds its
        /// column.
        /// </summary>
        private readonly Dictionary<string, Language> languages = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        private string current = "English";

        public event Action OnLanguageWasChanged;

        public CultureInfo currentCulture
        {
            get
            {
                Language l;
                return languages.TryGetValue(current, out l) && l.culture != null ? l.culture : CultureInfo.GetCultureInfo("en-US");
            }
        }

        public string CurrentLanguage { get { return current; } }

        protected void Load(string csv)
        {
            table.Clear();
            languages.Clear();
            // Each Load starts over, and English is always present, so switching to English always
            // succeeds.
            languages["English"] = new Language { name = "English", culture = CultureInfo.GetCultureInfo("en-US") };
            var rows = CSVParser.CsvReader.Parse(csv);
            if (rows.Count == 0)
                return;
            var header = rows[0];
            // Column 0 holds the keys. A blank header name gets no column, so its cells are
            // dropped.
            for (int c = 1; c < header.Count; c++)
            {
                string name = header[c].Trim();
                if (name.Length == 0) continue;
                // A language's culture is a neutral culture whose English name matches the header
                // (for example "German"); with no match it gets the invariant culture.
                languages[name] = new Language { name = name, culture = CultureOf(name) };
                table[name] = new Dictionary<string, string>();
            }
            for (int r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                // A row with an empty key is skipped. Cells beyond the header's width are ignored,
                // and empty cells are not stored, so such texts stay untranslated.
                if (row.Count == 0 || string.IsNullOrEmpty(row[0])) continue;
                for (int c = 1; c < row.Count && c < header.Count; c++)
                {
                    Dictionary<string, string> column;
                    if (table.TryGetValue(header[c].Trim(), out column) && row[c].Length > 0)
                        column[row[0]] = row[c];
                }
            }
        }

        private static CultureInfo CultureOf(string languageName)
        {
            foreach (var ci in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                if (string.Equals(ci.EnglishName, languageName, StringComparison.OrdinalIgnoreCase))
                    return ci;
            return CultureInfo.InvariantCulture;
        }

        public Language Language(string name)
        {
            Language l;
            return languages.TryGetValue(name, out l) ? l : null;
        }

        public void SetCurrentLanguage(string name)
        {
            // An unknown name, or the current one in any case, changes nothing and raises no
            // event.
            if (string.Equals(current, name, StringComparison.OrdinalIgnoreCase) || Language(name) == null)
                return;
            current = Language(name).name;
            if (OnLanguageWasChanged != null)
                OnLanguageWasChanged();
        }

        private Dictionary<string, string> Column
        {
            get
            {
                Dictionary<string, string> column;
                return table.TryGetValue(current, out column) ? column : null;
            }
        }

        public bool ContainsKey(string key)
        {
            // Unlike CanLocalize, this checks every language column, not only the current one.
            foreach (var column in table.Values)
                if (column.ContainsKey(key))
                    return true;
            return false;
        }

        public bool CanLocalize(string key)
        {
            var column = Column;
            return !string.IsNullOrEmpty(key) && column != null && column.ContainsKey(key);
        }

        public string Localize(string key)
        {
            if (string.IsNullOrEmpty(key))
                return key;
            var column = Column;
            string value;
            return column != null && column.TryGetValue(key, out value) ? value : key;
        }

        public string Localize(string key, string context)
        {
            var column = Column;
            string value;
            // For key "Name" with context "Element", "Element|Name" is tried first and then
            // "Name". A null key falls through and comes back as null.
            if (column != null && !string.IsNullOrEmpty(context) && key != null && column.TryGetValue(context + "|" + key, out value))
                return value;
            return Localize(key);
        }

        /// <summary>The key whose translation in the current language is this text (the text when none is).</summary>
        public string KeyOf(string localized)
        {
            // This is a linear scan. When several keys share this translation, the first one the
            // enumeration meets is returned.
            var column = Column;
            if (column != null)
                foreach (var kv in column)
                    if (kv.Value == localized)
                        return kv.Key;
            return localized;
        }
    }

    /// <summary>The scene's translator: it reads StreamingAssets/Localization.csv when the build ships one, and follows the settings' language.</summary>
    public class LocalizationImpl : Localization
    {
        public static LocalizationImpl Instance { get { return aux.Singleton<LocalizationImpl>.Instance; } }

        public static string TablePath { get { return Path.Combine(Application.streamingAssetsPath, "Localization.csv"); } }

        void Awake()
        {
            // Without the file only English exists and there is no column, so texts stay as given.
            Load(File.Exists(TablePath) ? File.ReadAllText(TablePath) : string.Empty);
            var settings = SettingsService.Instance.CurrentSettings;
            // The settings' language is matched by its ToString text; a name with no column in the
            // table leaves the current language unchanged.
            SetCurrentLanguage(settings.CurrentLanguage.ToString());
            settings.OnCurrentLanguageWasChanged += language => SetCurrentLanguage(language.ToString());
        }
    }
}
