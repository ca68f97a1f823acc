/*
 * Reads SteamVR controller input by tracked-device index and turns it into camera movement, snap
 * turns, fly-mode and GUI toggles, pad queries for the base input class, and a right-controller
 * laser handled by VRLazer. Awake caches the camera component and the right controller transform.
 * Start activates the controller manager and this component only when SteamVR is forced,
 * subscribes both tracked objects to index changes, and builds the VRLazer with trigger callbacks
 * bound to the right controller. Indices start at -1, and Update and the public queries check them
 * before reading input.
 */
using System;
using UnityEngine;
using aux;
using MotionInput.RayCast;

public class ViveControllersInput : BaseVRControllersInput {

    private AdvancedCamera advancedCamera;
    [SerializeField]
    private SteamVR_ControllerManager manager;
    [SerializeField]
    private LineRenderer lineRenderer;
    [SerializeField]
    ViveLazerEndpoint reticleCanvasPrefab;

    [SerializeField]
    private RaycasterBase _UIRaycaster;
    [SerializeField]
    private RaycasterBase _laserBlockRaycast;

    /// <summary>
    /// SteamVR device indices of the two controllers; -1 means not yet known, and IndexValid also
    /// rejects values at or above DevicesCount.
    /// </summary>
    private int leftIndx = -1, rightIndx = -1;

    private Transform raycastControllerTransform;
    private VRLazer lazerClick;

    void Awake() {
        advancedCamera = GetComponent<AdvancedCamera>();
        raycastControllerTransform = this.manager.right.transform;
    }
    
    /// <summary>
    /// Because the prefab check comes before the SteamVR check, the reticle prefab must be assigned
    /// even when SteamVR is not forced. Disabling the component at the end keeps Update and
    /// LateUpdate from running while lazerClick is still null.
    /// </summary>
    void Start() {
        manager.gameObject.SetActive(VRManager.SteamVRForced);
        if (reticleCanvasPrefab == null) throw new Exception("vive reticle prefab is not set");
        if (VRManager.SteamVRForced) {
            RefreshControllersIndexes();
            manager.left.gameObject.GetComponent<SteamVR_TrackedObject>().OnIndexChange += RefreshControllersIndexes;
            manager.right.gameObject.GetComponent<SteamVR_TrackedObject>().OnIndexChange += RefreshControllersIndexes;
            ViveLazerEndpoint viveLazerEndpoint = Instantiate(reticleCanvasPrefab);
            // The lambdas read the rightIndx field each time they are called, so the laser follows
            // the right controller after index changes without being rebuilt.
            lazerClick = new VRLazer(viveLazerEndpoint, lineRenderer, this.raycastControllerTransform, () => TriggerDown(rightIndx), () => TriggerPressed(rightIndx),
                _UIRaycaster, _laserBlockRaycast);
        }
        enabled = VRManager.SteamVRForced;
    }
    
    /// <summary>
    /// Requires both controllers, not just the right one, to have valid indices.
    /// </summary>
    public bool IsRaycastControllerPresent() {
        return IndexValid(leftIndx) && IndexValid(rightIndx);
    }

    public override void ToggleRaycast(bool enabled) {
        if(lazerClick != null) lazerClick.ToggleRaycast(enabled);
    }

    public UnityEngine.Ray GetRayFromController() {
        if (lazerClick != null) return lazerClick.GetRayFromController();
        return new Ray();
    }
    
    /// <summary>
    /// Runs whenever either tracked object reports an index change. It asks VRManager to refresh
    /// the raycast mode only when the both-valid state flips. For example, left going from -1 to 2
    /// while right stays at 3 turns false into true and causes one refresh.
    /// </summary>
    private void RefreshControllersIndexes() {
        bool bothControllersActiveWholeOut = IndexValid(leftIndx) && IndexValid(rightIndx);
        SteamVR_TrackedObject left = manager.left.gameObject.GetComponent<SteamVR_TrackedObject>();
        SteamVR_TrackedObject right = manager.right.gameObject.GetComponent<SteamVR_TrackedObject>();
        leftIndx = (int)left.index;
        rightIndx = (int)right.index;
        Debug.LogWarning("left: " + leftIndx);
        Debug.LogWarning("right: " + rightIndx);
        bool bothControllersActiveWholeIn = IndexValid(leftIndx) && IndexValid(rightIndx);
        if(bothControllersActiveWholeOut != bothControllersActiveWholeIn) {
            VRManager.Instance.RefreshRaycastMode();
        }
    }
    
