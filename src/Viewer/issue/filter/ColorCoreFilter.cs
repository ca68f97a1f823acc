/*
 * Offers the fixed set of stamp colors from StampsHelper.StampColors as filter choices, each
 * identified by the enum's integer value as text. It also supplies a marker's stamp color as the
 * id to compare.
 */
namespace issue.filter
{
using services;
using vim;
using vim4;
using System.Collections.Generic;
using iGUI;
using markup;

/// <summary>Filter by stamp color</summary>
public sealed class ColorCoreFilter : BaseStampCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<ColorTypeEnum>
{
    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<ColorTypeEnum>> GetDatas()
    {
        IEnumerable<ColorTypeEnum> colors = StampsHelper.StampColors;
        var selectedIds = GetFoundIds();
        int i = 0;
        foreach (ColorTypeEnum color in colors)
        {
            // The id is the numeric text of the enum value, e.g. a color whose value is 4 gets id
            // "4"; FillProjectIds uses the same conversion, so both sides agree.
            var id = ConvertToId(color);
            var data = new ListFilterData<ColorTypeEnum>()
            {
                id = id,
                orderString = i.ToString(),
                isSelected = selectedIds.Contains(id),
                specificData = color
            };
            yield return data;

            ++i;
        }
    }

    protected override string GetIdFromMarker(Marker marker)
    {
        return marker.StampColor.ToString();
    }

    protected override void FillProjectIds(ref HashSet<string> projectIds)
    {
        foreach (ColorTypeEnum color in StampsHelper.StampColors)
        {
            projectIds.Add(ConvertToId(color));
        }
    }

    private static string ConvertToId(ColorTypeEnum color)
    {
        return ((int)color).ToString();
    }
}
}
