/*
 * Filter list element for abbreviation data, searched by its text and relabelled on locale change.
 */
using System;
namespace issue.filter
{
	public class AbbreviationElement : BaseFilterElement<AbbreviationData, AbbreviationElementView>
	{
		protected override  AbbreviationElementView GetPrefab()
		{
			return prefabs.abbreviationFilterElementPrefab;
		}

		public void RefreshLocale()
		{
			if(IsViewExist) {
				View.TryRefreshLocale(Data.specificData.text);
			}
		}

		/// <summary>
		/// Expects a lowercased search string, as BaseListFilter supplies; an empty string matches
		/// every element.
		/// </summary>
		public override bool PassFilter(string searchString)
		{
			return Data.specificData.text.ToLower().Contains(searchString);
		}
	}
}