    public override bool BothControllersIsActive() {
        return IndexValid(leftIndx) && IndexValid(rightIndx);
    }

    /// <summary>
    /// Left controller: the menu button toggles fly mode, a held pad moves along its dominant axis,
    /// and a held trigger requests fast movement. Movement is scaled by 1.8 outside fly mode and by
    /// 1 in it; for example, pad (0.1, -0.5) outside fly mode injects (0, -0.9). Only the
    /// horizontal axis has a 0.2 dead zone; the vertical axis just has to dominate.
    /// </summary>
    void Update() {
        if (!BothControllersIsActive()) return;
        if(MenuDown(leftIndx)) FeaturesHlp.Instance.FlyMode = !FeaturesHlp.Instance.FlyMode;
        if (PadPressed(leftIndx)) {
            Vector2 pad = PadValue(leftIndx);
            float vert = pad.y, hor = pad.x;
            float horMultiplyer = FeaturesHlp.Instance.FlyMode ? 1f : 1.8f;
            if (Mathf.Abs(vert) > Mathf.Abs(hor)) {
                advancedCamera.InjectMovementAxis(new Vector2(0, horMultiplyer * vert));
            } else if (Mathf.Abs(hor) > 0.2f) {
                advancedCamera.InjectMovementAxis(new Vector2(horMultiplyer * hor, 0));
            }
        }
        if(TriggerPressed(leftIndx)) advancedCamera.SetFastMove();
        
        //right controller
        if(MenuDown(rightIndx)) VRGUI.Instance.ToggleGui();
        
        // On press-down, a mainly sideways right-pad touch beyond 0.35 snaps the camera 40 degrees
        // about world up toward the pressed side, keeping its position. Holding a mainly vertical
        // touch beyond 0.2 sends up or down, and releasing the pad sends a pad-up event.
        if (UseRightPadForNavigation) {
            if (PadDown(rightIndx)) {
                Vector2 pad = PadValue(rightIndx);
                float vert = pad.y, hor = pad.x;
                if (Mathf.Abs(hor) > Mathf.Abs(vert) && Mathf.Abs(hor) > 0.35f) {
                    Transform cam = UnityHelpers.Camera3d.transform;
                    Quaternion rot = Quaternion.AngleAxis(Mathf.Sign(hor) * 40f, Vector3.up);
                    UnityHelpers.SetCameraTransformation(cam.position, rot * cam.forward, Vector3.up, false);
                }
            }
            if (PadPressed(rightIndx)) {
                Vector2 pad = PadValue(rightIndx);
                float vert = pad.y, hor = pad.x;
                if (Mathf.Abs(hor) < Mathf.Abs(vert) && Mathf.Abs(vert) > 0.2f) {
                    if (vert > 0)
                        advancedCamera.InjectViveControllerUp();
                    else
                        advancedCamera.InjectViveControllerDown();
                }
            }
            if (PadUp(rightIndx)) {
                advancedCamera.InjectViveControllerPadUp();
            }
        }
        
        // The laser runs last and only when both controllers are valid, because its trigger
        // callbacks read the right controller.
        lazerClick.Update();
    }
    
    void LateUpdate() {
        lazerClick.LateUpdate();
    }

    /// <summary>
    /// Axis1 is the trigger and Axis0 is the touchpad; GetPress is true while held, while
    /// GetPressDown and GetPressUp are true only on the frame the state changes.
    /// </summary>
    private bool TriggerPressed(int indx) {
        return SteamVR_Controller.Input(indx).GetPress(Valve.VR.EVRButtonId.k_EButton_Axis1);
    }

    private bool TriggerDown(int indx) {
        return SteamVR_Controller.Input(indx).GetPressDown(Valve.VR.EVRButtonId.k_EButton_Axis1);
    }

    private bool MenuDown(int indx) {
        return SteamVR_Controller.Input(indx).GetPressDown(Valve.VR.EVRButtonId.k_EButton_ApplicationMenu);
    }

    /// <summary>
    /// Unlike IndexValid, this check requires the right index to be above 0.
    /// </summary>
    public bool CheckRightDown() {
        return rightIndx > 0 && rightIndx < SteamVR_Controller.DevicesCount && MenuDown(rightIndx);
    }

    private bool PadPressed(int indx) {
        return SteamVR_Controller.Input(indx).GetPress(Valve.VR.EVRButtonId.k_EButton_Axis0);
    }

