/*
 * Builds the set of known words for one language from Hunspell files, then answers spell checks
 * and suggestions against that set. The set fills lazily: the first Spell, Suggest or Add runs
 * EnsureLoaded. EnsureLoaded reads the affix rules, then the language's dictionary, then the extra
 * dictionaries shared with SpellEngine, and last drops the shared removed words. Each dictionary
 * stem is expanded up front into all its affixed forms, so a check is only set lookups plus a few
 * case variants. Suggestions come from single edits and are kept only when Spell accepts them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NHunspell
{
    /// <summary>
    /// The spell checker of one language, read from a Hunspell dictionary (.dic) and affix file
    /// (.aff): every stem with its prefix and suffix forms (PFX/SFX rules, cross products) is a known
    /// word. Loaded on first use. Suggestions are known words one edit away (letters of the TRY line).
    /// </summary>
    public class SpellFactory
    {
        /// <summary>
        /// One PFX or SFX rule line of the affix file, stored under its flag in affixes.
        /// </summary>
        class Affix
        {
            public bool isPrefix;
            /// <summary>
            /// True when the rule's header allowed cross products; only then does a suffix form
            /// also receive a prefix.
            /// </summary>
            public bool cross;
            /// <summary>
            /// Text removed from the word's start (prefix) or end (suffix) before add goes in its
            /// place; empty when the file says "0".
            /// </summary>
            public string strip;
            public string add;
            /// <summary>
            /// The pattern the unstripped word must match, or null when the file says "."; a prefix
            /// pattern is anchored with "^" and a suffix pattern with "$".
            /// </summary>
            public Regex condition;
        }

        readonly LanguageConfig config;
        /// <summary>
        /// extraDictionaries and removedWords are the SpellEngine's own list and set, held by
        /// reference, so entries added there after construction are still seen at load.
        /// </summary>
        readonly List<string> extraDictionaries;
        readonly HashSet<string> removedWords;
        /// <summary>
        /// Every accepted form, stems and affixed forms alike, compared case-sensitively; Spell
        /// tries the case variants itself.
        /// </summary>
        readonly HashSet<string> words = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Rules keyed by the flag string as ParseFlags returns it; several rule lines can share
        /// one flag.
        /// </summary>
        readonly Dictionary<string, List<Affix>> affixes = new Dictionary<string, List<Affix>>();
        /// <summary>
        /// How the flags after a stem's slash are split: "long" means two characters each, "num"
        /// means comma-separated, and any other value means one character each; the FLAG line sets
        /// it.
        /// </summary>
        string flagMode = "char";
        /// <summary>
        /// Letters that Suggest substitutes and inserts; the affix file's TRY line replaces them.
        /// </summary>
        string tryChars = "esianrtolcdugmphbyfvkwzESIANRTOLCDUGMPHBYFVKWZ'";
        bool loaded;

        internal SpellFactory(LanguageConfig config, List<string> extraDictionaries, HashSet<string> removedWords)
        {
            this.config = config;
            this.extraDictionaries = extraDictionaries;
            this.removedWords = removedWords;
        }

        bool HasDictionary
        {
            get { return config != null; }
        }

        void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }
            // Set before anything is read, so the load runs at most once, even if it throws
            // part-way.
            loaded = true;
            if (config != null)
            {
                // Affixes must come before any dictionary, because LoadDictionary expands stems
                // with the rules already read; the extra dictionaries then use this language's
                // rules and flag mode too.
                LoadAffixes(config.HunspellAffFile);
                LoadDictionary(config.HunspellDictFile);
            }
            foreach (var path in extraDictionaries)
            {
                LoadDictionary(path);
            }
            // Removed words go last, so they stay out even when some dictionary lists them.
            foreach (var word in removedWords)
            {
                words.Remove(word);
            }
        }

        /// <summary>
        /// Before loading nothing is read here; the path is already in the shared
        /// extraDictionaries, which EnsureLoaded reads.
        /// </summary>
        internal void AddDictionary(string path)
        {
            if (loaded)
            {
                LoadDictionary(path);
            }
        }

        public bool Spell(string word)
        {
            // Empty input is accepted, and so is every word for a factory with no language config
            // (SpellEngine's fallback for unknown languages).
            if (string.IsNullOrEmpty(word) || !HasDictionary)
            {
                return true;
            }
            EnsureLoaded();
            if (words.Contains(word))
            {
                return true;
            }
            // A capitalised or all-caps word is right when its lower-case (or capitalised) form is.
            var lower = word.ToLowerInvariant();
            if (word != lower && words.Contains(lower))
            {
                return true;
            }
            // Example: "PARIS" is not found and neither is "paris", so "Paris" decides the result;
            // a one-letter word such as "A" stops after the lower-case check.
            if (word.ToUpperInvariant() == word && word.Length > 1)
            {
                var title = char.ToUpperInvariant(word[0]) + lower.Substring(1);
                return words.Contains(title);
            }
            return false;
        }

        /// <summary>Known words one edit (delete, swap, replace, insert) away, the nearest first, at most ten.</summary>
        public List<string> Suggest(string word)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(word) || !HasDictionary)
            {
                return result;
            }
            EnsureLoaded();
            var seen = new HashSet<string>();
            // Each candidate is tried at most once, empty strings are dropped, and at most ten
            // accepted words are kept. Spell applies its case rules, so "Teh" can yield "The" when
            // "the" is known.
            Action<string> consider = candidate =>
            {
                if (result.Count < 10 && candidate.Length > 0 && seen.Add(candidate) && Spell(candidate))
                {
                    result.Add(candidate);
                }
            };
            // The result keeps the order of generation: adjacent swaps, then deletions, then
            // replacements and insertions for each TRY letter. Example: "teh" gives "eth" and then
            // "the" by swapping.
            for (int i = 0; i < word.Length - 1; i++)
            {
                consider(word.Substring(0, i) + word[i + 1] + word[i] + word.Substring(i + 2));
            }
            for (int i = 0; i < word.Length; i++)
            {
                consider(word.Remove(i, 1));
            }
            foreach (var c in tryChars)
            {
                for (int i = 0; i < word.Length; i++)
                {
                    // Replacing a letter with itself would give back the word unchanged, so that
                    // position is skipped.
                    if (word[i] != c)
                    {
                        consider(word.Substring(0, i) + c + word.Substring(i + 1));
                    }
                }
                // Length + 1 positions, so a letter can also be inserted after the last one.
                for (int i = 0; i <= word.Length; i++)
                {
                    consider(word.Insert(i, c.ToString()));
                }
            }
            return result;
        }

        /// <summary>
        /// Changes only this language's word set, loading it first; the word is not put in the
        /// shared lists, so other languages don't see it.
        /// </summary>
        public void Add(string word)
        {
            if (!string.IsNullOrEmpty(word))
            {
                EnsureLoaded();
                words.Add(word);
            }
        }

        /// <summary>
        /// Only a loaded set is changed; removals meant for unloaded languages go through the
        /// shared removedWords, which EnsureLoaded applies.
        /// </summary>
        public void Remove(string word)
        {
            if (!string.IsNullOrEmpty(word) && loaded)
            {
                words.Remove(word);
            }
        }

        void LoadAffixes(string path)
        {
            // A missing affix file leaves no rules, char flags and the default TRY letters, so
            // stems are known only exactly as written.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            var crossOf = new Dictionary<string, bool>();
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Lines are split on spaces and tabs; blank lines and one-token lines are skipped.
                var parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }
                switch (parts[0])
                {
                    case "FLAG":
                        flagMode = parts[1];
                        break;
                    case "TRY":
                        tryChars = parts[1];
                        break;
                    case "PFX":
                    case "SFX":
                        // A header line reads "PFX flag Y|N count"; its cross-product answer
                        // applies to that flag's rule lines that follow it. A rule read before its
                        // header counts as not cross.
                        if (parts.Length == 4 && (parts[2] == "Y" || parts[2] == "N"))
                        {
                            // Header: flag, cross product, count.
                            crossOf[parts[1]] = parts[2] == "Y";
                            break;
                        }
                        if (parts.Length < 5)
                        {
                            break;
                        }
                        bool prefix = parts[0] == "PFX";
                        // Continuation flags after a slash in the affix text are dropped, so an
                        // affixed form is never affixed again.
                        var add = parts[3].Split('/')[0];
                        // Example: "SFX D y ied [^aeiou]y" gives strip "y", add "ied" and the
                        // pattern "[^aeiou]y$".
                        var condition = parts[4] == "." ? null : new Regex(prefix ? "^" + parts[4] : parts[4] + "$", RegexOptions.CultureInvariant);
                        List<Affix> list;
                        if (!affixes.TryGetValue(parts[1], out list))
                        {
                            affixes[parts[1]] = list = new List<Affix>();
                        }
                        bool cross;
                        list.Add(new Affix
                        {
                            isPrefix = prefix,
                            cross = crossOf.TryGetValue(parts[1], out cross) && cross,
                            strip = parts[2] == "0" ? string.Empty : parts[2],
                            add = add == "0" ? string.Empty : add,
                            condition = condition,
                        });
                        break;
                }
            }
        }

        /// <summary>Reads a .dic file: a count line, then one stem a line, its flags after a slash.</summary>
        void LoadDictionary(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            // The first line is the stem count; it is skipped only when it parses as an integer,
            // otherwise it is read as an entry.
            bool first = true;
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (first)
                {
                    first = false;
                    int count;
                    if (int.TryParse(line, out count))
                    {
                        continue;
                    }
                }
                if (line.Length == 0)
                {
                    continue;
                }
                // Morphological fields follow a tab or a space.
                line = line.Split('\t', ' ')[0];
                // Example with char flags: "walk/DG" gives the stem "walk" and the flags "D" and
                // "G"; a line starting with "/" has an empty stem and is skipped.
                var slash = line.IndexOf('/');
                var stem = slash < 0 ? line : line.Substring(0, slash);
                if (stem.Length == 0)
                {
                    continue;
                }
                words.Add(stem);
                if (slash >= 0)
                {
                    AddForms(stem, ParseFlags(line.Substring(slash + 1)));
                }
            }
        }

        /// <summary>
        /// Example for "long": "AaBb" gives "Aa" and "Bb", and an odd last character is dropped.
        /// For "num", "12,7" gives "12" and "7".
        /// </summary>
        IEnumerable<string> ParseFlags(string flags)
        {
            switch (flagMode)
            {
                case "long":
                    for (int i = 0; i + 1 < flags.Length; i += 2)
                    {
                        yield return flags.Substring(i, 2);
                    }
                    break;
                case "num":
                    foreach (var flag in flags.Split(','))
                    {
                        yield return flag;
                    }
                    break;
                default:
                    foreach (var c in flags)
                    {
                        yield return c.ToString();
                    }
                    break;
            }
        }

        /// <summary>
        /// Flags without rules are ignored. Each suffix form is added; for a cross suffix, every
        /// cross prefix is then applied to that suffixed form, with its condition tested against
        /// that form. Prefixes alone go on the bare stem last. Example: stem "do" with cross suffix
        /// "ing" and cross prefix "un" yields "doing", "undoing" and "undo".
        /// </summary>
        void AddForms(string stem, IEnumerable<string> flags)
        {
            var rules = new List<Affix>();
            foreach (var flag in flags)
            {
                List<Affix> list;
                if (affixes.TryGetValue(flag, out list))
                {
                    rules.AddRange(list);
                }
            }
            var prefixes = rules.Where(r => r.isPrefix).ToList();
            foreach (var suffix in rules.Where(r => !r.isPrefix))
            {
                var form = Apply(stem, suffix);
                if (form == null)
                {
                    continue;
                }
                words.Add(form);
                if (!suffix.cross)
                {
                    continue;
                }
                foreach (var prefix in prefixes.Where(p => p.cross))
                {
                    var both = Apply(form, prefix);
                    if (both != null)
                    {
                        words.Add(both);
                    }
                }
            }
            foreach (var prefix in prefixes)
            {
                var form = Apply(stem, prefix);
                if (form != null)
                {
                    words.Add(form);
                }
            }
        }

        /// <summary>
        /// Returns null when the condition fails on the unstripped word or the strip text is not at
        /// the right end. Example: suffix strip "y", add "ies" on "city" gives "cit" + "ies" =
        /// "cities".
        /// </summary>
        static string Apply(string word, Affix affix)
        {
            if (affix.condition != null && !affix.condition.IsMatch(word))
            {
                return null;
            }
            if (affix.isPrefix)
            {
                if (!word.StartsWith(affix.strip, StringComparison.Ordinal))
                {
                    return null;
                }
                return affix.add + word.Substring(affix.strip.Length);
            }
            if (!word.EndsWith(affix.strip, StringComparison.Ordinal))
            {
                return null;
            }
            return word.Substring(0, word.Length - affix.strip.Length) + affix.add;
        }
    }
}
