/*
 * Holds the editable fields that change several selected issues at once: adding or removing
 * watchers, attaching issues to or detaching them from Procore, stamp colour and stamp
 * abbreviation. Each class builds read-only view data for its panel controller from the issues'
 * current values. It builds edit data for a popup whose result comes back through
 * ReturnFromEditHandler, and it keeps the edited value. Then InnerApply writes that value to each
 * issue, and GetApplyOrder places the field among the others. The two watcher classes keep their
 * own list of chosen users. When told that emails were chosen in the opposite field, each drops
 * those emails from its own list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using markup;
using services;
using vim;

namespace info
{
    /// <summary>
    /// Base for the watcher add and remove fields of several issues; the value is a list of users
    /// added to (or removed from) each issue's watchers, an empty list means no change.
    /// </summary>
    public abstract class IssueWatchersDiffMultipleInfo : IssueMultipleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditWatchers.RefreshData, List<UserSelectableData>>
    {
        /// <summary>
        /// True only in the add subclass. It decides which users the editor offers, which
        /// cross-field handler acts, and whether InnerApply passes the emails as additions or as
        /// removals.
        /// </summary>
        protected abstract bool IsAddInfo();

        /// <summary>
        /// Raised after every save with the stored list itself, so handlers receive the same
        /// instance that InnerApply later reads.
        /// </summary>
        public event Action<List<UserSelectableData>> OnValueEdited;

        /// <summary>
        /// Starts empty and is never set to null, because SaveChanges turns a null result into an
        /// empty list. An empty list makes HasChanges false, so nothing is applied.
        /// </summary>
        private List<UserSelectableData> changedValue = new List<UserSelectableData>();

        /// <summary>
        /// Add and remove both use the Watchers field and the EditWatchers operation, so they share
        /// field-change and permission handling.
        /// </summary>
        protected IssueWatchersDiffMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Watchers, Marker.OP.EditWatchers) { }

        protected override MarkerEditInfoListField.RefreshData GetViewData()
        {
            // Shows only the captions of the users chosen in this field, not the issues' current
            // watchers.
            return new MarkerEditInfoListField.RefreshData
            {
                mainList = changedValue.ConvertAll(u => u.Caption),
                inheritedList = null,
                baseData = GetBaseEditData()
            };
        }

        /// <summary>Adding offers the whole team; removing offers the issues' watchers.</summary>
        protected override GUIMarkerEditWatchers.RefreshData GetEditData()
        {
            // Holds the users the editor offers, chosen by IsAddInfo below.
            List<UserSelectableData> users;
            if (IsAddInfo())
            {
                // When adding, the whole team is offered.
                users = UserSelectableData.FromTeam(Singleton<AccountController>.Instance.Users);
            }
            else
            {
                // When removing, the offered users are the watchers of every selected issue. The
                // email list can hold one address several times when several issues share a
                // watcher, for example [a,b] and [b,c] give a,b,b,c.
                var emails = new List<string>();
                issues.list.ForEach(i => emails.AddRange(i.data.notNullWatchers()));
                users = UserSelectableData.FromEmails(emails);
            }
            // Users already chosen stay offered even when they left the team or the issues.
            foreach (var chosen in changedValue)
                if (!users.Exists(u => u.Email == chosen.Email))
                    users.Add(chosen);
            // The popup gets a new list holding the chosen users, so selections made inside it do
            // not touch changedValue until SaveChanges stores the returned list.
            return new GUIMarkerEditWatchers.RefreshData(users, new List<UserSelectableData>(changedValue), ReturnFromEditHandler);
        }

        protected override void OpenEdit(GUIMarkerEditWatchers.RefreshData editData)
        {
            // Opens the shared watchers editor; the single-issue watchers field uses the same
            // editor.
            ge.ShowWatchersEditInfo(new BaseGenericDataProvider<GUIMarkerEditWatchers.RefreshData>(editData));
        }

        protected override void SaveChanges(List<UserSelectableData> editedData)
        {
            // Keeps its own list rather than the editor's, and uses an empty list when the editor
            // returns null.
            changedValue = editedData != null ? new List<UserSelectableData>(editedData) : new List<UserSelectableData>();
            // Notifies listeners only after changedValue has been replaced.
            if (OnValueEdited != null)
                OnValueEdited(changedValue);
        }

        public override bool HasChanges()
        {
            // Any chosen user counts as a change, even one who is already a watcher (when adding)
            // or not one (when removing).
            return changedValue.Any();
        }

        /// <summary>
        /// Only the add field acts, dropping users that the remove field now lists.
        /// </summary>
        public void HandleUserWantsToRemoveThemInOtherInfo(List<string> emails)
        {
            if (IsAddInfo())
                RemoveUsers(emails);
        }

        /// <summary>
        /// Only the remove field acts, dropping users that the add field now lists.
        /// </summary>
        public void HandleUserWantsToAddThemInOtherInfo(List<string> emails)
        {
            if (!IsAddInfo())
                RemoveUsers(emails);
        }

        private void RemoveUsers(List<string> emails)
        {
            // Matches by email and refreshes the view only when something was removed. For
            // example, a list of [a,b] with emails [b,x] removes b, the count is 1, and the view
            // refreshes. OnValueEdited is not raised here.
            if (changedValue.RemoveAll(u => emails.Contains(u.Email)) > 0)
                RefreshViewData(true);
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // In the ChangeWatchers calls below, the add field passes the emails as the first list
            // and null as the second. The remove field passes null first and the emails second.
            // applyImmediately comes from the base class.
            var emails = changedValue.ConvertAll(u => u.Email);
            if (IsAddInfo())
                MarkersHelper.ChangeWatchers(issue.data, emails, null, applyImmediately);
            else
                MarkersHelper.ChangeWatchers(issue.data, null, emails, applyImmediately);
        }
    }

    /// <summary>
    /// The add side of the watcher diff.
    /// </summary>
    public class IssueWatchersAddMultipleInfo : IssueWatchersDiffMultipleInfo
    {
        public IssueWatchersAddMultipleInfo(IssuesHolder issues) : base(issues) { }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller
        {
            get { return ge.infoWatchersAddMultipleController; }
        }

        /// <summary>
        /// Gives the watcher additions their own place in the apply order.
        /// </summary>
        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.WATCHERS_ADD; }

        protected override bool IsAddInfo() { return true; }
    }

    /// <summary>
    /// The remove side of the watcher diff.
    /// </summary>
    public class IssueWatchersRemoveMultipleInfo : IssueWatchersDiffMultipleInfo
    {
        public IssueWatchersRemoveMultipleInfo(IssuesHolder issues) : base(issues) { }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller
        {
            get { return ge.infoWatchersRemoveMultipleController; }
        }

        /// <summary>
        /// Gives the watcher removals their own place in the apply order.
        /// </summary>
        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.WATCHERS_REMOVE; }

        protected override bool IsAddInfo() { return false; }
    }

    /// <summary>
    /// Procore attachment of several issues: true elevates the unattached ones (to an RFI, done by
    /// IssuesMultiEditItem through its popups), false detaches the attached ones.
    /// </summary>
    public class ProcoreAttachmentMultipleInfo : IssueMultipleEditableInfoNullable<ProcoreInfoMultiAttachment.RefreshData, GUIMarkerEditBool.RefreshData, RefNullable<bool>>
    {
        /// <summary>
        /// The edited value is a nullable bool: null means no choice, true means attach and false
        /// means detach.
        /// </summary>
        public ProcoreAttachmentMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Procore, Marker.OP.AttachIssueToProcore) { }

        /// <summary>
        /// Reuses the VISIBILITY slot in the apply order.
        /// </summary>
        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.VISIBILITY; }

        protected override IClearableSetHandler<ProcoreInfoMultiAttachment.RefreshData> Controller
        {
            get { return ge.procoreMultiAttachmentFieldController; }
        }

        protected override bool HasDataForController()
        {
            // The field is shown only while the Procore RFI integration is active, as well as
            // under the base class conditions.
            return base.HasDataForController() && GlobalObservers.isProcoreRFIIntegrationActive.Value;
        }

        protected override bool EditButtonInteractable()
        {
            // The edit button is usable only while change operations are enabled and at least one
            // selected issue can move in one direction or the other.
            return GlobalObservers.isChangeOperationsEnabled.Value && issues.list.Exists(CanAttachOrDetach);
        }

        private static bool CanAttach(MarkerComponent issue)
        {
            // An issue can be attached when it is not yet a Procore issue and the attach operation
            // is enabled for it.
            return !ProcoreHelper.IsProcore(issue.data) && MarkersHelper.IsEnabled(Marker.OP.AttachIssueToProcore, issue.data);
        }

        private static bool CanDetach(MarkerComponent issue)
        {
            // An issue can be detached when it is a Procore issue and the detach operation is
            // enabled for it.
            return ProcoreHelper.IsProcore(issue.data) && MarkersHelper.IsEnabled(Marker.OP.DetachIssueFromProcore, issue.data);
        }

        private static bool CanAttachOrDetach(MarkerComponent issue)
        {
            return CanAttach(issue) || CanDetach(issue);
        }

        protected override ProcoreInfoMultiAttachment.RefreshData GetViewData()
        {
            RefNullable<bool> attached;
            bool isMultiple;
            // GetCurrentValue fills attached and isMultiple, which mark whether the issues agree.
            GetCurrentValue(out attached, out isMultiple);
            return new ProcoreInfoMultiAttachment.RefreshData
            {
                attached = attached,
                IsMultiple = isMultiple,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditBool.RefreshData GetEditData()
        {
            // Both choices have localized labels, and the current edit, if any, is preselected.
            return new GUIMarkerEditBool.RefreshData
            {
                caption = UserText.GetLocalizedString("Procore"),
                trueText = UserText.GetLocalizedString("Attach"),
                falseText = UserText.GetLocalizedString("Detach"),
                canSelectNone = canSelectNoneOnEdit,
                toSelect = changedValue,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditBool.RefreshData editData)
        {
            // Opens the elevate-RFI options popup rather than the plain bool editor.
            ge.ShowProcoreElevateRFIOptions(new BaseGenericDataProvider<GUIMarkerEditBool.RefreshData>(editData));
        }

        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<bool> sameData)
        {
            bool attached;
            // The issues agree only when they are all attached or all unattached. With two
            // attached issues and one unattached, same is false and sameData is null.
            bool same = ListUtil.IsSameFields(issues.list, i => ProcoreHelper.IsProcore(i.data), (a, b) => a == b, out attached);
            sameData = same ? new RefNullable<bool>(attached) : null;
            return same;
        }

        public override bool CanApplyChangesTo(MarkerComponent issue)
        {
            // Without an edit, or without an issue, nothing applies.
            if (changedValue == null || issue == null)
                return false;
            // True filters on CanAttach and false filters on CanDetach, so each issue counts only
            // for the direction it can take.
            return changedValue.Value ? CanAttach(issue) : CanDetach(issue);
        }

        /// <summary>Detaching only; attaching goes through the elevate popups.</summary>
        protected override void InnerApply(MarkerComponent issue)
        {
            // A true value writes nothing here. Only issues that pass CanDetach are detached.
            if (changedValue != null && !changedValue.Value && CanDetach(issue))
                ProcoreHelper.IssueAttachHelper.DetachFromProcore(issue);
        }
    }

    /// <summary>
    /// Stamp colour of several issues; null means no colour has been chosen yet.
    /// </summary>
    public class StampInstanceColorMultipleEditableInfo : IssueMultipleEditableInfoNullable<MarkerInfoStampColor.RefreshData, GUIStampEditColor.RefreshData, RefNullable<ColorTypeEnum>>
    {
        public StampInstanceColorMultipleEditableInfo(IssuesHolder issues) : base(issues, Marker.Field.StampColor, Marker.OP.EditIssueStampColor) { }

        /// <summary>
        /// Uses the colour slot in the apply order.
        /// </summary>
        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.СOLOR; }

        protected override IClearableSetHandler<MarkerInfoStampColor.RefreshData> Controller
        {
            get { return ge.stampColorFieldController; }
        }

        protected override MarkerInfoStampColor.RefreshData GetViewData()
        {
            RefNullable<ColorTypeEnum> color;
            bool isMultiple;
            // GetCurrentValue gives the shared colour, or null with isMultiple when the issues
            // differ.
            GetCurrentValue(out color, out isMultiple);
            return new MarkerInfoStampColor.RefreshData
            {
                color = color,
                IsMultiple = isMultiple,
                isInherited = isInherited,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIStampEditColor.RefreshData GetEditData()
        {
            // The colour popup gets only the current choice and whether none may be chosen.
            return new GUIStampEditColor.RefreshData
            {
                canSelectNone = canSelectNoneOnEdit,
                toSelect = changedValue,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIStampEditColor.RefreshData editData)
        {
            ge.ShowStampColorEditInfo(new BaseGenericDataProvider<GUIStampEditColor.RefreshData>(editData));
        }

        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<ColorTypeEnum> sameData)
        {
            ColorTypeEnum color;
            // Compares the stamp colour enum of each issue; sameData stays null when any two
            // differ.
            bool same = ListUtil.IsSameFields(issues.list, i => StampsHelper.GetStampEnumColor(i.data), (a, b) => a == b, out color);
            sameData = same ? new RefNullable<ColorTypeEnum>(color) : null;
            return same;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // A null value (no choice) leaves the issue's colour unchanged.
            if (changedValue != null)
                MarkersHelper.ChangeStampColor(issue.data, changedValue.Value, applyImmediately);
        }
    }

    /// <summary>
    /// Stamp abbreviation of several issues, kept as a string.
    /// </summary>
    public class StampInstanceAbrMultipleEditableInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerSelectABR.RefreshData, string>
    {
        public StampInstanceAbrMultipleEditableInfo(IssuesHolder issues) : base(issues, Marker.Field.StampAbbr, Marker.OP.EditIssueStampAbbr) { }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.ABBREVIATION; }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.stampABRFieldController; }
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            string abr;
            bool isMultiple;
            GetCurrentValue(out abr, out isMultiple);
            // A null abbreviation is shown as an empty string, and MULTIPLE mode marks issues that
            // differ.
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), abr ?? string.Empty,
                isMultiple ? MarkerInfoCommonField.Mode.MULTIPLE : MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override GUIMarkerSelectABR.RefreshData GetEditData()
        {
            // Every stamp's abbreviation is offered, taken from the stamps list.
            return new GUIMarkerSelectABR.RefreshData
            {
                abrs = LSingleton<Stamps>.Instance.GetStamps().ConvertAll(s => s.ABR),
                selected = changedValue,
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerSelectABR.RefreshData editData)
        {
            ge.ShowSelectABREditInfo(new BaseGenericDataProvider<GUIMarkerSelectABR.RefreshData>(editData));
        }

        protected override bool IsSameFileds(IssuesHolder issues, out string sameData)
        {
            // A null StampAbbr counts as empty, so an issue without an abbreviation matches one
            // with an empty abbreviation.
            return ListUtil.IsSameFields(issues.list, i => i.data.StampAbbr ?? string.Empty, (a, b) => a == b, out sameData);
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // A null or empty value writes nothing, so this field cannot clear an abbreviation.
            if (!string.IsNullOrEmpty(changedValue))
                MarkersHelper.ChangeStampABR(issue.data, changedValue, applyImmediately);
        }
    }
}