    private bool PadUp(int indx) {
        return SteamVR_Controller.Input(indx).GetPressUp(Valve.VR.EVRButtonId.k_EButton_Axis0);
    }

    private Vector2 PadValue(int indx) {
        return SteamVR_Controller.Input(indx).GetAxis(Valve.VR.EVRButtonId.k_EButton_Axis0);
    }

    private bool PadDown(int indx) {
        return SteamVR_Controller.Input(indx).GetPressDown(Valve.VR.EVRButtonId.k_EButton_Axis0);
    }
    
    public override bool RightPadTop_IsDown() {
        if(RightPadActionVertical(PadDown, out bool topPart)) {
            return topPart;
        }
        return false;
    }

    public override bool RightPadBottom_IsDown() {
        return RightPadActionVertical(PadDown, out bool topPart) && !topPart;
    }

    public override bool RightPadTop_Pressed() {
        if(RightPadActionVertical(PadPressed, out bool topPart)) {
            return topPart;
        }
        return false;
    }

    public override bool RightPadBottom_Pressed() {
        return RightPadActionVertical(PadPressed, out bool topPart) && !topPart;
    }

    public override bool RightControllerDpadDownRight() {
        if (RightPadActionHorizontal(PadDown, out bool rightPart))
        {
            return rightPart;
        }
        return false;
    }

    public override bool RightControllerDpadDownLeft()
    {
        return RightPadActionHorizontal(PadDown, out bool rightPart) && !rightPart;
    }

    /// <summary>
    /// Returns the raw vertical pad value while the right pad is held, and 0 when it is not held or
    /// the index is invalid; no dead zone is applied.
    /// </summary>
    public override float GetRightControllerVertical() {
        int indx = rightIndx;
        if(!IndexValid(indx)) return 0f;
        if (PadPressed(indx)) {
            Vector2 pad = PadValue(indx);
            return pad.y;
        }
        return 0f;
    }

    /// <summary>
    /// Shared by the pad-top and pad-bottom queries. Returns true only when the right index is
    /// valid, the given pad action fires and the touch is mainly vertical beyond 0.2, with topPart
    /// reporting which half. For example, (0.1, -0.6) returns true with topPart false, so only the
    /// bottom queries fire. When the result is false, topPart stays true, so callers must check the
    /// result first.
    /// </summary>
    private bool RightPadActionVertical(Func<int, bool> padPressAct, out bool topPart) {
        topPart = true;
        int indx = rightIndx;
        if (!IndexValid(indx)) return false;
        if (padPressAct(indx)) {
            Vector2 pad = PadValue(indx);
            float vert = pad.y, hor = pad.x;
            if (Mathf.Abs(vert) > Mathf.Abs(hor) && Mathf.Abs(vert) > 0.2f) {
                topPart = vert > 0;
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Horizontal counterpart: for example, (0.5, 0.1) returns true with rightPart true. A touch
    /// with equal absolute axes counts as neither vertical nor horizontal.
    /// </summary>
    private bool RightPadActionHorizontal(Func<int, bool> padPressAct, out bool rightPart)
    {
        rightPart = true;
        int indx = rightIndx;
        if (!IndexValid(indx)) return false;
        if (padPressAct(indx))
        {
            Vector2 pad = PadValue(indx);
            float vert = pad.y, hor = pad.x;
            if (Mathf.Abs(hor) > Mathf.Abs(vert) && Mathf.Abs(hor) > 0.2f)
            {
                rightPart = hor > 0;
                return true;
            }
        }
        return false;
    }
    
    public override bool RightPadUp() {
        int indx = rightIndx;
        if (!IndexValid(indx)) return false;
        return PadUp(indx);
    }

    /// <summary>
    /// The clash toggle is the left grip's press-down, and it is false while the left index is
    /// invalid.
    /// </summary>
    public override bool ClashTogglerDown() {
        return LeftGripDown();
    }

    public bool LeftGripDown() {
        if (!IndexValid(leftIndx)) return false;
        return GripDown(leftIndx);
    }

    private bool GripDown(int indx) {
        return SteamVR_Controller.Input(indx).GetPressDown(Valve.VR.EVRButtonId.k_EButton_Grip);
    }

    private bool IndexValid(int indx) {
        if (indx < 0 || indx >= SteamVR_Controller.DevicesCount) return false;
        return true;
    }
}
