/*
 * Core logic behind the Procore status filter: it keeps the set of selected status categories and
 * decides for each marker whether it passes. Each category's id is its enum value as a decimal
 * string, so ids "0" to "7" are resolved back through statusIdToEnum. GetDatas lists every
 * category with its caption and selection state, ConvertIds sorts incoming ids into known and
 * unknown and can replace the selection, and MatchFilter applies that selection in OR or NOT mode.
 */
using aux;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace issue.filter.procore
{
    public class ProcoreStatusCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
    {
        public enum StatusType
        {
            Open,
            OpenRFI,
            ElevatedToRFI,
            ReleasedByRFI,
            ReadyForReview,
            ClosedRFI,
            Closed,
            NotConnected
        }

        private Dictionary<StatusType, string> statusEnumToCaption;
        private HashSet<StatusType> selected;
        private Dictionary<string, StatusType> statusIdToEnum;

        public ProcoreStatusCoreFilter()
        {
            // Dictionary.Add throws on a repeated key, so each status gets exactly one caption
            // here.
            statusEnumToCaption = new Dictionary<StatusType, string>();
            statusEnumToCaption.Add(StatusType.Open, ProcoreHelper.captionOpen);
            statusEnumToCaption.Add(StatusType.OpenRFI, ProcoreHelper.captionOpenRFI);
            statusEnumToCaption.Add(StatusType.ElevatedToRFI, ProcoreHelper.captionElevatedToRFI);
            statusEnumToCaption.Add(StatusType.ReleasedByRFI, ProcoreHelper.captionReleasedByRFI);
            statusEnumToCaption.Add(StatusType.ReadyForReview, ProcoreHelper.captionStatusReadyForReview);
            statusEnumToCaption.Add(StatusType.ClosedRFI, ProcoreHelper.captionStatusClosedRFI);
            statusEnumToCaption.Add(StatusType.Closed, ProcoreHelper.captionClosed);
            statusEnumToCaption.Add(StatusType.NotConnected, UserText.NotConnected);

            selected = new HashSet<StatusType>();

            // Built from every enum value, so a new StatusType gets an id automatically; it also
            // needs a caption above, because GetDatas looks each one up.
            statusIdToEnum = new Dictionary<string, StatusType>();
            foreach (StatusType value in System.Enum.GetValues(typeof(StatusType)))
                statusIdToEnum[ConvertToId(value)] = value;
        }

        public IEnumerable<ListFilterData<string>> GetDatas()
        {
            HashSet<string> selectedIds = GetFoundIds();
            foreach (var kv in statusIdToEnum)
            {
                string caption = statusEnumToCaption[kv.Value];
                // orderString reuses the id, so entries sort by the enum value as a string; while
                // all values are single digits, that order matches the enum order.
                yield return new ListFilterData<string>() { id = kv.Key, isSelected = selectedIds.Contains(kv.Key),
                    orderString = kv.Key, specificData = caption
                };
            }
        }

        override protected void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();

            // With fillSelectedDataFromIds the selection is replaced, not merged; without it only
            // existings and missings are computed.
            if (fillSelectedDataFromIds)
                selected.Clear();

            foreach (string id in ids)
            {
                StatusType status;
                if (statusIdToEnum.TryGetValue(id, out status))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds)
                        selected.Add(status);
                }
                else
                {
                    missings.Add(id);
                }
            }
        }

        override public bool MatchFilter(Marker data)
        {
            // An empty selection lets every marker through in either mode.
            if (!selected.Any())
                return true;

            StatusType type;
            ProcoreStatusEnum status = ProcoreHelper.GetProcoreStatus(data);
            // Open and Closed are split by whether the marker is an RFI, and any unlisted status
            // counts as NotConnected. Example: a closed RFI marker maps to ClosedRFI, so it passes
            // in OR mode with {ClosedRFI} selected and is excluded in NOT mode.
            switch (status)
            {
                case ProcoreStatusEnum.Open:
                    type = ProcoreHelper.IsProcoreRFI(data) ? StatusType.OpenRFI : StatusType.Open;
                    break;
                case ProcoreStatusEnum.Closed:
                    type = ProcoreHelper.IsProcoreRFI(data) ? StatusType.ClosedRFI : StatusType.Closed;
                    break;
                case ProcoreStatusEnum.Elevated:
                    type = StatusType.ElevatedToRFI;
                    break;
                case ProcoreStatusEnum.ReadyForReview:
                    type = StatusType.ReadyForReview;
                    break;
                case ProcoreStatusEnum.Released:
                    type = StatusType.ReleasedByRFI;
                    break;
                case ProcoreStatusEnum.NotConnected:
                default:
                    type = StatusType.NotConnected;
                    break;
            }

            bool selectedResult = selected.Contains(type);
            // Any other filterMode value matches nothing.
            return (filterMode == IssueFilterMode.OR && selectedResult) || (filterMode == IssueFilterMode.NOT && !selectedResult);
        }
        public static string ConvertToId(StatusType statusType)
        {
            return ((int)statusType).ToString();
        }
    }
}
