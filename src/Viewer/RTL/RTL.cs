using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RTL
{
    /// <summary>Font parameters used to measure text when right-to-left lines are wrapped.</summary>
    public class UnityFontInfo
    {
        public Font Font;
        public int FontSize;
        public FontStyle FontStyle;

        /// <summary>Advance of one character at this font and size (0.6 em when no font is set).</summary>
        public float Advance(char c)
        {
            int size = FontSize > 0 ? FontSize : 14;
            CharacterInfo info;
            if (Font != null && Font.GetCharacterInfo(c, out info, size, FontStyle))
                return info.advance;
            return 0.6f * size;
        }
    }

    public enum NumberFormat { Default, ArabicDigits, IndicDigits }
    public enum ConvertDirection { Logical2Visual, Visual2Logical }

    /// <summary>
    /// Turns right-to-left text (Hebrew, Arabic) between the order it is typed in (logical) and the order
    /// it is drawn left to right (visual): each line that holds right-to-left letters is laid out from the
    /// right, so its runs come in reverse order and the letters of right-to-left runs reverse, while runs
    /// of Latin letters and digits keep their own order.
    /// </summary>
    public static class RTLService
    {
        public static bool IsRTL(char c)
        {
            return (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        private static bool IsStrongLTR(char c) { return char.IsLetterOrDigit(c) && !IsRTL(c); }

        public static string Convert(string value, NumberFormat numberFormat, ConvertDirection direction)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            var lines = value.Split('\n');
            for (int i = 0; i < lines.Length; i++)
                lines[i] = ConvertLine(lines[i], numberFormat);
            return string.Join("\n", lines);
        }

        private static string ConvertLine(string line, NumberFormat numberFormat)
        {
            bool hasRtl = false;
            foreach (char c in line) if (IsRTL(c)) { hasRtl = true; break; }
            if (!hasRtl)
                return line;

            // Split into runs: LTR runs are letters/digits (with the neutrals between two of them);
            // everything else belongs to the right-to-left flow.
            var runs = new List<KeyValuePair<bool, string>>();
            int pos = 0;
            while (pos < line.Length)
            {
                bool ltr = IsStrongLTR(line[pos]);
                int end = pos + 1;
                if (ltr)
                {
                    while (end < line.Length)
                    {
                        if (IsStrongLTR(line[end])) { end++; continue; }
                        int look = end;
                        while (look < line.Length && !IsRTL(line[look]) && !IsStrongLTR(line[look])) look++;
                        if (look < line.Length && IsStrongLTR(line[look])) { end = look; continue; }
                        break;
                    }
                }
                else
                {
                    while (end < line.Length && !IsStrongLTR(line[end])) end++;
                }
                string run = line.Substring(pos, end - pos);
                if (ltr && numberFormat == NumberFormat.ArabicDigits) run = ToArabicDigits(run);
                runs.Add(new KeyValuePair<bool, string>(ltr, run));
                pos = end;
            }

            var sb = new StringBuilder(line.Length);
            for (int r = runs.Count - 1; r >= 0; r--)
            {
                if (runs[r].Key) sb.Append(runs[r].Value);
                else
                {
                    var chars = runs[r].Value.ToCharArray();
                    Array.Reverse(chars);
                    foreach (char c in chars) sb.Append(Mirror(c));
                }
            }
            return sb.ToString();
        }

        private static char Mirror(char c)
        {
            switch (c)
            {
                case '(': return ')'; case ')': return '(';
                case '[': return ']'; case ']': return '[';
                case '{': return '}'; case '}': return '{';
                case '<': return '>'; case '>': return '<';
                default: return c;
            }
        }

        private static string ToArabicDigits(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(c >= '0' && c <= '9' ? (char)('\u0660' + (c - '0')) : c);
            return sb.ToString();
        }

        /// <summary>Wraps each logical line at spaces to fit the width, then converts each wrapped line.</summary>
        public static string ConvertWordWrap(string value, float width, UnityFontInfo fontInfo, NumberFormat numberFormat, ConvertDirection direction)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            var measure = fontInfo ?? new UnityFontInfo();
            var wrapped = new List<string>();
            foreach (var logical in value.Split('\n'))
            {
                var line = new StringBuilder();
                float lineWidth = 0f;
                foreach (var word in logical.Split(' '))
                {
                    float w = 0f;
                    foreach (char c in word) w += measure.Advance(c);
                    float space = line.Length > 0 ? measure.Advance(' ') : 0f;
                    if (line.Length > 0 && width > 0 && lineWidth + space + w > width)
                    {
                        wrapped.Add(line.ToString());
                        line.Length = 0;
                        lineWidth = 0f;
                        space = 0f;
                    }
                    if (line.Length > 0) line.Append(' ');
                    line.Append(word);
                    lineWidth += space + w;
                }
                wrapped.Add(line.ToString());
            }
            return Convert(string.Join("\n", wrapped.ToArray()), numberFormat, direction);
        }
    }
}
