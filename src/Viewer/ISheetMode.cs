/*
 * A sheet viewing mode that supplies margins and consumes input. It is activated and exited,
 * reports whether it is visible, persistent and able to create issues, and takes navigation and
 * history button states pushed in from outside. Toolbar, gesture and overlay visibility are
 * exposed as observable properties, markup data comes with change events, and zoom, fit, reload
 * and permission changes are handled through its methods.
 */
using System;
using System.Collections.Generic;
using ui6;
using input2;
using UnityEngine;

public interface ISheetMode : ISheetViewMargins, IConsumer
{
    bool IsVisible { get; }
    bool Persistent { get;}
    
    void Exit();

    bool CanCreateIssueFromThisMode { get; }

    void RefreshNextPrevState(bool nextInteractable, bool prevInteractable);
    void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle, string backTooltip, string forwardTooltip);

    /// <summary>
    /// Each flag is read through Value and watched through OnChanged, so a view can bind to it
    /// instead of polling.
    /// </summary>
    IGetEventedProperty<bool> IsTopToolbarVisible { get; }
    IGetEventedProperty<bool> IsSecondTopToolbarVisible { get; }
    IGetEventedProperty<bool> IsGesturesActive { get; }
    IGetEventedProperty<bool> IsCompareControlsCouldBeVisible { get; }
    IGetEventedProperty<bool> IsViewportsVisible { get; }
    IGetEventedProperty<bool> IsLinksVisible { get; }
    IGetEventedProperty<bool> IsIssuesVisible { get; }
    IGetEventedProperty<SheetIssuePins.Mode> IssuesShieldsMode { get; }
    IGetEventedProperty<bool> Is3wayToggleVisible { get; }
    IGetEventedProperty<bool> IsClusterRadiusSliderVisible { get; }
    IGetEventedProperty<bool> IsHalftoneAllowed { get; }

    event Action OnBottomToolbarChanged;
    event System.Action OnMarkupsChanged;
    SheetModeBase.MarkupsData markupsData { get; }

    List<IGestureHandler> GetGestureHandlers();

    void RefreshMarkupsOnVisibleMarkersChanged();

    void ZoomInHandler();
    void ZoomOutHandler();
    void FitHandler();

    void SetImageRect(Rect rect);
    void Activate();

    bool OverrideGoToIssueTrackerMode(ToggleIssueModes.Mode? issueMode);

    /// <summary>
    /// Returns a bool and writes mode through the out parameter, which C# requires to be assigned
    /// on every return path.
    /// </summary>
    bool HasModeType(out SheetOpenData.Mode mode);

    void HandlePermissionsChanged();
    void HandleSheetReload();
}
