/*
 * Per-preset model for a filter preset row. It wraps a PresetCore and tracks the list's mode
 * (normal, rename, delete, share or export), the row's selection flags and its drag highlight, and
 * it pushes all of this to at most one bound MarkerFilterPresetView. View events arrive in the
 * private handlers and leave as this model's own events, so listeners subscribe to the model
 * rather than to the view. Every state change ends in RefreshView, which re-renders the whole row
 * through view.Refresh(this) and does nothing while no view is bound. Drag highlight changes skip
 * the full refresh and only update the highlight bars.
 */
using UnityEngine;
using System;
using issue.filter;

public class MarkerFilterPresetModel : IViewLogic<MarkerFilterPresetView>, IGotName, ILegacyDragHoverable, ILegacyDragable, System.IComparable<MarkerFilterPresetModel>, ui6.IFilterable, ui6.IFilterableByString, ui6.ITogglable, ui6.IHasToggleState, ui6.IHasHeight
{
    public enum State
    {
        NORMAL,
        RENAME,
        DELETE,
        SHARE,
        EXPORT,
    }

    public enum DragHighlight
    {
        NONE,
        TOP,
        BOTTOM,
    }

    public event Action OnClick;
    public event Action OnSelectForModeClick;
    public event Action OnSelectForModeShiftClick;
    public event Action OnDoubleClick;
    public event Action OnInputFinish;
    public event Action OnBrokenClick;

    public string currentRenameString
    {
        get;
        private set;
    }
    
    /// <summary>
    /// Fixed row height of 49 for list layout, whatever the state.
    /// </summary>
    public float height { get { return 49.0f; } }

    public State CurrentState
    {
        get;
        private set;
    }
    public MarkerFilterPresetView view
    {
        get;
        private set;
    }

    public bool isFiltered { get; set; }
    public bool headerSelected
    {
        get;
        private set;
    }
    /// <summary>
    /// Whether the row is ticked for the current mode (delete, export or share); each Enter...State
    /// method sets its own starting value.
    /// </summary>
    public bool selectedForCurrentMode
    {
        get;
        private set;
    }    
    /// <summary>
    /// Read through the view's CanRemovePreset: a shared preset's delete toggle is shown only when
    /// this is true.
    /// </summary>
    public bool hasRightsToDeleteShared;

    void ui6.ITogglable.Toggle(bool on)
    {
        selectedForCurrentMode = on;
        RefreshView();
    }
    bool ui6.IHasToggleState.IsToggled { get { return selectedForCurrentMode; } }

    public void ToggleSelectedForModeState()
    {
        selectedForCurrentMode = !selectedForCurrentMode;
        RefreshView();
    }

    public issue.PresetCore core
    {
        get;
        private set;
    }
    public System.Guid GUID
    {
        get { return core.GUID; }
    }
    public issue.PresetCore.pType type
    {
        get { return core.type; }
    }
    public string nameStr
    {
        get { return core.nameStr; }
    }
    public bool isBroken
    {
        get { return core.IsBroken; }
    }

    /// <summary>
    /// String filtering matches against the preset name.
    /// </summary>
    string ui6.IFilterableByString.filterString
    {
        get { return nameStr; }
    }

    public MarkerFilterPresetModel(issue.PresetCore core)
    {
        this.core = core;

        CurrentState = State.NORMAL;
        dragHighlight = DragHighlight.NONE;
        currentRenameString = String.Empty;
    }

    /// <summary>
    /// A null view is ignored, and so is a second view until ForgetView clears the first; once
    /// bound, every view event is subscribed and the row is drawn at once.
    /// </summary>
    public void SetView(MarkerFilterPresetView pView)
    {
        if (view != null || pView == null)
        {
            return;
        }

        view = pView;
        view.OnClick += HandleAreaClicked;
        view.OnDoubleClick += HandleAreaDoubleClicked;
        view.OnBrokenClick += View_OnBrokenClick;
        view.OnInputFinish += HandleInputFinished;
        view.OnInputChanged += HandleInputChanged;
        view.OnSomeModeToggleClicked += HandleSomeModeToggleClicked;
        view.OnSomeModeToggleShiftClicked += HandleSomeModeTogglShiftClicked;

        RefreshView();
    }

    /// <summary>
    /// Removes exactly the handlers SetView added and unbinds, so later view events no longer reach
    /// this model.
    /// </summary>
    public void ForgetView()
    {
        if (view == null)
        {
            return;
        }

        view.OnClick -= HandleAreaClicked;
        view.OnDoubleClick -= HandleAreaDoubleClicked;
        view.OnBrokenClick -= View_OnBrokenClick;
        view.OnInputFinish -= HandleInputFinished;
        view.OnInputChanged -= HandleInputChanged;
        view.OnSomeModeToggleClicked -= HandleSomeModeToggleClicked;
        view.OnSomeModeToggleShiftClicked -= HandleSomeModeTogglShiftClicked;
        view = null;
    }

