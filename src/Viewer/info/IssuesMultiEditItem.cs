/*
 * Coordinates editing of several selected issues at once. RefreshIssueList splits the selection
 * into one IssuesHolder per InfoFieldFilter, and each editor field reads only the holder it was
 * built with, so stamp-only fields see only stamp issues. TryApply handles procoreAttachmentField
 * first, which can detour through popups before the common fields are applied. Each path that
 * finishes ends in HandleAllChangesApplied, which records a statistic and raises OnApplied. Paired
 * watcher and tag fields are wired so that a value chosen in one is cleared from its opposite.
 */
using System;
using System.Collections.Generic;
using aux;
using vim;
namespace info
{
    public class IssuesMultiEditItem : IMultiEditItem, IRespondToIssueProcoreTagsTeamsChanges, IRespondToIssueProcoreChangeRequest, IRespondToIssueTagsTeamChanges, IRespondToIssueFieldChange
    {
        public event Action OnApplied;


        /// <summary>
        /// Last selection passed in. It is never null and is used by the apply steps, the filters
        /// and the count in the applied-changes message.
        /// </summary>
        private List<MarkerComponent> savedLastIssueList = new List<MarkerComponent>();

        /// <summary>
        /// One holder per filter value, created on the first refresh and then refreshed in place,
        /// so fields keep the same holder reference.
        /// </summary>
        private Dictionary<InfoFieldFilter, IssuesHolder> filter2holder = new Dictionary<InfoFieldFilter, IssuesHolder>();
        /// <summary>
        /// Each field's filter, so ApplyCommonFieldsChanges applies stamp-only fields only to stamp
        /// issues.
        /// </summary>
        private Dictionary<IIssueMultipleInfoField, InfoFieldFilter> infoField2FilterType = new Dictionary<IIssueMultipleInfoField, InfoFieldFilter>();
        private List<IIssueMultipleInfoField> infoFields = new List<IIssueMultipleInfoField>();
        /// <summary>
        /// Targets of field-change notifications: every field added through AddInfoField plus
        /// procoreAttachmentField, which is not in infoFields and is viewed and applied separately.
        /// </summary>
        private List<IRespondToIssueFieldChange> issueChangeHandlers = new List<IRespondToIssueFieldChange>();

        private IssueIdMultipleInfo idInfoItem;
        private ProcoreAttachmentMultipleInfo procoreAttachmentField;

        public IssuesMultiEditItem(List<MarkerComponent> issuesList)
        {
            // The holders must exist before AddInfoField looks them up, so the list is split
            // first.
            RefreshIssueList(filter2holder, issuesList);

            AddInfoField<StampInstanceColorMultipleEditableInfo>((IssuesHolder data) => { return new StampInstanceColorMultipleEditableInfo(data); }, InfoFieldFilter.STAMP_ISSUES);
            AddInfoField<StampInstanceAbrMultipleEditableInfo>((IssuesHolder data) => { return new StampInstanceAbrMultipleEditableInfo(data); }, InfoFieldFilter.STAMP_ISSUES);

            idInfoItem = AddInfoField<IssueIdMultipleInfo>((IssuesHolder data) => { return new IssueIdMultipleInfo(data); });

            AddInfoField<IssueStatusMultipleInfo>((IssuesHolder data) => { return new IssueStatusMultipleInfo(data); });
            AddInfoField<IssuePriorityMultipleInfo>((IssuesHolder data) => { return new IssuePriorityMultipleInfo(data); });
            AddInfoField<IssueDeadlineMultipleInfo>((IssuesHolder data) => { return new IssueDeadlineMultipleInfo(data); });
            AddInfoField<IssueAssigneMultipleInfo>((IssuesHolder data) => { return new IssueAssigneMultipleInfo(data); });
            AddInfoField<IssueReporterMultipleInfo>((IssuesHolder data) => { return new IssueReporterMultipleInfo(data); });
            AddInfoField<IssueIsPublicMultipleInfo>((IssuesHolder data) => { return new IssueIsPublicMultipleInfo(data); });

            IssueIAmWatchingMultipleInfo iamWatching = AddInfoField<IssueIAmWatchingMultipleInfo>((IssuesHolder data) => { return new IssueIAmWatchingMultipleInfo(data); });
            IssueWatchersAddMultipleInfo addWatchers = AddInfoField<IssueWatchersAddMultipleInfo>((IssuesHolder data) => { return new IssueWatchersAddMultipleInfo(data); });
            IssueWatchersRemoveMultipleInfo removeWatchers = AddInfoField<IssueWatchersRemoveMultipleInfo>((IssuesHolder data) => { return new IssueWatchersRemoveMultipleInfo(data); });

            // Each watcher editor's edit event gets the other two editors, so they can drop the
            // users that were just edited.
            iamWatching.OnValueEdited += val => IamWatching_OnValueEdited(val, addWatchers, removeWatchers);
            addWatchers.OnValueEdited += val => AddWatchers_OnValueEdited(val, iamWatching, removeWatchers);
            removeWatchers.OnValueEdited += val => RemoveWatchers_OnValueEdited(val, iamWatching, addWatchers);

            IssueTagsAddMultipleInfo addTags = AddInfoField<IssueTagsAddMultipleInfo>((IssuesHolder data) => { return new IssueTagsAddMultipleInfo(data); });
            IssueTagsRemoveMultipleInfo removeTags = AddInfoField<IssueTagsRemoveMultipleInfo>((IssuesHolder data) => { return new IssueTagsRemoveMultipleInfo(data); });

            // Adding a tag drops it from the pending removals, and removing a tag drops it from
            // the pending additions.
            addTags.OnValueEdited += val => AddTags_OnValueEdited(val, removeTags);
            removeTags.OnValueEdited += val => RemoveTags_OnValueEdited(val, addTags);

            // Built outside AddInfoField, so it is not in infoFields; it always uses the
            // ALL_ISSUES holder.
            procoreAttachmentField = new ProcoreAttachmentMultipleInfo(filter2holder[InfoFieldFilter.ALL_ISSUES]);
            issueChangeHandlers.Add(procoreAttachmentField);
        }

