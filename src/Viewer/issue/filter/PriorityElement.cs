/*
 * Filter element for an issue priority, shown and searched through its localization key.
 */
using System;
using aux;

namespace issue.filter
{
	public class PriorityElement : BaseFilterElement<IssuePriorityData, PriorityElementView>
	{
		public void RefreshLocale()
		{
			if(IsViewExist) {
				View.RefreshLocale(Data.specificData.localizationKey);
			}
		}

		public override bool PassFilter(string searchString)
		{
			// Localized at each call, so matching follows the current language.
			return UserText.GetLocalizedString(Data.specificData.localizationKey).ToLower().Contains(searchString);
		}

		protected override PriorityElementView GetPrefab()
		{
			return prefabs.priorityFilterElementPrefab;
		}
	}
}
