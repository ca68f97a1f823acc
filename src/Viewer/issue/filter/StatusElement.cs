/*
 * Filter element for an issue status whose text is a localization key, used to relabel the view
 * and, once localized, for search.
 */
using System;
using aux;

namespace issue.filter
{
	public class StatusElement : BaseFilterElement<MarkersHelper.Status, StatusElementView> {
		public void RefreshLocale()
		{
			if(IsViewExist) {
				View.RefreshLocale(Data.specificData.text);
			}
		}

		public override bool PassFilter(string searchString)
		{
			return UserText.GetLocalizedString(Data.specificData.text).ToLower().Contains(searchString);
		}

		protected override StatusElementView GetPrefab()
		{
			return prefabs.statusFilterElementPrefab;
		}

	}
}
