/*
 * Walks both names with separate indexes, folding case for letters and comparing aligned digit
 * runs as whole numbers, so names sort the way a file browser shows them.
 */
using System;
using System.Collections.Generic;

namespace zenrovex.util
{
	/// <summary>
	/// Orders names as a file browser does: case-insensitive, with runs of digits compared by value
	/// ("Level 2" before "Level 10"); null and empty names first.
	/// </summary>
	public sealed class NameComparer : IComparer<string>
	{
		public static readonly NameComparer Instance = new NameComparer();

		public int Compare(string x, string y)
		{
			if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y))
				return string.IsNullOrEmpty(x) ? (string.IsNullOrEmpty(y) ? 0 : -1) : 1;

			int i = 0, j = 0;
			while (i < x.Length && j < y.Length)
			{
				if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
				{
					int si = i, sj = j;
					while (i < x.Length && char.IsDigit(x[i])) i++;
					while (j < y.Length && char.IsDigit(y[j])) j++;
					// Leading zeros are dropped so a longer run means a larger number, e.g. "010"
					// vs "9" becomes "10" vs "9", and 2 > 1 digits.
					var a = x.Substring(si, i - si).TrimStart('0');
					var b = y.Substring(sj, j - sj).TrimStart('0');
					if (a.Length != b.Length)
						return a.Length < b.Length ? -1 : 1;
					int c = string.CompareOrdinal(a, b);
					if (c != 0)
						return c;
				}
				else
				{
					int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
					if (c != 0)
						return c;
					i++;
					j++;
				}
			}
			// The name with fewer characters left sorts first; ties such as "File" and "file" fall
			// back to ordinal order, putting "File" first.
			int rest = (x.Length - i).CompareTo(y.Length - j);
			return rest != 0 ? rest : string.Compare(x, y, StringComparison.Ordinal);
		}
	}
}
