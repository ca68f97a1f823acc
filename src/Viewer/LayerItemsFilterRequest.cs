/*
 * Search filter over CategoryItemWrapper titles: an empty query matches everything; otherwise the
 * test is a case-insensitive substring match on Title.
 */
using collaboration;
using System;
using System.Linq;
using aux;
using amazon.lib;
using Daltalia.Localization;

internal class LayerItemsFilterRequest : SearchRequest<CategoryItemWrapper>
{
	public override bool MatchFilter(CategoryItemWrapper item)
	{
		if (StringRequest == String.Empty)
		{
			return true;
		}
		else
		{
			// Example: the query "Wall" matches the title "Outer walls".
			return item.Title.ToLower().Contains(StringRequest.ToLower());
		}
	}

	public LayerItemsFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }
}
