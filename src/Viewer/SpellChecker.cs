/*
 * Loads Hunspell language dictionaries listed in an XML config, plus a user word list and an
 * exclude list from the cache folder, and finds misspelled words in text as character ranges. The
 * dictionary is chosen by the configured language, or by the keyboard layout when that setting is
 * None. DetermineIncorrectedWords uses caret movement, text changes and elapsed time to decide
 * whether to run Validate again or reuse the previous ranges. The ranges are wrapped in color
 * rich-text tags for display, and two helpers convert caret positions between the plain and the
 * tagged text. Add and remove choices from the suggestion menu update the live dictionary and two
 * word sets, which Dispose writes back to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using NHunspell;
using ui;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using settings;

public class SpellChecker : IDisposable
{
	/// <summary>
	/// The config is read from streaming assets; the user and exclude lists below live in the
	/// platform cache path.
	/// </summary>
	private const string spellCheckerConfigFileName = "spell.checker.config";
	private const string userDictionaryName = "custom.dic";
	private const string excludeWordsName = "exclude.dic";
	private readonly SpellEngine engine = new SpellEngine();
	/// <summary>
	/// In seconds, compared against Time.realtimeSinceStartup: a misspelled word under the caret is
	/// flagged only after this long without edits or caret moves.
	/// </summary>
	private const float textChangingInterval = 1.0f;
	/// <summary>
	/// The start tag is 17 characters and the end tag 8, so each wrapped word grows by 25; the
	/// index arithmetic in HighlightIncorrectWords, CountHighlightCorrection and CursorCorrector
	/// all depends on these lengths.
	/// </summary>
	private const string startHightligtingTag = "<color=#ff0000ff>";
	private const string endHightligtingTag = "</color>";
	/// <summary>
	/// ShowContextMenu returns this color when the word fails the check, and correctWordColor
	/// otherwise.
	/// </summary>
	private readonly Color incorrectWordColor = new Color(245.0f / 255.0f, 212.0f / 255.0f, 212.0f / 255.0f);
	private readonly Color correctWordColor = new Color(255.0f / 255.0f, 237.0f / 255.0f, 171.0f / 255.0f);

	public static SpellChecker Instance => aux.LSingleton<SpellChecker>.Instance;

	public static SpellChecker Initialize()
	{
		return Instance;
	}

	public SpellFactory SpellFactory
	{
		get
		{
			// None means follow the current keyboard layout; any other value is turned into a
			// language string that indexes the engine.
			var language = SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.Value == SupportedLanguageEnum.None
							   ? aux.PlatformHelper.KeyboardLayout
							   : aux.TypeHelper.language2string(SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.Value);
			return engine[language];
		}
	}

	public SpellChecker()
	{
		// Steps run in order: language dictionaries, then the user dictionary file, then
		// LoadUserDictionary, which removes the exclude words last.
		LoadCommonDictionaries();

		string userDictionaryPath = Path.Combine(Platform.Instance.CachePath, userDictionaryName);

		if(!string.IsNullOrEmpty(userDictionaryPath))
		{
			engine.AddDictionary(userDictionaryPath);
		}
		LoadUserDictionary();
	}

	private void LoadCommonDictionaries()
	{
		string configPath = Path.Combine(Platform.StreamingAssetsPath, spellCheckerConfigFileName);
		ICollection<LanguageConfig> languages = LoadLanguages(configPath);

		if(languages == null || languages.Count == 0)
		{
			return;
		}

		foreach(LanguageConfig config in languages)
		{
			engine.AddLanguage(config);
		}
	}

	private ICollection<LanguageConfig> LoadLanguages(string configPath)
	{
		try
		{
			using(FileStream stream = File.Open(configPath, FileMode.Open, FileAccess.Read))
			{
				XmlReaderSettings settings = new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true };
				using(XmlReader reader = XmlReader.Create(stream, settings))
				{
					XmlDocument document = new XmlDocument();
					document.Load(reader);
					var root = document.DocumentElement;
					// Expected layout: the root holds a "path" element and a "languages" element
					// whose children carry code, dic and aff attributes.
					string dictionaryPath = GetPath(root);

					// With no path the config yields null, and LoadCommonDictionaries then adds no
					// languages.
					if(string.IsNullOrEmpty(dictionaryPath))
					{
						return null;
					}

					dictionaryPath = Platform.ReplacePathes(dictionaryPath);
					return GetLanguages(root, dictionaryPath);
				}
			}
		}
		catch(Exception e)
		{
			// Any read or parse error is logged and treated as having no languages.
			Debug.LogException(e);
			return null;
		}
	}

	private static string GetPath(XmlElement root)
	{
		try
		{
			// A missing "path" element makes Item(0) null; the resulting exception is caught and
			// null is returned.
			return root.GetElementsByTagName("path").Item(0).InnerText;
		}
		catch(Exception e)
		{
			Debug.LogException(e);
			return null;
		}
	}

	private static ICollection<LanguageConfig> GetLanguages(XmlElement root, string dictionaryPath)
	{
		try
		{
			List<LanguageConfig> result = new List<LanguageConfig>();

			foreach(XmlNode langNode in root.GetElementsByTagName("languages").Item(0).ChildNodes)
			{
				// A child missing any of the three attributes throws, which discards the whole
				// list rather than just that entry.
				string languageCode = langNode.Attributes["code"].Value;
				string dictionary = langNode.Attributes["dic"].Value;
				string affFileName = langNode.Attributes["aff"].Value;
				LanguageConfig config = new LanguageConfig
				{
					LanguageCode = languageCode,
					HunspellDictFile = Path.Combine(dictionaryPath, dictionary),
					HunspellAffFile = Path.Combine(dictionaryPath, affFileName)
				};
				result.Add(config);
			}

			return result;
		}
		catch(Exception e)
		{
			Debug.LogException(e);
			return null;
		}
	}

	public void Dispose()
	{
		SaveUserDictionary();
	}

	~SpellChecker()
	{
		// The finalizer releases the engine and then also saves both word lists.
		engine.Dispose();
		Dispose();
	}

	public Color ShowContextMenu(Vector2 position, float lineHight, string word, Action<string> answer)
	{
		var hunspell = SpellFactory;
		bool isCorrect = hunspell.Spell(word);

		// Both lambdas capture the dictionary chosen at this call, so a later language change does
		// not redirect them; the menu runs addAction for an incorrect word and removeAction for a
		// correct one.
		Action addAction = () =>
		{
			AddToUserDictionary(word);
			hunspell.Add(word);
		};

		Action removeAction = () =>
		{
			RemoveFromUserDictionary(word);
			hunspell.Remove(word);
		};

		List<string> suggesionList = hunspell.Suggest(word);

		SuggesionContextMenu.Instance.Show(position, lineHight, word, isCorrect, suggesionList, addAction, removeAction, answer);

		if(!isCorrect)
		{
			return incorrectWordColor;
		}

		return correctWordColor;
	}

	public void HideContexMenu()
	{
		SuggesionContextMenu.Instance.IsVisible = false;
	}

	private void AddToUserDictionary(string word)
	{
		// The two sets stay disjoint: adding a word drops it from the exclude set, and removing
		// does the reverse.
		userWords.Add(word);
		excludeWords.Remove(word);
	}

	private void RemoveFromUserDictionary(string word)
	{
		userWords.Remove(word);
		excludeWords.Add(word);
	}

	private class RangeIntComparer : IComparer<RangeInt>
	{
		public static RangeIntComparer Instance => aux.LSingleton<RangeIntComparer>.Instance;

		/// <summary>
		/// Only start is compared, so two ranges with the same start compare equal whatever their
		/// lengths.
		/// </summary>
		public int Compare(RangeInt x, RangeInt y)
		{
			if(x.start < y.start)
			{
				return -1;
			}

			if(x.start > y.start)
			{
				return 1;
			}

			return 0;
		}
	}

	/// <summary>
	/// Both start empty and are replaced by the sets read in LoadUserDictionary.
	/// </summary>
	private ICollection<string> userWords = new HashSet<string>();
	private ICollection<string> excludeWords = new HashSet<string>();

	private void LoadUserDictionary()
	{
		string userDicPath = Path.Combine(Platform.Instance.CachePath, userDictionaryName);
		userWords = LoadWords(userDicPath);

		string excludeWordsPath = Path.Combine(Platform.Instance.CachePath, excludeWordsName);
		excludeWords = LoadWords(excludeWordsPath);
		// Excluded words are removed from the engine after every dictionary has been added.
		engine.RemoveWords(excludeWords);
	}

	private void SaveUserDictionary()
	{
		string userDicPath = Path.Combine(Platform.Instance.CachePath, userDictionaryName);
		SaveWords(userWords, userDicPath);

		string excludeWordsPath = Path.Combine(Platform.Instance.CachePath, excludeWordsName);
		SaveWords(excludeWords, excludeWordsPath);
	}

	/// <summary>
	/// File format: the first line is an integer count, then one word per line; for example "2",
	/// "foo", "bar" gives {foo, bar}.
	/// </summary>
	private ICollection<string> LoadWords(string path)
	{
		HashSet<string> result = new HashSet<string>();

		if(!File.Exists(path))
		{
			return result;
		}

		try
		{
			using(FileStream file = File.Open(path, FileMode.Open, FileAccess.Read))
			{
				using(StreamReader reader = new StreamReader(file, Encoding.UTF8))
				{
					int count = 0;
					string word = reader.ReadLine();
					// A missing or non-numeric first line yields an empty set; the count only has
					// to parse and does not limit the read.
					if(string.IsNullOrEmpty(word) || !int.TryParse(word, out count))
					{
						return result;
					}
					do
					{
						// Reading stops at the first empty line or at end of file; on an
						// exception, the words read so far are returned.
						word = reader.ReadLine();
						if(!string.IsNullOrEmpty(word))
						{
							result.Add(word);
						}
					} while(!string.IsNullOrEmpty(word));
				}
			}
		}
		catch(Exception e)
		{
			Debug.LogException(e);
		}
		return result;
	}

	private void SaveWords(ICollection<string> collection, string path)
	{
		int count = collection.Count;
		// An empty list writes nothing and removes any older file.
		if(count <= 0)
		{
			try
			{
				if(File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
			return;
		}
		try
		{
			// FileMode.Create truncates any existing file, so the whole set is rewritten each
			// time.
			using(FileStream file =
				File.Open(path, FileMode.Create, FileAccess.Write))
			{
				using(StreamWriter writer = new StreamWriter(file, Encoding.UTF8))
				{
					writer.WriteLine(count);
					foreach(string word in collection)
					{
						writer.WriteLine(word);
					}
				}
			}
		}
		catch(Exception e)
		{
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// A word is a run of word characters, apostrophes or backticks: "don't" is one match, while
	/// "e-mail" is two, "e" and "mail".
	/// </summary>
	public static Regex WordsRegex = new Regex(@"(?<word>(\w|'|`)+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

	public ICollection<RangeInt> Validate(string text, int cursorIndexPos, bool currentWordChanged, bool elapsedTimeGreaterThenThreshold)
	{
		// Empty text returns null, while text with no words returns an empty list.
		if(string.IsNullOrEmpty(text))
		{
			return null;
		}

		List<RangeInt> wordIndexes = new List<RangeInt>();

		MatchCollection wordMatches = WordsRegex.Matches(text);

		if((wordMatches == null) || (wordMatches.Count == 0))
		{
			return wordIndexes;
		}

		var hunspell = SpellFactory;

		foreach(Match match in wordMatches)
		{
			if(match.Success)
			{
				string word = match.Value;

				if(!hunspell.Spell(word))
				{
					// The caret counts as inside the word at either edge too: for "helo wrld" with
					// the caret at 4, "helo" (0..4) qualifies.
					var isFocusIsNotMoved = !currentWordChanged && match.Index <= cursorIndexPos && cursorIndexPos <= match.Index + match.Length;
					var isRevalidatingRequired =!elapsedTimeGreaterThenThreshold;

					// A misspelled word still being typed is left unflagged until the caret leaves
					// it or the pause passes textChangingInterval; in the example, only (5,4) for
					// "wrld" is returned.
					if(isFocusIsNotMoved && isRevalidatingRequired)
					{
						continue;
					}

					var rangeInt = new RangeInt(match.Index, match.Length);
					wordIndexes.Add(rangeInt);
				}
			}
		}
		// Ranges come in match order, ascending by start, which HighlightIncorrectWords relies on.
		return wordIndexes;
	}

	public static ICollection<RangeInt> DetermineIncorrectedWords(InputField.ParamsOfEditedText currentParams, ref InputField.ParamsOfEditedText cachedParams, ICollection<RangeInt> previousIncorrectedWordIndexes)
	{
		bool isCaretMoved = (currentParams.caretPosition != cachedParams.caretPosition);
		bool isTextChanged = currentParams.text != cachedParams.text;

		bool currentWordChanged = false;

		if(isCaretMoved)
		{
			// Runs only when the caret moved; the word bounds are found around the new caret.
			int curWordBeginIndex =
				currentParams.text.FindCurrentWordBegin(currentParams.caretPosition);

			int curWordEndIndex =
				currentParams.text.FindCurrentWordEnd(currentParams.caretPosition);

			// The current word counts as changed only when the text is unchanged and the old caret
			// lies outside the new caret's word bounds.
			currentWordChanged = !isTextChanged && (curWordBeginIndex > cachedParams.caretPosition
			                                       || curWordEndIndex < cachedParams.caretPosition);
		}

		// Any edit or caret move restarts the clock from the current modification time; otherwise
		// the clock runs from the cached time.
		float deltaTimeStart = isTextChanged || isCaretMoved ? currentParams.modificationTime : cachedParams.modificationTime;
		bool elapsedTimeGreaterThenThreshold = ((Time.realtimeSinceStartup - deltaTimeStart) > textChangingInterval);

		// Validation runs again on a text change, on a word change, or once the pause exceeds the
		// interval; otherwise the previous ranges are returned as they are.
		ICollection<RangeInt> newIncorrectedWordIndexes = (isTextChanged || currentWordChanged || elapsedTimeGreaterThenThreshold)
														  ? Instance.Validate(currentParams.text,
																			  currentParams.caretPosition,
																			  currentWordChanged,
																			  elapsedTimeGreaterThenThreshold)
														  : previousIncorrectedWordIndexes;

		// The cache is updated only on a change, so the elapsed time keeps counting from the last
		// edit or caret move.
		if(isTextChanged || isCaretMoved)
		{
			cachedParams.modificationTime = currentParams.modificationTime;
			cachedParams.text = currentParams.text;
			cachedParams.caretPosition = currentParams.caretPosition;
		}
		return newIncorrectedWordIndexes;
	}

	/// <summary>
	/// Matches color tags with eight hex digits and the bold and italic open and close tags.
	/// </summary>
	public static Regex RichTextTagsRegex =
		new Regex(@"(?<tag><(color=#[0-9A-Fa-f]{8}|/color|b|/b|i|/i)>)",
				  RegexOptions.Compiled
				| RegexOptions.CultureInvariant);

	/// <summary>
	/// One static buffer is reused by every call, so calls must not run concurrently.
	/// </summary>
	private static StringBuilder highlighterBuffer = new StringBuilder(1024);

	public static string HighlightIncorrectWords(string text, int indexOffset, ICollection<RangeInt> incorrectedWords)
	{
		if((incorrectedWords == null) || (incorrectedWords.Count == 0))
		{
			return text;
		}

		if(string.IsNullOrEmpty(text))
		{
			return text;
		}

		highlighterBuffer.Length = 0;
		highlighterBuffer.Append(text);
		int indexShift = 0;

		try
		{
			foreach(RangeInt indexRange in incorrectedWords)
			{
				// The ranges are in full-text indices; indexOffset shifts them into this text
				// segment, which starts at that offset.
				int start = indexRange.start - indexOffset;
				int end = indexRange.end - indexOffset;

				// A range that ends at or before the segment start is skipped, the same rule
				// CursorCorrector applies with fromIndex.
				if(start < 0 && end <= 0)
				{
					continue;
				}

				if(start >= text.Length)
				{
					continue;
				}

				// Ranges that straddle a segment edge are clipped to the range [0, text.Length].
				start = Math.Max(start, 0);
				end = Math.Min(end, text.Length);
				int indexRangeLength = end - start;

				if(indexRangeLength <= 0)
				{
					continue;
				}

				string word = text.Substring(start, indexRangeLength);
				string replacement = $"{startHightligtingTag}{word}{endHightligtingTag}";
				// The replacement window covers exactly one word, shifted by the tags already
				// inserted. For "helo wrld" with ranges (0,4) and (5,4), the second word is
				// replaced at 30 after a shift of 25.
				highlighterBuffer.Replace(word, replacement, start + indexShift, indexRangeLength);
				indexShift += (startHightligtingTag.Length + endHightligtingTag.Length);
			}
		}
		catch(Exception e)
		{
			// On an error, the buffer is returned with the tags added so far.
			Debug.LogException(e);
		}
		return highlighterBuffer.ToString();
	}

	/// <summary>
	/// Maps a position in tagged text back to plain text by subtracting the length of every tag
	/// found at or before it.
	/// </summary>
	public static int HighlightedText2PlaneText(string text, int highlightedTextPos)
	{
		int correction = CountHighlightCorrection(text, highlightedTextPos);
		return highlightedTextPos - correction;
	}

	private static int CountHighlightCorrection(string text, int pos)
	{
		int currentPosition = pos;
		int correction = 0;

		// Searches backward from pos and adds one tag length per start tag found. For
		// "<color=#ff0000ff>helo</color> x" at pos 29, the start tag adds 17 and the end-tag loop
		// adds 8, giving 29 - 25 = 4, the space in "helo x".
		while(currentPosition >= 0 && (currentPosition = text.LastIndexOf(startHightligtingTag, currentPosition)) >= 0)
		{
			correction += startHightligtingTag.Length;
			currentPosition--;
		}

		currentPosition = pos;
		while(currentPosition >= 0 && (currentPosition = text.LastIndexOf(endHightligtingTag, currentPosition)) >= 0)
		{
			correction += endHightligtingTag.Length;
			currentPosition--;
		}
		return correction;
	}

	/// <summary>
	/// The inverse of HighlightedText2PlaneText. A range adds the start-tag length once its start
	/// is at or before the caret, and the end-tag length once its end is too. For range (0,4) with
	/// the caret at 4, the result is 4 + 17 + 8 = 29.
	/// </summary>
	public static int CursorCorrector(int planeTextCursorPosition, int fromIndex, ICollection<RangeInt> incorrectedWordIndexes)
	{
		if((incorrectedWordIndexes == null) || (incorrectedWordIndexes.Count == 0))
		{
			return planeTextCursorPosition;
		}
		int widthBrakket = 0;
		foreach(RangeInt indexRange in incorrectedWordIndexes)
		{
			// Ranges ending at or before fromIndex were not tagged by HighlightIncorrectWords, so
			// they add nothing.
			if(indexRange.end <= fromIndex)
			{
				continue;
			}

			if(indexRange.start <= planeTextCursorPosition)
			{
				widthBrakket += startHightligtingTag.Length;
			}
			if(indexRange.end <= planeTextCursorPosition)
			{
				widthBrakket += endHightligtingTag.Length;
			}
		}
		return planeTextCursorPosition + widthBrakket;
	}
}
