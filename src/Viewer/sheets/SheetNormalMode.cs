using System;
using System.Collections.Generic;

/// <summary>
/// The sheet as the user browses it: toolbars, viewports, links and (after the 3-way toggle) the
/// issue pins or the issues' markups. Opening the issue tracker asks the logic for the issue tracker
/// mode; a compare request (RequestCompare) asks to compare with another revision.
/// </summary>
public class SheetNormalMode : SheetModeBase
{
    public event Action<ToggleIssueModes.Mode?> OnGoToIssueTrackerMode;
    public event Action<SheetRevision> OnCompareSheetSelected;

    public override bool CanCreateIssueFromThisMode { get { return true; } }
    public override bool Persistent { get { return true; } }

    public SheetNormalMode(SheetFullscreenLogic.SharedData shared) : base(shared)
    {
        _IsTopToolbarVisible.Value = true;
        _IsSecondTopToolbarVisible.Value = false;
        _IsBottomToolbarVisible.Value = true;
        _IsGesturesActive.Value = true;
        _IsCompareControlsCouldBeVisible.Value = true;
        _Is3wayToggleVisible.Value = true;
        _IsClusterRadiusSliderVisible.Value = true;
        _IsHalftoneAllowed.Value = true;
        RefreshVisibility();
        Subscribe();
    }

    public override bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.NORMAL;
        return true;
    }

    protected override void Subscribe()
    {
        base.Subscribe();
        settings.Pyre2dMode.OnChanged += Pyre2dMode_OnChanged;
        issueTracker.OnVisibilityChanged += IssueTracker_OnVisibilityChanged;
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        settings.Pyre2dMode.OnChanged -= Pyre2dMode_OnChanged;
        issueTracker.OnVisibilityChanged -= IssueTracker_OnVisibilityChanged;
    }

    void Pyre2dMode_OnChanged(MarkupsToggle3Way.FilterMode mode)
    {
        RefreshVisibility();
    }

    void IssueTracker_OnVisibilityChanged(bool visible)
    {
        if (visible && OnGoToIssueTrackerMode != null)
            OnGoToIssueTrackerMode(null);
    }

    /// <summary>Asks to compare the sheet with another of its revisions.</summary>
    public void RequestCompare(SheetRevision revision)
    {
        if (revision != null && OnCompareSheetSelected != null)
            OnCompareSheetSelected(revision);
    }

    public override void RefreshMarkupsOnVisibleMarkersChanged()
    {
        RefreshVisibility();
    }

    public override void HandleSheetReload()
    {
        RefreshVisibility();
    }

    /// <summary>
    /// Pins show the issues' bubbles; markups show, instead, the markups of the issues made on this
    /// sheet (all transparent, none chosen).
    /// </summary>
    void RefreshVisibility()
    {
        var filter = settings.Pyre2dMode.Value;
        bool showViewports, showLinks, showIssues;
        SheetIssuePins.Mode pinsMode;
        RefreshVisibilityAsNormalMode(filter, out showViewports, out showLinks, out showIssues, out pinsMode);
        _IsViewportsVisible.Value = showViewports;
        _IsLinksVisible.Value = showLinks;
        _IsIssuesVisible.Value = showIssues;
        _IssuesShieldsMode.Value = pinsMode;

        markupsData.Clear();
        if (filter == MarkupsToggle3Way.FilterMode.MARKUPS && sheetDocument != null)
        {
            var som = markupsData.markupsOverSheet;
            som.IsVisible = true;
            som.SetTransparentMarkups(SheetMarkups(), false);
        }
        CallOnMarkupsChanged();
    }

    List<IssueMarkups> SheetMarkups()
    {
        var result = new List<IssueMarkups>();
        foreach (var created in markers2.GetSheetMarkers(sheetDocument))
        {
            var issue = created.marker;
            if (issue == null || !issue.IsPassedFilter.Value)
                continue;
            if (!MarkersHelper.IsMarkerCreatedOnSheet(issue.data, sheetDocument.UUID) || MarkersHelper.IsOverTexture(issue.data))
                continue;
            result.Add(new IssueMarkups(issue, issue.data.Markups));
        }
        return result;
    }
}