    public void HandleCoreChanged()
    {
        RefreshView();
    }

    /// <summary>
    /// Share mode starts with the row ticked exactly when the preset is already SHARED.
    /// </summary>
    public void EnterShareState()
    {
        CurrentState = State.SHARE;
        selectedForCurrentMode = core.type == issue.PresetCore.pType.SHARED;
        RefreshView();
    }

    /// <summary>
    /// Delete mode always starts unticked; the rights flag is stored before the refresh so the view
    /// can decide whether the delete toggle appears.
    /// </summary>
    public void EnterDeleteState(bool hasRightsToDeleteShared)
    {
        this.hasRightsToDeleteShared = hasRightsToDeleteShared;
        CurrentState = State.DELETE;
        selectedForCurrentMode = false;
        RefreshView();
    }

    public void EnterExportState(bool selected)
    {
        CurrentState = State.EXPORT;
        selectedForCurrentMode = selected;
        RefreshView();
    }

    public void ResumeNormalMode()
    {
        CurrentState = State.NORMAL;
        RefreshView();
    }

    /// <summary>
    /// The rename text is set before the refresh so the view's input field shows it; focus is
    /// requested only when a view is bound.
    /// </summary>
    public void EnterRenameState(string renameString)
    {
        CurrentState = State.RENAME;
        currentRenameString = renameString;
        RefreshView();
        if (view != null)
        {
            view.FocusRenameField();
        }
    }

    /// <summary>
    /// currentRenameString is not reset here, so the last typed name stays readable after rename
    /// ends.
    /// </summary>
    public void FinishRename()
    {
        CurrentState = State.NORMAL;
        RefreshView();
    }

    public void SetAreaState(bool selected)
    {
        headerSelected = selected;
        RefreshView();
    }

    private void HandleSomeModeToggleClicked()
    {
        if (OnSelectForModeClick != null)
        {
            OnSelectForModeClick();
        }
    }

    private void HandleSomeModeTogglShiftClicked()
    {
        if (OnSelectForModeShiftClick != null)
        {
            OnSelectForModeShiftClick();
        }
    }

    private void RefreshView()
    {
        if (view != null)
        {
            view.Refresh(this);
        }
    }

    /// <summary>
    /// Edits are kept only in RENAME state; the text is echoed back to the view, where
    /// SetRenameStringSilent skips the write because the value already matches.
    /// </summary>
    private void HandleInputChanged(string text)
    {
        if (CurrentState == State.RENAME)
        {
            currentRenameString = text;
            view.SetRenameStringSilent(currentRenameString);
        }
    }

    private void HandleAreaClicked()
    {
        if (OnClick != null)
        {
            OnClick();
        }
    }

    private void HandleAreaDoubleClicked()
    {
        if (OnDoubleClick != null)
        {
            OnDoubleClick();
        }   
    }    

    private void HandleInputFinished()
    {
        if (OnInputFinish != null)
        {
            OnInputFinish();
        }
    }

    private void View_OnBrokenClick()
    {
        if (OnBrokenClick != null)
        {
            OnBrokenClick();
        }
    }

    #region ILegacyDragHoverable

    /// <summary>
    /// Set to NONE by the constructor; TOP or BOTTOM enable the matching insertion bar on the view.
    /// </summary>
    public DragHighlight dragHighlight { get; private set; }

    public void HighlightHoverOverTop()
    {
        dragHighlight = DragHighlight.TOP;

        if (view != null)
        {
            view.RefreshDragHover(dragHighlight);
        }
    }

    public void HighlightHoverOverBottom()
    {
        dragHighlight = DragHighlight.BOTTOM;

        if (view != null)
        {
            view.RefreshDragHover(dragHighlight);
        }
    }

    public void RemoveDragHighlight()
    {
        dragHighlight = DragHighlight.NONE;

        if (view != null)
        {
            view.RefreshDragHover(dragHighlight);
        }
    }

    /// <summary>
    /// Only rows in NORMAL state can be dragged, so rows in a mode or in rename stay in place.
    /// </summary>
    public bool CanBeDraggedNow()
    {
        return CurrentState == State.NORMAL;
    }

    #endregion

    #region IComparable

    /// <summary>
    /// Ordering is delegated to the cores; other must not be null, since its core is read directly.
    /// </summary>
    public int CompareTo(MarkerFilterPresetModel other)
    {
        return core.CompareTo(other.core);
    }

    #endregion
}
