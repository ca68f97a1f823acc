using System;
using System.Collections.Generic;

namespace NHunspell
{
    /// <summary>
    /// The spell checkers of several languages, one per language code; extra word lists (the user's
    /// own dictionary) and removed words apply to every language, also to ones loaded later.
    /// </summary>
    public class SpellEngine : IDisposable
    {
        readonly Dictionary<string, SpellFactory> factories = new Dictionary<string, SpellFactory>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> extraDictionaries = new List<string>();
        readonly HashSet<string> removedWords = new HashSet<string>();

        public void AddLanguage(LanguageConfig config)
        {
            if (config == null || string.IsNullOrEmpty(config.LanguageCode))
            {
                return;
            }
            var factory = new SpellFactory(config, extraDictionaries, removedWords);
            factories[config.LanguageCode] = factory;
        }

        /// <summary>Adds the words of a .dic file to every language.</summary>
        public void AddDictionary(string dictionaryPath)
        {
            if (string.IsNullOrEmpty(dictionaryPath) || extraDictionaries.Contains(dictionaryPath))
            {
                return;
            }
            extraDictionaries.Add(dictionaryPath);
            foreach (var factory in factories.Values)
            {
                factory.AddDictionary(dictionaryPath);
            }
        }

        /// <summary>Makes the words unknown in every language.</summary>
        public void RemoveWords(IEnumerable<string> words)
        {
            foreach (var word in words)
            {
                removedWords.Add(word);
                foreach (var factory in factories.Values)
                {
                    factory.Remove(word);
                }
            }
        }

        /// <summary>
        /// The checker of a language ("en_US"; "en" finds the first "en_*"); an unknown language
        /// gives a checker with no dictionary, which accepts every word.
        /// </summary>
        public SpellFactory this[string language]
        {
            get
            {
                SpellFactory factory;
                if (!string.IsNullOrEmpty(language))
                {
                    if (factories.TryGetValue(language, out factory))
                    {
                        return factory;
                    }
                    var code = language.Replace('-', '_');
                    foreach (var pair in factories)
                    {
                        if (pair.Key.Equals(code, StringComparison.OrdinalIgnoreCase)
                            || pair.Key.StartsWith(code.Split('_')[0] + "_", StringComparison.OrdinalIgnoreCase))
                        {
                            return pair.Value;
                        }
                    }
                }
                if (!factories.TryGetValue(string.Empty, out factory))
                {
                    factory = new SpellFactory(null, extraDictionaries, removedWords);
                    factories[string.Empty] = factory;
                }
                return factory;
            }
        }

        public void Dispose()
        {
            factories.Clear();
        }
    }
}