        public void RefreshIssueList(List<MarkerComponent> issuesList)
        {
            RefreshIssueList(filter2holder, issuesList);
        }

        private void RefreshIssueList(Dictionary<InfoFieldFilter, IssuesHolder> dict, List<MarkerComponent> issuesList)
        {
            // A null selection becomes an empty list, so the later Exists, ConvertAll and Count
            // calls never get null.
            savedLastIssueList = issuesList ?? new List<MarkerComponent>();

            foreach (InfoFieldFilter filterType in EnumUtil.GetValues<InfoFieldFilter>())
            {
                List<MarkerComponent> filtered;
                // ALL_ISSUES shares the saved list itself, while other filters get a new filtered
                // list. For example, 5 issues including 2 stamps give STAMP_ISSUES a list of 2.
                if (filterType == InfoFieldFilter.ALL_ISSUES)
                    filtered = savedLastIssueList;
                else
                    filtered = new List<MarkerComponent>(savedLastIssueList.FindAll(issue => FilterIssue(filterType, issue)));

                // An existing holder is refreshed rather than replaced, so fields built with that
                // holder see the new issues.
                if (dict.ContainsKey(filterType))
                    dict[filterType].Refresh(filtered);
                else
                    dict[filterType] = new IssuesHolder(filtered);
            }
        }

        /// <summary>
        /// Fields default to the ALL_ISSUES holder. The holder for filterType must already exist,
        /// or the dictionary indexer throws KeyNotFoundException. The new field is registered for
        /// viewing, applying and change notification.
        /// </summary>
        private T AddInfoField<T>(Func<IssuesHolder, T> infoConstructor, InfoFieldFilter filterType = InfoFieldFilter.ALL_ISSUES) where T:IIssueMultipleInfoField, IRespondToIssueFieldChange
        {
            IssuesHolder holder = filter2holder[filterType];
            T field = infoConstructor(holder);
            infoField2FilterType[field] = filterType;
            infoFields.Add(field);
            issueChangeHandlers.Add(field);

            return field;
        }

        void IMultiEditItem.View(MarkerInfoGuiElements ge)
        {
            foreach (IIssueMultipleInfoField infoField in infoFields)
                infoField.View(ge);

            procoreAttachmentField.View(ge);
        }

        /// <summary>
        /// Every filter except STAMP_ISSUES accepts all issues; STAMP_ISSUES accepts only stamps.
        /// </summary>
        private bool FilterIssue(InfoFieldFilter issueFilterType, MarkerComponent issue)
        {
            return issueFilterType != InfoFieldFilter.STAMP_ISSUES || StampsHelper.IsStamp(issue.data);
        }

        void IMultiEditItem.RefreshFieldsAccessibility()
        {
            foreach (IIssueMultipleInfoField infoField in infoFields)
                infoField.RefreshAccessibility();

            procoreAttachmentField.RefreshAccessibility();
        }

