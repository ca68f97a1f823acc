/*
 * Filters issues by priority. The constructor maps the numeric text of every Marker.PriorityEnum
 * value back to that value. GetDatas lists the priorities held in MarkersHelper.priorities,
 * ConvertIds uses the map to rebuild the selected set, and MatchFilter tests a marker's priority
 * against that set in OR or NOT mode.
 */
namespace issue.filter
{
using vim;
using System.Collections.Generic;
using System.Linq;
using System;
using iGUI;
using markup;

/// <summary> Filter for issue's priority </summary>
public class PriorityCoreFilter : BaseCoreFilter, IListFilterDataProvider<IssuePriorityData>, IListFilterDataAccessor
{
    private Dictionary<string, Marker.PriorityEnum> priorityIdToEnum;
    private HashSet<Marker.PriorityEnum> selected = new HashSet<Marker.PriorityEnum>();

    public PriorityCoreFilter()
    {
        priorityIdToEnum = new Dictionary<string, Marker.PriorityEnum>();
        foreach (Marker.PriorityEnum value in Enum.GetValues(typeof(Marker.PriorityEnum)))
        {
            // Built from Enum.GetValues, so every defined priority is recognised; e.g. a value of
            // 2 is keyed as "2".
            priorityIdToEnum[ConvertToId(value)] = value;
        }
    }

    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<IssuePriorityData>> GetDatas()
    {
        List<IssuePriorityData> priorities = MarkersHelper.priorities.Values.ToList();
        var selectedIds = GetFoundIds();
        foreach (IssuePriorityData priority in priorities)
        {
            var id = ConvertToId(priority.priority);
            var data = new ListFilterData<IssuePriorityData>
                () { id = id, orderString = (9 - (int)priority.priority).ToString(), isSelected = selectedIds.Contains(id), specificData = priority };
            yield return data;
        }
    }

    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();
        if (fillSelectedDataFromIds)
        {
            // Cleared only when rebuilding, so a call that only classifies ids leaves the
            // selection as it was.
            selected.Clear();
        }
        foreach (string id in ids)
        {
            Marker.PriorityEnum priority;
            if (priorityIdToEnum.TryGetValue(id, out priority))
            {
                existings.Add(id);
                if (fillSelectedDataFromIds)
                {
                    selected.Add(priority);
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
        bool contains = selected.Contains(data.Priority);
        // Any mode other than OR or NOT makes every marker fail while a selection exists.
        return ((filterMode == IssueFilterMode.OR) && contains)
           || ((filterMode == IssueFilterMode.NOT) && !contains);
    }

    public string ConvertToId(Marker.PriorityEnum priorityType)
    {
        return ((int)priorityType).ToString();
    }
}
}
