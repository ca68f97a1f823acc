/*
 * Lets the issue list be narrowed to markers that are, or are not, Procore RFIs. Two fixed ids map
 * to the Type values; ConvertIds sorts incoming ids into known and unknown and can rebuild
 * currentSelection from the known ones, and MatchFilter tests each marker against that selection
 * under the inherited OR/NOT mode.
 */
using aux;
using System.Linq;
using System.Collections.Generic;
using vim;

namespace issue.filter.procore
{
  public sealed class ProcoreRFICoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
  {
    public enum Type
    {
      RFI,
      NotConnected
    }

    public static readonly Dictionary<string, Type> idToEnum;
    public static readonly HashSet<string> supportedIds;

    private const string rfiId = "RFI";
    private const string rfiCaption = "RFI";
    private const string notConnectedId = "Not connected";

    private HashSet<Type> currentSelection = new HashSet<Type>();

    public IEnumerable<ListFilterData<string>> GetDatas()
    {
      // The third argument only sets the list order: RFI first, then not connected.
      yield return GetData(rfiId, rfiCaption, 1);
      yield return GetData(notConnectedId, UserText.NotConnected, 2);
    }

    private ListFilterData<string> GetData(string id, string caption, int order)
    {
      var ids = GetFoundIds();

      return new ListFilterData<string>
      {
        id = id,
        isSelected = ids.Contains(id),
        orderString = order.ToString(),
        specificData = caption,
      };
    }

    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
      existings = new HashSet<string>();
      missings = new HashSet<string>();

      foreach (var id in ids)
      {
        if (supportedIds.Contains(id))
          existings.Add(id);
        else
          missings.Add(id);
      }

      // The selection is replaced only when asked; otherwise ids are just classified.
      if (fillSelectedDataFromIds)
      {
        currentSelection.Clear();
        foreach (var strType in existings)
        {
          Type item;
          if (idToEnum.TryGetValue(strType, out item))
            currentSelection.Add(item);
        }
      }
    }

    public override bool MatchFilter(Marker data)
    {
      if (!currentSelection.Any())
        return true;

      var check = ProcoreHelper.IsProcoreRFI(data) ? Type.RFI : Type.NotConnected;

      var contains = currentSelection.Contains(check);

      // Example: selection {RFI} in NOT mode keeps only markers that are not RFIs; a mode other
      // than OR or NOT makes every marker fail.
      return (filterMode == IssueFilterMode.OR && contains) || (filterMode == IssueFilterMode.NOT && !contains);
    }

    static ProcoreRFICoreFilter() {

      idToEnum =new Dictionary<string, Type>() {
        { rfiId, Type.RFI },
        { notConnectedId, Type.NotConnected }
      };

      // Built from the dictionary keys, so both id collections stay the same.
      supportedIds = new HashSet<string>( idToEnum.Keys );
    }
  }
}
