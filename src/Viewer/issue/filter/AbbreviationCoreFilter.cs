/*
 * Supplies the stamp-abbreviation choices for an issue filter list and the id set that the base
 * stamp filter works with. GetDatas lists the project's stamps first and then the abbreviations
 * recorded by MissingStampTracker. It numbers both groups in one run, so the order strings
 * continue from the first group into the second. FillProjectIds adds the same two sources to the
 * project id set, and GetIdFromMarker reads a marker's abbreviation to compare against them.
 */
namespace issue.filter
{
using markup;
using global::services;
using vim;
using vim4;
using System.Collections.Generic;
using aux;
using iGUI;

/// <summary>Filter by stamp abbreviation</summary>
public sealed class AbbreviationCoreFilter : BaseStampCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<AbbreviationData>
{
    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<AbbreviationData>> GetDatas()
    {
        var stamps = StampsRef.GetStamps();
        var missingAbbrs = LSingleton<MissingStampTracker>.Instance.Abbrs;

        var selectedIds = GetFoundIds();
        // The padding pattern comes from the combined count of both groups; with a pattern such as
        // "000", index 7 formats as "007", so every order string has the same width.
        var formatString = "{0:" + TypeHelper.GetZeroesStringForCount(stamps.Count + missingAbbrs.Count) + "}";
        int i = 0;
        foreach (StampType stamp in stamps)
        {
            var data = new AbbreviationData()
            { abbr = stamp.ABR, text = string.IsNullOrEmpty(stamp.desc) ? stamp.ABR : stamp.desc, color = StampsHelper.GetColorOrDefault(stamp.vimStampData, stamp.vimCategoryData) };
            var key = new ListFilterData<AbbreviationData>()
            {
                id = stamp.ABR,
                orderString = string.Format(formatString, i),
                isSelected = selectedIds.Contains(stamp.ABR),
                specificData = data
            };
            yield return key;
            ++i;
        }
        foreach (string missing in missingAbbrs)
        {
            // Abbreviations with no stamp in the project use the abbreviation itself as their text
            // and carry no color.
            var data = new AbbreviationData()
            { abbr = missing, text = missing, color = null };
            var key = new ListFilterData<AbbreviationData>()
            {
                id = missing,
                orderString = string.Format(formatString, i),
                isSelected = selectedIds.Contains(missing),
                specificData = data
            };
            yield return key;
            ++i;
        }
    }

    protected override string GetIdFromMarker(Marker marker)
    {
        return marker.StampAbbr;
    }

    protected override void FillProjectIds(ref HashSet<string> projectIds)
    {
        foreach (StampType stamp in StampsRef.GetStamps())
        {
            projectIds.Add(stamp.ABR);
        }
        foreach (string missing in LSingleton<MissingStampTracker>.Instance.Abbrs)
        {
            projectIds.Add(missing);
        }
    }
}
}