        void IMultiEditItem.TryApply()
        {
            // The attachment change is handled before the common fields, and it counts only if
            // some selected issue can take it.
            bool hasProcoreChanges = CheckHasProcoreChanges();
            if (hasProcoreChanges)
            {
                // A true value goes through the elevate dialog and returns early; the dialog's
                // completion path applies the common fields later, not this method.
                if (procoreAttachmentField.ChangedValue.Value == true)
                {
                    ShowBatchElevateDialogue();
                    return;
                }

                //detach from procore
                foreach (var issue in savedLastIssueList)
                {
                    if(ProcoreHelper.IsProcore(issue.data))
                        ProcoreHelper.IssueAttachHelper.DetachFromProcore(issue);
                }
                Statistics.AddStat(StatActionType.MULTI_EDIT_PROCORE);
            }

            bool hasCommonFieldChanges = CheckHasCommonFieldChanges();
            if (hasCommonFieldChanges)
            {
                ApplyCommonFieldsChanges();
            }

            // The applied message appears only when something changed, but HandleAllChangesApplied
            // runs either way.
            if (hasProcoreChanges || hasCommonFieldChanges)
                ShowAppliedChanges();

            HandleAllChangesApplied();
            return;
        }

        private bool CheckHasProcoreChanges()
        {
            // A null ChangedValue means the attachment field was not edited.
            return procoreAttachmentField.ChangedValue != null &&
                   savedLastIssueList.Exists(issue =>
                        procoreAttachmentField.CanApplyChangesTo(issue));
        }

        private bool CheckHasCommonFieldChanges()
        {
            // A field counts only if it has pending changes and at least one selected issue can
            // take them.
            return infoFields.Exists(infoField => infoField.HasChanges() &&
                                                  savedLastIssueList.Exists(issue =>
                                                      infoField.CanApplyChangesTo(issue)));
        }

        private void ShowBatchElevateDialogue()
        {
            BatchElevateToRFIPopup.Instance.Show(HandleBatchElevateChoice);
        }

        /// <summary>
        /// Cancel does nothing, so nothing is applied and OnApplied is not raised.
        /// DoNotElevateAndContinue skips elevation and goes straight on to the common fields.
        /// </summary>
        private void HandleBatchElevateChoice(BatchElevateToRFIPopup.Choice choice)
        {
            switch (choice)
            {
                case BatchElevateToRFIPopup.Choice.ElevateToNewRFI:
                    CreateNewRFIPopup.Instance.Show(GetSelectedMarkersList(), HandleCreateNewRFIPopupComplete);
                    break;

                case BatchElevateToRFIPopup.Choice.ElevateToExistingRFI:
                    ElevateToRFIPopup.Instance.Show(GetSelectedMarkersList(), HandleElevateToExistingRFIPopupComplete);
                    break;

                case BatchElevateToRFIPopup.Choice.DoNotElevateAndContinue:
                    HandleRFIChangesApplied();
                    break;

                case BatchElevateToRFIPopup.Choice.Cancel:
                    break;
            }
        }

        private List<Marker> GetSelectedMarkersList()
        {
            return savedLastIssueList.ConvertAll(x => x.data);
        }

        /// <summary>
        /// On failure the choice dialog is shown again, so the user can pick another option or
        /// cancel.
        /// </summary>
        private void HandleCreateNewRFIPopupComplete(bool isSuccess)
        {
            if (isSuccess)
            {
                HandleRFIChangesApplied();
                Statistics.AddStat(StatActionType.MULTI_EDIT_PROCORE_CREATE_RFI);
            }
            else
            {
                ShowBatchElevateDialogue();
            }
        }

        private void HandleElevateToExistingRFIPopupComplete(bool isSuccess)
        {
            if (isSuccess)
            {
                HandleRFIChangesApplied();
                Statistics.AddStat(StatActionType.MULTI_EDIT_PROCORE_SELECT_RFI);
            }
            else
            {
                ShowBatchElevateDialogue();
            }
        }

        /// <summary>
        /// Same finish as the common-field step of TryApply, used once the elevate detour has
        /// completed or been skipped.
        /// </summary>
        private void HandleRFIChangesApplied()
        {
            if (CheckHasCommonFieldChanges())
            {
                ApplyCommonFieldsChanges();
                ShowAppliedChanges();
            }
            HandleAllChangesApplied();
        }

        private void HandleAllChangesApplied()
        {
            Statistics.AddStat(StatActionType.EDIT_MULTIPLE_MARKER);
            OnApplied();
        }

        private void ApplyCommonFieldsChanges()
        {
            // Uses the same test as CheckHasCommonFieldChanges, then sorts by applyOrder
            // ascending, so every issue receives the fields in the same order.
            List<IIssueMultipleInfoField> fieldsToApply = infoFields.FindAll(infoField => infoField.HasChanges() &&
                                                                                           savedLastIssueList.Exists(issue => infoField.CanApplyChangesTo(issue)));
            fieldsToApply.Sort((a, b) => a.applyOrder.CompareTo(b.applyOrder));

            // Works issue by issue: each issue gets all fields whose filter accepts it, then one
            // Marker.api.Change call with the UI_EDIT source, even when no field touched that
            // issue.
            foreach (MarkerComponent issue in savedLastIssueList)
            {
                foreach (IIssueMultipleInfoField infoField in fieldsToApply)
                {
                    InfoFieldFilter fieldFilter = infoField2FilterType[infoField];
                    if (FilterIssue(fieldFilter, issue))
                        infoField.ApplyTo(issue);
                }
                Marker.api.Change(issue.data, SMarkerOperation.Src.UI_EDIT);
            }
        }

