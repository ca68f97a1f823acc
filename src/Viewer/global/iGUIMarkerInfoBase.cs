/*
 * Base for the older issue info panels. Awake connects each editor's finish or pick event to an
 * abstract ReturnFrom... handler and follows language changes. Start subscribes to issue and tag
 * changes from Markers2, passing each changed issue to HandleFieldChanged. Subclasses open an
 * editor through ShowEditGui, which hides the field list and the editor open before, and go back
 * with ReturnToInfoView, so currentEditGui tracks one editor at most. RefreshFieldsAccessibility
 * turns an edit button on when change operations are enabled and any given issue allows that
 * field's operation.
 */
using System;
using System.Collections.Generic;
using aux;
using Daltalia.Localization;
using iGUI;
using info;
using UnityEngine;
using TeamUser = ralveto.Project.TeamUser;

/// <summary>
/// Base of the older issue info panels (014): the field views and editors (ge), the switch between
/// the info view and one open editor, the scroll area, which fields the issues allow to change, and
/// the editors' results passed to the panel (ReturnFrom...). The panel fills the fields.
/// </summary>
public abstract class iGUIMarkerInfoBase : MonoBehaviour
{
    /// <summary>The field views and editors of the panel.</summary>
    [Serializable]
    public class GuiElements
    {
        public iGUIScrollView scrollView;
        /// <summary>The list of fields, hidden while an editor is open.</summary>
        public iGUIContainer infoContainer;

        /// <summary>
        /// Views of the fields; their edit buttons are set in RefreshFieldsAccessibility.
        /// </summary>
        public MarkerInfoId idInfo;
        public MarkerInfoStatus status;
        public MarkerInfoCommonField deadline;
        public MarkerInfoCommonField assignee;
        public MarkerInfoCommonField reporter;
        public MarkerEditInfoListField watchers;

        /// <summary>
        /// Editors; their results reach the panel through the handlers Awake subscribes.
        /// </summary>
        public GUIMarkerEditStatus guiEditStatus;
        public GUIMarkerEditTags guiEditTags;
        public GUIMarkerEditWatchers guiEditWatchers;
        public GUIMarkerSelectUser guiEditAssignee;
        public GUIMarkerSelectUser guiEditReporter;
        public GUIMarkerEditDate guiEditDate;
    }

    [SerializeField] protected GuiElements ge = new GuiElements();

    /// <summary>The editor shown instead of the fields, or null.</summary>
    protected iEditInfo currentEditGui { get; private set; }

    /// <summary>
    /// Every editor in ge must be assigned, since each is subscribed here without a null check.
    /// </summary>
    protected virtual void Awake()
    {
        ge.guiEditStatus.onFinish += ReturnFromEditStatus;
        ge.guiEditTags.onFinish += ReturnFromEditTags;
        ge.guiEditWatchers.onFinish += ReturnFromEditWatchers;
        ge.guiEditAssignee.onUserPicked += ReturnFromEditAssignee;
        ge.guiEditReporter.onUserPicked += ReturnFromEditReporter;
        ge.guiEditDate.onFinish += ReturnFromEditDate;

        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }

    protected virtual void Start()
    {
        var markers = Markers2.Instance;
        // A batch of changes is passed on one change at a time, each with its own issue and
        // changed fields.
        markers.OnMarkersChanged += changes => changes.ForEach(c => HandleFieldChanged(c.issue, c.fields));
        markers.OnTagsChanged += HandleTagsChanged;
    }

    protected void ShowEditGui(iEditInfo editor)
    {
        if (editor == null)
            return;
        // Only a different editor is hidden; asking for the current one again just shows it again.
        if (currentEditGui != null && !ReferenceEquals(currentEditGui, editor))
            currentEditGui.ToggleVisible(false);
        // The field list is disabled so the editor takes its place.
        if (ge.infoContainer != null)
            ge.infoContainer.setEnabled(false);
        editor.ToggleVisible(true);
        currentEditGui = editor;
    }

    protected void ReturnToInfoView()
    {
        // With no editor open this only re-enables the field list, so Clear and Exit can call it
        // at any time.
        if (currentEditGui != null)
            currentEditGui.ToggleVisible(false);
        currentEditGui = null;
        if (ge.infoContainer != null)
            ge.infoContainer.setEnabled(true);
    }

