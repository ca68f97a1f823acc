/*
 * Each frame, this decides which camera navigation sub-mode the current mouse, keyboard and
 * gamepad input selects, using the navigation style from settings. It publishes the result through
 * static properties and change events. LateUpdate recomputes the sub-mode first and then the
 * navigation flag, which reads it; OnDisable recomputes both with gamepad input treated as absent.
 * Every sub-mode change raises an event that this component handles itself in
 * SynchronizeSubNavigation. That method toggles UI input blocking and pushes the sub-mode to
 * AdvancedCamera, with pivot and mouse-offset adjustments that depend on the style. Screen changes
 * enable the component only on 3D scene screens, and in Revit style a selection change moves the
 * navigation pivot.
 */
using UnityEngine;

public sealed class NavigationManager : MonoBehaviour
{
    /// <summary>
    /// True only when no visible markup editor covers the view and the current screen is one of the
    /// scene, ruler, section cut or track recorder screens. On the stamps screen, StampsMode3D also
    /// decides.
    /// </summary>
    public static bool IsThisNavigationCompatibleState
    {
        get
        {
            if (aux.LSingleton<MarkupEditor>.Instance != null && aux.LSingleton<MarkupEditor>.Instance.Visible)
            {
                return false;
            }

            var featuresController = aux.Singleton<application.logic.FeaturesController>.Instance;
            // Without a FeaturesController the splash screen is assumed, which falls to the
            // default case and gives false.
            var screen = featuresController != null ? featuresController.CurrentState : application.logic.ScreensEnum.SPLASH_SCREEN;
            switch (screen)
            {
                case application.logic.ScreensEnum.SCENE_SCREEN:
                case application.logic.ScreensEnum.RULER_SCREEN:
                case application.logic.ScreensEnum.SECTION_CUT:
                case application.logic.ScreensEnum.TRACK_RECORDER_SCREEN:
                    return true;

                case application.logic.ScreensEnum.STAMPS_3D_SCREEN:
                    return !aux.LSingleton<StampsMode3D>.Instance.BlocksNavigation();

                default:
                    return false;
            }
        }
    }

    private static bool _isThisNavigationMode;
    /// <summary>
    /// True when the screen is compatible and a sub-mode other than None is active. The setter
    /// raises the event only on a real change, so handlers run once per transition.
    /// </summary>
    public static bool IsThisNavigationMode
    {
        get
        {
            return _isThisNavigationMode;
        }
        private set
        {
            if (_isThisNavigationMode != value)
            {
                _isThisNavigationMode = value;
                if (OnIsThisNavigationModeWasChanged != null) OnIsThisNavigationModeWasChanged();
            }
        }
    }
    public static event System.Action OnIsThisNavigationModeWasChanged;

    private static AdvancedCamera.SceneNavigationSubModeEnum _sceneNavigationMode;
    /// <summary>
    /// The setter fires on every real change, and this component's own handler is subscribed.
    /// Assigning a new value therefore reconfigures the camera synchronously, before the assignment
    /// returns.
    /// </summary>
    public static AdvancedCamera.SceneNavigationSubModeEnum SceneNavigationMode
    {
        get
        {
            return _sceneNavigationMode;
        }
        private set
        {
            if (_sceneNavigationMode != value)
            {
                _sceneNavigationMode = value;
                if (OnSceneNavigationModeWasChanged != null) OnSceneNavigationModeWasChanged();
            }
        }
    }
    public static event System.Action OnSceneNavigationModeWasChanged;

    public static NavigationManager Initialize()
    {
        return aux.Singleton<NavigationManager>.Instance;
    }

    private void Awake()
    {
        // Screen changes switch enabled, and that in turn decides whether LateUpdate runs and when
        // OnDisable resets the state.
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += ScreenWasChangedHandler;
        // Subscribing to its own static event routes every sub-mode change, whether from
        // LateUpdate, OnDisable or SynchronizeSubNavigation, through SynchronizeSubNavigation.
        OnSceneNavigationModeWasChanged += SceneNavigationModeWasChangedHandler;
    }

    private void Start()
    {
        ObjectHighlighter.Instance.HighlightingChanged += HighlightingChanged;
    }

