/*
 * Narrows issues by the status of their linked Procore RFI. Each status enum value gets a string
 * id, its integer value; ConvertIds turns ids back into statuses for the selected set, GetDatas
 * lists every status with its caption, and MatchFilter tests a marker's RFI status under the
 * inherited OR/NOT mode.
 */
using vim;
using aux;
using System.Linq;
using System.Collections.Generic;

namespace issue.filter.procore
{
  public class ProcoreRFIStatusCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
  {
    private Dictionary<ProcoreStatus.RFI, string> statusEnumToCaption;

    private HashSet<ProcoreStatus.RFI> selected;

    private Dictionary<string, ProcoreStatus.RFI> statusIdToEnum;

    public ProcoreRFIStatusCoreFilter()
    {
      this.statusEnumToCaption = new Dictionary<ProcoreStatus.RFI, string>() {
        { ProcoreStatus.RFI.Draft, UserText.ProcoreStatusDraft },
        { ProcoreStatus.RFI.Open, UserText.ProcoreStatusOpen },
        { ProcoreStatus.RFI.Accepted, UserText.ProcoreStatusAcceptedReply },
        { ProcoreStatus.RFI.Closed, UserText.ProcoreStatusClosed }
      };

      this.selected = new HashSet<ProcoreStatus.RFI>();

      this.statusIdToEnum = new Dictionary<string, ProcoreStatus.RFI>();

      // Ids come from every enum value, so GetDatas needs a caption in statusEnumToCaption for
      // each of them.
      foreach (ProcoreStatus.RFI item in System.Enum.GetValues(typeof(ProcoreStatus.RFI)))
      {
        statusIdToEnum[ConvertToId(item)] = item;
      }
    }

    public IEnumerable<ListFilterData<string>> GetDatas()
    {
      var selectedIds = GetFoundIds();

      foreach (var kvp in statusIdToEnum)
      {
        var statusStr = statusEnumToCaption[kvp.Value];

        // The order string is the numeric id, so sorting follows that text, not the captions.
        yield return new ListFilterData<string>
        {
          id = kvp.Key,
          isSelected = selectedIds.Contains(kvp.Key),
          orderString = kvp.Key,
          specificData = statusStr,
        };
      }
     
    }

    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
      existings = new HashSet<string>();
      missings = new HashSet<string>();

      // Cleared before the loop so the selection becomes exactly the recognised ids; without the
      // flag ids are only classified.
      if (fillSelectedDataFromIds)
        selected.Clear();

      foreach (var id in ids) {

        ProcoreStatus.RFI statusEnum;
        if (statusIdToEnum.TryGetValue(id, out statusEnum)) {
      
          existings.Add (id);

          if (fillSelectedDataFromIds)
            selected.Add (statusEnum);

        } else {
          missings.Add (id);
        }
      }
    }

    public override bool MatchFilter(Marker data)
    {
      if (!selected.Any ())
        return true;

      var procoreStatus = ProcoreHelper.GetProcoreRFIStatus (data);
      // A marker with no RFI status fails once any status is selected, even in NOT mode: selection
      // {Open} in NOT mode drops such a marker but keeps a Draft one.
      if (procoreStatus == null || !procoreStatus.Value.HasValue)
        return false;
      
      var itemEnum = procoreStatus.Value.Value;

      var check = selected.Contains (itemEnum);

      return (this.filterMode == IssueFilterMode.OR && check) || (this.filterMode == IssueFilterMode.NOT && !check);
    }

    public static string ConvertToId(ProcoreStatus.RFI statusType)
    {
      return ((int)statusType).ToString();
    }
  }
}
