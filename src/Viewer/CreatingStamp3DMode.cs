/*
 * Handles placing a new stamp in the 3D scene. The constructor refreshes the positioning bubble
 * from the stamp's ABR value and colour and hides it. It then hooks the mode UI's update and
 * cancel button, and shows the UI with scene collision mode on. Press and DragStart project the
 * pointer into the scene and reveal the bubble, and Drag keeps moving it. Click and FinishDrag
 * raise OnCreate with the bubble position, but only once a press or drag start has revealed it.
 * OnCancel fires from the cancel button or, when finishWhenCtrlUp is set, when no Control key is
 * held; Close undoes the hooks and hides the bubble.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using aux;
using iGUI;
using ui.common;

public class CreatingStamp3DMode : EmptyGestureHandler, IStampMode3D
{
    public StampType addToRecent;

    IStamp3DCreateUI modeUI;
    SceneStampPositionningGO bubble;

    /// <summary>
    /// When true, Ui_Update cancels the mode on any UI update tick in which neither Control key is
    /// held.
    /// </summary>
    bool finishWhenCtrlUp;
    /// <summary>
    /// Set by SetBubbleVisible and never cleared here. TryFinish ignores clicks and drag ends until
    /// it is true, so no create event is raised for a bubble the user has not yet placed.
    /// </summary>
    bool bubbleObjectCreatedByUserInteraction;
    public event Action<MarkerComponent> OnCancel = delegate { };
    public event Action<Vector3> OnCreate = delegate { };
    public IStampDataForCreation stamp { get; set; }

    MarkerComponent selectOnCancel;

    /// <summary>
    /// The order matters: Init hides the bubble before the handlers are attached and the UI is
    /// shown, so the bubble appears only after user input.
    /// </summary>
    public CreatingStamp3DMode(IStamp3DCreateUI modeUI, SceneStampPositionningGO bubble, IStampDataForCreation stamp, StampType addToRecent, bool finishWhenCtrlUp, MarkerComponent selectOnCancel)
    {
        this.modeUI = modeUI;
        this.stamp = stamp;
        this.addToRecent = addToRecent;
        this.finishWhenCtrlUp = finishWhenCtrlUp;
        this.selectOnCancel = selectOnCancel;
        this.bubble = bubble;
        Init();
        SubscribeOnEnter();
        ToggleState(true);
    }

    void Init()
    {
        bubble.Refresh(stamp.ABR, ColorsDef.ConvertToColor(stamp.colorEnum));
        bubble.SetVisible(false);
    }

    public void Close()
    {
        Unsubscribe();
        ToggleState(false);
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        bubble.SetVisible(false);
    }

    public void HideBubble()
    {
        bubble.SetVisible(false);
    }

    private void ToggleState(bool state)
    {
        modeUI.ToggleVisible(state);
        SceneSheet.Instance.ToggleCollisionMode(state);
    }

    /// <summary>
    /// Nothing here stops OnCancel from firing again on later ticks, until Close unsubscribes this
    /// handler.
    /// </summary>
    private void Ui_Update()
    {
        if (finishWhenCtrlUp)
        {
            var isStillPressing = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!isStillPressing)
            {
                OnCancel(selectOnCancel);
            }
        };
    }

    #region gestures

    #region modifiers

    public bool IsListVisible { get { return true; } }
    public bool IsFiltersVisible { get { return false; } }

    public bool IsSceneClickHandler { get { return false; } }

    public bool IsSceneBlockClick { get { return true; } }

    public void HandleClick(MarkerComponent issue)
    {
    }

    #endregion

    #region actions

    void SubscribeOnEnter()
    {
        // Unsubscribing first means a repeated call cannot register the update and click handlers
        // twice, because removing a handler that is not attached does nothing.
        Unsubscribe();
        modeUI.Update += Ui_Update;
        modeUI.cancel.onClick.AddListener(CloseClick);
    }

    void Unsubscribe()
    {
        modeUI.Update -= Ui_Update;
        modeUI.cancel.onClick.RemoveListener(CloseClick);
    }

    void CloseClick()
    {
        OnCancel(selectOnCancel);
    }

    void SetBubbleVisible()
    {
        bubbleObjectCreatedByUserInteraction = true;
        bubble.SetVisible(true);
    }

    /// <summary>
    /// Both click and drag end finish here, so a press followed by a click, or a drag followed by
    /// its end, raises OnCreate with wherever the bubble last moved to.
    /// </summary>
    void TryFinish()
    {
        if (bubbleObjectCreatedByUserInteraction)
            if (OnCreate != null)
                OnCreate(bubble.Position);
    }

    public override bool Press(Vector2 mouse)
    {
        PositionIssueBubbleByScreenPos(mouse, 10f);

        SetBubbleVisible();

        return true;
    }

    public override bool Click(Vector2 mouse)
    {
        TryFinish();

        return true;
    }

    public override bool Hover(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eCIRCLE);
        return true;
    }

    public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        PositionIssueBubbleByScreenPos(mouseFrom + delta, 10f);

        SetBubbleVisible();

        return true;
    }

    /// <summary>
    /// On touch input the finger offset is added only while dragging, not in DragStart, so the
    /// bubble shifts away from the finger once the drag is under way.
    /// </summary>
    public override void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (InputHelper.IsCurrentFingerTouch)
        {
            mouseFrom += InputHelper.fingerOffsetV2;
        }
        PositionIssueBubbleByScreenPos(mouseFrom + delta, 10f);
    }

    public override void FinishDrag()
    {
        TryFinish();
    }

    /// <summary>
    /// The screen position is first mapped through Adopt into camera coordinates. A ray from the 3D
    /// camera then gives the position, and distIfNoCollision is passed along as the fallback. Each
    /// move also turns the bubble toward the camera and calls DisableScreenshot.
    /// </summary>
    void PositionIssueBubbleByScreenPos(Vector2 screenPos, float distIfNoCollision)
    {
        var pos = MarkersHelper.GetIssuePositionByRay(
            UnityHelpers.Camera3d.ScreenPointToRay(Adopt(screenPos)), distIfNoCollision);
        bubble.SetPosition(pos);
        bubble.RotateOnCamera();
        DisableScreenshot.Call();
    }

    /// <summary>
    /// A Vector2 argument converts implicitly to this Vector3 with z set to 0.
    /// </summary>
    Vector3 Adopt(Vector3 uiPos)
    {
        return UnityHelpers.AdoptUIToCamera(uiPos);
    }

    #endregion 

    #endregion

    #region IStampMode

    public bool IsNavigationAllowed { get { return false; } }

    public bool IsGestureSystemActive { get { return true; } }

    public bool UIShouldBeVisible { get { return true; } }

    #endregion

    /// <summary>
    /// All input data is consumed while this mode is active, so no other consumer receives it.
    /// </summary>
    public void Consume(input2.IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    public void Fill(input2.Input2Log log)
    {
    }
}
