/*
 * Core filter that keeps the list of sheets selected for filtering and matches markers by the
 * sheet they were created on. Ids are sheet UUIDs, except for one placeholder id that stands for
 * whichever sheet is current. ConvertIds turns the ids into sheet objects, SetCurrentSheet keeps
 * the placeholder's sheet in the selection as the current sheet moves, and MatchFilter applies the
 * OR or NOT mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ralveto.Project;
using vim;
using aux;
using daltalia.Meta;

namespace issue.filter.sheet
{
    public class BaseSheetCoreFilter : BaseCoreFilter
    {
        /// <summary>
        /// Placeholder id that resolves to currentSheet rather than being looked up by UUID.
        /// </summary>
        public const string CURRENT_SHEET_ID = "_Current_Sheet_Key_";

        public event Action OnSelectedSheetsChanged;

        public List<Sheet> selectedSheets { get; private set; }

        public bool HasCurrentSheetFilter { get; private set; }

        public Sheet currentSheet { get; private set; }

        public BaseSheetCoreFilter()
        {
            selectedSheets = new List<Sheet>();
        }

        /// <summary>
        /// Only while the placeholder is active, the previous current sheet is swapped out of the
        /// selection for the new one. For example, with [A, B] selected and B current, switching to
        /// C gives [A, C]. A null sheet only removes B.
        /// </summary>
        public void SetCurrentSheet(Sheet sheet)
        {
            if (HasCurrentSheetFilter)
            {
                selectedSheets.Remove(currentSheet);
                if (sheet != null)
                {
                    selectedSheets.Add(sheet);
                }
            }
            currentSheet = sheet;
        }

        /// <summary>
        /// When fillSelectedDataFromIds is false, this only sorts the ids into existing and missing
        /// and leaves all state untouched. The placeholder always counts as existing, even while no
        /// sheet is current. For example, for the placeholder and an unknown UUID, existings holds
        /// the placeholder and missings holds the UUID.
        /// </summary>
        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            if (fillSelectedDataFromIds)
            {
                selectedSheets.Clear();
            }
            var hasCurrentSheetFilter = false;
            foreach (var id in ids)
            {
                var missed = false;
                if (id == CURRENT_SHEET_ID)
                {
                    if (fillSelectedDataFromIds)
                    {
                        hasCurrentSheetFilter = true;
                        if (currentSheet != null)
                        {
                            selectedSheets.Add(currentSheet);
                        }
                    }
                }
                else
                {
                    var sheet = SheetsHelper.GetSheetDocByUUID(id);
                    if (sheet != null)
                    {
                        if (fillSelectedDataFromIds)
                        {
                            selectedSheets.Add(sheet);
                        }
                    }
                    else
                    {
                        missed = true;
                    }
                }
                if (missed)
                {
                    missings.Add(id);
                }
                else
                {
                    existings.Add(id);
                }
            }

            // HasCurrentSheetFilter is set before the event is raised, so handlers read the new
            // value.
            if (fillSelectedDataFromIds)
            {
                this.HasCurrentSheetFilter = hasCurrentSheetFilter;
                OnSelectedSheetsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Builds the item for the placeholder row. It is selected when the base class has found
        /// the placeholder id, and its tooltip falls back to None while no sheet is current.
        /// </summary>
        public ListFilterData<SheetData> GetCurrentSheetData()
        {
            var usedIds = GetFoundIds();
            return new ListFilterData<SheetData>()
            {
                id = CURRENT_SHEET_ID,
                orderString = "___",
                isSelected = usedIds.Contains(CURRENT_SHEET_ID),
                specificData = new SheetData()
                {
                    caption = UserText.CurrentSheet,
                    tooltip = currentSheet == null ? UserText.None : DocumentHelper.GetFullName(currentSheet)
                }
            };
        }

        public void SetFilterByCurrentSheet()
        {
            ToggleItemState(CURRENT_SHEET_ID, true, true, IssueFilterMode.OR);
        }

        /// <summary>
        /// The marker must have been created on a sheet whose UUID is in the selection. OR returns
        /// that match, NOT returns its inverse, and any other mode gives false. For example, in NOT
        /// mode a marker that is not on a sheet passes.
        /// </summary>
        public override bool MatchFilter(Marker data)
        {
            var match = MarkersHelper.IsMarkerCreatedOnSheet(data) && selectedSheets.Exists(x => x.UUID == data.sheet.UUID);

            return filterMode == IssueFilterMode.OR && match ||
                filterMode == IssueFilterMode.NOT && !match;
        }
    }
}
