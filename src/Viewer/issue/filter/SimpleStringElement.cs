/*
 * Filter element for a plain string, matched by lowercasing it and checking whether it contains
 * the already lowercased search text.
 */
using System;

namespace issue.filter
{
	public class SimpleStringElement : BaseFilterElement<string, SimpleStringElementView>
	{
		public override bool PassFilter(string searchString)
		{
			return Data.specificData.ToLower().Contains(searchString);
		}

		protected override SimpleStringElementView GetPrefab()
		{
			return prefabs.simpleStringFilterElementPrefab;
		}
	}
}
