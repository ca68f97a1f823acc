/*
 * Wraps one marker component as a list-row model and drives a bound MarkerElementView. The model
 * tracks the row's mode (normal, export, delete or multi-edit), its selection, its highlight and
 * its clash-group state. A view is bound with SetView and released with ForgetView. While a view
 * is bound, its click events arrive here, are turned into state changes and are raised again as
 * the element's own events, with the element as the argument. RefreshState is where mode,
 * selection and selectability are recomputed, and Refresh reapplies it to new marker data.
 */
using System;
using aux;
using markup;
using UnityEngine;
using static vim.Marker;
using ui6;

public partial class MarkerElement2 : IViewLogic<MarkerElementView>, IHasToggleState, ui6.IFilterable, ui6.IHasHeight
{
    /// <summary>
    /// Modes of the row, numbered from 1. RefreshState forces selection off in NORMAL, and the view
    /// shows a separate selection button for each of the other three modes.
    /// </summary>
    public enum State
    {
        NORMAL = 1,
        EXPORT,
        DELETE,
        MULTI_EDIT
    }

    /// <summary>
    /// Highlight level, numbered from 1. Either level shows the highlight borders, and STRONG also
    /// turns the row background blue and keeps closed markers in black text.
    /// </summary>
    public enum eHighlight
    {
        NONE = 1,
        WEAK,
        STRONG
    }

    public MarkerComponent markerComponent { get; private set; }

    public State curState = State.NORMAL;

    public eHighlight highlight = eHighlight.NONE;

    /// <summary>
    /// нужно, чтобы выделять маркеры в панелях
    /// </summary> 
    public bool isSelected = false;
    /// <summary>
    /// Recomputed by RefreshState from the marker's permissions for the current mode. While it is
    /// false, select-button clicks are ignored and selection is forced off.
    /// </summary>
    public bool canSelect = true;

    private MarkerElementView _view;
    public MarkerElementView view => _view;

    /// <summary>
    /// Raised with the new selection value when a click toggles it, or when Refresh finds that
    /// recomputing the state changed it.
    /// </summary>
    public event Action<MarkerElement2, bool> onSelect;

    public event Action<MarkerElement2> onAreaClicked;
    public event Action<MarkerElement2> onAreaSelectShiftClicked;
    public event Action<MarkerElement2> onAreaDoubleClicked;
    public event Action<MarkerElement2> onClashGroupClicked;

    public bool isFiltered { get; set; }
    public bool isClashGroupOpened { get; private set; }
    /// <summary>
    /// Exposes isSelected through IHasToggleState.
    /// </summary>
    public bool IsToggled => isSelected;
    /// <summary>
    /// Row height in pixels, which the view uses to size its container: 102 for stamp markers and
    /// 117 for all others.
    /// </summary>
    public float height => StampsHelper.IsStamp(markerComponent.data) ? 102 : 117;
    

    /// <summary>
    /// Refresh runs while curState still has its NORMAL default, so the row starts unselected.
    /// </summary>
    public MarkerElement2(MarkerComponent comp)
    {
        Refresh(comp);
        RefreshState(State.NORMAL);
        isFiltered = false;
    }

    /// <summary>
    /// Swaps in new marker data and re-evaluates the current mode against it. A marker that lost
    /// its delete or edit rights is therefore deselected.
    /// </summary>
    public void Refresh(MarkerComponent comp)
    {
        markerComponent = comp;
      
        // Keeps the old selection so that a drop caused by RefreshState can be reported. For
        // example, a DELETE-mode selection on a marker whose delete permission was removed becomes
        // false, and onSelect(this, false) fires.
        bool sel = isSelected;
        RefreshState(curState, isSelected);
        if (sel != isSelected)
            onSelect?.Invoke(this, isSelected);

        if (_view != null)
            _view.Refresh(this);
    }

    /// <summary>
    /// Only one view can be bound at a time. A second call is ignored until ForgetView runs, and a
    /// null view is also ignored.
    /// </summary>
    public void SetView(MarkerElementView pView)
    {
        if (_view != null || pView == null)
            return;

        _view = pView;

        _view.onAreaClicked += AreaClicked;
        _view.onAreaDoubleClicked += AreaDoubleClicked;

        _view.onAreaSelectShiftClicked += AreaShiftClicked;
        _view.onSelectClick += SelectClicked;
        _view.onClashGroupClicked += ClashGroupClicked;

        // Draws the view straight away with the current state once the handlers are subscribed.
        pView.Refresh(this);
    }

    /// <summary>
    /// Unsubscribes the five handlers that SetView added, so the view stops forwarding clicks to
    /// this element.
    /// </summary>
    public void ForgetView()
    {
        if (_view == null)
            return;

        _view.onAreaClicked -= AreaClicked;
        _view.onAreaDoubleClicked -= AreaDoubleClicked;

        _view.onAreaSelectShiftClicked -= AreaShiftClicked;
        _view.onSelectClick -= SelectClicked;
        _view.onClashGroupClicked -= ClashGroupClicked;

        _view = null;
    }

