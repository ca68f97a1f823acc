/*
 * Moves a viewer camera rig from many input sources and computes framed views of the open scene.
 * Input handlers only record per-frame deltas and flags: movement axes, wheel dolly offset, the
 * last mouse or SpaceWare message, fly up/down and fast movement. Update consumes them once per
 * frame through UpdateGameMode, which moves through a character controller or motor, or
 * UpdateNonGameMode, which mostly writes the transform directly, and then clears them. The
 * view-preset methods derive a target from the scene bounding box or the section box and either
 * place the rig at once or animate it with the FlyCamera coroutine. FixedUpdate runs a sphere
 * overlap test whose result caps the speed factor.
 */
#pragma warning disable 0162, 0665, 0659
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using UnityEngine.XR;
using Debug = UnityEngine.Debug;
using settings;
using UnityEngine;

/// <summary>
/// Start reads the CharacterMotorAdvanced's movement without a null check, so the attribute keeps
/// that component on the same object.
/// </summary>
[RequireComponent(typeof(CharacterMotorAdvanced))]
public class AdvancedCamera : MonoBehaviour
{
    /// <summary>
    /// Static accessor that hands back aux.Singleton&lt;AdvancedCamera&gt;.Instance; the class
    /// itself keeps no static reference to an instance.
    /// </summary>
    public static AdvancedCamera Instance { get { return aux.Singleton<AdvancedCamera>.Instance; } }
	/// <summary>
	/// Sub-modes that steer per-frame handling: Pan and Pivot act in UpdateNonGameMode, NavisFly
	/// and NavisMove in its Naviswork branch, Game makes IsGameNavigationCompatible true, and
	/// Rotate scales look input by 10 in InjectLookAxis.
	/// </summary>
	public enum SceneNavigationSubModeEnum
	{
		None,
		Pan,
		Rotate,
		Pivot,
		NavisFly,
		NavisMove,
		Game,
		YawPitchRoll,
	}

    // Main properties
    private SceneNavigationSubModeEnum _navigateSubMode;
    /// <summary>
    /// Plain stored value with no side effects; every update path reads it again each frame, so a
    /// change takes effect on the next Update.
    /// </summary>
    public SceneNavigationSubModeEnum navigateSubMode
    {
        get { return _navigateSubMode; }
        set
        {
            _navigateSubMode = value;
        }
    }

	/// <summary>
	/// Reads and writes the shared settings object rather than a field, so a mode switched by a
	/// SpaceWare button is stored in SettingsService.Instance.CurrentSettings.
	/// </summary>
	public settings.Navigation3dConnexionModeEnum navigateSpaceWareMode
	{
		get { return SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode; }
		set { SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = value; }
	}

	// Exposed properties
    public bool flyMode = true;

    /// <summary>
    /// When left unassigned, Start looks for a Camera among the children; the preset methods read
    /// its fieldOfView, aspect and farClipPlane.
    /// </summary>
    public Camera controlledCamera;

    /// <summary>
    /// While this input reports IsActive, the gamepad RT button no longer drives fastMovement.
    /// </summary>
    public OculusControllersInput oculusTouchInput;

    /// <summary>
    /// Filled from the children in Awake when empty, and each entry gets a back-reference to this
    /// component; look input is broadcast to every entry.
    /// </summary>
    public MouseLookAdvanced[] mouseLookAdvancedContainer;

    /// <summary>
    /// When true, FixedUpdate reports no sphere collisions, and in fly mode UpdateGameMode moves
    /// the object onto the ignore-collisions layer.
    /// </summary>
    public bool ignoreCollisions = false;

    /// <summary>
    /// If no layer has this name, Start uses the object's own layer in its place.
    /// </summary>
    public string ignoreCollisionsLayerName = "Ignore Collisions";

    // exposed vars
    public InputSettings inputSettings;

    /// <summary>
    /// Movement profile handed to the character motor on frames when fastMovement is set; the
    /// profile captured in Start is used otherwise.
    /// </summary>
    public CharacterMotorAdvanced.CharacterMotorMovement movementFast;

    public FlySpeeds flySpeedNormal;
    public FlySpeeds flySpeedFast;

    /// <summary>
    /// The raw speed factor is multiplied or divided by this on every frame the increment or
    /// decrement key is held. With 1.7, two frames give 1.7 × 1.7 = 2.89.
    /// </summary>
    public float constantSpeedIncrement = 1.7f;

    /// <summary>
    /// Bounds that UpdateGameMode applies to the raw speed factor each frame.
    /// </summary>
    public float minSpeedFactor = 0.001f;
    public float maxSpeedFactor = 1000;

    /// <summary>
    /// Bounds that ClampSpeed applies to every fly speed. For example, a maxForwardSpeed of 10 with
    /// factor 0.05 gives 0.5, which is raised to 1.
    /// </summary>
    public float minSpeed = 1f;
    public float maxSpeed = 500f;
    /// <summary>
    /// Raw speed factor; the ConstantSpeedFactor property wraps it and caps it while the sphere
    /// test reports a collision.
    /// </summary>
    private float _constantSpeedFactor = 1f;

    /// <summary>
    /// Three points that define a plane; with collisions enabled, UpdateGameMode pushes the rig
    /// back whenever it ends up on the side opposite the one recorded in Start.
    /// </summary>
    public CollisionPlanePoints collisionPlane;

    /// <summary>
    /// Settings for the sphere overlap test; FixedUpdate writes its isCollidesWithAny flag.
    /// </summary>
    public SuperSphereConfig superSphere;

    /// <summary>
    /// Starts as an empty lambda, so it can be invoked without a null check. It is raised after the
    /// fly, pan, Navis, wheel and SpaceWare position changes, but not by Move or by the walking
    /// motor.
    /// </summary>
    public Action<Vector3> OnPositionChanged = (Vector3 v) => { };

    // privates
    private CharacterController _characterController1;
    /// <summary>
    /// UpdateGameMode and Move drive this controller when SceneBuilder.Instance exists, and the
    /// CharacterController otherwise.
    /// </summary>
    private KinematicController _characterController2;
    private CharacterMotorAdvanced _characterMotor;
    private Transform _transform;
    private Transform _cameraTransform;
    /// <summary>
    /// The motor's movement profile captured in Start, used whenever fast movement is off.
    /// </summary>
    private CharacterMotorAdvanced.CharacterMotorMovement _normalMovement;

    /// <summary>
    /// Touch, axis and wheel deltas add up over all injections in a frame and are zeroed at the end
    /// of Update.
    /// </summary>
    private Vector3 touchDeltaAxis = Vector3.zero;
    private Vector3 deltaAxis = Vector3.zero;
    private Vector3 deltaWheel = Vector3.zero;

    /// <summary>
    /// Unlike the per-frame deltas, this offset is not cleared in Update; it keeps growing while
    /// NavisFly or NavisMove receives mouse moves, so speed tracks the total drag.
    /// </summary>
    [NonSerialized]
    public Vector2 normalizedMouseOffset = Vector2.zero;


    /// <summary>
    /// The plane built in Start and the side of it the rig started on.
    /// </summary>
    private Plane _collisionPlane;
    private bool _collisionSide;

    /// <summary>
    /// Layer indices resolved in Start; the cast mask excludes both so the sphere test ignores the
    /// rig's own layers.
    /// </summary>
    private int _defaultLayer;
    private int _ignoreCollisionsLayer;
    private int _superSphereCastMask;

    // constants
    const float gamepadLookSensitivity = 1.5f;

    /// <summary>
    /// Set by input handlers and cleared by the frame path that consumes it, so it has to be set
    /// again each frame to stay on.
    /// </summary>
    public bool fastMovement;

    /// <summary>
    /// Flags consumed and cleared by the fly branch of UpdateGameMode; flyUp wins over flyDown.
    /// </summary>
    bool flyUp;
    bool flyDown;

    /// <summary>
    /// Only the most recent message of the frame is kept; both are set to null at the end of
    /// Update.
    /// </summary>
    MouseMove mouseMove;
	
	SpaceWareEvent spaceWareMoveEvent;

    Coroutine flyRoutine;
    /// <summary>
    /// Non-null while a FlyCameraEnumerator animation runs; cleared by the enumerator's completion
    /// lambda or by StopCameraFlyRoutine.
    /// </summary>
    Coroutine flyCameraRoutine;