    /// <summary>The scroll area fits the enabled fields.</summary>
    protected void RecalculateScrollArea()
    {
        if (ge.scrollView == null || ge.infoContainer == null)
            return;
        float height = 0f;
        // Only direct children with an enabled iGUIElement count: fields 40 and 60 high plus a
        // disabled one 30 high give an area 100 high.
        foreach (Transform child in ge.infoContainer.transform)
        {
            var element = child.GetComponent<iGUIElement>();
            if (element != null && element.enabled)
                height += element.getAbsoluteRectNonScaled().height;
        }
        ge.scrollView.setAreaHeight(height);
    }

    public virtual void Clear()
    {
        ReturnToInfoView();
        // The whole scroll view is hidden, not just its fields.
        if (ge.scrollView != null)
            ge.scrollView.setEnabled(false);
    }

    public virtual void HandleOnLanguageWasChanged() { }

    public abstract void HandleFieldChanged(MarkerComponent comp, vim.Marker.Field fields);

    public abstract void RefreshFieldsAccessibility();

    public abstract void ToggleBlock(bool blocked);

    public abstract void HandleTagsChanged();

    /// <summary>Leaves the panel: the open editor closes.</summary>
    public virtual void Exit()
    {
        ReturnToInfoView();
    }

    private static bool AnyAllows(List<MarkerComponent> issues, params vim.Marker.OP[] ops)
    {
        // With change operations disabled everywhere nothing is editable, whatever the issues
        // allow.
        if (!GlobalObservers.isChangeOperationsEnabled.Value)
            return false;
        // True when any issue allows any one of the ops; an empty issue list gives false.
        return issues.Exists(i => Array.Exists(ops, op => MarkersHelper.IsEnabled(op, i.data)));
    }

    protected bool MyWatchPassive(List<MarkerComponent> issues)
    {
        // Passive means no issue allows adding or removing a watcher.
        return !AnyAllows(issues, vim.Marker.OP.AddWatcher, vim.Marker.OP.Unwatch);
    }

    protected bool VisibilityPassive(List<MarkerComponent> issues)
    {
        return !AnyAllows(issues, vim.Marker.OP.SetAccess);
    }

    protected bool TagsPassive(List<MarkerComponent> issues)
    {
        return !AnyAllows(issues, vim.Marker.OP.Tag);
    }

    /// <summary>The edit buttons of the fields follow what the issues allow.</summary>
    protected void RefreshFieldsAccessibility(List<MarkerComponent> issues)
    {
        // The second argument is whether any of the issues allows that field's operation.
        ge.status.SetEditHandler(EditStatusClicked, AnyAllows(issues, vim.Marker.OP.STATUS));
        ge.assignee.SetEditHandler(EditAssigneeClick, AnyAllows(issues, vim.Marker.OP.Assignee));
        ge.reporter.SetEditHandler(EditReporterClick, AnyAllows(issues, vim.Marker.OP.Reporter));
        ge.deadline.SetEditHandler(EditDeadlineClick, AnyAllows(issues, vim.Marker.OP.Deadline));
        // The watchers button follows AddWatcher only; Unwatch counts only for the watch control.
        ge.watchers.SetEditHandler(EditWatchersClicked, AnyAllows(issues, vim.Marker.OP.AddWatcher));
        // Hooks for the watch, visibility and tags controls, empty unless a subclass overrides
        // them.
        RefreshMyWatchAccess(issues);
        RefreshVisibilytyAccess(issues);
        RefreshTagsAccess(issues);
    }

    protected virtual void RefreshMyWatchAccess(List<MarkerComponent> issues) { }

    protected virtual void RefreshVisibilytyAccess(List<MarkerComponent> issues) { }

    protected virtual void RefreshTagsAccess(List<MarkerComponent> issues) { }

    public abstract void EditWatchersClicked();

    public abstract void ReturnFromEditWatchers(List<TeamUser> selected);

    public abstract void EditAssigneeClick();

    public abstract void ReturnFromEditAssignee(TeamUser selectedUser);

    public abstract void EditReporterClick();

    public abstract void ReturnFromEditReporter(TeamUser selectedUser);

    public abstract void EditStatusClicked();

    public abstract void ReturnFromEditStatus(bool isSelected, vim.Marker.StatusEnum status);

    public abstract void ReturnFromEditTags(List<string> tags);

    public abstract void EditDeadlineClick();

    public abstract void ReturnFromEditDate(bool success, DateTime date);
}
