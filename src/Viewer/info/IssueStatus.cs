/*
 * Provides the status field of the issue info panel in two forms: one edits several selected
 * issues at once, the other edits a single issue. Each form builds view data for the shared status
 * field controller. Each also builds edit data for the status editor, which ge.ShowStatusEditInfo
 * opens. The chosen status is applied through MarkersHelper.ChangeStatus. The multi-issue form
 * checks each issue with MarkersHelper.CanCloseIssue before closing it, while the single form
 * passes the value on with immediate application.
 */
using aux;
using vim;

namespace info
{
    /// <summary>
    /// Multi-edit status; isMultiple is true when the selected issues differ.
    /// </summary>
    public class IssueStatusMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoStatus.RefreshData, GUIMarkerEditStatus.RefreshData, RefNullable<Marker.StatusEnum>>
    {
        public IssueStatusMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.STATUS, Marker.OP.CHANGE_STATUS) { }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.STATUS; }

        protected override MarkerInfoStatus.RefreshData GetViewData()
        {
            RefNullable<Marker.StatusEnum> statuses;
            bool isMultiple;
            GetCurrentValue(out statuses, out isMultiple);

            return new MarkerInfoStatus.RefreshData()
            {
                statusEnum = statuses,
                isInherited = isInherited,
                IsMultiple = isMultiple,
                baseData = GetBaseEditData(),
            };
        }

        protected override IClearableSetHandler<MarkerInfoStatus.RefreshData> Controller
        {
            get
            {
                return ge.statusFieldController;
            }
        }

        protected override GUIMarkerEditStatus.RefreshData GetEditData()
        {
            return new GUIMarkerEditStatus.RefreshData()
            {
                canClose = issues.list.Exists(m => MarkersHelper.CanCloseIssue(m.data)),
                canSelectNone = canSelectNoneOnEdit,
                toSelect = changedValue ?? null,
                OnReturn = ReturnFromEditHandler,
            };
        }

        /// <summary>
        /// sameData stays null when statuses differ or, by the shown code, when the list cannot be
        /// compared.
        /// </summary>
        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<Marker.StatusEnum> sameData)
        {
            sameData = null;

            Marker.StatusEnum status;
            // Compares each issue's data.Status with ==. When this returns true, status holds the
            // value all issues share, and it is wrapped so the view receives that single value.
            bool sameStatuses = ListUtil.IsSameFields(issues.list, s => s.data.Status, (val1, val2) => val1 == val2, out status);
            if (sameStatuses)
                sameData = new RefNullable<Marker.StatusEnum>(status);

            return sameStatuses;
        }

        protected override void OpenEdit(GUIMarkerEditStatus.RefreshData editData)
        {
            ge.ShowStatusEditInfo(new BaseGenericDataProvider<GUIMarkerEditStatus.RefreshData>(editData));
        }

        /// <summary>
        /// Runs the base checks first, then refuses a CLOSE change for an issue that
        /// MarkersHelper.CanCloseIssue rejects. This lets one mixed selection close only the issues
        /// that may be closed.
        /// </summary>
        public override bool CanApplyChangesTo(MarkerComponent issue)
        {
            if (!base.CanApplyChangesTo(issue))
                return false;

            //check if close is available
            if (changedValue!=null && (changedValue.Value == Marker.StatusEnum.CLOSE) && !MarkersHelper.CanCloseIssue(issue.data))
                return false;

            return true;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // A null changedValue means no status was picked, so the issue is left as it is.
            // applyImmediately is passed through, whereas the single form always passes true.
            if (changedValue!=null)
                MarkersHelper.ChangeStatus(issue.data, changedValue.Value, applyImmediately);
        }
    }

    public class IssueStatusSingleInfo : IssueSingleEditableInfo<MarkerInfoStatus.RefreshData, GUIMarkerEditStatus.RefreshData, RefNullable<Marker.StatusEnum>>
    {
        public IssueStatusSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.STATUS, Marker.OP.CHANGE_STATUS) { }

        protected override MarkerInfoStatus.RefreshData GetViewData()
        {
            return new MarkerInfoStatus.RefreshData()
            {
                statusEnum = new RefNullable<Marker.StatusEnum>(marker.Status),
                isInherited = isInherited,
                IsMultiple = isMultiple,
                baseData = GetBaseEditData(),
            };
        }

        protected override IClearableSetHandler<MarkerInfoStatus.RefreshData> Controller
        {
            get
            {
                return ge.statusFieldController;
            }
        }

        protected override GUIMarkerEditStatus.RefreshData GetEditData()
        {
            return new GUIMarkerEditStatus.RefreshData()
            {
                canClose = MarkersHelper.CanCloseIssue(marker),
                canSelectNone = canSelectNoneOnEdit,
                toSelect = new RefNullable<Marker.StatusEnum>(marker.Status),
                OnReturn = ReturnFromEditHandler,
            };
        }

        protected override void OpenEdit(GUIMarkerEditStatus.RefreshData editData)
        {
            ge.ShowStatusEditInfo(new BaseGenericDataProvider<GUIMarkerEditStatus.RefreshData>(editData));
        }

        protected override void ApplyChanges(RefNullable<Marker.StatusEnum> editedData)
        {
            // A null editedData means the editor returned no value, so nothing changes. Otherwise
            // the new status is applied immediately.
            if (editedData != null)
                MarkersHelper.ChangeStatus(marker, editedData.Value, true);
        }

        /// <summary>
        /// Hidden for an attached issue while the RFI integration is active.
        /// </summary>
        protected override bool HasDataForController()
        {
            // Also returns false when no issue is attached, so the controller gets no data in that
            // case either.
            return this.issue != null && (!ProcoreHelper.IsRFIIntegrationActive || !ProcoreHelper.IsProcore(this.issue.data));
        }
    }
}