    /// <summary>
    /// Lets a SpaceWare rotation gesture pick its pivot only once; the flag is set again when a
    /// message arrives with no rotation.
    /// </summary>
    private bool _updateSketchUpPivot = true;

    /// <summary>
    /// Kept so Awake can subscribe HandleFlyModeChanged to FlyModeChanged.
    /// </summary>
    private FeaturesHlp features;

    /// <summary>
    /// Accumulates only x and y; several sources in one frame add together before Update uses the
    /// sum.
    /// </summary>
    public void InjectMovementAxis(Vector2 axis)
    {
        deltaAxis.x += axis.x;
        deltaAxis.y += axis.y;
    }

    /// <summary>
    /// A non-zero touch delta takes priority in Update over keyboard and gamepad axes.
    /// </summary>
    public void InjectTouchMovement(Vector2 axis)
    {
        touchDeltaAxis.x += axis.x;
        touchDeltaAxis.y += axis.y;
    }

    /// <summary>
    /// Gamepad look input is scaled by 1.5 before the sensitivity applied in InjectLookAxis. With
    /// default sensitivity 30, a full stick value of 1 becomes 1.5 × 30 = 45.
    /// </summary>
    public void InjectLookAxisGamepad(Vector2 axis)
    {
        InjectLookAxis(gamepadLookSensitivity * axis);
    }

    /// <summary>
    /// In game or game-compatible navigation, look input is scaled by the per-axis sensitivity. In
    /// Rotate sub-mode it is scaled by 10 instead. In any other case it is dropped.
    /// </summary>
    public void InjectLookAxis(Vector2 axis)
    {
        if (mouseLookAdvancedContainer == null)
            return;

        if (IsGameOrCompatableNavigation())
        {
            axis.x *= inputSettings.sensitivityX;
            axis.y *= inputSettings.sensitivityY;

            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
                mouseLookAdvanced.InjectLookAxisByMouse(axis);
        }
        else if (navigateSubMode == SceneNavigationSubModeEnum.Rotate)
        {
            axis.x *= 10;
            axis.y *= 10;
            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
                mouseLookAdvanced.InjectLookAxisByMouse(axis);
        }
    }

    /// <summary>
    /// True when game navigation is on in settings, or when the Game sub-mode is active under a
    /// compatible navigation mode.
    /// </summary>
    public bool IsGameOrCompatableNavigation()
    {
        return SettingsService.Instance.CurrentSettings.IsGameNavigation || IsGameNavigationCompatible();
    }

    /// <summary>
    /// Only Revit, SketchUp, Naviswork and Hybrid navigation count as compatible, and only while
    /// the sub-mode is Game.
    /// </summary>
    public bool IsGameNavigationCompatible()
    {
        var isCompatable = false;
        var currentMode = SettingsService.Instance.CurrentSettings.NavigationMode;
        // Compatible navigation modes with Game navigation:
        if (
            navigateSubMode == SceneNavigationSubModeEnum.Game &&
            ((currentMode == NavigationModeEnum.Revit) ||
            (currentMode == NavigationModeEnum.SketchUp) ||
            (currentMode == NavigationModeEnum.Naviswork) ||
            (currentMode == NavigationModeEnum.Hybrid))
          )
        {
            isCompatable = true;
        }
        return isCompatable;
    }

    /// <summary>
    /// Same result as Mathf.Clamp for min ≤ max; used below to keep the dolly step between 3 and
    /// 90.
    /// </summary>
    float clamp(float f, float min, float max)
    {
        return f < min ? min : (f > max ? max : f);
    }

