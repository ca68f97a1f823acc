/*
 * A dropdown over named items that preselects the only element when the list has exactly one, and
 * otherwise starts with nothing selected.
 */
using System.Collections.Generic;
using UnityEngine;

namespace integration.forge
{
	public class ForgeIntegrationComboBox<DATA> : OneSelectToggleDropdownWithCanvas<DATA>
		where DATA : class, IGotName
	{
		[Header("Custom Settings")]
		[SerializeField]
		private int maxVisibleElements = 6;

		public void Refresh(List<DATA> elements)
		{
			if (elements.Count == 1)
			{
				Refresh(elements, maxVisibleElements, 0);
				return;
			}
			// Index -1 leaves no item selected, the same index DeselectItem uses.
			Refresh(elements, maxVisibleElements, -1);
		}

		public void DeselectItem()
		{
			SelectByIndex(-1, true);
		}

	}
}