    private void SceneNavigationModeWasChangedHandler()
    {
        var isAnyNavigationMode = SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;
        // UIHelper ignores input while any sub-mode is active, and accepts it again once the
        // sub-mode returns to None.
        UIHelper.IgnoreInput = isAnyNavigationMode;

        SynchronizeSubNavigation(isAnyNavigationMode);
    }

    /// <summary>
    /// Only highlight changes that are not async clash highlights move the pivot, and only in Revit
    /// style with a loaded scene and a selection that has a center. Each failed guard returns
    /// silently.
    /// </summary>
    private void HighlightingChanged(bool dueToClahesAsyncHighlight)
    {
        if (dueToClahesAsyncHighlight)
        {
            return;
        }

        if (SettingsService.Instance == null || SettingsService.Instance.CurrentSettings.NavigationMode != settings.NavigationModeEnum.Revit)
        {
            return;
        }

        if (Scene.vimRoot == null)
        {
            return;
        }

        Vector3 center;
        if (!ObjectHighlighter.Instance.GetCenterOfSelectedObjects(out center))
        {
            return;
        }

        Scene.vimRoot.navigatePivot = center;
        Scene.vimRoot.navigatePivot_trayStartAnimate();
    }

    private void ScreenWasChangedHandler(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
    {
        switch(to)
        {
            case application.logic.ScreensEnum.SCENE_SCREEN:
            case application.logic.ScreensEnum.RULER_SCREEN:
            case application.logic.ScreensEnum.SECTION_CUT:
            case application.logic.ScreensEnum.TRACK_RECORDER_SCREEN:
            case application.logic.ScreensEnum.STAMPS_3D_SCREEN:
                enabled = true;
                break;

            default:
                enabled = false;
                break;
        }
    }

    /// <summary>
    /// Holds the screen mouse position at the moment a Hybrid rotate began. On release it is
    /// compared with the current position to tell a click from a drag.
    /// </summary>
    private Vector3 hybridStartRotateMousePos = Vector3.zero;

    private void LateUpdate()
    {
        if (Scene.vimRoot == null)
        {
            return;
        }

        float gpRightAnalogMouseX = GamepadRightAnalog.GetXAxis(true);
        float gpRightAnalogMouseY = GamepadRightAnalog.GetYAxis(true);

        float gpLeftAnalogHorizontal = InputSystem.Instance.InputGetAxisHorizontalGamepad();
        float gpLeftAnalogVertical = InputSystem.Instance.InputGetAxisVerticalGamepad();

        // The left stick uses a dead zone of 0.1 and the right stick 0.001. A-button releases
        // (GetButtonUp) also count, so the release frame is still treated as gamepad use.
        var isGamepadUsed =
            Mathf.Abs(gpLeftAnalogHorizontal) > 0.1f ||
            Mathf.Abs(gpLeftAnalogVertical) > 0.1f ||
            Mathf.Abs(gpRightAnalogMouseY) > 0.001f || Mathf.Abs(gpRightAnalogMouseX) > 0.001f ||
            Input.GetButton("Xbox_A") || Input.GetButtonUp("Xbox_A") ||
            Input.GetButton("PS_A") || Input.GetButtonUp("PS_A");

        // The sub-mode must be set first because DetermineIsThisNavigationMode reads it. This
        // setter may also run SynchronizeSubNavigation before the next line executes.
        SceneNavigationMode = DetermineSubNavigationMode(isGamepadUsed);
        IsThisNavigationMode = DetermineIsThisNavigationMode(isGamepadUsed);
    }

    private void OnDisable()
    {
        // For example, after the screen switches to a non-scene screen, both values are recomputed
        // here and collapse to None and false, which also clears UIHelper.IgnoreInput.
        SceneNavigationMode = DetermineSubNavigationMode(false);
        IsThisNavigationMode = DetermineIsThisNavigationMode(false);
    }

    /// <summary>
    /// Runs on every sub-mode change. inNavigationMode tells whether the new sub-mode is non-None.
    /// The method ends by copying SceneNavigationMode into AdvancedCamera.navigateSubMode; if
    /// either service is missing, nothing is pushed.
    /// </summary>
    private void SynchronizeSubNavigation(bool inNavigationMode)
    {
        if (SettingsService.Instance == null || AdvancedCamera.Instance == null)
        {
            return;
        }

        var navigationMode = SettingsService.Instance.CurrentSettings.NavigationMode;

        if (inNavigationMode)
        {
            if (navigationMode != settings.NavigationModeEnum.Revit)
            {
                // SketchUp recomputes its pivot whenever a rotate starts.
                if (navigationMode == settings.NavigationModeEnum.SketchUp && SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
                {
                    AdvancedCamera.UpdateSketchUpPivot();
                }
                else if (navigationMode == settings.NavigationModeEnum.Hybrid && SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
                {
                    hybridStartRotateMousePos = aux.UnityHelpers.screenMousePosition;
                }
                else if (navigationMode == settings.NavigationModeEnum.Naviswork)
                {
                    // If the camera held no sub-mode, a new drag starts with the mouse offset
                    // cleared. Otherwise the camera's sub-mode is written back, so a Ctrl press
                    // during a fly drag reverts to NavisFly until input returns to None. If the
                    // value differs, the assignment re-enters this handler through the event.
                    if (AdvancedCamera.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.None)
                    {
                        AdvancedCamera.Instance.normalizedMouseOffset = Vector2.zero;
                    }
                    else
                    {
                        SceneNavigationMode = AdvancedCamera.Instance.navigateSubMode;
                    }
                }
            }
        }
        else
        {
            // The camera still holds the sub-mode being left, because the copy at the end has not
            // run yet. A Hybrid rotate whose mouse moved less than 3 units counts as a click and
            // sets the pivot. For example, moving from (100,100) to (101,102) gives a distance of
            // about 2.24.
            if (navigationMode == settings.NavigationModeEnum.Hybrid && AdvancedCamera.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
            {
                var distance = (aux.UnityHelpers.screenMousePosition - hybridStartRotateMousePos).magnitude;
                if (distance < 3.0f)
                {
                    AdvancedCamera.UpdateHybridPivot();
                }
            }
            else if (navigationMode == settings.NavigationModeEnum.Naviswork)
            {
                // Naviswork also clears the mouse offset on release.
                AdvancedCamera.Instance.normalizedMouseOffset = Vector2.zero;
            }
        }

        AdvancedCamera.Instance.navigateSubMode = SceneNavigationMode;
    }

    /// <summary>
    /// isGamepadUsed is not consulted. The result follows the current SceneNavigationMode, so this
    /// must run after the sub-mode is updated.
    /// </summary>
    private bool DetermineIsThisNavigationMode(bool isGamepadUsed)
    {
        if (IsThisNavigationCompatibleState == false)
        {
            return false;
        }

        return SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None ;
    }

    /// <summary>
    /// Rules are checked in order and the first match wins. The guards give None for an
    /// incompatible screen, missing settings, navigation switched off, a text field focused within
    /// the last two frames, or no loaded scene.
    /// </summary>
    private AdvancedCamera.SceneNavigationSubModeEnum DetermineSubNavigationMode(bool isGamepadUsed)
    {
        if (IsThisNavigationCompatibleState == false)
        {
            return AdvancedCamera.SceneNavigationSubModeEnum.None;
        }

        if (SettingsService.Instance == null)
        {
            return AdvancedCamera.SceneNavigationSubModeEnum.None;
        }

        if (SettingsService.Instance.CurrentSettings.NavigationEnable == false)
        {
            return AdvancedCamera.SceneNavigationSubModeEnum.None;
        }

        if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames == true)
        {
            return AdvancedCamera.SceneNavigationSubModeEnum.None;
        }

        if (Scene.vimRoot == null)
        {
            return AdvancedCamera.SceneNavigationSubModeEnum.None;
        }

        // UI focus or hover only prevents navigation from starting. Once a sub-mode is active,
        // hovering UI does not end it, and gamepad input can start navigation even over UI.
        if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.None && UIHelper.IsAnyElementFocusedOrHovered && !isGamepadUsed)
        {
            return AdvancedCamera.SceneNavigationSubModeEnum.None;
        }

        // Game navigation takes precedence over the NavigationMode style. Middle mouse pans and
        // everything listed below flies.
        if (SettingsService.Instance.CurrentSettings.IsGameNavigation)
        {
            if (Mouse2)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Pan;
            }

            var inputSetting = AdvancedCamera.Instance.inputSettings;
            // && binds tighter than ||, so each fly key counts unless Shift and Control are both
            // held. Shift without Control also enters Game.
            if (Mouse1 || AnyMoveButton || Input.GetButton("Jump") || Input.GetButtonUp("Jump") || Input.GetKey(KeyCode.V)
                || Input.GetKey(inputSetting.flyDownKey) && (!InputHelper.IsAnyShiftPressed || !InputHelper.IsAnyControlPressed)
                || Input.GetKey(inputSetting.flyUpKey) && (!InputHelper.IsAnyShiftPressed || !InputHelper.IsAnyControlPressed)
                || AnyLookButton(inputSetting)
                || InputHelper.IsAnyShiftPressed && !InputHelper.IsAnyControlPressed
                || isGamepadUsed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
        }
        else if (SettingsService.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Revit)
        {
            // Order matters in Revit style. Right mouse with a move key and Shift gives Game
            // before the Shift-rotate rule can claim it. Right mouse with Shift gives Rotate,
            // middle mouse alone gives Pan, middle mouse with Ctrl gives Pivot, and right mouse
            // alone gives Game.
            if (Mouse1 && AnyMoveButton && InputHelper.IsAnyShiftPressed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
            else if (Mouse2 && !InputHelper.IsAnyShiftPressed && !InputHelper.IsAnyControlPressed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Pan;
            }
            else if ((Mouse1 || Mouse2) && InputHelper.IsAnyShiftPressed && !InputHelper.IsAnyControlPressed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
            }
            else if ((Mouse1 || Mouse2) && !InputHelper.IsAnyShiftPressed && InputHelper.IsAnyControlPressed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Pivot;
            }
            else if (Mouse1 || AnyMoveButton || isGamepadUsed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
        }
        else if (SettingsService.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.SketchUp)
        {
            // In SketchUp style, middle mouse rotates and Shift with middle mouse pans. Otherwise
            // right mouse, a move key or the gamepad flies.
            if (Mouse2 && !InputHelper.IsAnyShiftPressed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
            }
            else if (Mouse2 && InputHelper.IsAnyShiftPressed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Pan;
            }
            else if (Mouse1 || AnyMoveButton || isGamepadUsed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
        }
        else if (SettingsService.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Hybrid)
        {
            // In Hybrid style, right mouse with a move key gives Game, right mouse alone gives
            // Rotate, and middle mouse gives Pan. The last branch is reached only without right
            // mouse, so there only move keys or the gamepad give Game.
            if (Mouse1 && AnyMoveButton)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
            else if (Mouse1)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
            }
            else if (Mouse2)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Pan;
            }
            else if (Mouse1 || AnyMoveButton || isGamepadUsed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
        }
        else if (SettingsService.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Naviswork)
        {
            // In Naviswork style, left mouse flies, and left mouse with Ctrl or middle mouse
            // moves. Mouse0 is read only in this branch.
            if (Mouse0)
            {
                if (InputHelper.IsAnyControlPressed)
                {
                    return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
                }

                return AdvancedCamera.SceneNavigationSubModeEnum.NavisFly;
            }
            else if (Mouse2)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
            }
            else if (Mouse1 || AnyMoveButton || isGamepadUsed)
            {
                return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
        }

        // When no input matches in any style, the result is None, which ends navigation.
        return AdvancedCamera.SceneNavigationSubModeEnum.None;
    }

    /// <summary>
    /// Reports the held state of four axis buttons defined in Unity's Input Manager.
    /// </summary>
    private bool AnyMoveButton
    {
        get
        {
            return Input.GetButton("Up") || Input.GetButton("Down") || Input.GetButton("Along") || Input.GetButton("Horizontal");
        }
    }

    /// <summary>
    /// The look keys come from the camera's input settings rather than fixed key codes.
    /// </summary>
    private bool AnyLookButton(AdvancedCamera.InputSettings inputSettings)
    {
        return Input.GetKey(inputSettings.lookLeft) || Input.GetKey(inputSettings.lookRight) || Input.GetKey(inputSettings.lookUp) || Input.GetKey(inputSettings.lookDown);
    }

    /// <summary>
    /// Mouse0, Mouse1 and Mouse2 are Unity's left, right and middle buttons, read as held.
    /// </summary>
    private bool Mouse0
    {
        get
        {
            return Input.GetKey(KeyCode.Mouse0);
        }
    }

    private bool Mouse1
    {
        get
        {
            return Input.GetKey(KeyCode.Mouse1);
        }
    }

    private bool Mouse2
    {
        get
        {
            return Input.GetKey(KeyCode.Mouse2);
        }
    }
}
