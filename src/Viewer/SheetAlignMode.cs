/*
 * Runs the sheet sub-mode for aligning a linked document against the current sheet. The
 * constructor shows the align panel, turns gestures on, switches the presenter into align mode,
 * hides the top toolbar and wires four arrow buttons, and Exit undoes each of these. Arrow buttons
 * move the alignment through the presenter's AlignArrow: a single step on click, and a
 * frame-rate-scaled step while held. Zoom buttons go straight to the sheet view, while done, reset
 * and presenter drag events are only forwarded outward through OnDone, OnReset and
 * OnDragDuringCompareAlign.
 */
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui5;
using ui;
using aux;

public class SheetAlignMode : SheetModeBase
{
    /// <summary>
    /// Up maps to (0,-1) and down to (0,1), so the down arrow sends a positive y. Each arrow also
    /// gets its arrow key as hotkey through the ArrowConfig constructor.
    /// </summary>
    private void InitArrows()
    {
        arrows.Add(new ArrowConfig(ui.arrowUp,      new Vector2(0, -1), KeyCode.UpArrow));
        arrows.Add(new ArrowConfig(ui.arrowDown,    new Vector2(0,  1), KeyCode.DownArrow));
        arrows.Add(new ArrowConfig(ui.arrowLeft,    new Vector2(-1, 0), KeyCode.LeftArrow));
        arrows.Add(new ArrowConfig(ui.arrowRight,   new Vector2( 1, 0), KeyCode.RightArrow));

        // The mode's handlers go on ArrowConfig's own events, which ToggleActive(true) then
        // connects to the buttons; without that call neither a click nor a press would reach the
        // mode.
        arrows.ForEach(a =>
        {
            a.OnClick    += HandleArrowClick;
            a.OnPressing += HandleArrowPressing;
            a.ToggleActive(true);
        });
    }

    /// <summary>
    /// Deactivation detaches each ArrowConfig from its button, so the buttons stop raising into
    /// this mode before the list is emptied.
    /// </summary>
    private void ReleaseArrows()
    {
        arrows.ForEach(a =>
        {
            a.ToggleActive( false );
        });
        arrows.Clear();
    }

    private List<ArrowConfig> arrows = new List<ArrowConfig>();

    /// <summary>
    /// Binds one ContiniousButton to a fixed direction, re-raising its parameterless click and
    /// press callbacks as events that carry that direction.
    /// </summary>
    private class ArrowConfig
    {
        public ArrowConfig(ContiniousButton area, Vector2 dir, KeyCode hotkey)
        {
            this.arrow = area;
            this.dir   = dir;
            arrow.hotkey = hotkey;
        }

        /// <summary>
        /// Handlers are always removed first and re-added only when active, so calling this twice
        /// with true still leaves one subscription each. Removing a handler that was never added is
        /// a no-op for C# events.
        /// </summary>
        public void ToggleActive(bool active)
        {
            arrow.SetPressActive( active );

            arrow.OnClick    -= Arrow_OnClick;
            arrow.OnPressing -= Arrow_OnPressing;

            if (active)
            {
                arrow.OnClick    += Arrow_OnClick;
                arrow.OnPressing += Arrow_OnPressing;
            }
        }

        public  event Action<Vector2> OnClick;
        public  event Action<Vector2> OnPressing;

        public  ContiniousButton      arrow;
        public  Vector2               dir;

        void Arrow_OnClick()
        {
            OnClick?.Invoke( dir );
        }
        void Arrow_OnPressing()
        {
            OnPressing?.Invoke( dir );
        }
    }
    public override bool CanCreateIssueFromThisMode => false;

    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    public Action OnDone;
    public event Action<Vector2> OnDragDuringCompareAlign;
    public Action OnReset;

    ISheetView     sheetView;
    AlignToCompareUI ui;
    /// <summary>
    /// A null sheetView logs an error and returns before any setup, so no handlers, arrows, gesture
    /// flag or presenter align mode are set.
    /// </summary>
    public SheetAlignMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView) : base(shared)
    {
        if (sheetView == null)
        {
            Debug.LogError("unsupported sheetView == null");
            return;
        }

        this.sheetView = sheetView;
        this.ui = shared.view.alignToCompareUI;

        _IsGesturesActive.Value = true;
        shared.view.presenter.ToggleAlignModeForLinkedDocumment(true);

        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;

        InitArrows();

        Subscribe();
        Visible = true;
    }

    /// <summary>
    /// Only the align UI's gui blockers take gestures in this mode.
    /// </summary>
    public override List<IGestureHandler> GetGestureHandlers()
    {
        var ret = new List<IGestureHandler>();
        ret.Add(ui.guiBlockers);
        return ret;
    }

    /// <summary>
    /// Teardown mirrors the constructor: the panel is hidden, handlers are detached, arrows are
    /// released, the toolbar override is lifted and presenter align mode is turned off.
    /// </summary>
    public override void Exit()
    {
        Visible = false;
        Unsubscribe();

        ReleaseArrows();
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        shared.view.presenter.ToggleAlignModeForLinkedDocumment(false);
    }
    protected override void Subscribe()
    {
        base.Subscribe();
        ui.zoomIn .clickCallback += ZoomInClick;
        ui.zoomOut.clickCallback += ZoomOutClick;
        ui.zoomFit.clickCallback += ZoomFitClick;
        ui.done   .clickCallback += Done_clickCallback;
        ui.reset  .clickCallback += Reset_clickCallback;
        shared.view.presenter.OnDragDuringCompareAlign += DragDuringCompareAlign;
    }
    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        ui.zoomIn .clickCallback -= ZoomInClick;
        ui.zoomOut.clickCallback -= ZoomOutClick;
        ui.zoomFit.clickCallback -= ZoomFitClick;
        ui.done   .clickCallback -= Done_clickCallback;
        ui.reset  .clickCallback -= Reset_clickCallback;
        shared.view.presenter.OnDragDuringCompareAlign -= DragDuringCompareAlign;

    }


    private bool Visible
    {
        get{ return ui.container.enabled; }
        set{ ui.container.setEnabled(value); }
    }

    /// <summary>
    /// Called while an arrow is held. Scaling by Time.deltaTime gives 35 units per second
    /// regardless of frame rate; at 60 fps, for example, each frame moves about 0.58 units.
    /// </summary>
    private void HandleArrowPressing(Vector2 dir)
    {
        shared.view.presenter.AlignArrow(dir * Time.deltaTime * 35);
    }

    /// <summary>
    /// A click moves by the raw direction, one unit along a single axis.
    /// </summary>
    private void HandleArrowClick(Vector2 dir)
    {
        shared.view.presenter.AlignArrow(dir);
    }

    void DragDuringCompareAlign(Vector2 val)
    {
        OnDragDuringCompareAlign?.Invoke(val);
    }

    void Reset_clickCallback()
    {
        OnReset?.Invoke();
    }

    void Done_clickCallback()
    {
        OnDone?.Invoke();
    }

    void ZoomInClick()
    {
        sheetView.ZoomIn();
    }

    void ZoomOutClick()
    {
        sheetView.ZoomOut();
    }

    void ZoomFitClick()
    {
        sheetView.Fit();
    }
}
