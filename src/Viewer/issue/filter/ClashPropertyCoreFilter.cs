/*
 * Filters issues by the values of one clash property, chosen at construction. GetDatas and
 * ConvertIds both ask Marker.api for the values of that property found in the clash data.
 * ConvertIds keeps the recognised ids as the selection, and MatchFilter checks a marker's clash
 * against that selection according to the filter mode.
 */
namespace issue.filter
{
using vim;
using System.Linq;
using aux;
using services;
using static ralveto.Project;
using System.Collections.Generic;
using iGUI;
using vim4;

/// <summary> Filter based on clash properties </summary>
public class ClashPropertyCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    private vim.Marker.ClashProp prop;

    ///<summary>
    /// prop - indicates property/entity of clash. See Marker.ClashProp
    ///</summary>
    public ClashPropertyCoreFilter(vim.Marker.ClashProp prop)
    {
        this.prop = prop;
    }

    /// <summary>
    /// Selected property values; when this is empty the filter lets every marker through.
    /// </summary>
    private List<string> selected = new List<string>();

    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        // Without clash data there are no values to offer, so the list is empty.
        if (!Marker.api.IsExistClashes())
        {
            yield break;
        }

        var clashesContain = Marker.api.GetClashProps(prop);

        var selectedIds = GetFoundIds();

        foreach (string key in clashesContain)
        {
            var data = new ListFilterData<string>()
            {
                id = key,
                orderString = key,
                isSelected = selectedIds.Contains(key),
                specificData = key
            };
            yield return data;
        }
    }


    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();
        var clashesContain = Marker.api.GetClashProps(prop);
        foreach (string id in ids)
        {
            if (clashesContain.Contains(id))
            {
                existings.Add(id);
            }
            else
            {
                missings.Add(id);
            }
        }

        if (fillSelectedDataFromIds)
        {
            // The selection is replaced with a copy of the recognised ids; unrecognised ones are
            // reported in missings and are never selected.
            selected = new List<string>(existings);
        }
    }

    public override bool MatchFilter(Marker data)
    {
        if (!selected.Any())
        {
            return true;
        }

        // While anything is selected, a marker with no clash fails in every mode, including the
        // exclusion branch below.
        if (!data.IsExistClash())
        {
            return false;
        }

        if (filterMode == IssueFilterMode.AND)
        {
            return data.IsExistAllClashProps(prop, selected);
        }
        else if (filterMode == IssueFilterMode.OR)
        {
            return data.IsExistOneOfClashProps(prop, selected);
        }
        // Any mode other than AND or OR keeps the markers whose clash has none of the selected
        // values.
        return !data.IsExistOneOfClashProps(prop, selected);
    }
}
}
