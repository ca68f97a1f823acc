/*
 * Lists the project's stamp categories as filter choices and maps each marker to the category name
 * of its stamp. Ids are category names; GetDatas numbers them in the order StampsRef returns them,
 * and FillProjectIds adds the same names to the project id set.
 */
namespace issue.filter
{
using services;
using vim;
using vim4;
using System.Collections.Generic;
using iGUI;

/// <summary>Filter by category's stamp to which stamp of issue corresponds</summary>
public sealed class CategoryCoreFilter : BaseStampCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        var categories = StampsRef.GetCategories();
        var selectedIds = GetFoundIds();
        int i = 0;
        foreach (StampsCategory category in categories)
        {
            var key = new ListFilterData<string>()
            {
                id = category.nameStr,
                orderString = i.ToString(),
                isSelected = selectedIds.Contains(category.nameStr),
                specificData = category.nameStr
            };
            yield return key;

            ++i;
        }
    }

    protected override string GetIdFromMarker(Marker marker)
    {
        StampType stamp = StampsRef.GetStampByABR(marker.StampAbbr);
        if (stamp != null)
        {
            return stamp.category.nameStr;
        }
        // A marker whose abbreviation matches no project stamp gets the NoCategoryCaption id
        // instead of a category name.
        return StampNoCategory.NoCategoryCaption;
    }

    protected override void FillProjectIds(ref HashSet<string> projectIds)
    {
        foreach (StampsCategory category in StampsRef.GetCategories())
        {
            projectIds.Add(category.nameStr);
        }
    }
}
}
