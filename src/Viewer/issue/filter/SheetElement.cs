/*
 * Filter element for a sheet, matched on its lowercased caption; it has no locale refresh.
 */
using System;
namespace issue.filter
{
	public class SheetElement : BaseFilterElement<SheetData, SheetElementView>
	{
		protected override SheetElementView GetPrefab()
		{
			return prefabs.sheetElementPrefab;
		}

		public override bool PassFilter(string searchString)
		{
			return Data.specificData.caption.ToLower().Contains(searchString);
		}
	}
}
