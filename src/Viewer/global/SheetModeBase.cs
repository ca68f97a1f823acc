using System;
using System.Collections.Generic;
using aux;
using input2;
using ui6;
using UnityEngine;

/// <summary>
/// The common part of the sheet view's modes (issue tracker, create or edit an issue or markup, align,
/// jump to 3D, minimized...): what the mode lets the sheet view show, as evented flags it sets and the
/// view follows; the markups it wants drawn (markupsData, announced by OnMarkupsChanged); the margins
/// the sheet keeps free (the issue tracker's panels on the right); zoom through the current sheet view.
/// A mode works on the shared state of the sheet logic and reaches the issue tracker through its screen.
/// </summary>
public abstract class SheetModeBase : ISheetMode
{
    /// <summary>Width of each visible issue tracker panel on the right of the sheet.</summary>
    const int trackerPanelWidth = 256;

    /// <summary>The markups of one issue drawn over the sheet.</summary>
    public class IssueMarkups
    {
        public readonly MarkerComponent marker;
        public readonly List<vim.Marker.Markup> markups;

        public IssueMarkups(MarkerComponent marker, List<vim.Marker.Markup> markups)
        {
            this.marker = marker;
            this.markups = markups ?? new List<vim.Marker.Markup>();
        }
    }

    /// <summary>Markups drawn over the sheet: the current issue's opaque, others' transparent behind them.</summary>
    public class SheetMarkupsData
    {
        public bool IsVisible;
        public bool focusOnMarkups;
        public bool animateTransparentMarkups;
        public readonly List<IssueMarkups> opaqueMarkups = new List<IssueMarkups>();
        public readonly List<IssueMarkups> transparentMarkups = new List<IssueMarkups>();

        public void SetOpaqueMarkups(MarkerComponent issue, List<vim.Marker.Markup> markups)
        {
            SetOpaqueMarkups(new List<IssueMarkups> { new IssueMarkups(issue, markups) });
        }

        /// <summary>The markups of an issue's pack (the pack of an issue made on the sheet: the sheet's markups).</summary>
        public void SetOpaqueMarkups(MarkerComponent issue, markup.IMarkupsPack pack)
        {
            SetOpaqueMarkups(issue, UnpackForSave(pack));
        }

        public void SetOpaqueMarkups(List<IssueMarkups> markups)
        {
            opaqueMarkups.Clear();
            if (markups != null)
                opaqueMarkups.AddRange(markups);
        }

        public void SetTransparentMarkups(List<IssueMarkups> markups, bool animate)
        {
            transparentMarkups.Clear();
            if (markups != null)
                transparentMarkups.AddRange(markups);
            animateTransparentMarkups = animate;
        }

        public void Clear()
        {
            IsVisible = false;
            focusOnMarkups = false;
            animateTransparentMarkups = false;
            opaqueMarkups.Clear();
            transparentMarkups.Clear();
        }
    }

    /// <summary>The markups of an issue drawn over its snapshot (an issue made on a picture, not on the sheet).</summary>
    public class TextureMarkupsData
    {
        public bool IsVisible;
        public MarkerComponent issue;
        public vim.Marker.Comment comment;
        public List<vim.Marker.Markup> markups = new List<vim.Marker.Markup>();

        public void SetMarkups(markup.IMarkupsPack pack)
        {
            SetMarkups(UnpackForSave(pack));
        }

        public void SetMarkups(List<vim.Marker.Markup> value)
        {
            markups = value ?? new List<vim.Marker.Markup>();
        }

        public void Clear()
        {
            IsVisible = false;
            issue = null;
            comment = null;
            markups = new List<vim.Marker.Markup>();
        }
    }

    public class MarkupsData
    {
        public readonly SheetMarkupsData markupsOverSheet = new SheetMarkupsData();
        public readonly TextureMarkupsData markupsOverTexture = new TextureMarkupsData();

        public void Clear()
        {
            markupsOverSheet.Clear();
            markupsOverTexture.Clear();
        }
    }

    /// <summary>The vim markups of a pack (none for no pack).</summary>
    public static List<vim.Marker.Markup> UnpackForSave(markup.IMarkupsPack pack)
    {
        return pack != null ? aux.MarkupHelper.ConvertMarkupsForIssueSave(pack.Unpack(Vector2.one)) : new List<vim.Marker.Markup>();
    }

    protected readonly SheetFullscreenLogic.SharedData shared;