    /// <summary>
    /// Every mouse-look component receives the wheel value first; then this method adds a dolly
    /// offset to deltaWheel. The step is 3 × 0.2 = 0.6 of the distance to the surface under the
    /// ray, clamped to 3..90, and falls back to 90 when nothing is hit. A surface 50 m away gives
    /// 30, so one wheel unit moves 30 along the ray.
    /// </summary>
    public void InjectMouseWheel(float _deltaWheel)
    {
        float dist = 90;

        foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
            mouseLookAdvanced.InjectMouseWheel(_deltaWheel);

        if (SettingsService.Instance.CurrentSettings.IsGameNavigation)
        {
            // In this navigation mode the ray goes through the screen centre rather than the
            // cursor; when VR is forced, the VRManager ray replaces both.
            Vector3 mousePos = NavigationManager.IsThisNavigationMode
                ? new Vector3(aux.UnityHelpers.Width3d * 0.5f, aux.UnityHelpers.Height3d * 0.5f, 0f)
                : aux.UnityHelpers.camera3dMousePosition;
            Ray ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(mousePos);
            if (VRManager.VRForced)
                ray = aux.Singleton<VRManager>.Instance.RayCast();
            Vector3 scrollTo;
            bool hit = aux.UnityHelpers.Raycast(ray, out scrollTo, 30, -1);
            if (hit)
                dist = clamp((scrollTo - _cameraTransform.position).magnitude * 3 * 0.2f, 3, 90);
            Vector3 delta = ray.direction * (dist * _deltaWheel);
            deltaWheel += delta;
        }
        else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Revit ||
                 SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.SketchUp)
        {
            // Revit and SketchUp always dolly toward the cursor, using the same distance rule as
            // game navigation.
            Ray navigatesRay = aux.UnityHelpers.Camera3d.ScreenPointToRay(aux.UnityHelpers.camera3dMousePosition);
            Vector3 scrollTo;
            var hit = aux.UnityHelpers.Raycast(navigatesRay, out scrollTo, 30, -1);
            if (hit)
                dist = clamp((scrollTo - _cameraTransform.position).magnitude * 3 * 0.2f, 3, 90);
            deltaWheel += navigatesRay.direction * dist * _deltaWheel;
        }
        else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Hybrid)
        {
			// Hybrid navigation dollies toward the scene pivot rather than along a screen ray.
			if (Scene.vimRoot != null)
			{
				var oW = Scene.vimRoot.navigatePivot - _cameraTransform.position;
                // Skips the step when the pivot is within 1 mm (squared length 1e-6), so a
                // near-zero vector is never normalized.
                if (oW.sqrMagnitude > 1e-06f)
                {
                    dist = clamp(oW.magnitude * 3 * 0.2f, 3, 90);
                    oW.Normalize();
                    deltaWheel += oW * dist * _deltaWheel;
                }
			}
        }
    }

    /// <summary>
    /// Replaces any earlier message in the same frame; Update clears it afterwards.
    /// </summary>
    public void InjectMouseMove(MouseMove message)
    {
        mouseMove = message;
    }

    /// <summary>
    /// On release, ends the jump when walking in game-compatible navigation.
    /// </summary>
    public void InjectGamepadButtonsUp(HashSet<GamepadButtons> buttons)
    {
        if (!IsGameOrCompatableNavigation())
            return;

        if (!flyMode)
        {
            _characterMotor.inputJump = false;
        }
    }

    /// <summary>
    /// RT sets fast movement unless Oculus Touch input is active. A holds the jump while walking.
    /// In fly mode, right-stick up/down become fly up/down only when the right stick moves the
    /// camera instead of looking.
    /// </summary>
    public void InjectGamepadButtonsHolded(HashSet<GamepadButtons> holdedButtons)
    {
        if (!oculusTouchInput.IsActive)
        {
            fastMovement = holdedButtons.Contains(GamepadButtons.RT);
        }

        if (!flyMode)
        {
            _characterMotor.inputJump = holdedButtons.Contains(GamepadButtons.A);
        }
        else
        {
            if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight())
            {
                flyUp = holdedButtons.Contains(GamepadButtons.RightAxisUp);
                flyDown = holdedButtons.Contains(GamepadButtons.RightAxisDown);
            }
        }
    }

    public void InjectOculusFastMovement()
    {
        fastMovement = true;
    }

    /// <summary>
    /// The jump flag is cleared before the mode check, so outside game navigation this only stops
    /// jumping. In fly mode it raises the rig; when walking it starts a jump.
    /// </summary>
    public void InjectViveControllerUp()
    {
        _characterMotor.inputJump = false;

        if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
            return;

        if (flyMode)
        {
            flyUp = true;
            return;
        }

        _characterMotor.inputJump = true;
    }

    /// <summary>
    /// In game navigation, releasing the pad stops the jump when walking.
    /// </summary>
    public void InjectViveControllerPadUp()
    {
        if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
            return;

        if (!flyMode)
        {
            _characterMotor.inputJump = false;
        }
    }

    /// <summary>
    /// In game navigation, lowers the rig for one frame in fly mode; it does nothing when walking.
    /// </summary>
    public void InjectViveControllerDown()
    {
        if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
            return;

        if (flyMode)
        {
            flyDown = true;
        }
    }

    /// <summary>
    /// On key release, ends the jump when walking in game-compatible navigation.
    /// </summary>
    public void InjectKeyboardButtonsUp(KeyboardButtonsUp message)
    {
        if (!IsGameOrCompatableNavigation())
            return;

        if (!flyMode)
        {
            _characterMotor.inputJump = false;
        }
    }

    public void InjectKeyboardButtonsHolded(KeyboardButtonsHolded message)
    {
        HashSet<KeyCode> buttons = message.buttons;

        // Fast movement is evaluated before the navigation check, so it also reaches the Naviswork
        // branch of UpdateNonGameMode.
        fastMovement = buttons.Any(button => inputSettings.fastMovementKeys.Contains(button));

        if (!IsGameOrCompatableNavigation()) return;

        // Scaling repeats every frame the key stays held, so the factor changes geometrically.
        // UpdateGameMode later clamps it to minSpeedFactor..maxSpeedFactor.
        if (inputSettings.enableConstantSpeedFactorKeys)
        {
            if (buttons.Contains(inputSettings.incrementKey))
            {
                _constantSpeedFactor *= constantSpeedIncrement;
            }
            if (buttons.Contains(inputSettings.decrementKey))
            {
                _constantSpeedFactor /= constantSpeedIncrement;
            }
        }

        if (!flyMode)
        {
            _characterMotor.inputJump = Input.GetButton("Jump");
        }
        else
        {
            // Up and Down are ignored while Shift and Control are both held.
            flyUp = Input.GetButton("Up") && !(InputHelper.IsAnyShiftPressed && InputHelper.IsAnyControlPressed);
            flyDown = Input.GetButton("Down") && !(InputHelper.IsAnyShiftPressed && InputHelper.IsAnyControlPressed);
        }

        // Each look key adds ±1 on its axis, so opposite keys cancel. The result is scaled by
        // sensitivity: with default 30, holding only H gives (30, 0). Nothing is sent while
        // Control is held.
        if (mouseLookAdvancedContainer != null && inputSettings.enableNavigationKeys &&
            !InputHelper.IsAnyControlPressed)
        {
            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
            {
                Vector2 v = Vector2.zero;
                if (buttons.Any(button => inputSettings.lookRight == button))
                    v.x += 1;
                if (buttons.Any(button => inputSettings.lookLeft == button))
                    v.x -= 1;
                if (buttons.Any(button => inputSettings.lookUp == button))
                    v.y += 1;
                if (buttons.Any(button => inputSettings.lookDown == button))
                    v.y -= 1;

                v.x *= inputSettings.sensitivityX;
                v.y *= inputSettings.sensitivityY;

                mouseLookAdvanced.InjectLookAxisByKeyboard(v);
            }
        }
    }

	/// <summary>
	/// Rotation is scaled by 100 × deltaTime and swapped into (-rotate.y, rotate.x); at 60 fps the
	/// scale is about 1.67. Object mode inverts it. Object and Target modes set the pivot from the
	/// screen centre once per gesture.
	/// </summary>
	public void InjectSpaceWare(SpaceWareEvent message) {
		this.spaceWareMoveEvent = message;
		if (message.rotate.x != 0 || message.rotate.y != 0) {
			var delta = 100 * Time.deltaTime;
			var eventDelta = new Vector2(-message.rotate.y * delta, message.rotate.x * delta);
			if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Object) {
				eventDelta *= -1;
			}
            if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Object || navigateSpaceWareMode == Navigation3dConnexionModeEnum.Target)
            {
                if (_updateSketchUpPivot)
                {
                    UpdateSketchUpPivot();
                    _updateSketchUpPivot = false;
                }
            }
            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
				mouseLookAdvanced.InjectSpaceWare(eventDelta);
			}
		} else {
            _updateSketchUpPivot = true;
        }
		// The buttons field is a bit mask and each tested bit acts on its own, so one message can
		// trigger several actions; int.MinValue tests the highest bit, which calls cameraFit.
		if ((message.buttons & int.MinValue) != 0) {
            cameraFit();
		}
		if ((message.buttons & 32) != 0) {
            Camera2Front();
		}
		if ((message.buttons & 64) != 0) {
            Camera2Right();
		}
		if ((message.buttons & 8) != 0) {
			Camera2Top();
		}
		if ((message.buttons & 8192) != 0) {
			// These bits switch the SpaceWare mode, which is written through to settings by the
			// property; when several of them are set, the last test wins.
			navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Object;
		}
		if ((message.buttons & 16384) != 0) {
			navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Camera;
		}
		if ((message.buttons & 32768) != 0) {
			navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Target;
		}
		if ((message.buttons & 65536) != 0) {
			navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Helicopter;
		}
	}

    /// <summary>
    /// Picks the pivot under the mouse cursor.
    /// </summary>
    public static void UpdateHybridPivot()
    {
        var point = aux.UnityHelpers.camera3dMousePosition;
        UpdatePivotByRay(aux.UnityHelpers.Camera3d.ScreenPointToRay(point));
    }
    /// <summary>
    /// Picks the pivot at the centre of the 3D view.
    /// </summary>
    public static void UpdateSketchUpPivot()
    {
        var point = new Vector3(aux.UnityHelpers.Width3d / 2, aux.UnityHelpers.Height3d / 2, 0);
        UpdatePivotByRay(aux.UnityHelpers.Camera3d.ScreenPointToRay(point));
    }
    /// <summary>
    /// Tries aux.UnityHelpers.Raycast up to the far clip plane first, then Scene.RaycastClash. The
    /// first hit becomes the pivot and starts its animation; with no camera, no scene root or no
    /// hit, the pivot stays as it was.
    /// </summary>
    private static void UpdatePivotByRay(Ray ray)
    {
        var cam = aux.UnityHelpers.Camera3d;
        if (cam != null)
        {
            if (Scene.vimRoot != null)
            {
                Vector3? hitObject = null;
                Vector3 p;
                if (!hitObject.HasValue && aux.UnityHelpers.Raycast(ray, out p, cam.farClipPlane, -1)) hitObject = p;
                SceneBuilder.RaycastHitObj hit;
                if (!hitObject.HasValue && Scene.RaycastClash(ray, false, out hit) != null) hitObject = hit.point;
                if (hitObject != null)
                {
                    Scene.vimRoot.navigatePivot = hitObject.Value;
                    Scene.vimRoot.navigatePivot_trayStartAnimate();
                }
            }
        }
    }

    /// <summary>
    /// Views the scene along +x from the centre of its minimum-x face. For each axis the fit
    /// distance is extent / (2 × tan(fov / 2)): a 20 m y extent with a 60° vertical FOV gives 20 /
    /// 1.155 ≈ 17.3. The larger fit is used, capped at far clip minus the largest box side and
    /// never below 0.
    /// </summary>
    public void Camera2Front()
	{
		if(SceneBuilder.Instance == null || false == SceneBuilder.Instance.IsOpened)
			return;

		// get the scene aabb
		Vector3 sceneMin;
		Vector3 sceneMax;
		SceneBuilder.Instance.GetAaBbObjects(out sceneMin, out sceneMax);

		var maxSide = GetMaxSide(sceneMin, sceneMax);

		// calculate image box center position in space
		var center = new Vector3(sceneMin.x,
									(sceneMin.y + sceneMax.y) / 2,
									(sceneMin.z + sceneMax.z) / 2);

        var forward = Vector3.right;

        var toRotation = Quaternion.LookRotation(forward, Vector3.up);

        var vFOV = controlledCamera.fieldOfView * Mathf.Deg2Rad;
        var hFOV = GetCameraHorisontalFOV_RAD();

        float dist_H = (sceneMax.x - sceneMin.x) / (2 * Mathf.Tan(hFOV * 0.5f)); // [метры] - рассто€ние по горизонтали, необходимое дл€ обзорности
        float dist_V = (sceneMax.y - sceneMin.y) / (2 * Mathf.Tan(vFOV * 0.5f));

        // Example of the cap: far clip 1000 and largest side 300 allow at most 700; if the largest
        // side exceeds the far clip, the distance becomes 0.
        var dist = Mathf.Min(Mathf.Max(dist_H, dist_V), Mathf.Max(0f, controlledCamera.farClipPlane - maxSide));

		Debug.LogWarning(dist);
        if (flyRoutine != null)
            StopCoroutine(flyRoutine);

        FlyCamera(center - forward * dist, toRotation);
	}

    /// <summary>
    /// Any running flight is stopped first. When immediately is set or smooth teleport is off in
    /// settings, the pose is applied and the callback runs before returning; otherwise the callback
    /// is passed into the animation.
    /// </summary>
    public void FlyCamera(Vector3 toPos, Vector3 forward, Vector3 up, bool immediately = false, Action possibleCallback = null)
    {
        StopCameraFlyRoutine();
        if (immediately || !SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled)
        {
            aux.UnityHelpers.SetCameraTransformation(toPos, forward, up);
            if (possibleCallback != null)
                possibleCallback();
            return;
        }
        var toRotation = Quaternion.LookRotation(forward, up);
        flyCameraRoutine = StartCoroutine(FlyCameraEnumerator(toPos, forward, up, toRotation, callback: possibleCallback));
    }

    /// <summary>
    /// The rotation is turned into forward/up vectors for the final pose. This overload does not
    /// check the smooth-teleport setting; it jumps only when immediately is set.
    /// </summary>
    public void FlyCamera(Vector3 toPos, Quaternion toRotation, bool immediately = false)
    {
        StopCameraFlyRoutine();

        var toForward = Vector3.forward;
        var toUp = Vector3.up;
        aux.UnityHelpers.ToCameraEuler(toRotation, out toForward, out toUp);
        if (immediately)
        {
            aux.UnityHelpers.SetCameraTransformation(toPos, toForward, toUp);
            return;
        }
        flyCameraRoutine = StartCoroutine(FlyCameraEnumerator(toPos, toForward, toUp, toRotation));
    }

    /// <summary>
    /// Stops only the flight animation; flyCameraRoutine returns to null so IsCoroutineRunning
    /// reports false.
    /// </summary>
    public void StopCameraFlyRoutine()
    {
        if (IsCoroutineRunning)
        {
            StopCoroutine(flyCameraRoutine);
            flyCameraRoutine = null;
        }
    }

    public bool IsCoroutineRunning { get { return flyCameraRoutine != null; } }

    /// <summary>
    /// Animates position by Lerp and rotation by Slerp along an eased curve, then sets the exact
    /// target pose with forward/up. Duration is distance^0.4 / 4, clamped to 0.5..5 s: 100 m gives
    /// 6.31 / 4 ≈ 1.58 s, 1 m is raised to 0.5 s and 10 km is cut to 5 s.
    /// </summary>
    private IEnumerator FlyCameraEnumerator(
        Vector3 toPos,
        Vector3 toForward,
        Vector3 toUp,
        Quaternion toRotation,
        float toFOV = Mathf.Infinity,
        Action callback = null)
    {
        // Clears the routine handle and runs the caller's callback; it is tied to the using block
        // that wraps the whole flight.
        System.Action completeLabmda = () =>
        {
            flyCameraRoutine = null;
            if (callback != null)
                callback();
        };
        using (new aux.ActionDisposer(completeLabmda))
        {
            // Without a camera there is nothing to animate, so the enumerator ends at once.
            if (controlledCamera == null)
                yield break;
            var t = controlledCamera.transform;
            var startingPos = t.position;
            var delta = toPos - startingPos;
            var travelTime = Mathf.Pow(delta.magnitude, 0.4f) / 4;  // magnitude is always positive; this results in more time-per-unit covering small distances and less time-per-unit covering large distances.
            travelTime = Mathf.Min(Mathf.Max(0.5f, travelTime), 5.0f);
            var timeLeft = travelTime;
            float coef;
            Vector3 pos;
            var startingRotation = t.rotation;
            while (true)
            {
                // Progress comes from the remaining time, so a long frame skips ahead instead of
                // slowing the flight down.
                timeLeft -= Time.deltaTime;
                coef = easeInOutCubic(0, 1, 1 - (timeLeft / travelTime));
                pos = Vector3.Lerp(startingPos, toPos, coef);
                var rot = Quaternion.Slerp(startingRotation, toRotation, coef);
                // While the Igloo controller is active and its state is not Nothing, rotation
                // stays at the start value and only position moves.
                if (aux.Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive &&
                    aux.Singleton<ViewerIglooControllerBridge>.Instance.IglooController != ViewerIglooControllerBridge.state.Nothing)
                    rot = startingRotation;
                // Infinity is the default meaning "leave FOV alone". Each frame lerps from the
                // current FOV, so the value closes in on the target instead of following a fixed
                // path.
                if (toFOV != Mathf.Infinity)
                {
                    var newFov = Mathf.Lerp(controlledCamera.fieldOfView, toFOV, coef);
                    controlledCamera.fieldOfView = newFov;
                }
                // Once the eased value reaches 1, the loop exits and the final pose below is set
                // from forward/up instead of from the interpolated rotation.
                if (coef < 1)
                    aux.UnityHelpers.SetCameraTransformation(pos, rot);
                else
                    break;
                yield return null;
            }
            aux.UnityHelpers.SetCameraTransformation(pos, toForward, toUp);
        }
    }

    /// <summary>
    /// Cubic ease-in-out over value 0..1. Examples for 0..1: 0.25 gives 0.5 × 0.5³ = 0.0625, 0.5
    /// gives 0.5 and 0.75 gives (−0.125 + 2) / 2 = 0.9375.
    /// </summary>
    private static float easeInOutCubic(float start, float end, float value)
    {
        value /= .5f;
        end -= start;
        if (value < 1)
            return end / 2 * value * value * value + start;
        value -= 2;
        return end / 2 * (value * value * value + 2) + start;
    }

    /// <summary>
    /// Views the scene along −z from the centre of its maximum-z face. Fit distances use the z and
    /// y extents with the same formula and far-clip cap as Camera2Front.
    /// </summary>
    public void Camera2Right()
    {
        if (SceneBuilder.Instance == null || false == SceneBuilder.Instance.IsOpened)
            return;

        // get the scene aabb
        Vector3 sceneMin;
        Vector3 sceneMax;
        SceneBuilder.Instance.GetAaBbObjects(out sceneMin, out sceneMax);

        var maxSide = GetMaxSide(sceneMin, sceneMax);

        // calculate image box center position in space
        var center = new Vector3((sceneMin.x + sceneMax.x) / 2,
                                 (sceneMin.y + sceneMax.y) / 2,
                                    sceneMax.z);

        var forward = Vector3.back;

        var toRotation = Quaternion.LookRotation(forward, Vector3.up);
        var vFOV = controlledCamera.fieldOfView * Mathf.Deg2Rad;
        var hFOV = GetCameraHorisontalFOV_RAD();

        float dist_H = (sceneMax.z - sceneMin.z) / (2 * Mathf.Tan(hFOV * 0.5f)); // [метры] - рассто€ние по горизонтали, необходимое дл€ обзорности
        float dist_V = (sceneMax.y - sceneMin.y) / (2 * Mathf.Tan(vFOV * 0.5f));

        var dist = Mathf.Min(Mathf.Max(dist_H, dist_V), Mathf.Max(0f, controlledCamera.farClipPlane - maxSide));

        FlyCamera(center - forward * dist, toRotation);
    }

	/// <summary>
	/// Derives the horizontal FOV from the vertical one and the aspect ratio as
	/// 2·atan(tan(v/2)·aspect). A 60° vertical FOV at 16:9 gives 2·atan(0.577 × 1.778) ≈ 91.5°.
	/// </summary>
	float GetCameraHorisontalFOV_RAD()
	{
        var vFOVr = controlledCamera.fieldOfView * Mathf.Deg2Rad;
        return (float)(2 * Math.Atan(Mathf.Tan(vFOVr / 2) * controlledCamera.aspect));
    }

    /// <summary>
    /// Fits the largest box side into the narrower of the two FOVs. The camera then looks down at
    /// 60° elevation from its current horizontal bearing around the box centre.
    /// </summary>
    public void Camera2Top()
    {
        if (SceneBuilder.Instance == null || false == SceneBuilder.Instance.IsOpened)
            return;

        // get the scene aabb
        Vector3 sceneMin;
        Vector3 sceneMax;
        SceneBuilder.Instance.GetAaBbObjects(out sceneMin, out sceneMax);

        // http://stackoverflow.com/a/22606592
        float vFOVr = controlledCamera.fieldOfView * Mathf.Deg2Rad; // -  вертикальный угол обзора ( radian )
        float hFOVr = GetCameraHorisontalFOV_RAD(); //  -  горизонтальный угол обзора ( radian )

        float fov_min_r = Mathf.Min(vFOVr, hFOVr);

        // initial distance
        var dist = (GetMaxSide(sceneMin, sceneMax) / (2 * Mathf.Tan(fov_min_r / 2)));
        Debug.LogWarning(dist);

        if (flyRoutine != null)
            StopCoroutine(flyRoutine);

        var center = (sceneMax + sceneMin) / 2;

        var angle = 60;

        // The horizontal unit vector from centre to camera gets y = tan 60° ≈ 1.732, which makes a
        // 60° elevation. It is negated so the view direction points down toward the centre, and
        // the camera is placed back along it by dist.
        var direct = controlledCamera.transform.position - center;
        direct.y = 0;
        direct.Normalize();
        direct.y = Mathf.Tan(angle * Mathf.Deg2Rad);
        direct = -direct;
        var toRotation = Quaternion.LookRotation(direct, Vector3.up);
        // Caps the distance at far clip minus half the y extent, and never below 0.
        dist = Mathf.Min(dist, Mathf.Max(0f, controlledCamera.farClipPlane - (sceneMax.y - sceneMin.y) / 2));
        var toPos = center - direct.normalized * dist;
        FlyCamera(toPos, toRotation);
    }

    /// <summary>
    /// Returns the largest of the box's x, y and z extents.
    /// </summary>
    private float GetMaxSide(Vector3 min, Vector3 max)
    {
        return Mathf.Max(
                Mathf.Max(max.y - min.y, max.x - min.x),
                Mathf.Max(max.y - min.y, max.z - min.z));
    }

    /// <summary>
    /// With section clipping by cube, frames the section box from its centre and radius. Otherwise
    /// it frames the scene AABB, using half its largest extent as the radius and returning without
    /// moving when that is not positive. The current view direction is kept in both cases.
    /// </summary>
    public void cameraFit()
    {
        if (SceneBuilder.Instance != null && SceneBuilder.Instance.IsOpened)
        {
            if (SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping && SceneBuilder.Instance.IsClippingCube)
            {
                var center = aux.Singleton<SectionBoxModel>.Instance.GetBoxCenter();
                var radius = aux.Singleton<SectionBoxModel>.Instance.GetBoxRadius();

                FitaCameraByCubeCenterAndRadius(center, radius);
                return;
            }

            // get the scene aabb
            Vector3 sceneMin;
            Vector3 sceneMax;
            if (SceneBuilder.Instance.GetAaBbObjects(out sceneMin, out sceneMax))
            {
                var center = (sceneMin + sceneMax) * 0.5f;

                var width = sceneMax.x - sceneMin.x;
                var height = sceneMax.y - sceneMin.y;
                if (width < height)
                    width = height;
                height = sceneMax.z - sceneMin.z;
                if (width < height)
                    width = height;
                width *= 0.5f;

                // fit the scene
                if (width <= 0)
                    return;

                FitCameraBySceneCenterAndRadius(center, width);
            }
        }
    }

    /// <summary>
    /// Backs the rig away along the camera's forward so a radius r fills half the vertical FOV:
    /// dist = r / tan(fov/2), with 0.0174532 converting degrees to radians. r = 10 at 60° gives
    /// 17.3. Height is capped at 5000 and the position is set with no animation or
    /// OnPositionChanged.
    /// </summary>
    private void FitCameraBySceneCenterAndRadius(Vector3 center, float r)
    {
        var fwd = _cameraTransform.forward;

        float dist = r / Mathf.Tan(0.0174532f * controlledCamera.fieldOfView * 0.5f);

        center += -dist * fwd;
        if (center.y > 5000)
            center.y = 5000;

        _transform.localPosition = center;
    }

    /// <summary>
    /// Uses sin rather than tan, so the whole sphere of that radius fits inside the vertical FOV.
    /// Radius 10 at 60° gives 10 / 0.5 = 20. The jump is immediate through FlyCamera.
    /// </summary>
    private void FitaCameraByCubeCenterAndRadius(Vector3 center, float radius)
    {
        Vector3 cam_fwd = _cameraTransform.forward;
        Vector3 fwd = cam_fwd;

        float dist = radius / Mathf.Sin(Mathf.Deg2Rad * controlledCamera.fieldOfView * 0.5f);

        center += -dist * fwd;

        var toRot = Quaternion.LookRotation(fwd, Vector3.up);
        FlyCamera(center, toRot, immediately: true);
    }

    /// <summary>
    /// With a cube section of exactly six planes, intersects planes 0, 2, 4 and planes 1, 3, 5 to
    /// get two corners and moves the rig to their midpoint. If either solve fails or the corners
    /// coincide, it falls back to the AABB centre. The view direction is unchanged.
    /// </summary>
    public void cameraToCenter()
    {
        var sceneBuilder = SceneBuilder.Instance;

        if (sceneBuilder != null && sceneBuilder.IsOpened)
        {
            var reduced = false;

            // if clip is on, just move camera to a ghost point
            List<Plane> planes;
            Vector3 p1, p2;
            if (sceneBuilder.Clipping && sceneBuilder.IsSectionClipping && sceneBuilder.IsClippingCube && sceneBuilder.clippingBoxPlanes.Count == 6)
            {
                planes = sceneBuilder.clippingBoxPlanes;
                if (GetPointByPlanes(planes[0], planes[2], planes[4], out p1) &&
                    GetPointByPlanes(planes[1], planes[3], planes[5], out p2) &&
                    p1 != p2)
                {
                    _transform.localPosition = 0.5f * (p2 + p1);
                    reduced = true;
                }
            }

            if (false == reduced)
            {

                // calculate image box center position in space
                Vector3 boundingBoxSceneMin;
                Vector3 boundingBoxSceneMax;
                if (sceneBuilder.GetAaBbObjects(out boundingBoxSceneMin, out boundingBoxSceneMax))
                {
                    // calculate image box center position in space
                    var center = (boundingBoxSceneMin + boundingBoxSceneMax) * 0.5f;
                    // move camera to that position
                    _transform.localPosition = center;
                }
            }
        }
    }

    /// <summary>
    /// Solves the three plane equations normal·p + distance = 0 by Cramer's rule. The fourth row
    /// and column (0,0,0,1) make each 4×4 determinant equal its 3×3 part, and Vector3 values become
    /// Vector4 with w = 0. Near-zero determinants, as with parallel planes, return false and zero.
    /// </summary>
    private bool GetPointByPlanes(Plane p1, Plane p2, Plane p3, out Vector3 pos)
    {
        pos = Vector3.zero;

        var n = new Vector4(0, 0, 0, 1);

        //ставим в матрицу коэффициенты в строчку
        var planeMat = new Matrix4x4();
        planeMat.SetRow(0, p1.normal);
        planeMat.SetRow(1, p2.normal);
        planeMat.SetRow(2, p3.normal);
        planeMat.SetRow(3, n);

        var det = planeMat.determinant;

        if (false == Mathf.Approximately(det, 0f))
        {
            //ставим свободные члены в матрицу в колонку
            var d = new Vector3(-p1.distance, -p2.distance, -p3.distance);

            var coefMat = new Matrix4x4();
            coefMat.SetColumn(0, d);
            coefMat.SetColumn(1, new Vector3(p1.normal.y, p2.normal.y, p3.normal.y));
            coefMat.SetColumn(2, new Vector3(p1.normal.z, p2.normal.z, p3.normal.z));
            coefMat.SetColumn(3, n);
            var x = coefMat.determinant / det;

            var coefMat2 = new Matrix4x4();
            coefMat2.SetColumn(0, new Vector3(p1.normal.x, p2.normal.x, p3.normal.x));
            coefMat2.SetColumn(1, d);
            coefMat2.SetColumn(2, new Vector3(p1.normal.z, p2.normal.z, p3.normal.z));
            coefMat2.SetColumn(3, n);
            var y = coefMat2.determinant / det;

            var coefMat3 = new Matrix4x4();
            coefMat3.SetColumn(0, new Vector3(p1.normal.x, p2.normal.x, p3.normal.x));
            coefMat3.SetColumn(1, new Vector3(p1.normal.y, p2.normal.y, p3.normal.y));
            coefMat3.SetColumn(2, d);
            coefMat3.SetColumn(3, n);
            var z = coefMat3.determinant / det;

            pos = new Vector3(x, y, z);
            return true;
        }
        else
            return false;
    }

	/// <summary>
	/// Sets the back-references before any input arrives. It subscribes to fly-mode changes,
	/// mirrors keyboard sensitivity into the speed factor, and reapplies every mouse-look transform
	/// when navigation switches to AutoCAD.
	/// </summary>
	void Awake()
	{
        if (mouseLookAdvancedContainer == null || mouseLookAdvancedContainer.Length == 0)
            mouseLookAdvancedContainer = gameObject.transform.GetComponentsInChildren<MouseLookAdvanced>();

        features = FeaturesHlp.Instance;
        features.FlyModeChanged += HandleFlyModeChanged;

		foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
			mouseLookAdvanced.advancedCamera = this;

        SettingsService.Instance.CurrentSettings.KeyboardSensitivityChanged += (value) => ConstantSpeedFactor = value;
        SettingsService.Instance.CurrentSettings.NavigationModeChanged += (from, to) =>
        {
            if (to == NavigationModeEnum.AutoCAD)
            {
                foreach (var T in mouseLookAdvancedContainer)
                {
                    T.ApplyTransform();
                }
            }
        };
    }

    /// <summary>
    /// The speed factor comes from settings. Layers are resolved and logged when missing. The cast
    /// mask starts at −1 (all layers) and clears the ignore and default layer bits: with layers 2
    /// and 0 that clears bits 2 and 0. Component references are cached, and the start side of the
    /// collision plane is recorded.
    /// </summary>
    public void Start()
    {
        ConstantSpeedFactor = SettingsService.Instance.CurrentSettings.KeyboardSensitivity;

        List<string> layers = GetLayerNames();

        if (!layers.Contains(ignoreCollisionsLayerName))
        {
            DebugConsole.Log(
                "Ignore collisions layer with name \"" + ignoreCollisionsLayerName + "\" not found!");
            _ignoreCollisionsLayer = gameObject.layer;
        }
        else
        {
            // set ignoreCollisionsLayer layer to children
            _ignoreCollisionsLayer = LayerMask.NameToLayer(ignoreCollisionsLayerName);
        }

        _defaultLayer = gameObject.layer;

        if (!layers.Contains(superSphere.playerLayer))
        {
            DebugConsole.Log(
                "Camera layer with name \"" + superSphere.playerLayer + "\" not found!");
        }
        else if (LayerMask.LayerToName(gameObject.layer) != superSphere.playerLayer)
        {
            DebugConsole.Log("Camera layer must be \"" + superSphere.playerLayer + "\"!");
        }

        _superSphereCastMask = -1;
        _superSphereCastMask &= ~(1 << _ignoreCollisionsLayer);
        _superSphereCastMask &= ~(1 << _defaultLayer);

        //transfrom references
        _characterController1 = GetComponent<CharacterController>();
        _characterController2 = GetComponent<KinematicController>();
        _characterMotor = GetComponent<CharacterMotorAdvanced>();
        _transform = transform;
        _normalMovement = _characterMotor.movement;
        if (controlledCamera == null)
        {
            controlledCamera = GetComponentInChildren<Camera>();
            if (controlledCamera == null)
            {
                DebugConsole.Log("AdvancedCamera.controlledCamera not set!");
            }
            else
            {
                _cameraTransform = controlledCamera.transform;
            }
        }
        else
        {
            _cameraTransform = controlledCamera.transform;
        }

        _collisionPlane = new Plane(collisionPlane.p1, collisionPlane.p2, collisionPlane.p3);
        _collisionSide = _collisionPlane.GetSide(_transform.position);
	}

    /// <summary>
    /// Leaving fly mode outside AutoCAD reapplies every mouse-look transform. When VR is forced and
    /// the head sits more than 0.2 m above or below the rig origin, the VR pose is recentred.
    /// </summary>
    private void HandleFlyModeChanged(bool flyMode)
    {
        if (!flyMode && SettingsService.Instance.CurrentSettings.NavigationMode != NavigationModeEnum.AutoCAD)
        {
            foreach (var T in mouseLookAdvancedContainer)
            {
                T.ApplyTransform();
            }
        }

        if (VRManager.VRForced)
            if (!flyMode && Mathf.Abs(controlledCamera.transform.localPosition.y) > recenterHeightMetersThreshold)
                RecenterVR();
    }
    float recenterHeightMetersThreshold = 0.2f;
    /// <summary>
    /// The rig takes over the head's offset and yaw before the tracking origin is reset.
    /// TransformVector applies the parent's rotation and scale but not its position, so only the
    /// offset is added. Yaw-axis mouse-look components are then reapplied.
    /// </summary>
    void RecenterVR()
    {
        if (controlledCamera == null)
            return;

        //original pose in global space
        var p = controlledCamera.transform.parent.TransformVector(controlledCamera.transform.localPosition);
        var rot = controlledCamera.transform.localRotation.eulerAngles.y;
        transform.position += p;
        transform.Rotate(Vector3.up, rot);

        foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
            if (mouseLookAdvanced.axes == MouseLookAdvanced.RotationAxes.MouseX)
                mouseLookAdvanced.ApplyTransform();

        InputTracking.Recenter();
    }

    /// <summary>
    /// Unity has 32 layer slots; unnamed ones are skipped, so the list holds only named layers, in
    /// index order.
    /// </summary>
    public static List<string> GetLayerNames()
	{
		var names = new List<string>();

		for (var i = 0; i < 32; ++i)
		{
			if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
				continue;

			names.Add(LayerMask.LayerToName(i));
		}
		return names;
	}

    /// <summary>
    /// Runs at the physics rate. Its result feeds the ConstantSpeedFactor cap on the next read.
    /// </summary>
    public void FixedUpdate()
    {
        if (ignoreCollisions)
        {
            superSphere.isCollidesWithAny = false;
            return;
        }

        superSphere.isCollidesWithAny =
            Physics.CheckSphere(_transform.position, superSphere.sphereRadius, _superSphereCastMask);
    }

    /// <summary>
    /// A touch delta takes priority. Keyboard and gamepad paths run only with no active touches, so
    /// frames with touches but no injected delta do not move the rig. All per-frame inputs are
    /// cleared on every call, whichever path ran.
    /// </summary>
    public void Update()
    {
        if (touchDeltaAxis != Vector3.zero)
        {
            UpdateGameMode(touchDeltaAxis);
        }
        else if (Input.touchCount == 0)
        {
            if (IsGameOrCompatableNavigation())
            {
                UpdateGameMode(deltaAxis);
            }
            else
            {
                UpdateNonGameMode();
            }
        }

        deltaAxis = Vector3.zero;
        touchDeltaAxis = Vector3.zero;
        mouseMove = null;
        deltaWheel = Vector3.zero;
		spaceWareMoveEvent = null;
    }

    /// <summary>
    /// Applies the wheel and SpaceWare offsets first, then the walking motor or fly movement, then
    /// the collision-plane push-back. The SpaceWare speed is 90 units/s in Helicopter mode and 30
    /// otherwise; Helicopter mode uses rig axes, and the other modes use camera axes.
    /// </summary>
    void UpdateGameMode(Vector3 dMovement)
    {
        if (deltaWheel != Vector3.zero)
        {
            Move(deltaWheel);
        }

        if (spaceWareMoveEvent != null) {
			var deltaTime = (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter ? 90 : 30) * Time.deltaTime;
			var moveDelta = new Vector3(deltaTime * spaceWareMoveEvent.move.x, deltaTime * spaceWareMoveEvent.move.y, deltaTime * spaceWareMoveEvent.move.z);
			if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Object) {
				moveDelta *= -1; // not sure about this
			}

			if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter) {
				moveDelta = _transform.TransformDirection(moveDelta);
			} else {
				moveDelta = _cameraTransform.TransformDirection(moveDelta);
			}

			Move(moveDelta);
		}

		// The motor stays enabled only while walking; it is toggled only when its state differs
		// from the required one.
		if (flyMode == _characterMotor.enabled)
        {
            _characterMotor.enabled = !flyMode;
        }

        // Fast movement is read once here and then cleared, so it has to be set again each frame
        // to stay active.
        var movement = fastMovement ? movementFast : _normalMovement;
        var flySpeed = fastMovement ? flySpeedFast : flySpeedNormal;
        fastMovement = false;

        //copy updated character motor movement.collisionFlags, velocity, frameVelocity, hitPoint, lastHitPoint
        // from real motor to copy
        movement.collisionFlags = _characterMotor.movement.collisionFlags;
        movement.velocity = _characterMotor.movement.velocity;
        movement.frameVelocity = _characterMotor.movement.frameVelocity;
        movement.hitPoint = _characterMotor.movement.hitPoint;
        movement.lastHitPoint = _characterMotor.movement.lastHitPoint;
        _characterMotor.movement = movement;

        if (flyMode && ignoreCollisions)
        {
            gameObject.layer = _ignoreCollisionsLayer;
        }
        else
        {
            gameObject.layer = _defaultLayer;
        }

        if (_constantSpeedFactor < minSpeedFactor)
        {
            _constantSpeedFactor = minSpeedFactor;
        }
        else if (_constantSpeedFactor > maxSpeedFactor)
        {
            _constantSpeedFactor = maxSpeedFactor;
        }

        if (!flyMode)
        {
            // Stick input is mapped to the x/z plane with a squared response: magnitude 0.5
            // becomes 0.25, and anything at or above 1 stays unit length. The result is then
            // rotated by the camera rotation.
            Vector3 dir = new Vector3(dMovement.x, 0, dMovement.y);
            if (dir != Vector3.zero)
            {
                float dl = dir.magnitude;
                dir /= dl;
                dl = Mathf.Min(1, dl);
                dl *= dl;

                dir *= dl;
            }
            _characterMotor.inputMoveDirection = _cameraTransform.rotation * dir;
        }
        else
        {
            if (navigateSubMode == SceneNavigationSubModeEnum.Pan)
            {
                PanMoving();
            }
            else
            {
                var dir = _cameraTransform.forward;
                var dirR = _cameraTransform.right;
                var dMovementDelta = Vector3.zero;
                // Speed is the profile speed times the capped factor, clamped by ClampSpeed and
                // scaled by deltaTime. Forward speed 10 with factor 1 and stick 0.5 at 60 fps
                // moves 0.5 × 10 / 60 ≈ 0.083 per frame; negative y uses the backwards speed.
                dMovementDelta += dir * dMovement.y *
                                  ClampSpeed((dMovement.y < 0 ? flySpeed.maxBackwardsSpeed : flySpeed.maxForwardSpeed) *
                                             ConstantSpeedFactor) * Time.deltaTime;
                dMovementDelta += dirR * dMovement.x * ClampSpeed(flySpeed.maxSidewaysSpeed * ConstantSpeedFactor) * Time.deltaTime;

                var up = Vector3.up;
                if (inputSettings.upDirectionInLocalSpace)
                {
                    up = _cameraTransform.up;
                }

                // In right-stick move mode, the vertical part of the stick motion is removed, so
                // height changes only through flyUp/flyDown.
                if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight())
                    dMovementDelta.y = 0;

                if (flyUp)
                {
                    dMovementDelta += up * ClampSpeed(flySpeed.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
                }
                else if (flyDown)
                {
                    dMovementDelta -= up * ClampSpeed(flySpeed.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
                }
                else
                {
                    // Without up/down flags, a z axis value moves along world y, not along the
                    // local up used above.
                    if (dMovement.z != 0)
                    {
                        dMovementDelta.y += dMovement.z * ClampSpeed(flySpeed.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
                    }

                }

                flyUp = false;
                flyDown = false;

                if (SceneBuilder.Instance != null)
                {
                    _characterController2.Move(dMovementDelta);
                }
                else
                {
                    _characterController1.Move(dMovementDelta);
                }

                OnPositionChanged(_transform.position);
            }
        }

        dMovement = Vector3.zero;

        // If the rig has crossed the plane, it is moved back along the normal toward its starting
        // side by its current distance to the plane, which puts it back on the plane.
        if (collisionPlane.collisionPlaneEabled)
        {
            if (_collisionPlane.GetSide(_transform.position) != _collisionSide)
            {
                var d = _collisionSide ? _collisionPlane.normal : -_collisionPlane.normal;
                if (SceneBuilder.Instance != null)
                {
                    _characterController2.Move(d * Mathf.Abs(_collisionPlane.GetDistanceToPoint(_transform.position)));
                }
                else
                {
                    _characterController1.Move(d * Mathf.Abs(_collisionPlane.GetDistanceToPoint(_transform.position)));
                }

                OnPositionChanged(_transform.position);
            }
        }
    }

    /// <summary>
    /// Disables the walking motor, then handles pan, pivot picking, the Naviswork drag modes or the
    /// wheel dolly, and finally SpaceWare movement. Apart from pan, these write the transform
    /// directly instead of going through a controller.
    /// </summary>
    void UpdateNonGameMode()
    {
        if (_characterMotor.enabled)
        {
            _characterMotor.enabled = false;
        }

        if (navigateSubMode == SceneNavigationSubModeEnum.Pan)
        {
            PanMoving();
        }
        else if (navigateSubMode == SceneNavigationSubModeEnum.Pivot)
        {
            // Pivot sub-mode picks the pivot under the cursor again on every frame.
            UpdatePivotByRay(aux.UnityHelpers.Camera3d.ScreenPointToRay(aux.UnityHelpers.camera3dMousePosition));
        }

        if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Naviswork)
        {
            if (mouseMove != null && (navigateSubMode == SceneNavigationSubModeEnum.NavisFly ||
                                      navigateSubMode == SceneNavigationSubModeEnum.NavisMove))
            {
                normalizedMouseOffset.x += mouseMove.normalizedDelta.x;
                normalizedMouseOffset.y += mouseMove.normalizedDelta.y;
            }

            const float navisFlyMultiplier = 70;

            // Fast movement triples the speed from 70 to 210 and is cleared here for this frame.
            float tunedMultiplier = fastMovement ? 210 : navisFlyMultiplier;
            fastMovement = false;

            if (navigateSubMode == SceneNavigationSubModeEnum.NavisFly)
            {
                // Forward is flattened onto the horizontal plane. A straight-down view leaves a
                // zero vector, which Normalize keeps at zero, so no motion results. An offset of
                // 0.5 at 60 fps moves 0.5 × 70 / 60 ≈ 0.58 per frame.
                Vector3 direction = _cameraTransform.TransformDirection(Vector3.forward);
                direction.y = 0;
                direction.Normalize();

                var deltaNormalized = direction * normalizedMouseOffset.y * Time.deltaTime * tunedMultiplier;
                _transform.position += deltaNormalized;
                OnPositionChanged(_transform.position);
            }
            else if (navigateSubMode == SceneNavigationSubModeEnum.NavisMove)
            {
                // Vertical speed always uses the base 70; only the sideways part uses the faster
                // value.
                var deltaNormalizedVertical = Vector3.up * normalizedMouseOffset.y * Time.deltaTime * navisFlyMultiplier;
                var deltaNormalizedHorizontal = _cameraTransform.TransformDirection(Vector3.right) * normalizedMouseOffset.x * Time.deltaTime * tunedMultiplier;
                _transform.position += (deltaNormalizedVertical + deltaNormalizedHorizontal);
                OnPositionChanged(_transform.position);
            }
        }
        else if (deltaWheel.sqrMagnitude > 0.01f)
        {
            _transform.position += deltaWheel;
            OnPositionChanged(_transform.position);
        }

		if (spaceWareMoveEvent != null) {
			// Same mapping as in UpdateGameMode, but added to the transform directly with no
			// controller collision.
			var deltaTime = (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter ? 90 : 30) * Time.deltaTime;
			var moveDelta = new Vector3(deltaTime * spaceWareMoveEvent.move.x, deltaTime * spaceWareMoveEvent.move.y, deltaTime * spaceWareMoveEvent.move.z);
			if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Object) {
				moveDelta *= -1; // not sure about this
			}

			if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter) {
				moveDelta = _transform.TransformDirection(moveDelta);
			} else {
				moveDelta = _cameraTransform.TransformDirection(moveDelta);
			}

			_transform.position += moveDelta;
            OnPositionChanged(_transform.position);
        }
	}

    /// <summary>
    /// Moves the rig opposite to the mouse drag in the camera plane. The per-pixel scale comes from
    /// the surface under the previous cursor position, or 0.1 per pixel when nothing is hit.
    /// </summary>
    void PanMoving()
    {
        if (mouseMove != null)
        {
            float koofx = 0.1f;
            float koofy = 0.1f;
            var oldMousePos = mouseMove.pixelPosition - mouseMove.pixelDelta;
            oldMousePos.z = 0;
            UpdateKffByRaycast(ref koofx, ref koofy, oldMousePos);

            var delta = new Vector3(-mouseMove.pixelDelta.x * koofx, -mouseMove.pixelDelta.y * koofy, 0);
            delta = _cameraTransform.TransformDirection(delta);
            _transform.position += delta;
            OnPositionChanged(_transform.position);
        }
    }

    /// <summary>
    /// Returns the unit up vector perpendicular to forward inside the vertical plane through
    /// forward. Forward (0,0,1) gives tangent (1,0,0) and normal (0,1,0). A vertical forward makes
    /// the cross products zero, so world up is returned.
    /// </summary>
    public static Vector3 CalculateUp(Vector3 forward)
    {
        var tangent = Vector3.Cross(Vector3.up, forward);
        var normal = Vector3.Cross(forward, tangent);
        normal.y = Mathf.Abs(normal.y);
        if (normal == Vector3.zero) normal = Vector3.up;
        normal.Normalize();
        if (normal.y < 0) normal = -normal;
        return normal;
    }

    /// <summary>
    /// Derives world units per pixel at the hit depth: the axis vectors from the inverse
    /// view-projection are scaled by hit distance and by 2 / screen size. Without a hit the
    /// caller's defaults stay as they are.
    /// </summary>
    void UpdateKffByRaycast(ref float koofx, ref float koofy, Vector3 pos)
    {
        Vector3 hitPos;
        var camera = aux.UnityHelpers.Camera3d;
        var ray = camera.ScreenPointToRay(pos);
        if (aux.UnityHelpers.Raycast(ray, out hitPos, controlledCamera.farClipPlane, -1))
        {
            var m = camera.projectionMatrix * camera.worldToCameraMatrix;
            var pm = m.inverse;
            var mx = pm.MultiplyVector(new Vector3(1, 0, 0));
            var my = pm.MultiplyVector(new Vector3(0, 1, 0));

            float l = (_cameraTransform.position - hitPos).magnitude;

            koofx = Mathf.Abs(mx.magnitude * 2 * l / Screen.width);
            koofy = Mathf.Abs(my.magnitude * 2 * l / Screen.height);
        }
    }

    /// <summary>
    /// Keeps every fly speed within minSpeed..maxSpeed.
    /// </summary>
    public float ClampSpeed(float speed)
    {
        return Mathf.Clamp(speed, minSpeed, maxSpeed);
    }

    /// <summary>
    /// Routes the offset through whichever controller matches the scene state; unlike the other
    /// movement paths, it does not raise OnPositionChanged.
    /// </summary>
    public void Move(Vector3 moveDelta)
    {
        if (SceneBuilder.Instance != null)
        {
            _characterController2.Move(moveDelta);
        }
        else
        {
            _characterController1.Move(moveDelta);
        }
    }

    /// <summary>
    /// Lasts one frame, since the update paths clear the flag after reading it.
    /// </summary>
    public void SetFastMove()
    {
        fastMovement = true;
    }

    /// <summary>
    /// Reports the vertical speed of the current profile without the speed factor.
    /// </summary>
    public float FlySpeed()
    {
        return fastMovement ? flySpeedFast.maxVerticalSpeed : flySpeedNormal.maxVerticalSpeed;
    }

    /// <summary>
    /// While collisions are counted and the sphere reports a hit, reads are capped at
    /// maxSpeedFactorWithCollisions: a raw 5 with a cap of 2 reads as 2. In that state, if the
    /// stored factor already exceeds the cap, a write changes the cap instead of the stored factor.
    /// </summary>
    public float ConstantSpeedFactor
    {
        get
        {
            var constantSpeedFactor = _constantSpeedFactor;
            if (!ignoreCollisions && superSphere.isCollidesWithAny)
            {
                if (constantSpeedFactor > superSphere.maxSpeedFactorWithCollisions)
                {
                    constantSpeedFactor = superSphere.maxSpeedFactorWithCollisions;
                }
            }
            return constantSpeedFactor;
        }

        set
        {
            if (!ignoreCollisions && superSphere.isCollidesWithAny)
            {
                if (_constantSpeedFactor > superSphere.maxSpeedFactorWithCollisions)
                {
                    superSphere.maxSpeedFactorWithCollisions = value;
                }
                else
                    _constantSpeedFactor = value;
            }
            else
                _constantSpeedFactor = value;
        }
    }

    [Serializable]
    public class InputSettings
    {
        public KeyCode jumpButton = KeyCode.Space;
        /// <summary>
        /// Holding any of these keys sets fast movement for that frame.
        /// </summary>
        public KeyCode[] fastMovementKeys = new KeyCode[] { KeyCode.LeftShift, KeyCode.RightShift };

        /// <summary>
        /// Fly up key ('E' by default)
        /// </summary>
        public KeyCode flyUpKey = KeyCode.E;

        /// <summary>
        /// Fly down key ('Q' by default)
        /// </summary>
        public KeyCode flyDownKey = KeyCode.Q;

        /// <summary>
        /// Indicate whether <see cref="flyUpKey"/> and <see cref="flyDownKey"/> should be in camera local or world space.
        /// </summary>
        public bool upDirectionInLocalSpace = true;

        /// <summary>
        /// Enables the increment and decrement keys that scale the speed factor every frame.
        /// </summary>
        public bool enableConstantSpeedFactorKeys = true;

        /// <summary>
        /// Increment key to increase the constant speed factor
        /// </summary>
        public KeyCode incrementKey = KeyCode.KeypadPlus;

        /// <summary>
        /// Decrement key to decrease the constant speed factor
        /// </summary>
        public KeyCode decrementKey = KeyCode.KeypadMinus;

        /// <summary>
        /// Enables the four look keys handled in InjectKeyboardButtonsHolded.
        /// </summary>
        public bool enableNavigationKeys = true;

        /// <summary>
        /// Look Right key
        /// </summary>
        public KeyCode lookRight = KeyCode.H;

        /// <summary>
        /// Look Left key
        /// </summary>
        public KeyCode lookLeft = KeyCode.F;

        /// <summary>
        /// Look Up key
        /// </summary>
        public KeyCode lookUp = KeyCode.T;

        /// <summary>
        /// Look Down key
        /// </summary>
        public KeyCode lookDown = KeyCode.G;

        /// <summary>
        /// Multipliers for look input from mouse, gamepad and keys in game-compatible navigation.
        /// </summary>
        public float sensitivityX = 30f;
        public float sensitivityY = 30f;
    }

    [Serializable]
    public class CollisionPlanePoints
    {
        /// <summary>
        /// The three default points all have y = 100, so the default plane is horizontal at height
        /// 100.
        /// </summary>
        public Vector3 p1 = new Vector3(10f, 100f, 10f);
        public Vector3 p2 = new Vector3(10f, 100f, -10f);
        public Vector3 p3 = new Vector3(-10f, 100f, 0f);
        public bool collisionPlaneEabled = true;
        public bool showControlsInScene = true;
    }

    [Serializable]
    public class FlySpeeds
    {
        /// <summary>
        /// Base speeds per second, multiplied by the speed factor and clamped by ClampSpeed before
        /// use.
        /// </summary>
        public float maxForwardSpeed = 10f;
        public float maxSidewaysSpeed = 10f;
        public float maxBackwardsSpeed = 10f;
        public float maxVerticalSpeed = 10f;
    }

    [Serializable]
    public class SuperSphereConfig
    {
        /// <summary>
        /// Written by FixedUpdate from the sphere overlap test and read by ConstantSpeedFactor.
        /// </summary>
        public bool isCollidesWithAny = false;
        /// <summary>
        /// Start logs when no layer has this name, or when the object's layer is a different one.
        /// </summary>
        public string playerLayer = "Player";
        /// <summary>
        /// Radius of the overlap sphere centred on the rig position.
        /// </summary>
        public float sphereRadius = 5f;
        /// <summary>
        /// Speed factor cap while the sphere overlaps anything.
        /// </summary>
        public float maxSpeedFactorWithCollisions = 2f;
    }
}
