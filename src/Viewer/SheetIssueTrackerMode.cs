/*
 * Drives the sheet viewer's issue-tracker mode. The constructor sets the toolbar and gesture
 * flags, opens the issue tracker with this instance, switches to a requested issue view mode if
 * one is given, refreshes and subscribes; Exit undoes this in reverse. Settings, marker-list and
 * view events all lead into a few refresh methods (RefreshMarkups, RefreshVisibility,
 * RefreshBottomToolBar, RefreshLayout). These derive evented properties and toolbar state from the
 * selected issue, issueModes.current and the pyre2dMode filter. Many public Handle methods only
 * re-raise events for the owner. Comparing against an older revision runs asynchronously and is
 * guarded by a request token. IsCurrentMode turns false in Exit, so later refreshes hide this
 * mode's controls.
 */
using aux;
using zenrovex.messageBox;
using input2;
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.screens;

public class SheetIssueTrackerMode : SheetModeBase, ITHandler
{
    /// <summary>
    /// Built once in the constructor and never reassigned, so GetGestureHandlers returns the same
    /// four handlers for the whole lifetime of the mode.
    /// </summary>
    private List<IGestureHandler> handlers;

    /// <summary>
    /// Set true in the constructor; RefreshMarkups then keeps it false while markups over the
    /// texture are visible and true otherwise.
    /// </summary>
    private EventedProperty<bool> _IsExportButtonInteractable = new EventedProperty<bool>();
    /// <summary>
    /// True from construction until Exit. RefreshBottomToolBar, RefreshCompareInteractable,
    /// RefreshEditMarkupVisibility and rightViewOffset all check it, so the refreshes Exit makes
    /// afterwards hide the toggles, disable compare and report a zero right offset.
    /// </summary>
    private bool IsCurrentMode = true;

    public override List<IGestureHandler> GetGestureHandlers()
    {
        return handlers;
    }

    public override bool CanCreateIssueFromThisMode { get { return true; } }

    public override bool Persistent { get { return true; } }

    public IGetEventedProperty<bool> IsExportButtonInteractable
    {
        get { return _IsExportButtonInteractable; } 
    }
    
    public IGetEventedProperty<bool> IsStampButtonInteractable
    {
        get { return TypeHelper.TRUE_PROP; } 
    }

    public IconButtonConnection ExportToPdfButtonConnection { get; private set; }

    /// <summary>
    /// Read from settings on each access rather than cached, so handlers always see the current
    /// toggle value.
    /// </summary>
    private bool showOtherMarkupsInIT
    {
        get { return settings.ShowOtherMarkupsInIT.Value; }
    }

    private MarkupsToggle3Way.FilterMode pyre2dMode
    {
        get { return settings.Pyre2dMode.Value; }
    }

