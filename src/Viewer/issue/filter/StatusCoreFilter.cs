/*
 * Filters issues by status. The constructor keys every Marker.StatusEnum value by its numeric
 * text. GetDatas lists the statuses in MarkersHelper.statuses, using that text as both id and
 * order string. ConvertIds rebuilds the selected set from saved ids, and MatchFilter checks a
 * marker's status against it.
 */
namespace issue.filter
{
using vim;
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;

/// <summary>Filter for issue's status</summary>
public class StatusCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<MarkersHelper.Status>
{
    private Dictionary<string, Marker.StatusEnum> statusIdToEnum;
    private HashSet<Marker.StatusEnum> selected = new HashSet<Marker.StatusEnum>();
    public StatusCoreFilter()
    {
        this.statusIdToEnum = new Dictionary<string, Marker.StatusEnum>();
        foreach (Marker.StatusEnum value in Enum.GetValues(typeof(Marker.StatusEnum)))
        {
            // Because the map is built with Enum.GetValues, ConvertIds accepts every defined
            // status, even one not listed in MarkersHelper.statuses.
            statusIdToEnum[ConvertToId(value)] = value;
        }
    }

    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<MarkersHelper.Status>> GetDatas()
    {
        var statuses = MarkersHelper.statuses.Values.ToList();
        var selectedIds = GetFoundIds();
        foreach (MarkersHelper.Status status in statuses)
        {
            string id = ConvertToId(status.status);
            var data = new ListFilterData<MarkersHelper.Status>()
            {
                id = id,
                orderString = id,
                isSelected = selectedIds.Contains(id),
                specificData = status
            };
            yield return data;
        }
    }

    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();
        if (fillSelectedDataFromIds)
        {
            // Cleared only when rebuilding, so calls that only classify ids keep the current
            // selection.
            selected.Clear();
        }
        foreach (string id in ids)
        {
            Marker.StatusEnum status;
            if (statusIdToEnum.TryGetValue(id, out status))
            {
                existings.Add(id);
                if (fillSelectedDataFromIds)
                {
                    selected.Add(status);
                }
            }
            else
            {
                missings.Add(id);
            }
        }
    }

    /// <summary>Function for check does marker matches filter</summary>
    public override bool MatchFilter(Marker data)
    {
        if (!selected.Any())
        {
            return true;
        }
        bool contains = selected.Contains(data.Status);
        // With something selected, OR keeps markers whose status is selected, and every other mode
        // keeps those whose status is not; e.g. with only status 2 selected, an issue with status
        // 2 fails outside OR mode.
        return ((filterMode == IssueFilterMode.OR) && contains)
           || ((filterMode != IssueFilterMode.OR) && !contains);
    }

    public static string ConvertToId(Marker.StatusEnum statusType)
    {
        return ((int)statusType).ToString();
    }
}
}