    protected readonly EventedProperty<bool> _IsTopToolbarVisible = new EventedProperty<bool>(true);
    protected readonly EventedProperty<bool> _IsSecondTopToolbarVisible = new EventedProperty<bool>(false);
    protected readonly EventedProperty<bool> _IsBottomToolbarVisible = new EventedProperty<bool>(true);
    protected readonly EventedProperty<bool> _IsGesturesActive = new EventedProperty<bool>(false);
    protected readonly EventedProperty<bool> _IsCompareControlsCouldBeVisible = new EventedProperty<bool>(false);
    protected readonly EventedProperty<bool> _IsViewportsVisible = new EventedProperty<bool>(false);
    protected readonly EventedProperty<bool> _IsLinksVisible = new EventedProperty<bool>(false);
    protected readonly EventedProperty<bool> _IsIssuesVisible = new EventedProperty<bool>(false);
    protected readonly EventedProperty<SheetIssuePins.Mode> _IssuesShieldsMode = new EventedProperty<SheetIssuePins.Mode>(SheetIssuePins.Mode.SHOW_ALL);
    protected readonly EventedProperty<bool> _Is3wayToggleVisible = new EventedProperty<bool>(false);
    protected readonly EventedProperty<bool> _IsClusterRadiusSliderVisible = new EventedProperty<bool>(false);
    protected readonly EventedProperty<bool> _IsHalftoneAllowed = new EventedProperty<bool>(false);

    protected SheetModeBase(SheetFullscreenLogic.SharedData shared)
    {
        this.shared = shared;
        markupsData = new MarkupsData();
    }

    protected SheetFullViewScreen view { get { return shared.view; } }
    protected ralveto.Project.Sheet sheetDocument { get { return shared.sheetDoc; } }
    protected settings.Paramerters settings { get { return Singleton<SettingsService>.Instance.CurrentSettings; } }
    protected Markers2 markers2 { get { return Markers2.Instance; } }
    protected IssueTrackerScreen issueTracker { get { return IssueTrackerScreen.Instance; } }
    protected GUIMarkers guiMarkers { get { return issueTracker.guiMarkers; } }
    protected GUIMarkersList markersList { get { return issueTracker.markersList; } }
    protected ToggleIssueModes issueModes { get { return issueTracker.issueModes; } }

    public abstract bool CanCreateIssueFromThisMode { get; }
    public virtual bool IsVisible { get { return true; } }
    public virtual bool Persistent { get { return false; } }
    public virtual bool CloseIssueTrackerWhenEnteringThisMode { get { return false; } }

    public IGetEventedProperty<bool> IsTopToolbarVisible { get { return _IsTopToolbarVisible; } }
    public IGetEventedProperty<bool> IsSecondTopToolbarVisible { get { return _IsSecondTopToolbarVisible; } }
    public IGetEventedProperty<bool> IsBottomToolbarVisible { get { return _IsBottomToolbarVisible; } }
    public IGetEventedProperty<bool> IsGesturesActive { get { return _IsGesturesActive; } }
    public IGetEventedProperty<bool> IsCompareControlsCouldBeVisible { get { return _IsCompareControlsCouldBeVisible; } }
    public IGetEventedProperty<bool> IsViewportsVisible { get { return _IsViewportsVisible; } }
    public IGetEventedProperty<bool> IsLinksVisible { get { return _IsLinksVisible; } }
    public IGetEventedProperty<bool> IsIssuesVisible { get { return _IsIssuesVisible; } }
    public IGetEventedProperty<SheetIssuePins.Mode> IssuesShieldsMode { get { return _IssuesShieldsMode; } }
    public IGetEventedProperty<bool> Is3wayToggleVisible { get { return _Is3wayToggleVisible; } }
    public IGetEventedProperty<bool> IsClusterRadiusSliderVisible { get { return _IsClusterRadiusSliderVisible; } }
    public IGetEventedProperty<bool> IsHalftoneAllowed { get { return _IsHalftoneAllowed; } }

    public event Action OnBottomToolbarChanged;
    public event Action OnMarkupsChanged;

    public MarkupsData markupsData { get; private set; }

    /// <summary>The next/previous sheet and history states the logic last gave this mode.</summary>
    protected bool nextInteractable, prevInteractable, historyBackInteractable, historyForwardInteractable;

