/*
 * Filter element for a markup color, shown and searched by the localized name that MarkersHelper
 * maps the color to.
 */
using System;
using aux;
namespace issue.filter
{
	public class ColorElement : BaseFilterElement<markup.ColorTypeEnum, ColorElementView>
	{
		protected override ColorElementView GetPrefab()
		{
			return prefabs.colorFilterElementPrefab;
		}

		/// <summary>
		/// Localized at each call, so search follows the current language.
		/// </summary>
		public override bool PassFilter(string searchString)
		{
			return UserText.GetLocalizedString(MarkersHelper.markupColorsLocalization[Data.specificData]).ToLower().Contains(searchString);
		}

		public void RefreshLocale()
		{
			if(IsViewExist) {
				View.RefreshLocale(MarkersHelper.markupColorsLocalization[Data.specificData]);
			}
		}
	}
}