        private void ShowAppliedChanges()
        {
            // Picks the cloud or local wording by project type and fills in the selection size,
            // for example 7 for seven selected issues, even if fewer were changed.
            Trace.Warning(String.Format(
                LoadedProject.Instance.GetProjectReference().IsCloudProject() ? UserText.multiChangesAppliedCloud : UserText.multiChangesAppliedLocal,
                savedLastIssueList.Count));
        }

        /// <summary>
        /// Passes field changes to every registered field and to procoreAttachmentField.
        /// </summary>
        public void HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            issueChangeHandlers.ForEach(handler => handler.HandleFieldChanged(changes));
        }

        /// <summary>
        /// Comment and read events are passed only to the id field.
        /// </summary>
        public void HandleMarkerCommentsAdded(MarkerComponent marker)
        {
            if (idInfoItem != null)
                idInfoItem.HandleMarkerCommentsAdded(marker);
        }

        public void HandleCommentsReaded(MarkerComponent comp)
        {
            if (idInfoItem != null)
                idInfoItem.HandleCommentsReaded(comp);
        }

        public void HandleMarkerReaded(MarkerComponent comp)
        {
            if (idInfoItem != null)
                idInfoItem.HandleMarkerReaded(comp);
        }

        public void HandleProcoreAttachStateRequestedToChange(MarkerComponent marker) { }
        public void HandleProcoreAttachStateFailedToChange(MarkerComponent marker, amazon.lib.ResultInfo result) { }

        public void HandleTeamChanged()
        {
            
        }
        public void HandleTagsChanged()
        {
            
        }

        /// <summary>
        /// Users are matched by email. Adding them here drops them from the pending removals and
        /// passes them to the I-am-watching field.
        /// </summary>
        private void AddWatchers_OnValueEdited(List<UserSelectableData> usersToAdd, IssueIAmWatchingMultipleInfo iamWatching, IssueWatchersRemoveMultipleInfo removeWatchers)
        {
            List<string> emails = usersToAdd.ConvertAll(u => u.Email);
            iamWatching.HandleUserWantsToAddThemInOtherInfo(emails);
            removeWatchers.HandleUserWantsToAddThemInOtherInfo(emails);
        }

        /// <summary>
        /// Removing users here drops them from the pending additions and passes their emails to the
        /// I-am-watching field.
        /// </summary>
        private void RemoveWatchers_OnValueEdited(List<UserSelectableData> usersToRemove, IssueIAmWatchingMultipleInfo iamWatching, IssueWatchersAddMultipleInfo addWatchers)
        {
            List<string> emails = usersToRemove.ConvertAll(u => u.Email);
            iamWatching.HandleUserWantsToRemoveThemInOtherInfo(emails);
            addWatchers.HandleUserWantsToRemoveThemInOtherInfo(emails);
        }

        /// <summary>
        /// Tags just chosen for adding are dropped from the pending removals.
        /// </summary>
        private void AddTags_OnValueEdited(List<string> tagsToAdd, IssueTagsRemoveMultipleInfo removeTagsnfo)
        {
           removeTagsnfo.HandleUserWantsToAddThemInOtherInfo(tagsToAdd);
        }

        private void RemoveTags_OnValueEdited(List<string> tagsToRemove, IssueTagsAddMultipleInfo addTagsInfo)
        {
            addTagsInfo.HandleUserWantsToRemoveThemInOtherInfo(tagsToRemove);
        }

        /// <summary>
        /// Null means the I-am-watching choice was cleared, so nothing changes. True drops the
        /// current user's email from the pending watcher removals, and false drops it from the
        /// pending additions.
        /// </summary>
        private void IamWatching_OnValueEdited(RefNullable<bool> value, IssueWatchersAddMultipleInfo addWatchers, IssueWatchersRemoveMultipleInfo removeWatchers)
        {
            if (value == null)
                return;
            List<string> emails = new List<string>() { MarkersHelper.UserEmail };
            if (value.Value)
                removeWatchers.HandleUserWantsToAddThemInOtherInfo(emails);
            else
                addWatchers.HandleUserWantsToRemoveThemInOtherInfo(emails);
        }
        
    }
}