    /// <summary>Leaving the mode: it stops following the issue tracker.</summary>
    public virtual void Exit()
    {
        Unsubscribe();
    }

    public virtual List<IGestureHandler> GetGestureHandlers()
    {
        return new List<IGestureHandler>();
    }

    public virtual void SetImageRect(Rect rect)
    {
    }

    /// <summary>Called when the mode has become the current one: the sheet takes the mode's margins.</summary>
    public virtual void Activate()
    {
        HandleSheetViewportMarginsChanged(false);
    }

    public virtual bool OverrideGoToIssueTrackerMode(ToggleIssueModes.Mode? issueMode)
    {
        return false;
    }

    public virtual bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.NORMAL;
        return false;
    }

    /// <summary>Rights or sheet content changed: the markups are read again.</summary>
    public virtual void HandlePermissionsChanged()
    {
        CallOnMarkupsChanged();
    }

    public virtual void HandleSheetReload()
    {
        CallOnMarkupsChanged();
    }

    public virtual void RefreshMarkupsOnVisibleMarkersChanged()
    {
    }

    public virtual void RefreshNextPrevState(bool nextInteractable, bool prevInteractable)
    {
        this.nextInteractable = nextInteractable;
        this.prevInteractable = prevInteractable;
    }

    public virtual void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle, string backTooltip, string forwardTooltip)
    {
        historyBackInteractable = backInteractable;
        historyForwardInteractable = forwardInteractable;
    }

    public virtual void ZoomInHandler()
    {
        var sheetView = view.GetView();
        if (sheetView != null)
            sheetView.ZoomIn();
    }

    public virtual void ZoomOutHandler()
    {
        var sheetView = view.GetView();
        if (sheetView != null)
            sheetView.ZoomOut();
    }

    public virtual void FitHandler()
    {
        var sheetView = view.GetView();
        if (sheetView != null)
            sheetView.Fit();
    }

    /// <summary>The width kept free on the right of the sheet: the issue tracker's visible panels.</summary>
    public virtual int rightViewOffset
    {
        get { return issueTracker.Visible ? guiMarkers.VisiblePanelsCount() * trackerPanelWidth : 0; }
    }

    /// <summary>The height kept free above the sheet (toolbars over it).</summary>
    public virtual int topViewOffset
    {
        get { return 0; }
    }

    /// <summary>The sheet keeps the offsets of the mode free (right and top).</summary>
    public virtual RectOffset GetMargins()
    {
        return new RectOffset(0, rightViewOffset, topViewOffset, 0);
    }

    /// <summary>The mode itself consumes no input; the view's gesture handlers take it.</summary>
    public virtual void Consume(IReusableData inputData)
    {
    }

    public virtual void Fill(Input2Log log)
    {
        log.Add(GetType().Name);
    }

    /// <summary>Opening or closing the issue tracker changes the margins the sheet keeps free.</summary>
    protected virtual void Subscribe()
    {
        issueTracker.OnVisibilityChanged += HandleIssueTrackerVisibilityChanged;
    }

    protected virtual void Unsubscribe()
    {
        issueTracker.OnVisibilityChanged -= HandleIssueTrackerVisibilityChanged;
    }

    void HandleIssueTrackerVisibilityChanged(bool visible)
    {
        HandleSheetViewportMarginsChanged(true);
    }

    protected void HandleSheetViewportMarginsChanged(bool animated)
    {
        var margins = GetMargins();
        view.SetRightMargin(margins.right);
        view.SetSheetViewMargins(margins);
    }

    /// <summary>
    /// What the sheet shows when no issue is selected, after the 3-way toggle: pins show the issues'
    /// bubbles, markups show the issues' markups instead, none shows neither; viewports and links stay.
    /// </summary>
    protected void RefreshVisibilityAsNormalMode(MarkupsToggle3Way.FilterMode mode, out bool showViewports, out bool showRects, out bool showIssues, out SheetIssuePins.Mode issueMode)
    {
        showViewports = true;
        showRects = true;
        showIssues = mode == MarkupsToggle3Way.FilterMode.PINS;
        issueMode = SheetIssuePins.Mode.SHOW_ALL;
    }

    protected void CallOnMarkupsChanged()
    {
        if (OnMarkupsChanged != null)
            OnMarkupsChanged();
    }

    protected void CallOnBottomToolbarChanged()
    {
        if (OnBottomToolbarChanged != null)
            OnBottomToolbarChanged();
    }
}
