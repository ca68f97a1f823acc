/*
 * Filters issues by where they were created: on a sheet (2D), from a camera view (3D), or neither.
 * The three fixed ids double as captions and map to the Type enum through idToEnum. ConvertIds
 * turns saved ids into currentSelection, which MatchFilter checks after classifying the marker.
 * Only OR and NOT modes are handled; under any other mode a marker fails once something is
 * selected.
 */
namespace issue.filter {
using vim;
using System.Collections.Generic;
using services;
using markup;
using iGUI;
using System.Linq;

/// <summary>Filter by issues created from</summary>
public sealed class CreatedFromCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    /// <summary>3D type</summary>
    public const string by3dId = "3D";

    public const string by3dCaption = "3D";

    /// <summary>2D type</summary>
    public const string by2dId = "2D";

    public const string by2dCaption = "2D";

    /// <summary>None type</summary>
    public const string byNoneId = "None";

    public const string byNoneCaption = "None";

    /// <summary>Type</summary>
    public enum Type
    {
        /// <summary>3D</summary>
        e3D,

        /// <summary>2D</summary>
        e2D,

        /// <summary>None</summary>
        None
    }

    /// <summary>Convert table from id to type</summary>
    public static readonly Dictionary<string, Type> idToEnum = new Dictionary<string, Type>() { { by3dId, Type.e3D }, { by2dId, Type.e2D }, { byNoneId, Type.None } };

    /// <summary>List of ids</summary>
    public static readonly HashSet<string> ids = new HashSet<string>(idToEnum.Keys);

    /// <summary>
    /// Selection rebuilt by ConvertIds; when it is empty, no filtering happens.
    /// </summary>
    private HashSet<Type> currentSelection = new HashSet<Type>();

    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        yield return GetData(by3dId, by3dCaption, 1);
        yield return GetData(by2dId, by2dCaption, 2);
        yield return GetData(byNoneId, byNoneCaption, 3);
    }

    private ListFilterData<string> GetData(string id, string caption, int order)
    {
        // Fetched separately for each of the three entries, so each one reads the found ids at the
        // moment it is produced.
        var selectedIds = GetFoundIds();
        return new ListFilterData<string>() { id = id, isSelected = selectedIds.Contains(id), orderString = order.ToString(), specificData = caption };
    }

    protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();

        foreach (string id in idsSet)
        {
            if (ids.Contains(id))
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
            // The selection is rebuilt only on request; ids not in the fixed table never reach it.
            currentSelection.Clear();
            foreach (string id in existings)
            {
                Type type;
                if (idToEnum.TryGetValue(id, out type))
                {
                    currentSelection.Add(type);
                }
            }
        }
    }

    /// <summary>
    /// Reused across calls and cleared at the start of each MatchFilter call; it only ever holds
    /// the one type found for the marker.
    /// </summary>
    private List<Type> issueCorrespondsToTypes = new List<Type>();

    /// <summary>Function for check does marker matches filter</summary>
    public override bool MatchFilter(Marker data)
    {
        if (!currentSelection.Any())
        {
            return true;
        }

        issueCorrespondsToTypes.Clear();

        Type t = Type.None;
        // The sheet check comes first, so a sheet marker that also has a camera counts as 2D; a
        // marker with neither stays None.
        if (MarkersHelper.IsMarkerCreatedOnSheet(data))
        {
            t = Type.e2D;
        }
        else if (data.Camera != null)
        {
            t = Type.e3D;
        }
        issueCorrespondsToTypes.Add(t);

        bool contains = issueCorrespondsToTypes.Exists(issueType => currentSelection.Contains(issueType));
        // Example: with only 2D selected, a 3D marker gives contains false, so it passes in NOT
        // mode and fails in OR mode.
        return ((filterMode == IssueFilterMode.OR) && contains)
           || ((filterMode == IssueFilterMode.NOT) && !contains);
    }
}
}
