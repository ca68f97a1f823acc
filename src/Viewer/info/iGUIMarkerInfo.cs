/*
 * Keeps the issue info panel in one of three states: empty, one issue through an
 * IssueSingleEditItem, or several issues through an IssuesMultiEditItem. After any public refresh
 * or Clear, at most one of the two items is held. Each refresh closes open editors, clears the
 * presenters of the shared MarkerInfoGuiElements, lets the item fill them and recalculates the
 * scroll area. Issue events from Markers2 go to whichever item is present, the multi-edit one
 * first, if it implements the matching handler interface. Apply and Cancel act only during a
 * multi-edit, and the item is dropped when it raises OnApplied.
 */
using System;
using System.Collections.Generic;
using input2;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// The issue info panel: shows the fields of the selected issue, or of the issues selected for a
    /// multi-edit with Apply and Cancel. Field views and editors live in MarkerInfoGuiElements; this
    /// panel picks the item that fills them and passes issue changes on to it.
    /// </summary>
    public class iGUIMarkerInfo : MonoBehaviour, IControllableInfo
    {
        [SerializeField] private MarkerInfoGuiElements ge;
        [SerializeField] private iGUIElement multiEditBar;
        [SerializeField] private iGUIElement applyButton;
        [SerializeField] private iGUIElement cancelButton;
        [SerializeField] private iGUIElement blockOverlay;

        /// <summary>An editor of the single issue was opened (true) or closed (false).</summary>
        public event Action<bool> OnTogglingSingleEditGUI;
        public event Action OnAppliedMultiEdit;
        public event Action OnCanceledMultiEdit;

        private ISingleEditItem singleItem;
        private IssuesMultiEditItem multiItem;
        /// <summary>
        /// These are the issues last passed to RefreshMultipleView, kept so Cancel can rebuild a
        /// fresh item for the same selection. A null list is replaced by an empty one, so this is
        /// never null.
        /// </summary>
        private List<MarkerComponent> multiIssues = new List<MarkerComponent>();

        public bool IsBlocked { get; private set; }
        public bool IsMultiple { get { return multiItem != null; } }
        public ISingleEditItem SingleItem { get { return singleItem; } }

        private void Awake()
        {
            ge.OnToggledEditGUI += HandleToggledEditGUI;
            if (applyButton != null)
                applyButton.clickCallback += e => Apply();
            if (cancelButton != null)
                cancelButton.clickCallback += e => Cancel();
            // The bar starts hidden, and RefreshMultipleView is the only place that shows it.
            ShowMultiEditBar(false);
        }

        private void Start()
        {
            var markers = Markers2.Instance;
            markers.OnMarkersChanged += HandleMarkersChanged;
            // Only the issue component reaches the handler; the list of added comments is not
            // passed on.
            markers.OnMarkerCommentsAdded += (comp, comments) => ForEachTeamHandler(h => h.HandleMarkerCommentsAdded(comp));
            markers.OnCommentsReaded += comp => ForEachTeamHandler(h => h.HandleCommentsReaded(comp));
            markers.OnMarkerReaded += comp => ForEachTeamHandler(h => h.HandleMarkerReaded(comp));
            // Tag changes go only to a multi-edit item; a single item is not told.
            markers.OnTagsChanged += () => { if (multiItem != null) multiItem.HandleTagsChanged(); };
        }

        private void HandleToggledEditGUI(bool isEditMode)
        {
            // Edit toggles are reported only for the single-issue view; while a multi-edit is
            // active, opening or closing an editor raises nothing.
            if (multiItem == null && OnTogglingSingleEditGUI != null)
                OnTogglingSingleEditGUI(isEditMode);
        }

        private void HandleMarkersChanged(List<Markers2.IssueChange> changes)
        {
            // If a multi-edit item exists but lacks the interface, singleItem is null anyway after
            // RefreshMultipleView, so nothing is called.
            var handler = (multiItem as IRespondToIssueFieldChange) ?? (singleItem as IRespondToIssueFieldChange);
            if (handler != null)
                handler.HandleFieldChanged(changes);
        }

        private void ForEachTeamHandler(Action<IRespondToIssueTagsTeamChanges> action)
        {
            var handler = (multiItem as IRespondToIssueTagsTeamChanges) ?? (singleItem as IRespondToIssueTagsTeamChanges);
            if (handler != null)
                action(handler);
        }

        /// <summary>Shows one issue (null: nothing selected); the multi-edit, if any, is dropped.</summary>
        public void RefreshSingleView(MarkerComponent issue, ClashId clashId)
        {
            // Dropping the multi-edit first makes IsMultiple false, so later edit toggles reach
            // OnTogglingSingleEditGUI and Apply and Cancel become no-ops.
            DropMultiItem();
            ShowMultiEditBar(false);
            ge.CloseEditInfo();
            ge.ClearPresenters();
            // A null issue leaves the panel empty, and clashId is then ignored.
            singleItem = issue != null ? new IssueSingleEditItem(issue, clashId) : null;
            if (singleItem != null)
                singleItem.View(ge);
            ge.RecalculateScrollArea();
        }

        /// <summary>Shows the issues of a multi-edit; pending changes stay while the edit goes on.</summary>
        public void RefreshMultipleView(List<MarkerComponent> issues)
        {
            singleItem = null;
            multiIssues = issues ?? new List<MarkerComponent>();
            // Only the first call of a multi-edit closes the editor and creates the item; later
            // calls only swap its issue list, so its pending changes survive a change of
            // selection.
            if (multiItem == null)
            {
                ge.CloseEditInfo();
                multiItem = new IssuesMultiEditItem(issues);
                multiItem.OnApplied += HandleMultiEditApplied;
            }
            else
            {
                multiItem.RefreshIssueList(issues);
            }
            ge.ClearPresenters();
            ((IMultiEditItem)multiItem).View(ge);
            ShowMultiEditBar(true);
            ge.RecalculateScrollArea();
        }

        public void Apply()
        {
            // A blocked panel ignores Apply, including clicks on the Apply button; Cancel does not
            // check the block.
            if (multiItem == null || IsBlocked)
                return;
            ge.CloseEditInfo();
            ((IMultiEditItem)multiItem).TryApply();
        }

        /// <summary>The pending changes are dropped; the selected issues are shown again.</summary>
        public void Cancel()
        {
            if (multiItem == null)
                return;
            ge.CloseEditInfo();
            // Clearing the item first makes RefreshMultipleView build a new one for multiIssues,
            // which discards pending changes while keeping the selection and the bar.
            DropMultiItem();
            RefreshMultipleView(multiIssues);
            if (OnCanceledMultiEdit != null)
                OnCanceledMultiEdit();
        }

        private void HandleMultiEditApplied()
        {
            DropMultiItem();
            // After this, IsMultiple is false, so Apply and Cancel do nothing until
            // RefreshMultipleView starts a new multi-edit.
            ShowMultiEditBar(false);
            if (OnAppliedMultiEdit != null)
                OnAppliedMultiEdit();
        }

        private void DropMultiItem()
        {
            // Unsubscribing before the reference is cleared keeps a dropped item from raising
            // OnAppliedMultiEdit for a multi-edit no longer shown.
            if (multiItem != null)
                multiItem.OnApplied -= HandleMultiEditApplied;
            multiItem = null;
        }

        private void ShowMultiEditBar(bool visible)
        {
            if (multiEditBar != null)
                multiEditBar.setEnabled(visible);
        }

        /// <summary>A blocked panel takes no clicks (another panel is being edited).</summary>
        public void ToggleBlock(bool blocked)
        {
            IsBlocked = blocked;
            // Blocking closes open editors; unblocking does not reopen them.
            if (blocked)
                ge.CloseEditInfo();
            if (blockOverlay != null)
                blockOverlay.setEnabled(blocked);
        }

        public void ForceCloseAnyEditPanel()
        {
            ge.CloseEditInfo();
        }

        public void Clear()
        {
            DropMultiItem();
            singleItem = null;
            ShowMultiEditBar(false);
            ge.CloseEditInfo();
            ge.ClearPresenters();
        }

        public void RefreshFieldsAccessibility()
        {
            // The multi-edit item wins when present, matching the precedence used for issue
            // events.
            if (multiItem != null)
                ((IMultiEditItem)multiItem).RefreshFieldsAccessibility();
            else if (singleItem != null)
                singleItem.RefreshFieldsAccessibility();
        }

        bool IToggleConsumer.IsActive
        {
            // Input reaches the elements only while the panel is unblocked and the elements
            // themselves report active.
            get { return !IsBlocked && ((IToggleConsumer)ge).IsActive; }
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            ((IConsumer)ge).Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            ((IConsumer)ge).Fill(log);
        }
    }
}
