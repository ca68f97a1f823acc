/*
 * Filter element for a string that its view shows through a locale refresh.
 */
using System;

namespace issue.filter
{
	public class LocalizableStringElement : BaseFilterElement<string, LocalizableStringElementView>
	{
		/// <summary>
		/// Matches the stored string itself; nothing here localizes it first.
		/// </summary>
		public override bool PassFilter(string searchString)
		{
			return Data.specificData.ToLower().Contains(searchString);
		}

		protected override LocalizableStringElementView GetPrefab()
		{
			return prefabs.localizableStringElementPrefab;
		}

		public void RefreshLocale()
		{
			if(IsViewExist) {
				View.RefreshLocale(Data.specificData);
			}
		}
	}
}