    public bool IsSelected()
    {
        return isSelected;
    }

    /// <summary>
    /// NORMAL always clears the requested selection. DELETE and MULTI_EDIT derive canSelect from
    /// the marker's permissions, and the other modes always allow selection. For example,
    /// RefreshState(MULTI_EDIT, true) on a marker with every edit operation disabled leaves
    /// isSelected false.
    /// </summary>
    public void RefreshState(State t, bool select = false)
    {
        if(t == State.NORMAL)
            select = false;

        curState = t;
        isSelected = select;

        switch (t)
        {
            case State.DELETE:
                canSelect = CanDelete();
                break;
            case State.MULTI_EDIT:
                canSelect = CanMultiSelect();
                break;
            default:
                canSelect = true;
                break;
        }

        if (!canSelect)
            isSelected = false;

        // Only the selection buttons are redrawn here; full redraws go through Refresh or
        // UpdateView.
        if (_view != null)
            _view.RefreshSelectedState();
    }

    public void ToggleSelectForExport(bool selected)
    {
        RefreshState(State.EXPORT, selected);
    }

    public void ToggleMultiSelect(bool selected)
    {
        RefreshState(State.MULTI_EDIT, selected);
    }

    public void ToggleSelectForDelete(bool selected)
    {
        RefreshState(State.DELETE, selected);
    }

    /// <summary>
    /// Stores whether the clash group is expanded; the view reads this when it draws the clash
    /// toggle.
    /// </summary>
    public void ToggleClashGroup(bool open)
    {
        isClashGroupOpened = open;
        if(_view != null)
        {
            _view.UpdateView();
        }
    }

    /// <summary>
    /// True when change operations are not disabled for the whole project and at least one field is
    /// editable for this marker: type, point, assignee, status, priority, deadline, title or tags.
    /// </summary>
    bool CanMultiSelect()
    {
        _ = Markers2.Instance;
        vim.Marker data = markerComponent.data;

        return !LoadedProject.AllChangeOperationsDisabled() &&
               (MarkersHelper.IsEnabled(OP.EDIT_TYPE, data) ||
                MarkersHelper.IsEnabled(OP.EDIT_POINT, data) ||
                MarkersHelper.IsEnabled(OP.EDIT_ASSIGNEE, data) ||
                MarkersHelper.CanChangeSomeStatus(data) ||
                MarkersHelper.CanChangeSomePriority(data) ||
                MarkersHelper.IsEnabled(OP.EDIT_DEADLINE, data) ||
                MarkersHelper.IsEnabled(OP.EDIT_TITLE, data) ||
                MarkersHelper.IsEnabled(OP.EDIT_TAGS, data));
    }

    bool CanDelete()
    {
        return MarkersHelper.IsEnabled(OP.DELETE, markerComponent.data);
    }

    /// <summary>
    /// Any visible highlight also marks the marker as read.
    /// </summary>
    public void SetHighlight(eHighlight highlight)
    {
        this.highlight = highlight;

        if (highlight != eHighlight.NONE)
            ReadMarker();

        if (_view != null)
            _view.UpdateView();
    }

    /// <summary>
    /// отмечаем маркер как прочитанный
    /// </summary>
    void ReadMarker()
    {
        // Reading happens only for unread markers. After Markers2 records the read, Refresh
        // redraws the row from the current data.
        if (markerComponent.data.Unread)
        {
            var hadUnreadComments = markerComponent.data.Unread;
            Markers2.Instance.ReadMarker(markerComponent);

            if (hadUnreadComments)
                Refresh(markerComponent);
        }
    }

    /// <summary>
    /// Flips selection directly, without going through RefreshState, so curState and canSelect stay
    /// unchanged.
    /// </summary>
    void SelectClicked()
    {
        if (canSelect)
        {
            isSelected = !isSelected;
            onSelect?.Invoke(this, isSelected);
            if (_view != null)
                _view.RefreshSelectedState();
        }
    }

    /// <summary>
    /// Forwarded without marking the marker as read.
    /// </summary>
    void AreaShiftClicked()
    {
        onAreaSelectShiftClicked?.Invoke(this);
    }

    /// <summary>
    /// Marks the marker as read before listeners react to the click; double clicks do the same.
    /// </summary>
    void AreaClicked()
    {
        ReadMarker();
        onAreaClicked?.Invoke(this);
    }

    void AreaDoubleClicked()
    {
        ReadMarker();
        onAreaDoubleClicked?.Invoke(this);
    }

    void ClashGroupClicked()
    {
        onClashGroupClicked?.Invoke(this);
    }

}
