/*
 * Text helpers: finding every case-insensitive occurrence of a substring, comparing a
 * StringBuilder with a string character by character, and locating the start and end of the word
 * around a caret, where runs of non-word characters (\W) separate words.
 */
using System.Collections.Generic;
using System.Text;

using System;
using System.Text.RegularExpressions;

public static class StringExtension {
    private static Regex SeparatorRegexForward = new Regex(@"(?<separator>\W+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static Regex SeparatorRegexBackward = new Regex(@"(?<separator>\W+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.RightToLeft);

    /// <summary>
    /// Occurrences never overlap: "aaaa" with "aa" yields 0 and 2. Since this is an iterator, the
    /// empty-value exception is thrown only when enumeration starts.
    /// </summary>
    public static IEnumerable<int> AllIndexesOF(this string str, string value)
    {
        if (String.IsNullOrEmpty(value))
            throw new ArgumentException("the string to find may not be empty", "value");

        int index = 0;

        while(true)
        {
            index = str.IndexOf(value, index, StringComparison.OrdinalIgnoreCase);
            
            if (index == -1)
                break;

            yield return index;
            index += value.Length;
        }
    }

    /// <summary>
    /// Ordinal and case-sensitive, unlike AllIndexesOF.
    /// </summary>
    public static bool IsSameString(this StringBuilder s, string other)
    {
        if (s.Length != other.Length)
            return false;

        for (int i = 0; i < s.Length; ++i)
        {
            if (s[i] != other[i])
                return false;
        }
        return true;
    }

    public static int FindCurrentWordBegin(this string text, int caretPosition)
    {
        if (text == null)
            return 0;
        
        // Position 0 and positions past the end both give 0, the start of the text.
        if (caretPosition == 0 || caretPosition > text.Length)
            return 0;

        // The right-to-left search finds the last separator ending at or before the caret. In "foo
        // bar" with the caret at 6, the space at 3 gives a word start of 4.
        var m = SeparatorRegexBackward.Match(text, caretPosition);
        
        if (!m.Success)
            return 0;

        return m.Index + m.Length;
    }

    public static int FindCurrentWordEnd(this string text, int caretPosition)
    {
        if (text == null)
            return 0;

        if (caretPosition >= text.Length)
            return text.Length;

        // Finds the first separator at or after the caret. In "foo bar" with the caret at 1, the
        // word ends at 3; with no separator it ends at the text length.
        var m = SeparatorRegexForward.Match(text, caretPosition);
        
        if (!m.Success)
            return text.Length;

        return m.Index;
    }
}
