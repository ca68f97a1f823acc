/*
 * Search filter over CategoryItem: with no query it passes only layer items, and with a query it
 * passes any item whose title contains the query, ignoring case.
 */
using collaboration;
using System;
using System.Linq;
using aux;
using amazon.lib;
using Daltalia.Localization;

public class LayerObjectsFilterRequest : SearchRequest<CategoryItem>
{
    public override bool MatchFilter(CategoryItem item)
    {
        // Inactive means StringRequest is null or empty.
        if (!IsActive)
            return item.IsLayer;

        if (item == null)
            return true;
        return item.Title.ToLower().Contains(StringRequest.ToLower());
    }

    public LayerObjectsFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }
}