    /// <summary>
    /// Always reports the ISSUE_TRACKER mode and returns true.
    /// </summary>
    public override bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.ISSUE_TRACKER;
        return true;
    }

    /// <summary>
    /// A null mode keeps whatever issueModes.current already is; Refresh then normalises it.
    /// Subscribe runs last, after the first Refresh has computed the initial state.
    /// </summary>
    public SheetIssueTrackerMode(SheetFullscreenLogic.SharedData shared, ToggleIssueModes.Mode? mode, IconButtonConnection exportToPdfButtonConnection) : base(shared)
    {
        handlers = new List<IGestureHandler>()
        {
            view.overlayButtons,
            view.issuePins,
            view.sheet2sheetLinks.GestureHandler,
            issueTracker.guiGestureBlocker,
        };

        ExportToPdfButtonConnection = exportToPdfButtonConnection;
        // Top toolbar hidden, second top toolbar shown; the second one also feeds topViewOffset,
        // giving 81 + 48 = 129 here.
        _IsTopToolbarVisible.Value = false;
        _IsSecondTopToolbarVisible.Value = true;
        _IsBottomToolbarVisible.Value = true;
        _IsGesturesActive.Value = true;
        _IsExportButtonInteractable.Value = true;
        
        // Passes this instance to the tracker; Exit pairs it with issueTracker.ActualClose(this).
        issueTracker.Open(this);
        if (mode.HasValue)
        {
            issueModes.ToggleOn(mode.Value);
        }
        Refresh();
        Subscribe();
    }

    /// <summary>
    /// Re-entering issue-tracker mode while already in it only switches the issue view mode (if
    /// given) and refreshes; it always returns true.
    /// </summary>
    public override bool OverrideGoToIssueTrackerMode(ToggleIssueModes.Mode? issueMode)
    {
        if (issueMode.HasValue)
        {
            issueModes.ToggleOn(issueMode.Value);
        }
        Refresh();
        return true;
    }
    
    /// <summary>
    /// IsCurrentMode is cleared first so the refresh calls below compute hidden and
    /// non-interactable state. Nulling currentVersionRequest makes any pending compare result fail
    /// its token check. ShowNormalView(false) leaves fullscreen without touching the tracker's own
    /// fullscreen state.
    /// </summary>
    public override void Exit()
    {
        IsCurrentMode = false;
        currentVersionRequest = null;
        ToggleCompareProgress(false);
        Unsubscribe();
        SetExtraAction_ShowMarkupScreenshot(null);
        issueTracker.ActualClose(this);
        RefreshEditMarkupVisibility();
        ShowNormalView(false);
        RefreshBottomToolBar();
        RefreshCompareInteractable();
    }
    
    public override void HandlePermissionsChanged()
    {
        base.HandlePermissionsChanged();
        RefreshEditMarkupAccessability();
    }

    /// <summary>
    /// After a reload the markups are rebuilt with focusOnMarkups true, which ends up in
    /// markupsOverSheet.focusOnMarkups.
    /// </summary>
    public override void HandleSheetReload()
    {
        base.HandleSheetReload();
        Refresh(true);
    }

    /// <summary>
    /// Normalises the mode before refreshing: 3D is never kept and becomes markup mode. Markup mode
    /// then falls back to 2D when the selected issue was not created on this sheet. Example: an
    /// issue from another sheet while in 3D goes 3D → markup → 2D.
    /// </summary>
    private void Refresh(bool focusOnMarkups = false)
    {
        if (issueModes.current == ToggleIssueModes.Mode.Mode3D)
        {
            Debug.LogError("switch 3d to markup mode");
            issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        }
        if (sheetDocument != null && issueModes.current == ToggleIssueModes.Mode.ModeMarkup 
            && markersList.selectedIssue != null && !MarkersHelper.IsMarkerCreatedOnSheet(markersList.selectedIssue.data, sheetDocument.UUID))
        {
            issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
        }
        RefreshLayout();
        RefreshEditMarkupVisibility();
        view.fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
        RefreshVisibility();
        RefreshMarkups(true, focusOnMarkups);
        RefreshEditMarkupAccessability();
    }

    /// <summary>
    /// Every += here has a matching -= in Unsubscribe. Add to both, or a handler keeps firing after
    /// Exit.
    /// </summary>
    protected override void Subscribe()
    {
        base.Subscribe();
        guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;
        view.editMarkup.clickCallback += HandleOnEditMarkup;
        view.OnCurrentViewDoubleClick += HandleDoubleClick;
        view.fullscreenToolbar.close.clickCallback += HandeFullscrrenClose;
        view.markerLargePreview.doubleClick += HandleMarkerPreviewDoubleClick;
        settings.ShowIssueBubblesIn2D.OnChanged += HandleShowAllBubblesChanged;
        settings.ShowOtherMarkupsInIT.OnChanged += HandleShowOtherMarkupsInITChanged;
        settings.Pyre2dMode.OnChanged += HandlePyre2dModeChanged;
        markersList.OnStateChanged += MarkersList_OnStateChanged;
        issueModes.OnCompareClicked += CompareIssue_clickCallback;

        // Whether compare is possible depends on loaded vector data, so a content change
        // re-evaluates it.
        view.presenter.HasContent.OnChanged += SheetLoaded;
    }


    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        guiMarkers.OnSelectedMarkerPropsChanged -= OnSelectedMarkerPropsChanged;
        view.editMarkup.clickCallback -= HandleOnEditMarkup;
        view.OnCurrentViewDoubleClick -= HandleDoubleClick;
        view.fullscreenToolbar.close.clickCallback -= HandeFullscrrenClose;
        view.markerLargePreview.doubleClick -= HandleMarkerPreviewDoubleClick;
        settings.ShowIssueBubblesIn2D.OnChanged -= HandleShowAllBubblesChanged;
        settings.ShowOtherMarkupsInIT.OnChanged -= HandleShowOtherMarkupsInITChanged;
        settings.Pyre2dMode.OnChanged -= HandlePyre2dModeChanged;
        markersList.OnStateChanged -= MarkersList_OnStateChanged;
        issueModes.OnCompareClicked -= CompareIssue_clickCallback;

        view.presenter.HasContent.OnChanged -= SheetLoaded;
    }

    private void SheetLoaded(bool _)
    {
        RefreshCompareInteractable();
    }

    /// <summary>
    /// Reacts only when the visible list or the selection changed. Markups are rebuilt when an
    /// issue is selected with showOtherMarkupsInIT, or under the MARKUPS filter. Because &amp;&amp;
    /// binds tighter than ||, the MARKUPS filter qualifies even with nothing selected. Transparent
    /// markups animate only when the selection changed.
    /// </summary>
    private void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change)
    {
        if (change.visibleMarkersListChanged || change.selectedIssueChanged)
        {
            if (markersList.selectedIssue != null && showOtherMarkupsInIT 
                || pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS)
            {
                RefreshMarkups(change.selectedIssueChanged);
            }
        }
    }

    /// <summary>
    /// The filter drives both the no-selection markup set in RefreshMarkups and the normal-mode
    /// visibility rules, so both are refreshed.
    /// </summary>
    private void HandlePyre2dModeChanged(MarkupsToggle3Way.FilterMode mode)
    {
        RefreshMarkups(false);
        RefreshVisibility();
    }

    private void HandleShowOtherMarkupsInITChanged(bool show)
    {
        RefreshMarkups(false);
    }

    private void HandleShowAllBubblesChanged(bool show)
    {
        RefreshVisibility();
        RefreshBottomToolBar();
    }

    /// <summary>
    /// Unlike the other settings properties, this one reads through the SettingsService singleton's
    /// CurrentSettings rather than the settings field.
    /// </summary>
    private bool showAllBubblesInIT
    {
        get
        {
            var _settings = Singleton<SettingsService>.Instance.CurrentSettings;
            return _settings.ShowIssueBubblesIn2D.Value;
        }
    }

    /// <summary>
    /// With an issue selected, viewports, links and pins show only in 2D mode. Pin mode is then ALL
    /// or ONLY_USERS depending on the bubbles setting. With nothing selected, the base class picks
    /// all four values from pyre2dMode. The results go to the evented properties at the end.
    /// </summary>
    private void RefreshVisibility()
    {
        bool showViewports;
        bool showRects;
        bool showIssues;
        SheetIssuePins.Mode issueMode;

        if (markersList.selectedIssue != null)
        {
            var show = (issueModes.current == ToggleIssueModes.Mode.Mode2D);

            showViewports = show;
            showRects = show;
            showIssues = show;
            issueMode = showAllBubblesInIT ? SheetIssuePins.Mode.ALL : SheetIssuePins.Mode.ONLY_USERS;
        }
        else
        {
            RefreshVisibilityAsNormalMode(pyre2dMode, out showViewports, out showRects, out showIssues, out issueMode);
        }
        _IsViewportsVisible.Value = showViewports;
        _IsLinksVisible.Value = showRects;
        _IsIssuesVisible.Value = showIssues;
        _IssuesShieldsMode.Value = issueMode;
    }

    /// <summary>
    /// Derives the toolbar flags from the selection, the mode and whether texture markups are
    /// visible. Example, issue selected in markup mode with texture markups showing: show_IT_Toggle
    /// is false, the main toggle is true, and showBubbles_3w_toggle is false. That hides toolbar2d,
    /// both sub-toggles and the slider. Example, nothing selected: toolbar2d is shown, the
    /// sub-toggles are off and the three-way toggle is visible.
    /// </summary>
    private void RefreshBottomToolBar()
    {
        var hasIssueSelected = markersList.selectedIssue != null;
        var show_IT_Toggle = IsCurrentMode && hasIssueSelected && issueModes.current == ToggleIssueModes.Mode.Mode2D;
        var showIssueBubblesMainToggle = IsCurrentMode && hasIssueSelected && issueModes.current == ToggleIssueModes.Mode.ModeMarkup;
        // False only in markup mode with an issue selected and markups over the texture visible.
        var showBubbles_3w_toggle = !showIssueBubblesMainToggle || !markupsData.markupsOverTexture.IsVisible;

        // The block is edited in the local b and committed by assigning it back to viewBlock.
        var b = view.toolbarConnection.viewBlock;
        b.toolbar2d = showBubbles_3w_toggle;
        b.showIssueBubblesToggle2D = showBubbles_3w_toggle & show_IT_Toggle;
        b.showOtherMarkupsIT_Toggle = showBubbles_3w_toggle & showIssueBubblesMainToggle;
        view.toolbarConnection.viewBlock = b;

        view.toolbarConnection.markupsTransparencySliderVisible = showBubbles_3w_toggle & showIssueBubblesMainToggle & showOtherMarkupsInIT;

        _Is3wayToggleVisible.Value = !hasIssueSelected;
        // The slider shows for a selected issue in 2D, or with no selection under the PINS filter.
        // Halftone is allowed in markup mode with a selection, or with no selection under the
        // MARKUPS filter.
        _IsClusterRadiusSliderVisible.Value = (show_IT_Toggle || !hasIssueSelected && pyre2dMode == MarkupsToggle3Way.FilterMode.PINS);
        _IsHalftoneAllowed.Value = (showIssueBubblesMainToggle || !hasIssueSelected && pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS);
    
        CallOnBottomToolbarChanged();
    }

    /// <summary>
    /// Toggles fullscreen only while the large preview is visible. From normal view, it enters
    /// fullscreen only if the click lies left of the side panels. Example: width 1920 with two
    /// visible panels gives offset 512 and threshold 1408, so a click at x = 1500 is ignored.
    /// </summary>
    private void HandleMarkerPreviewDoubleClick(Vector2 mousePos)
    {
        if (view.markerLargePreview.Visible)
        {
            if (IsFullscreen)
            {
                ShowNormalView(true);
            }
            else if (mousePos.x <= UnityHelpers.ui3ScreenWidth - rightViewOffset)
            {
                ShowFullScreenView(true);
            }
        }
    }

    /// <summary>
    /// The latest compare request, which also serves as its own staleness token. It is cleared on
    /// completion and in Exit.
    /// </summary>
    private CompareVersionRequest currentVersionRequest;

    /// <summary>
    /// Does nothing without a selected issue and a loaded sheet document. The issue's creation time
    /// is converted to UTC and used as the revision time to compare against. The issue and document
    /// are captured for the staleness checks in CurrentVersionRequest_OnDone. Progress is switched
    /// on before LoadOnce starts the request.
    /// </summary>
    private void CompareIssue_clickCallback()
    {
        var issue = markersList.selectedIssue;
        if (issue != null && shared.sheetData?.sheetDoc != null)
        {
            Statistics.AddStat(vim.StatActionType.CMFT, null);
            var prev = issue.data.Created;
            var timeUtc = TypeHelper.ConvertUnspecifiedUtc_To_Utc(prev);
            currentVersionRequest = new CompareVersionRequest(shared.sheetData.sheetDoc, timeUtc);
            var thisDoc = shared.sheetData.sheetDoc.nn;
            var token = currentVersionRequest; // to not get false positive in the next OnDone()
            currentVersionRequest.OnDone += (SheetRevision data) =>
            {
                CurrentVersionRequest_OnDone(token, thisDoc, issue, data);
            };
            ToggleCompareProgress(true);
            currentVersionRequest.LoadOnce();
        }
    }

    private void CurrentVersionRequest_OnDone(CompareVersionRequest token, 
        ralveto.Project.Sheet doc, MarkerComponent issue, SheetRevision sheetRevision)
    {
        // The result is used only if it is still the latest request, the same issue is selected,
        // and the open sheet has not changed; the latest request always ends the progress
        // indicator.
        if (token == currentVersionRequest)
        {
            currentVersionRequest = null;
            ToggleCompareProgress(false);
            var thisSheetUUID = doc.UUID;
            var targetSheetUUID = shared.sheetData?.sheetDoc.nn.UUID;

            if (thisSheetUUID == targetSheetUUID && markersList.selectedIssue == issue)
            {
                if (sheetRevision != null)
                {
                    // A null revision still ends the progress indicator, but no event is raised.
                    OnCompareIssue?.Invoke(sheetRevision);
                }
            }
        }
    }

    public event Action<SheetRevision> OnCompareIssue;

    private void ToggleCompareProgress(bool loading)
    {
        issueModes.ToggleCompareLoading(loading);
    }

    /// <summary>
    /// Compare is enabled only while this mode is current, vector data is loaded, an issue is
    /// selected and no texture markups are shown.
    /// </summary>
    private void RefreshCompareInteractable()
    {
        bool hasSheet = view?.presenter.GetCurrentVectorData() != null;
        issueModes.ToggleCompareInteractable(
            IsCurrentMode 
            && hasSheet 
            && markersList.selectedIssue != null
            && !markupsData.markupsOverTexture.IsVisible);
    }

    private void HandeFullscrrenClose()
    {
        ShowNormalView(true);
    }

    public bool IsFullscreen
    {
        get; private set;
    }   

    /// <summary>
    /// 256 per visible marker panel while this mode is current, the tracker is visible and not
    /// fullscreen; otherwise 0. Example: 2 panels give 512.
    /// </summary>
    public override int rightViewOffset
    {
        get
        {
            if (IsCurrentMode && issueTracker.Visible && !IsFullscreen)
            {
                return guiMarkers.VisiblePanelsCount() * 256;
            }
            else
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Fullscreen gives 48. Otherwise it is 81, plus 48 when the second top toolbar is visible
    /// (129). ToggleFullscreen keeps that toolbar visible exactly when not fullscreen.
    /// </summary>
    public override int topViewOffset
    {
        get
        {
            if (IsFullscreen)
            {
                return 48;
            }

            var offset = 81;
            if (IsSecondTopToolbarVisible.Value)
            {
                offset += 48;
            }
            return offset;
        }
    }

    /// <summary>
    /// Pair with UnsubscribeFromIssueTracker; the int overload of RefreshLayout exists to match the
    /// panel-count event's signature.
    /// </summary>
    public void SubscribeForIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
        RefreshEditMarkupAccessability();
    }

    public void UnsubscribeFromIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;
    }

    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat;

    /// <summary>
    /// Re-raises to the owner; does nothing when no one has subscribed.
    /// </summary>
    public void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (OnTexturePastedInChat != null)
        {
            OnTexturePastedInChat(data, inputData);
        }
    }

    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTextureEdit;

    public void HandleTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (OnTextureEdit != null)
        {
            OnTextureEdit(data, inputData);
        }
    }

    /// <summary>
    /// Only TITLE or TASK changes refresh the fullscreen title; edit-markup accessibility is
    /// refreshed on every change. Example: a TASK change gives a non-zero mask and refreshes the
    /// title.
    /// </summary>
    private void OnSelectedMarkerPropsChanged(MarkerComponent arg1, vim.Marker.Field arg2)
    {
        const vim.Marker.Field ANY_TITLE_NOT_TEXT = vim.Marker.Field.TITLE | vim.Marker.Field.TASK;
        if ((arg2 & ANY_TITLE_NOT_TEXT) != 0)
        {
            view.fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
        }
        RefreshEditMarkupAccessability();
    }

    /// <summary>
    /// The first selection after none picks markup mode if the issue was created on this sheet, and
    /// 2D otherwise. Deselecting forces 2D. When an open call below succeeds, the local markup,
    /// visibility and toolbar refresh is skipped; otherwise it runs here.
    /// </summary>
    public void HandleIssueListSelectionChanged(GUIMarkersList.ChangeData change)
    {
        if (!change.SelectedChanged && !change.sameIssueClicked)
        {
            // just jumping pages
            return;
        }

        if (change.previousIssueWasNull && change.issue != null)
        {
            bool createdInThisSheet = sheetDocument != null && MarkersHelper.IsMarkerCreatedOnSheet(change.issue.markerComponent.selectedData, sheetDocument.UUID);
            if (createdInThisSheet)
            {
                issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            } 
            else
            {
                issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
            }
        }

        var returnedToSameMarkup = false;
        view.fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);

        RefreshEditMarkupAccessability();

        // Stays false and is passed unchanged to both open calls.
        bool openOnExecutionPlace = false;
        if (change.issue != null && sheetDocument != null)
        {
            var issue = change.issue.markerComponent;
            if (issueModes.current == ToggleIssueModes.Mode.Mode2D)
            {
                var opened = Markers2.TryOpenIssueOnSheet(sheetDocument.UUID, issue, change.clashId, openOnExecutionPlace);
                // The fallback chain runs only without a clash id. It tries this sheet, then any
                // sheet, then the issue's markup; the last step counts as opened. With a clash id,
                // a failed open on this sheet leads to the local refresh.
                if (!opened && change.clashId == null)
                {
                    opened = Markers2.TryOpenIssueOnAnySheet(issue, null, openOnExecutionPlace);
                    if (!opened)
                    {
                        Markers2.OpenSelectedIssueMarkup();
                        opened = true;
                    }
                }
                returnedToSameMarkup = opened;
            }
            else if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            {
                Markers2.OpenSelectedIssueMarkup();
                returnedToSameMarkup = true;
            }
        }

        if (!returnedToSameMarkup)
        {
            if (change.issue == null)
            {
                issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
            }

            RefreshMarkups(true);

            RefreshVisibility();
            RefreshBottomToolBar();
        }
    }

    /// <summary>
    /// Acts only with a selected issue. Picking 3D opens the issue in 3D without changing
    /// issueModes. Picking 2D switches mode and rebuilds markups. Picking markup switches mode and
    /// opens the markup. Re-clicking the current mode does something only for 2D, which jumps
    /// within the sheet. Without an open call, visibility and toolbars are refreshed here.
    /// </summary>
    public void HandleIssueModeClicked(ToggleIssueModes.Mode mode)
    {
        var returnedToSameMarkup = false;
        if (markersList.selectedIssue != null)
        {
            var issue = markersList.selectedIssue;
            if (mode != issueModes.current)
            {
                if (mode == ToggleIssueModes.Mode.Mode3D)
                {
                    Markers2.OpenIn3D(issue, markersList.selectedClashId);
                    returnedToSameMarkup = true;
                }
                else if (mode == ToggleIssueModes.Mode.Mode2D)
                {
                    // switching mode

                    issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);

                    RefreshMarkups(true);
                }
                else if (mode == ToggleIssueModes.Mode.ModeMarkup)
                {
                    // switching mode && jumping to another sheet
                    issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                    Markers2.OpenSelectedIssueMarkup();
                    returnedToSameMarkup = true;
                }
            }
            else if (mode == ToggleIssueModes.Mode.Mode2D)
            {
                // trying to jump within the sheet
                Markers2.OpenMarkerSheet(issue, markersList.selectedClashId, false);
                returnedToSameMarkup = true;
            }
        }

        if (!returnedToSameMarkup)
        {
            RefreshEditMarkupVisibility();
            RefreshVisibility();
            RefreshBottomToolBar();
        }
    }

    /// <summary>
    /// Only raises OnCloseIssueTracker; closing itself is left to subscribers.
    /// </summary>
    public void CloseIssueTracker()
    {
        if (OnCloseIssueTracker != null)
        {
            OnCloseIssueTracker();
        }
    }

    public event Action OnCloseIssueTracker;

    public void HandleCreateNewIssue()
    {
        if (OnCreateIssue != null)
        {
            OnCreateIssue();
        }
    }

    public event Action OnCreateIssue;

    public void HandleEnterStampMode()
    {
        if (OnCreateStamp != null)
        {
            OnCreateStamp();
        }
    }

    public event Action OnCreateStamp;

    public void HandleOnEditMarkup()
    {
        if (OnEditMarkup != null)
        {
            OnEditMarkup();
        }
    }

    public event Action OnEditMarkup;

    public void ShowFullScreenView(bool withIssueTracker)
    {
        ToggleFullscreen(true, withIssueTracker);
    }

    public void ShowNormalView(bool withIssueTracker)
    {
        ToggleFullscreen(false, withIssueTracker);
    }

    /// <summary>
    /// IsFullscreen is set first because topViewOffset and rightViewOffset read it; rightViewOffset
    /// drops to 0 in fullscreen. The tracker's own fullscreen changes only when withIssueTracker is
    /// true. RefreshLayout runs last so margins use the new state.
    /// </summary>
    private void ToggleFullscreen(bool fullscreen, bool withIssueTracker)
    {
        IsFullscreen = fullscreen;
        _IsSecondTopToolbarVisible.Value = !IsFullscreen;
        view.fullscreenToolbar.Visible = IsFullscreen;
        if (withIssueTracker)
        {
            issueTracker.ToggleFullScreen(IsFullscreen);
        }
        RefreshLayout();
    }

    public override void RefreshMarkupsOnVisibleMarkersChanged()
    {
        base.RefreshMarkupsOnVisibleMarkersChanged();
        RefreshMarkups(false);
    }

    /// <summary>
    /// Clears markupsData and rebuilds it from the selection and mode. Example: markup mode, issue
    /// created here and over the texture → texture markups. Example: showOtherMarkupsInIT on → the
    /// issue's sheet markups drawn opaque plus this sheet's markups drawn transparent. Example: no
    /// selection under the MARKUPS filter → every sheet markup drawn opaque.
    /// </summary>
    private void RefreshMarkups(bool animateTransparentMarkups, bool focusOnMarkups = false)
    {
         markupsData.Clear();
         markupsData.markupsOverSheet.focusOnMarkups = focusOnMarkups;

         var tom = markupsData.markupsOverTexture;
         var som = markupsData.markupsOverSheet;
         Action showMarkupScreenshot = null;

         if (sheetDocument != null)
         {
             if (markersList.selectedIssue != null)
             {
                 showMarkupScreenshot = ShowMarkupScreenshot;
                 var issue = markersList.selectedIssue;
                 var issueMarkups = issue.selectedMarkups;
                 var issueComment = issue.selectedComment;
                 var createdOnSheet = issue != null && MarkersHelper.IsMarkerCreatedOnSheet(issue.data, sheetDocument.UUID);

                 if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
                 {
                     if (createdOnSheet && MarkersHelper.IsOverTexture(issue))
                     {
                         tom.IsVisible = true;
                         tom.issue = issue;
                         tom.SetMarkups(issueMarkups.markupsOverTexture);
                         tom.comment = issueComment;
                     }
                     else
                     {
                         if (showOtherMarkupsInIT)
                         {
                             som.IsVisible = true;

                             som.SetOpaqueMarkups(issue, issueMarkups.markupsOverSheet);

                             var transparentMarkups = SheetsHelper.GetMarkupsOnCurrentSheet(sheetDocument, issue.data, null, null);
                             som.SetTransparentMarkups(transparentMarkups, animateTransparentMarkups);
                         }
                         else if (createdOnSheet)
                         {
                             if (!MarkersHelper.IsOverTexture(issue))
                             {
                                 som.IsVisible = true;
                                 som.SetOpaqueMarkups(issue, issueMarkups.markupsOverSheet);
                             }
                             else
                             {
                                 tom.IsVisible = true;
                                 tom.issue = issue;
                                 tom.SetMarkups(issueMarkups.markupsOverTexture);
                                 tom.comment = issueComment;
                             }
                         }
                     }
                 }
             }
             else if (pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS)
             {
                 som.IsVisible = true;
                 som.SetOpaqueMarkups(SheetsHelper.GetMarkupsOnCurrentSheet(sheetDocument, null, null, null));
             }
         }

         // Only texture markups count: while they show, gestures and export are off.
         var anyMarkupMode = tom.IsVisible;

         _IsGesturesActive.Value = !anyMarkupMode;
         _IsExportButtonInteractable.Value = !anyMarkupMode;

         RefreshCompareInteractable();
         CallOnMarkupsChanged();
         RefreshBottomToolBar();

         // The screenshot button is offered only when an issue is selected on a loaded sheet; null
         // removes it.
         SetExtraAction_ShowMarkupScreenshot(showMarkupScreenshot);
    }

    private void SetExtraAction_ShowMarkupScreenshot(Action showMarkupScreenshot)
    {
        MessageComponent.ButtonConfig btnConfig = null;
        if (showMarkupScreenshot != null)
        {
            btnConfig = new MessageComponent.ButtonConfig(UserText.ShowMarkupScreenshot, showMarkupScreenshot);
        }

        shared.view.presenter.SetExtraAction(btnConfig);
    }

    /// <summary>
    /// Switches to markup mode before opening the scene screen.
    /// </summary>
    private void ShowMarkupScreenshot()
    {
        issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        Singleton<SceneScreen>.Instance.Open(true);
    }

    /// <summary>
    /// When the large preview is visible, HandleMarkerPreviewDoubleClick handles the double-click
    /// instead.
    /// </summary>
    private void HandleDoubleClick()
    {
        if (view.markerLargePreview.Visible)
        {
            // no extra handling here
        }
        else
        {
            if (IsFullscreen)
            {
                ShowNormalView(true);
            }
            else
            {
                ShowFullScreenView(true);
            }
        }
    }

    private void RefreshLayout(int count)
    {
        RefreshLayout();
    }

    /// <summary>
    /// Compare controls may show only if the width left of the right margin is at least what they
    /// need. Example: width 1920 and right margin 512 leave 1408.
    /// </summary>
    private void RefreshLayout()
    {
        var sheetMargins = GetMargins();

        view.SetRightMargin(sheetMargins.right);
        view.SetSheetViewMargins(sheetMargins);

        _IsCompareControlsCouldBeVisible.Value = UnityHelpers.ui3ScreenWidth - sheetMargins.right >= view.compareControlsUI.SizeFromLeftRequired;
    }

    public void RefreshEditMarkupAccessability()
    {
        var hasSelectedIssue = markersList.selectedIssue != null;
        var editApllicable = hasSelectedIssue && MarkersHelper.IsEnabled(vim.Marker.OP.MARKUP, markersList.selectedIssue.data);
        // Passive when no issue is selected or the MARKUP operation is not enabled for it.
        view.editMarkup.Passive = !editApllicable;
    }

    private void RefreshEditMarkupVisibility()
    {
        // Visible only while this mode is current, the tracker is visible, an element is selected,
        // the mode is markup and markers are enabled.
        var visible = IsCurrentMode && issueTracker.Visible && markersList.selectedIssueElem != null
            && issueModes.current == ToggleIssueModes.Mode.ModeMarkup
            && markers2.IsMarkersEnabled();

        view.ToggleEditMarkupVisibe(visible);
    }

    public override void Consume(IReusableData inputData)
    {
        // Input goes to the base first, then to the issue tracker.
        base.Consume(inputData);
        issueTrackerAsConsumer.Consume(inputData);
    }

    public override void Fill(Input2Log log)
    {
        base.Fill(log);
        issueTrackerAsConsumer.Fill(log);
    }

    /// <summary>
    /// Views issueTracker through IToggleConsumer so Consume and Fill reach that interface's
    /// members.
    /// </summary>
    private IToggleConsumer issueTrackerAsConsumer => issueTracker;
}
