/*
 * Compares two memory streams byte by byte over their whole contents, whatever their current
 * positions. Two nulls are equal, a single null is not, and different lengths fail before any
 * copying.
 */
using System.IO;
using amazon.lib;

namespace ralveto.difference
{
	public static class Utils
	{
		public static bool IsStreamsEqual(MemoryStream s1, MemoryStream s2)
		{
			if (s1==null && s2==null)
				return true;
			if (s1==null || s2==null)
				return false;
			if(s1.Length != s2.Length)
				return false;
			var buf1 = s1.ToArray();
			var buf2 = s2.ToArray();
			for(int i=0; i<s1.Length; i++)
			{
				if (buf1[i]!=buf2[i])
					return false;
			}
			return true;
		}

	}
}
