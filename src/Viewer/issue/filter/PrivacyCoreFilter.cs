/*
 * Filters issues by public or private visibility. Ids are the integer value of
 * Marker.VisibilityEnum as text; the constructor creates the selected set and the id map.
 * ConvertIds rebuilds the selected set from saved ids, and MatchFilter compares a marker's
 * visibility against it. Unlike the other list filters here, GetDatas marks entries as selected
 * from the selected set itself rather than from GetFoundIds, so it reflects the last rebuild.
 */
namespace issue.filter
{
using aux;
using System.Collections.Generic;
using System.Linq;
using vim;
using iGUI;

/// <summary> Filter for issue's privacy </summary>
public class PrivacyCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    /// <summary>
    /// Holds the rebuilt selection; when it is empty, every marker passes.
    /// </summary>
    private HashSet<Marker.VisibilityEnum> selected = null;
    private Dictionary<string, Marker.VisibilityEnum> idToEnum;

    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        var id = ConvertToId(Marker.VisibilityEnum.Public);
        // The order string is the id itself, so Public and Private are ordered by the text of
        // their numeric values.
        yield return new ListFilterData<string>() { id = id, orderString = id, isSelected = selected.Contains(Marker.VisibilityEnum.Public), specificData = UserText.Public };
        id = ConvertToId(Marker.VisibilityEnum.Private);
        yield return new ListFilterData<string>() { id = id, orderString = id, isSelected = selected.Contains(Marker.VisibilityEnum.Private), specificData = UserText.Private };
    }

    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();
        if (fillSelectedDataFromIds)
        {
            // Cleared only when rebuilding; recognised ids are added back below, and the rest go
            // to missings.
            selected.Clear();
        }
        foreach (string id in ids)
        {
            Marker.VisibilityEnum privacy;
            if (idToEnum.TryGetValue(id, out privacy))
            {
                existings.Add(id);
                if (fillSelectedDataFromIds)
                {
                    selected.Add(privacy);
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
        bool contains = selected.Contains(data.Visibility);
        // Any mode other than OR excludes: with Private selected, a private issue fails and a
        // public one passes.
        return ((filterMode == IssueFilterMode.OR) && contains)
           || ((filterMode != IssueFilterMode.OR) && !contains);
    }

    /// <summary>Convert from privacy to string</summary>
    /// <returns>String result</returns>
    public static string ConvertToId(Marker.VisibilityEnum visibility)
    {
        return ((int)visibility).ToString();
    }

    public PrivacyCoreFilter()
    {
        selected = new HashSet<Marker.VisibilityEnum>();
        this.idToEnum = new Dictionary<string, Marker.VisibilityEnum>()
        {
            { ConvertToId(Marker.VisibilityEnum.Public), Marker.VisibilityEnum.Public },
            { ConvertToId(Marker.VisibilityEnum.Private), Marker.VisibilityEnum.Private }
        };
    }
}
}
