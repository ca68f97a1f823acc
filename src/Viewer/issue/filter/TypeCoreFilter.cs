/*
 * Filters issues by kind: regular, clash or stamp. Three fixed ids map to the Type enum through
 * idToEnum. ConvertIds turns saved ids into currentSelection, and MatchFilter classifies the
 * marker and checks it against that set. Only OR and NOT modes are handled; any other mode fails
 * every marker while a selection exists.
 */
namespace issue.filter {
using vim;
using System.Collections.Generic;
using System.Linq;
using issue.services;
using iGUI;

/// <summary>Filter by issues types (regular, stamp, clash)</summary>
public sealed class TypeCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    /// <summary>By stamp</summary>
    private const string byStampId = "Stamp";

    private const string byStampCaption = "Stamp";

    /// <summary>By clash</summary>
    private const string byClashesId = "Clash";

    private const string byClashesCaption = "Clash";

    /// <summary>By regular</summary>
    private const string byRegularId = "Regular";

    private const string byRegularCaption = "Regular";

    /// <summary>
    /// Kind assigned to a marker in MatchFilter; ids map to it through idToEnum.
    /// </summary>
    public enum Type
    {
        Regular,
        Clash,
        Stamp
    }

    /// <summary>Convert table from id to type</summary>
    public static readonly Dictionary<string, Type> idToEnum = new Dictionary<string, Type>() { { byRegularId, Type.Regular }, { byClashesId, Type.Clash }, { byStampId, Type.Stamp } };

    /// <summary>List of ids</summary>
    public static readonly HashSet<string> ids = new HashSet<string>(idToEnum.Keys);

    /// <summary>
    /// Selection rebuilt by ConvertIds; when it is empty, MatchFilter passes every marker.
    /// </summary>
    private HashSet<Type> currentSelection = new HashSet<Type>();

    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        yield return GetData(byRegularId, byRegularCaption, 1);
        yield return GetData(byClashesId, byClashesCaption, 2);
        yield return GetData(byStampId, byStampCaption, 3);
    }

    private ListFilterData<string> GetData(string id, string caption, int order)
    {
        // Read separately for each of the three entries GetDatas yields.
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
            // Cleared only when rebuilding; ids outside the fixed table stay in missings and never
            // enter the selection.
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

    /// <summary>Function for check does marker matches filter</summary>
    public override bool MatchFilter(Marker data)
    {
        if (!currentSelection.Any())
        {
            return true;
        }

        Type issueType = Type.Regular;
        // A clash takes precedence: a marker with clash data counts as Clash even if StampsHelper
        // would also call it a stamp, and only markers that are neither count as Regular.
        if (data.clash != null)
        {
            issueType = Type.Clash;
        }
        else if (StampsHelper.IsStamp(data))
        {
            issueType = Type.Stamp;
        }
        bool contains = currentSelection.Contains(issueType);
        // Example: with Clash selected, a stamp marker gives contains false, so it fails in OR
        // mode and passes in NOT mode.
        return ((filterMode == IssueFilterMode.OR) && contains)
           || ((filterMode == IssueFilterMode.NOT) && !contains);
    }
}
}
