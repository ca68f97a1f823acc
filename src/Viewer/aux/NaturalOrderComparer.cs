using System.Collections.Generic;

namespace aux
{
	/// <summary>
	/// Our own string comparer to showing the different strings in a natural order.
	/// </summary>
	public class NaturalOrderComparer : IComparer<string>
	{
		/// <summary>
		/// Compares digit runs by numeric value and other characters one by one without regard to
		/// case, so "a2" sorts before "a10".
		/// </summary>
		public int Compare(string left, string right)
		{
			// Null sorts before any string
			if(left == null && right==null)
				return 0;
			if(left == null || right==null)
				return left==null?-1:1;

			// Standard cases
			if(object.ReferenceEquals(left,right))
				return 0;
			int lLen = left.Length;
			int rLen = right.Length;

			// Iterate
			int lPos = 0;
			int rPos = 0;
			while(lPos< lLen && rPos< rLen)
			{
				// Get next token
				char lChar = left[lPos];
				char rChar = right[rPos];
				bool lIsNum = char.IsDigit(lChar);
				bool rIsNum = char.IsDigit(rChar);

				// If both numeric, extract numbers
				if(lIsNum && rIsNum)
				{
					// Get number from left
					int lVal=0;
					// Digit runs are packed into an int, so runs longer than about nine digits
					// overflow and compare wrongly.
					while(lPos<lLen)
					{
						lChar = left[lPos];
						if(!char.IsDigit(lChar))
							break;
						lVal *= 10;
						lVal += (int)lChar - '0';
						lPos++;
					}

					// Get number from right
					int rVal=0;
					while(rPos<rLen)
					{
						rChar = right[rPos];
						if(!char.IsDigit(rChar))
							break;
						rVal *= 10;
						rVal += (int)rChar - '0';
						rPos++;
					}

					// If numbers don't match return now
					int cmp = lVal.CompareTo(rVal);
					if(cmp != 0)
						return cmp;

					// If they are equal but there is a length different (i.e., 0001 versus 1)
					// then return which one is shorter (looking at the remaining digits alone)
					cmp = rPos.CompareTo(lPos);
					if(cmp != 0)
						return cmp;
				}
				else
				{
					// Not numeric - do string comparison
					int cmp = char.ToLower(lChar).CompareTo(char.ToLower(rChar));
					if(cmp != 0)
						return cmp;

					// Haven't returned, need to skip chars
					lPos++;
					rPos++;
				}
			}

			// Haven't returned yet
			// We've hit the end of at least one string
			return lLen.CompareTo(rLen);
		}
	}
}
