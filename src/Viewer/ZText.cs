/*
 * A UI Text that localizes the string assigned to it and shortens text that overflows its rect,
 * ending it with an ellipsis. The setter keeps the raw string, so a language change can localize
 * it again; Awake handles text that was serialized rather than set. TextProcessing runs
 * ShortenText2, which checks whether every character fits and otherwise picks the plain or the
 * tag-aware path. Both paths use GetLastVisibleCharIndex to find the last character that fits,
 * then cut back far enough to make room for the ellipsis.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Daltalia.Localization;
using aux;

public class ZText : Text
{
	[Header("Extra features")]
	[SerializeField] private bool			_localize = true;
	[SerializeField] private bool dotsOnTruncation = true;
	/// <summary>
	/// Set once the current text has gone through the localizer, so Awake won't localize
	/// already-localized text a second time.
	/// </summary>
	[NonSerialized] private bool currentTextIsLocalized = false;
	[ContextMenu("Add tooltip")]
	void AddTooltip()
	{
		gameObject.AddComponent<TooltipOnText>();
	}
	[NonSerialized]
	private string _fullNotLocalizedText = string.Empty;
	
	private static LocalizationImpl _localizer;
	private static LocalizationImpl localizer{
		get{
			if ( _localizer == null)
			_localizer = Singleton<LocalizationImpl>.Instance;

			return _localizer;
		}
	}

	private bool doLocalize{
		get{
			// Localizing happens only in play mode, so edit mode keeps the raw text.
			return _localize && Application.isPlaying;
		}
	}

	public override string text {
		get {
			return base.text;
		}
		set {
			_fullNotLocalizedText = value;
			if (doLocalize) {
				value = localizer.Localize (_fullNotLocalizedText);
				currentTextIsLocalized = true;
			}
			// Unchanged text returns early, so OnTextWasChanged fires only on a real change.
			if( base.text == value )
				return;
			base.text = value;
			if ( OnTextWasChanged != null )
				OnTextWasChanged ();
		}
	}

	[NonSerialized]
	bool subscibedForLocalizationChange = false;
	protected override void Awake (){
		if (doLocalize) {
			// Text set through the setter before Awake is already localized. Otherwise the
			// serialized text is taken as the raw string.
			if (!currentTextIsLocalized) {
				_fullNotLocalizedText = base.text;
				base.text = localizer.Localize (_fullNotLocalizedText);
				currentTextIsLocalized = true;
			}
			localizer.OnLanguageWasChanged += HandleOnLanguageWasChanged;
			subscibedForLocalizationChange = true;
		}
		base.Awake ();
	}
	protected override void OnDestroy (){
		if (subscibedForLocalizationChange && localizer != null) {
			localizer.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
		}
		base.OnDestroy ();
	}

	void HandleOnLanguageWasChanged (){
		if (doLocalize)
			base.text = localizer.Localize (_fullNotLocalizedText);
	}

	protected override string TextProcessing(string value, TextGenerationSettings settings)
	{
		var shortened = ShortenText2(value, settings);

		// Compares by value, so IsShorten is true only when the text was actually cut.
		IsShorten = shortened != value;

		return shortened;
	}

	const string ellipsisString = "…";

	private float UnitScale
	{
		get
		{
			return 1f;
		}
	}

    public bool IsShorten { get; private set; }

    private string ShortenText2(string text, TextGenerationSettings settings)
    {
        if (!dotsOnTruncation || string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Lays the full text out in the rect; if every character is visible, the text fits and
        // stays as it is.
        cachedTextGenerator.PopulateWithErrors(text, settings, gameObject);

        if (cachedTextGenerator.characterCountVisible == text.Length)
        {
            return text;
        }

        // Takes the tag-aware path only when rich text is on and the text has both angle brackets.
        if (settings.richText && text.Contains("<") && text.Contains(">"))
        {
            return ShortRichText2(text, settings);
        }
        else
        {
            return ShortSimpleText2(text, settings);
        }
    }

    /// <summary>
    /// One piece of split rich text: either a tag such as &lt;b&gt; or the text run between tags.
    /// </summary>
    private class StringProp
	{
		public StringProp(string str, bool isTag)
		{
			this.str = str;
			this.isTag = isTag;
		}

		public string str;

		public bool isTag;
	}

    private string ShortRichText2(string value, TextGenerationSettings settings)
    {
        var tags = GetStringsAndTags(value);

        var ellipsisWidth = this.cachedTextGeneratorForLayout.GetPreferredWidth(ellipsisString, settings) * UnitScale;


        int lastIndex = tags.FindLastIndex(t => !t.isTag);

        while (lastIndex >= 0)
        {
            // Works from the last text run backward. Each attempt builds everything before the
            // run, the run itself and only the tags after it, so later text is dropped but closing
            // tags stay. canShortFrom and canShortTo bound the run inside that string, and the cut
            // may only fall there.
            string beforeString = string.Empty;
            string afterString = string.Empty;
            string tagString = string.Empty;

            for (int i = 0; i < tags.Count; i++)
            {
                var prop = tags[i];

                if (i < lastIndex)
                {
                    beforeString += prop.str;
                }
                else if (i == lastIndex)
                {
                    afterString = prop.str;
                }
                else if (prop.isTag)
                {
                    tagString += prop.str;
                }
            }

            var str = beforeString + afterString + tagString;

            var canShortFrom = beforeString.Length;
            var canShortTo = beforeString.Length + afterString.Length - 1;

            // Returns -1 when str fits or no character of this run reaches the boundary; the loop
            // then moves to the previous text run.
            int canRemove = GetLastVisibleCharIndex(str, canShortFrom, canShortTo, settings, this.cachedTextGenerator);

            if (canRemove != -1)
            {
                // Walks back from the last fitting character, summing the widths of visible
                // characters from the layout generator that just measured str, until the sum
                // exceeds the ellipsis width. For example, with an ellipsis 10 wide, characters 6
                // wide and the last fit at 20, index 19 brings the sum to 12, so indices 19 and 20
                // go.
                var width = 0f;

                for (; canRemove >= 0; canRemove--)
                {
                    var charInfo = cachedTextGeneratorForLayout.characters[canRemove];
                    if (!Mathf.Approximately(charInfo.charWidth, 0f))
                    {
                        width += charInfo.charWidth * UnitScale;

                        if (width > ellipsisWidth)
                        {
                            break;
                        }
                    }
                }

                // Nothing before the cut survives, so only the ellipsis is shown and the tags are
                // dropped.
                if (canRemove <= 0)
                {
                    return ellipsisString;
                }

                return str.Substring(0, canRemove) + tagString + ellipsisString;
            }

            if (lastIndex - 1 > 0)
            {
                lastIndex = tags.FindLastIndex(lastIndex - 1, t => !t.isTag);
            }
            else
            {
                break;
            }
        }

        // No run yielded a cut point, so the text is returned unchanged.
        return value;
    }

    private string ShortSimpleText2(string value, TextGenerationSettings settings)
    {
        var ellipsisWidth = this.cachedTextGeneratorForLayout.GetPreferredWidth(ellipsisString, settings) * UnitScale;

        // The whole string may be cut. -1 means it fits or no cut point was found.
        var canRemove = GetLastVisibleCharIndex(value, 0, value.Length - 1, settings, this.cachedTextGenerator);

        if (canRemove < 0)
        {
            return value;
        }

        // The same backward walk as the rich path; if it runs past the start, only the ellipsis is
        // left.
        var width = 0f;

        for (; canRemove >= 0; canRemove--)
        {
            var charInfo = cachedTextGeneratorForLayout.characters[canRemove];
            if (!Mathf.Approximately(charInfo.charWidth, 0f))
            {
                width += charInfo.charWidth * UnitScale;

                if (width > ellipsisWidth)
                {
                    break;
                }
            }
        }

        if (canRemove >= 0)
        {
            return value.Substring(0, canRemove) + ellipsisString;
        }

        return ellipsisString;
    }


    /// <summary>
    /// Makes the same cut as ShortRichText2, but populates cachedTextGenerator with the shortened
    /// string and returns Populate's result, or false when no cut is found.
    /// </summary>
    private bool ShortRichText(string value, TextGenerationSettings settings)
    {
        var tags = GetStringsAndTags(value);

        var ellipsisWidth = this.cachedTextGeneratorForLayout.GetPreferredWidth(ellipsisString, settings) * UnitScale;


        int lastIndex = tags.FindLastIndex(t => !t.isTag);

        while (lastIndex >= 0)
        {
            string beforeString = string.Empty;
            string afterString = string.Empty;
            string tagString = string.Empty;

            for (int i = 0; i < tags.Count; i++)
            {
                var prop = tags[i];

                if (i < lastIndex)
                {
                    beforeString += prop.str;
                }
                else if (i == lastIndex)
                {
                    afterString = prop.str;
                }
                else if (prop.isTag)
                {
                    tagString += prop.str;
                }
            }

            var str = beforeString + afterString + tagString;

            var canShortFrom = beforeString.Length;
            var canShortTo = beforeString.Length + afterString.Length - 1;

            int canRemove = GetLastVisibleCharIndex(str, canShortFrom, canShortTo, settings, this.cachedTextGenerator);

            if (canRemove != -1)
            {
                var width = 0f;

                for (; canRemove >= 0; canRemove--)
                {
                    var charInfo = cachedTextGeneratorForLayout.characters[canRemove];
                    if (!Mathf.Approximately(charInfo.charWidth, 0f))
                    {
                        width += charInfo.charWidth * UnitScale;

                        if (width > ellipsisWidth)
                        {
                            break;
                        }
                    }
                }

                var newText = canRemove > 0 ? str.Substring(0, canRemove) + tagString + ellipsisString : ellipsisString;

                return this.cachedTextGenerator.Populate(newText, settings);
            }

            if (lastIndex - 1 > 0)
            {
                lastIndex = tags.FindLastIndex(lastIndex - 1, t => !t.isTag);
            }
            else
            {
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// The plain-text counterpart of ShortRichText: it builds the same cut as ShortSimpleText2 and
    /// populates cachedTextGenerator with it.
    /// </summary>
    private bool ShortSimpleText(string value, TextGenerationSettings settings)
    {
        var ellipsisWidth = this.cachedTextGeneratorForLayout.GetPreferredWidth(ellipsisString, settings) * UnitScale;

        var canRemove = GetLastVisibleCharIndex(value, 0, value.Length - 1, settings, this.cachedTextGenerator);

        if (canRemove < 0)
        {
            return false;
        }

        var width = 0f;

        for (; canRemove >= 0; canRemove--)
        {
            var charInfo = cachedTextGeneratorForLayout.characters[canRemove];
            if (!Mathf.Approximately(charInfo.charWidth, 0f))
            {
                width += charInfo.charWidth * UnitScale;

                if (width > ellipsisWidth)
                {
                    break;
                }
            }
        }

        var str = canRemove < 0 ? ellipsisString : value.Substring(0, canRemove) + ellipsisString;

        return this.cachedTextGenerator.Populate(str, settings);
    }

    /// <summary>
    /// Returns the index of the last character in [canShortFrom, canShortTo] that still fits the
    /// rect's width. It returns -1 when the string's preferred width already fits or the generator
    /// laid out no characters.
    /// </summary>
    private int GetLastVisibleCharIndex(string value, int canShortFrom, int canShortTo, TextGenerationSettings settings, TextGenerator generator)
    {
        if (cachedTextGeneratorForLayout.GetPreferredWidth(value, settings) * UnitScale <= generator.rectExtents.width || generator.characters.Count == 0)
        {
            return -1;
        }

        // Positions are taken relative to the first character's cursor position.
        var firstCharPosX = -generator.characters[0].cursorPos.x;

        // Scans backward for the last visible character whose right edge lies inside the rect. It
        // then extends forward with layout widths until the running edge passes the width, and
        // steps back one. For example, with width 100 and characters 10 wide from 0, character 9
        // ends at 100 and fits; adding 10 reaches 110, so 9 is returned.
        for (int i = Math.Min(canShortTo, generator.characterCount - 1); i >= Math.Max(canShortFrom, 0); i--)
        {
            var charInfo = generator.characters[i];
            if (!Mathf.Approximately(charInfo.charWidth, 0f))
            {
                var charPosX = (firstCharPosX + charInfo.cursorPos.x) * UnitScale;
                var charWidth = charInfo.charWidth * UnitScale;

                var overarc = generator.rectExtents.width - charPosX - charWidth;

                if (overarc >= 0)
                {
                    ++i;

                    charPosX += charWidth;

                    for (; i <= canShortTo; i++)
                    {
                        charInfo = cachedTextGeneratorForLayout.characters[i];
                        if (!Mathf.Approximately(charInfo.charWidth, 0f))
                        {
                            charWidth = charInfo.charWidth * UnitScale;
                            charPosX += charWidth;

                            overarc = generator.rectExtents.width - charPosX;

                            if (overarc < 0)
                            {
                                break;
                            }
                        }
                    }

                    --i;

                    // An index past the end of value counts as no cut point.
                    return i >= value.Length ? -1 : i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Splits text into text runs and complete &lt;...&gt; tags, in order. Text after the last
    /// complete pair, including a lone '&lt;', stays one text run; "ab&lt;b&gt;cd&lt;/b&gt;" gives
    /// ab, &lt;b&gt;, cd and &lt;/b&gt;.
    /// </summary>
    private static List<StringProp> GetStringsAndTags(string currentText)
    {
        var tags = new List<StringProp>();

        bool parsingTags = true;

        while (currentText.Length > 0 & parsingTags)
        {
            parsingTags = false;

            var openingIndex = currentText.IndexOf("<");

            if (openingIndex >= 0)
            {
                var closingIndex = currentText.IndexOf(">", openingIndex);

                if (closingIndex >= 0)
                {
                    parsingTags = true;

                    if (openingIndex > 0)
                    {
                        var index = currentText.Substring(0, openingIndex);

                        tags.Add(new StringProp(index, false));

                    }

                    var tag = currentText.Substring(openingIndex, closingIndex - openingIndex + 1);

                    tags.Add(new StringProp(tag, true));

                    if (closingIndex + 1 < currentText.Length)
                    {
                        currentText = currentText.Substring(closingIndex + 1);
                    }
                    else
                    {
                        currentText = string.Empty;
                    }
                }
            }
        }

        if (currentText.Length > 0)
        {
            tags.Add(new StringProp(currentText, false));
        }

        return tags;
    }

    /// <summary>
    /// Raised by the text setter after the displayed string changes; it is null-checked because it
    /// starts with no handlers.
    /// </summary>
    public event Action OnTextWasChanged;
}
