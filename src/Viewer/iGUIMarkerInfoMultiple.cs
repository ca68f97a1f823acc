/*
 * Shows a selection of several markers and collects batch edits for them without writing anything
 * until Apply runs. Each field shows one of three things: the pending choice on a highlightColor
 * background, the value all selected markers share, or a "multiple" placeholder. An edit button
 * opens an editor through ShowEditGui. The editor's return handler calls ReturnToInfoView, stores
 * the choice in the private pending fields and calls Refresh to redraw. Apply checks how many
 * markers permit every pending operation, runs each Apply step over the whole selection, and then
 * sends a change for every selected marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using services;
using UnityEngine;
using static ralveto.Project;
using vim;
using info;

// Информация по нескольким выбранным маркерам
public class iGUIMarkerInfoMultiple : iGUIMarkerInfoBase
{
    [SerializeField]
    public GuiMarkerInfoToggle iAmWatchingThis;

    [SerializeField]
    public GuiMarkerInfoToggle publicToggle;

    /// <summary>
    /// Background for fields that hold a pending change; fields without one are painted white.
    /// </summary>
    [SerializeField]
    private Color highlightColor = Color.blue;

    /// <summary>
    /// Editors for the two toggles; their onFinish reports whether a value was chosen and which
    /// one.
    /// </summary>
    [SerializeField] private GUIMarkerEditBool myWatchEdit;
    [SerializeField] private GUIMarkerEditBool visibilityEdit;

    /// <summary>
    /// One panel lists the tags to add and the other the tags to remove; the tag editor serves
    /// both.
    /// </summary>
    [SerializeField] private MarkerInfoTags infoTagsAdd;
    [SerializeField] private MarkerInfoTags infoTagsRemove;

    /// <summary>
    /// Pending user for the whole selection; null means no change.
    /// </summary>
    private TeamUser assigneeSelected;
    private TeamUser reporterSelected;

    /// <summary>
    /// Status is an enum with no empty value, so this flag marks whether statusSelected is a real
    /// pending choice.
    /// </summary>
    private bool isStatusSelected;
    private Marker.StatusEnum statusSelected;

    /// <summary>
    /// Read only while isDeadlineSelected is true.
    /// </summary>
    private DateTime deadlineSelected = DateTime.MinValue;
    private bool isDeadlineSelected;

    /// <summary>
    /// ReturnFromEditTags keeps these two lists disjoint. addTagMode records which panel opened the
    /// tag editor, so the editor's result goes into the matching list.
    /// </summary>
    private List<string> tagsToAdd = new List<string>();
    private List<string> tagsToRemove = new List<string>();
    private bool addTagMode = true;

    /// <summary>
    /// Users to add as watchers; this panel never removes other watchers.
    /// </summary>
    private List<TeamUser> watchersAdd = new List<TeamUser>();

    private bool isMyWatchSelected;
    private bool isIAmWatching;

    /// <summary>
    /// The flag marks a pending visibility choice and isPublic holds it, the same way the my-watch
    /// pair above works.
    /// </summary>
    private bool isVisisbilitySelected;
    private bool isPublic;

    /// <summary>
    /// Passed through to every Markers2 change call made by the Apply steps.
    /// </summary>
    private bool applyImmediately;

    /// <summary>
    /// The current selection; Refresh stores the caller's list itself rather than a copy.
    /// </summary>
    public List<MarkerComponent> markerComponents { get; private set; }

    /// <summary>
    /// Subscribes each edit callback once. The two tag lambdas fix the mode, so a single
    /// EditTagsClick handles both tag panels.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        markerComponents = new List<MarkerComponent>();

        publicToggle.editButton.clickCallback += HandlePublicEdit;
        iAmWatchingThis.editButton.clickCallback += HandleMyWatchEdit;

        visibilityEdit.onFinish += OnReturnFromVisibilityEdit;
        myWatchEdit.onFinish += OnReturnFromMyWatchEdit;

        // A restore from the date editor discards the pending deadline (see HandleRestoreDate).
        ge.guiEditDate.onRestore += HandleRestoreDate;

        infoTagsAdd.onEdit += () => EditTagsClick(true);
        infoTagsRemove.onEdit += () => EditTagsClick(false);
    }

    /// <summary>
    /// An empty selection clears the panel and drops all pending changes. Otherwise pending changes
    /// survive, so they carry over when the selection changes. Field access is refreshed before the
    /// values are drawn.
    /// </summary>
    public void Refresh(List<MarkerComponent> markerComps)
    {
        if (!markerComps.Any())
        {
            Clear();
            return;
        }

        markerComponents = markerComps;
        RefreshFieldsAccessibility();

        ge.scrollView.setEnabled(true);

        ge.idInfo.Refresh(markerComps);
        RefreshStatus();
        RefreshMyWatch();
        RefreshVisibility();
        // The watchers field shows only the pending additions, highlighted when there are any.
        var color = watchersAdd.Any() ? highlightColor : Color.white;
        ge.watchers.container.setBackgroundColor(color);
        ge.watchers.Refresh(watchersAdd);
        RefreshDeadline();
        RefreshAssignee();
        RefreshReporter();
        UpdateTagColors(infoTagsAdd, tagsToAdd);
        UpdateTagColors(infoTagsRemove, tagsToRemove);

        RecalculateScrollArea();
    }

    /// <summary>
    /// Highlights a tag panel when its list is non-empty and redraws it with that list.
    /// </summary>
    private void UpdateTagColors(MarkerInfoTags infoPanel, List<string> tagsList)
    {
        var color = tagsList.Any()? highlightColor : Color.white;
        infoPanel.container.setBackgroundColor(color);
        infoPanel.Refersh(tagsList);
    }

    /// <summary>
    /// Drops the selection and every pending change.
    /// </summary>
    public override void Clear()
    {
        base.Clear();

        markerComponents = new List<MarkerComponent>();

        ClearChanges();
    }

    /// <summary>
    /// Besides the base handling, the deadline text is rebuilt.
    /// </summary>
    public override void HandleOnLanguageWasChanged()
    {
        base.HandleOnLanguageWasChanged();

        RefreshDeadline();
    }

    /// <summary>
    /// Redraws only when the changed marker is part of the selection; the changed fields are not
    /// inspected.
    /// </summary>
    public override void HandleFieldChanged(MarkerComponent comp, Marker.Field fields)
    {
        if (markerComponents.Contains(comp))
            Refresh(markerComponents);
    }

    public override void RefreshFieldsAccessibility()
    {
        RefreshFieldsAccessibility(markerComponents);
    }

    /// <summary>
    /// Only the two toggles are blocked or unblocked here.
    /// </summary>
    public override void ToggleBlock(bool blocked)
    {
        iAmWatchingThis.Passive = blocked;
        publicToggle.Passive = blocked;
    }

    protected override void RefreshMyWatchAccess(List<MarkerComponent> pMarkers)
    {
        iAmWatchingThis.Passive = MyWatchPassive(pMarkers);

    }

    protected override void RefreshVisibilytyAccess(List<MarkerComponent> pMarkers)
    {
        publicToggle.Passive = VisibilityPassive(pMarkers);
    }

    /// <summary>
    /// Both tag panels share one access state.
    /// </summary>
    protected override void RefreshTagsAccess(List<MarkerComponent> pMarkers)
    {
        bool passive = TagsPassive(pMarkers);
        infoTagsAdd.Passive = passive;
        infoTagsRemove.Passive = passive;
    }

    /// <summary>
    /// The tag list is rebuilt only while the tag editor is the open edit GUI.
    /// </summary>
    public override void HandleTagsChanged()
    {
        if (ReferenceEquals(currentEditGui, ge.guiEditTags))
        {
            ge.guiEditTags.Refresh(GetAllTagsForGuiEditTags());
        }
    }

    /// <summary>
    /// count is the size of the selection. countAppliedAll is the number of markers that allow
    /// every pending operation; a filter runs only for operations that have a pending value.
    /// Example: 5 markers with a pending assignee and deadline, where 4 allow Assignee and 3 of
    /// those allow Deadline, give count 5 and countAppliedAll 3.
    /// </summary>
    public void Apply(out int count, out int countAppliedAll)
    {
        Markers2 markerService = Singleton<Markers2>.Instance;

        count = markerComponents.Count;

        List<MarkerComponent> markers = new List<MarkerComponent>(markerComponents);

        if (watchersAdd.Any())
            markers = markers.FindAll(m => markerService.IsEnabled(Marker.OP.AddWatcher, m.data));
        
        if (assigneeSelected != null)
            markers = markers.FindAll(m => markerService.IsEnabled(Marker.OP.Assignee, m.data));

        if (reporterSelected != null)
            markers = markers.FindAll(m => markerService.IsEnabled(Marker.OP.Reporter, m.data));

        if (isStatusSelected)
        {
            // Closing is checked with CanCloseIssue; any other status uses CanChangeSomeStatus.
            if (statusSelected == Marker.StatusEnum.Closed)
                markers = markers.FindAll(m => markerService.CanCloseIssue(m.data));
            else
                markers = markers.FindAll(m => markerService.CanChangeSomeStatus(m.data));
        }

        if (tagsToAdd.Any() || tagsToRemove.Any())
            markers = markers.FindAll(m => markerService.IsEnabled(Marker.OP.Tag, m.data));

        if (isDeadlineSelected)
            markers = markers.FindAll(m => markerService.IsEnabled(Marker.OP.Deadline, m.data));

        // A marker is kept if it allows either Unwatch or AddWatcher. The loop runs backwards so
        // RemoveAt does not skip the item that slides into the removed slot.
        if (isMyWatchSelected)
            for(int i = markers.Count - 1; i >= 0; i-- )
            {
                Marker m = markers[i].data;
                if (!markerService.IsEnabled(Marker.OP.Unwatch, m) && !markerService.IsEnabled(Marker.OP.AddWatcher, m))
                    markers.RemoveAt(i);
            }

        if (isVisisbilitySelected)
            markers = markers.FindAll(m => markerService.IsEnabled(Marker.OP.SetAccess, m.data));

        countAppliedAll = markers.Count;

        // The steps below loop over markerComponents, not over the filtered list, which only feeds
        // countAppliedAll. Pending values are not cleared here.
        ApplyWatchers();
        ApplyAssignee();
        ApplyReporter();
        ApplyStatus();
        ApplyTags();
        ApplyDeadline();
        ApplyMyWatch();

        ApplyVisibility();

        // A change is sent for every selected marker, whether or not any step touched it.
        foreach (var marker in markerComponents)
        {
            Marker.api.Change(marker.data, SMarkerOperation.Src.UI_EDIT);
        }
    }

    /// <summary>
    /// Assigns new lists instead of clearing the old ones, so a list handed to an editor earlier
    /// keeps its content. statusSelected, deadlineSelected, isPublic and isIAmWatching keep their
    /// values, but their flags being false makes them ignored.
    /// </summary>
    private void ClearChanges()
    {
        watchersAdd = new List<TeamUser>();

        assigneeSelected = null;
        reporterSelected = null;
        isStatusSelected = false;
        tagsToAdd = new List<string>();
        tagsToRemove = new List<string>();
        isDeadlineSelected = false;
        isMyWatchSelected = false;
        isVisisbilitySelected = false;
    }

    /// <summary>
    /// Besides dropping the pending changes, every field background goes back to white directly,
    /// without a Refresh.
    /// </summary>
    public override void Exit()
    {
        ClearChanges();

        var color = Color.white;
        publicToggle.background.setBackgroundColor(color);
        iAmWatchingThis.background.setBackgroundColor(color);

        ge.assignee.container.setBackgroundColor(color);
        ge.reporter.container.setBackgroundColor(color);
        ge.status.background.setBackgroundColor(color);
        ge.deadline.RefreshStyle(MarkerInfoCommonField.eStyle.Normal);

        infoTagsAdd.container.setBackgroundColor(color);
        infoTagsRemove.container.setBackgroundColor(color);

        ge.watchers.container.setBackgroundColor(color);
    }

    /// <summary>
    /// Three cases: a pending choice is shown highlighted, a shared value is shown as Yes or No,
    /// and mixed values show the multiple placeholder.
    /// </summary>
    void RefreshVisibility()
    {
        var color = isVisisbilitySelected ? highlightColor : Color.white;
        publicToggle.background.setBackgroundColor(color);

        if (isVisisbilitySelected)
        {
            publicToggle.SetTex(isPublic ? aux.UserText.Yes : aux.UserText.No);
        }
        else
        {
            bool vis;
            if (MarkersHelper.IsSameVisibility(markerComponents, out vis))
            {
                publicToggle.SetTex(vis ? aux.UserText.Yes : aux.UserText.No);
            }
            else
            {
                publicToggle.ShowMultiple();
            }
        }
    }

    /// <summary>
    /// Preselects the editor with the pending value, or else with the shared value. When the
    /// markers differ, sameAccess is false and the editor receives no selection.
    /// </summary>
    void HandlePublicEdit()
    {
        if (isVisisbilitySelected)
            visibilityEdit.Refresh(isVisisbilitySelected, isPublic);
        else
        {
            bool vis;
            bool sameAccess = MarkersHelper.IsSameVisibility(markerComponents, out vis);
            visibilityEdit.Refresh(sameAccess, vis);
        }

        ShowEditGui(visibilityEdit);
    }

    /// <summary>
    /// anySelected false cancels a pending visibility choice.
    /// </summary>
    void OnReturnFromVisibilityEdit(bool anySelected, bool isPublic)
    {
        ReturnToInfoView();
        this.isVisisbilitySelected = anySelected;
        this.isPublic = isPublic;
        Refresh(markerComponents);
    }

    /// <summary>
    /// Sets the same access on every selected marker.
    /// </summary>
    void ApplyVisibility()
    {
        if (isVisisbilitySelected)
        {
            foreach (var component in markerComponents)
            {
                Singleton<Markers2>.Instance.SetAccess(component.data, isPublic, applyImmediately);
            }
        }

    }

    /// <summary>
    /// Same three-case display as RefreshVisibility, for whether the current user watches the
    /// markers.
    /// </summary>
    void RefreshMyWatch()
    {
        var color = isMyWatchSelected ? highlightColor : Color.white;
        iAmWatchingThis.background.setBackgroundColor(color);

        if (isMyWatchSelected)
        {
            iAmWatchingThis.SetTex(isIAmWatching ? aux.UserText.Yes : aux.UserText.No);
        }
        else
        {
            bool itWatch;
            if (MarkersHelper.IsSameUserWatch(markerComponents, out itWatch))
            {
                iAmWatchingThis.SetTex(itWatch ? aux.UserText.Yes : aux.UserText.No);
            }
            else
            {
                iAmWatchingThis.ShowMultiple();
            }
        }
    }

    /// <summary>
    /// Preselects the editor the same way HandlePublicEdit does.
    /// </summary>
    void HandleMyWatchEdit()
    {
        if (isMyWatchSelected)
            myWatchEdit.Refresh(isMyWatchSelected, isIAmWatching);
        else
        {
            bool vis;
            bool sameWatch = MarkersHelper.IsSameUserWatch(markerComponents, out vis);
            myWatchEdit.Refresh(sameWatch, vis);
        }

        ShowEditGui(myWatchEdit);
    }

    void OnReturnFromMyWatchEdit(bool anySelected, bool isWatcher)
    {
        ReturnToInfoView();
        isMyWatchSelected = anySelected;
        isIAmWatching = isWatcher;
        Refresh(markerComponents);
    }

    /// <summary>
    /// Works on a copy of each marker's watcher list and adds or removes the current user's email.
    /// ChangeWatchers is called only when the list actually changes. Example: with the user
    /// watching 2 of 3 markers and "watching" chosen, only the third marker gets a call.
    /// </summary>
    private void ApplyMyWatch()
    {
        Markers2 markerService = Singleton<Markers2>.Instance;

        if (isMyWatchSelected)
        {
            foreach (var component in markerComponents)
            {
                var watchers = new List<string>(component.data.notNullWatchers());
                var me = Singleton<AccountController>.Instance.UserEmail;
                bool watching = markerService.UserIsWatcher(component.data);
                if (isIAmWatching)
                {
                    if (!watching)
                    {
                        watchers.Add(me);
                        markerService.ChangeWatchers(component.data, watchers, applyImmediately);
                    }
                }
                else
                {
                    if (watching)
                    {
                        var removed = watchers.Remove(me);
                        if (removed)
                        {
                            markerService.ChangeWatchers(component.data, watchers, applyImmediately);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The editor is preselected with the pending additions, not with the markers' current
    /// watchers.
    /// </summary>
    public override void EditWatchersClicked()
    {
        ge.guiEditWatchers.Refresh(Singleton<AccountController>.Instance.Users, watchersAdd);
        ShowEditGui(ge.guiEditWatchers);
    }

    public override void ReturnFromEditWatchers(List<TeamUser> selected)
    {
        ReturnToInfoView();
        watchersAdd = selected;
        Refresh(markerComponents);
    }

    /// <summary>
    /// Runs on every Apply; with no pending users it passes an empty email list for each marker.
    /// </summary>
    void ApplyWatchers()
    {
        var watchersEmails = watchersAdd.ConvertAll(s => s.EMail);
        foreach (MarkerComponent component in markerComponents)
        {
            Singleton<Markers2>.Instance.AddWatchers(component.data, watchersEmails, applyImmediately);
        }
    }

    /// <summary>
    /// markerComponents[0] is read only when all markers share one assignee; Refresh has already
    /// returned early for an empty selection.
    /// </summary>
    void RefreshAssignee()
    {
        var color =  (assigneeSelected != null) ? highlightColor : Color.white;
        ge.assignee.container.setBackgroundColor(color);

        if (assigneeSelected != null || MarkersHelper.IsSameAssignee(markerComponents))
        {
            if (assigneeSelected != null)
                ge.assignee.ChangeText(assigneeSelected.FullName);
            else
                ge.assignee.ChangeText(Singleton<Markers2>.Instance.GetUserName(markerComponents[0].data.Assigned));
        }
        else
        {
            ge.assignee.ShowMultiple();
        }
    }

    /// <summary>
    /// The editor starts on the pending user or on the shared assignee, and with no preselection
    /// when assignees differ.
    /// </summary>
    public override void EditAssigneeClick()
    {
        TeamUser selectedUser = null;
        AccountController accountController = Singleton<AccountController>.Instance;
        if (assigneeSelected != null)
        {
            selectedUser = assigneeSelected;
        }
        else if (MarkersHelper.IsSameAssignee(markerComponents))
        {
            selectedUser = accountController.FindUser(markerComponents[0].data.Assigned);
        }

        ge.guiEditAssignee.Refresh(accountController.Users, selectedUser);
        ShowEditGui(ge.guiEditAssignee);
    }

    /// <summary>
    /// A null selection cancels the pending assignee.
    /// </summary>
    public override void ReturnFromEditAssignee(TeamUser selectedUser)
    {
        ReturnToInfoView();
        assigneeSelected = selectedUser;
        Refresh(markerComponents);
    }

    /// <summary>
    /// Sets the same assignee email on every selected marker.
    /// </summary>
    void ApplyAssignee()
    {
        if (assigneeSelected != null)
        {
            var email = assigneeSelected.EMail;
            foreach (MarkerComponent component in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeAssignee(component.data, email, applyImmediately);
            }
        }
    }

    /// <summary>
    /// Same logic as RefreshAssignee, for the reporter.
    /// </summary>
    void RefreshReporter()
    {
        var color = reporterSelected != null ? highlightColor : Color.white;
        ge.reporter.container.setBackgroundColor(color);

        if (reporterSelected != null || MarkersHelper.IsSameReporter(markerComponents))
        {
            if (reporterSelected != null)
                ge.reporter.ChangeText(reporterSelected.FullName);
            else
                ge.reporter.ChangeText(Singleton<Markers2>.Instance.GetUserName(markerComponents[0].data.Reporter));
        }
        else
        {
            ge.reporter.ShowMultiple();
        }
    }

    /// <summary>
    /// Preselects the editor the same way EditAssigneeClick does.
    /// </summary>
    public override void EditReporterClick()
    {
        TeamUser selectedUser = null;
        AccountController accountController = Singleton<AccountController>.Instance;
        if (reporterSelected != null)
        {
            selectedUser = reporterSelected;
        }
        else if (MarkersHelper.IsSameReporter(markerComponents))
        {
            selectedUser = accountController.FindUser(markerComponents[0].data.Reporter);
        }   

        ge.guiEditReporter.Refresh(accountController.Users, selectedUser);
        ShowEditGui(ge.guiEditReporter);
    }

    /// <summary>
    /// A null selection cancels the pending reporter.
    /// </summary>
    public override void ReturnFromEditReporter(TeamUser selectedUser)
    {
        ReturnToInfoView();
        reporterSelected = selectedUser;
        Refresh(markerComponents);
    }

    /// <summary>
    /// Sets the same reporter email on every selected marker.
    /// </summary>
    void ApplyReporter()
    {
        if (reporterSelected != null)
        {
            var email = reporterSelected.EMail;
            foreach (MarkerComponent component in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeReporter(component.data, email, applyImmediately);
            }
        }
    }

    /// <summary>
    /// Without a pending status, the status field draws from the markers themselves.
    /// </summary>
    void RefreshStatus()
    {
        var color = isStatusSelected? highlightColor : Color.white;
        ge.status.background.setBackgroundColor(color);

        if (isStatusSelected)
            ge.status.Refresh(statusSelected);
        else
            ge.status.Refersh(markerComponents);
    }

    /// <summary>
    /// canClose is true if at least one selected marker can be closed. The editor is shown first,
    /// then filled with the pending status, the shared status, or no status when statuses differ.
    /// </summary>
    public override void EditStatusClicked()
    {
        var mrk2 = aux.Singleton<Markers2>.Instance;

        ShowEditGui(ge.guiEditStatus);
        bool canClose = markerComponents.Exists(m => mrk2.CanCloseIssue(m.data));

        if (isStatusSelected)
        {
            ge.guiEditStatus.Refresh(statusSelected, canClose);
        }
        else
        {
            if (MarkersHelper.IsSameSatuses(markerComponents))
            {
                ge.guiEditStatus.Refresh(markerComponents[0].data.Status, canClose);
            }
            else
            {
                ge.guiEditStatus.Refresh(canClose);
            }
        }
    }

    /// <summary>
    /// isSelected false cancels the pending status.
    /// </summary>
    public override void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {
        ReturnToInfoView();
        isStatusSelected = isSelected;
        statusSelected = eStatus;
        Refresh(markerComponents);
    }

    /// <summary>
    /// Sets the same status on every selected marker.
    /// </summary>
    void ApplyStatus()
    {
        if (isStatusSelected)
        {
            foreach (MarkerComponent component in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeStatus(component.data, statusSelected, applyImmediately);
            }
        }
    }

    /// <summary>
    /// The editor starts from the current list of the chosen mode, and addTagMode is remembered for
    /// the return handler.
    /// </summary>
    private void EditTagsClick(bool addMode)
    {
        addTagMode = addMode;
        var selected = addTagMode ? tagsToAdd : tagsToRemove;
        ge.guiEditTags.Refresh(GetAllTagsForGuiEditTags(), selected, addTagMode);
        ShowEditGui(ge.guiEditTags);
    }

    /// <summary>
    /// In add mode, pending tags that Markers2 does not yet know are appended, so they still
    /// appear. Example: known tags {a,b} and tagsToAdd {c} give {a,b,c}.
    /// </summary>
    private List<string> GetAllTagsForGuiEditTags()
    {
        var allTags = new List<string>(Singleton<Markers2>.Instance.GetTags());
        if (addTagMode)
        {
            var selectedToAdd = tagsToAdd.FindAll(t => !allTags.Contains(t));
            allTags.AddRange(selectedToAdd);
        }
        return allTags;
    }

    /// <summary>
    /// Fills the list for the current mode and removes those tags from the other list. Example:
    /// tagsToAdd {a}, remove mode, result {a,b} gives tagsToRemove {a,b} and tagsToAdd empty.
    /// </summary>
    public override void ReturnFromEditTags(List<string> tagslist)
    {
        ReturnToInfoView();

        var toFill = addTagMode ? tagsToAdd : tagsToRemove;
        List<string> removeFrom = addTagMode ? tagsToRemove : tagsToAdd;

        // The field list is changed in place, since toFill refers to it.
        toFill.Clear();
        toFill.AddRange(tagslist);
        removeFrom.RemoveAll(tag => toFill.Contains(tag));

        Refresh(markerComponents);
    }

    /// <summary>
    /// Each marker receives both lists in one call when either list is non-empty.
    /// </summary>
    void ApplyTags()
    {
        if (tagsToAdd.Any() || tagsToRemove.Any())
        {
            foreach (MarkerComponent component in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeTags(component.data, tagsToAdd, tagsToRemove, applyImmediately);
            }
        }
    }

    /// <summary>
    /// A pending deadline is marked by the Selected style rather than a background color.
    /// </summary>
    void RefreshDeadline()
    {
        ge.deadline.RefreshStyle(isDeadlineSelected ? MarkerInfoCommonField.eStyle.Selected : MarkerInfoCommonField.eStyle.Normal);

        if (isDeadlineSelected || MarkersHelper.IsSameDeadline(markerComponents))
        {
            var sameDeadline = isDeadlineSelected ? deadlineSelected : markerComponents[0].data.Deadline;
            ge.deadline.ChangeText(MarkersHelper.GetDeadlineString(sameDeadline));
        }
        else
        {
            ge.deadline.ShowMultiple();
        }
    }

    /// <summary>
    /// The editor gets the pending date, or the shared deadline through DeadlineLocal(), or
    /// DateTime.MinValue when the deadlines differ.
    /// </summary>
    public override void EditDeadlineClick()
    {
        DateTime defaultDate;
        if (isDeadlineSelected)
        {
            defaultDate = deadlineSelected;
        }
        else if (MarkersHelper.IsSameDeadline(markerComponents))
        {
            defaultDate = markerComponents[0].data.DeadlineLocal();
        }
        else
        {
            defaultDate = DateTime.MinValue;
        }
        ge.guiEditDate.Refresh(defaultDate);
        ShowEditGui(ge.guiEditDate);
    }

    /// <summary>
    /// Cancels the pending deadline; deadlineSelected keeps its value but is ignored.
    /// </summary>
    void HandleRestoreDate()
    {
        ReturnToInfoView();
        isDeadlineSelected = false;
        Refresh(markerComponents);
    }

    /// <summary>
    /// success false cancels the pending deadline.
    /// </summary>
    public override void ReturnFromEditDate(bool success, DateTime date)
    {
        ReturnToInfoView();
        isDeadlineSelected = success;
        deadlineSelected = date;
        Refresh(markerComponents);
    }

    /// <summary>
    /// Sets the same deadline on every selected marker.
    /// </summary>
    void ApplyDeadline()
    {
        if (isDeadlineSelected)
        {
            foreach (MarkerComponent component in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeDeadline(component.data, deadlineSelected, applyImmediately);
            }
        }
    }
}
