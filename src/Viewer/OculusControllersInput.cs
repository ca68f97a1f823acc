/*
 * Adapts Oculus Touch controllers to the shared VR controller input. Button and axis queries
 * return live OVRInput readings only while IsActive holds, and false or zero otherwise. IsActive
 * needs forced Oculus VR, both Touch controllers connected, and either the opening grace period,
 * earlier Touch use or current Touch activity. Start builds a VRLazer that Update and LateUpdate
 * drive each frame, and Update also runs the grace timer and keeps the avatar's controllers on its
 * layer.
 */
using MotionInput.RayCast;
using UnityEngine;
using aux;

public class OculusControllersInput : BaseVRControllersInput
{
	[SerializeField]
	private AdvancedCamera advancedCamera;

	[SerializeField]
	private LineRenderer lineRenderer;

	[SerializeField]
	private ViveLazerEndpoint reticleCanvasPrefab;

	[SerializeField]
	private Transform raycastControllerTransform;

	[SerializeField]
	private OvrAvatar avatar;

	[SerializeField]
	private RaycasterBase _UIRaycaster;

	[SerializeField]
	private RaycasterBase _laserBlockRaycast;

	private VRLazer lazerClick;

	private bool lastIsActive;

	/// <summary>
	/// Length of the grace period in seconds; Update subtracts frame time from
	/// showControllersTimeLeft until it is no longer positive.
	/// </summary>
	private const float showControllersFirstXSeconds = 8f;

	private float showControllersTimeLeft = showControllersFirstXSeconds;

	/// <summary>
	/// Set to true on the first check that finds a Touch controller active, and never reset here.
	/// </summary>
	private bool controllersWereActiveThisSession;

	/// <summary>
	/// Child counts from the last layer pass; both start at zero, so the first active frame with
	/// any children triggers a pass.
	/// </summary>
	private int lastLeftControllerChildren;

	private int lastRightControllerChildren;

	private void Start()
	{
		// Without forced Oculus VR no laser is created and the component disables itself, so
		// Update and LateUpdate never dereference a null lazerClick.
		bool oculusForced = VRManager.OculusVRForced;
		if (oculusForced)
		{
			ViveLazerEndpoint reticleCanvasHolder = Object.Instantiate(reticleCanvasPrefab);
			// The right trigger's down and hold checks are passed as delegates, so the laser polls
			// them itself.
			lazerClick = new VRLazer(reticleCanvasHolder, lineRenderer, raycastControllerTransform, RightTriggerDown, RightTriggerHold, _UIRaycaster, _laserBlockRaycast);
		}
		base.enabled = oculusForced;
	}

	public override void ToggleRaycast(bool enabled)
	{
		if (lazerClick != null)
		{
			lazerClick.ToggleRaycast(enabled);
		}
	}

	public Ray GetRayFromController()
	{
		if (lazerClick != null)
		{
			return lazerClick.GetRayFromController();
		}
		// Without a laser, callers get a default Ray with zero origin and direction.
		return default(Ray);
	}

	/// <summary>
	/// This getter has side effects: when activity flips it refreshes the raycast mode and shows or
	/// hides the avatar. Every button query below goes through it.
	/// </summary>
	public bool IsActive
	{
		get
		{
			bool isActive = VRManager.OculusVRForced && BothControllersIsActive();
			// lastIsActive starts false, so the avatar and raycast mode are changed only on the
			// first true reading and on each later flip.
			if (lastIsActive != isActive)
			{
				Singleton<VRManager>.Instance.RefreshRaycastMode();
				avatar.gameObject.SetActive(isActive);
			}
			lastIsActive = isActive;
			return isActive;
		}
	}

	public override bool BothControllersIsActive()
	{
		// If either Touch controller is disconnected, the pair counts as inactive even during the
		// grace period.
		if (OVRInput.IsControllerConnected(OVRInput.Controller.LTouch) && OVRInput.IsControllerConnected(OVRInput.Controller.RTouch))
		{
			return SomeTouchControllerActive();
		}
		return false;
	}

	public bool IsRaycastControllerPresent()
	{
		return BothControllersIsActive();
	}

	/// <summary>
	/// For the first 8 seconds controllers count as active even if unused. After any Touch use they
	/// stay active for the session.
	/// </summary>
	private bool SomeTouchControllerActive()
	{
		if (controllersWereActiveThisSession)
		{
			return true;
		}
		if (showControllersTimeLeft > 0f)
		{
			return true;
		}
		// After the grace period, activity needs the left, right or combined Touch to be the
		// active controller right now.
		OVRInput.Controller activeController = OVRInput.GetActiveController();
		bool touchActive = activeController == OVRInput.Controller.LTouch || activeController == OVRInput.Controller.RTouch || activeController == OVRInput.Controller.Touch;
		if (touchActive)
		{
			controllersWereActiveThisSession = true;
		}
		return touchActive;
	}

	private void Update()
	{
		// The timer runs only while the component is enabled; any non-positive value ends the
		// grace period.
		if (showControllersTimeLeft > 0f)
		{
			showControllersTimeLeft -= Time.deltaTime;
		}
		if (IsActive)
		{
			lazerClick.Update();
			// Holding the left trigger asks the camera for fast movement on every frame it stays
			// held.
			if (LeftTriggerHold())
			{
				advancedCamera.InjectOculusFastMovement();
			}
			// The avatar adds controller children over time, so the layer is reapplied whenever
			// the child count changes.
			int childCount = avatar.ControllerLeft.transform.childCount;
			if (childCount != lastLeftControllerChildren)
			{
				lastLeftControllerChildren = childCount;
				SetLayerRecursively(avatar.ControllerLeft.gameObject, avatar.gameObject.layer);
			}
			int childCount2 = avatar.ControllerRight.transform.childCount;
			if (childCount2 != lastRightControllerChildren)
			{
				lastRightControllerChildren = childCount2;
				SetLayerRecursively(avatar.ControllerRight.gameObject, avatar.gameObject.layer);
			}
		}
	}

	private void SetLayerRecursively(GameObject obj, int newLayer)
	{
		obj.layer = newLayer;
		foreach (Transform item in obj.transform)
		{
			SetLayerRecursively(item.gameObject, newLayer);
		}
	}

	private void LateUpdate()
	{
		// This runs even when IsActive is false, unlike the laser's Update call.
		lazerClick.LateUpdate();
	}

	private bool RightTriggerHold()
	{
		return OVRInput.Get(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch);
	}

	private bool RightTriggerDown()
	{
		return OVRInput.GetDown(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch);
	}

	private bool LeftTriggerHold()
	{
		return OVRInput.Get(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.LTouch);
	}

	private bool RightGripDown()
	{
		return OVRInput.GetDown(OVRInput.Button.PrimaryHandTrigger, OVRInput.Controller.RTouch);
	}

	/// <summary>
	/// The clash toggle is the left grip, reported only on the frame it goes down.
	/// </summary>
	public override bool ClashTogglerDown()
	{
		if (IsActive)
		{
			return OVRInput.GetDown(OVRInput.Button.PrimaryHandTrigger, OVRInput.Controller.LTouch);
		}
		return false;
	}

	public override bool RightPadBottom_IsDown()
	{
		if (IsActive)
		{
			return OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickDown, OVRInput.Controller.RTouch);
		}
		return false;
	}

	public override bool RightPadBottom_Pressed()
	{
		if (IsActive)
		{
			return OVRInput.Get(OVRInput.Button.PrimaryThumbstickDown, OVRInput.Controller.RTouch);
		}
		return false;
	}

	public override bool RightPadTop_IsDown()
	{
		if (IsActive)
		{
			return OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickUp, OVRInput.Controller.RTouch);
		}
		return false;
	}

	public override bool RightPadTop_Pressed()
	{
		if (IsActive)
		{
			return OVRInput.Get(OVRInput.Button.PrimaryThumbstickUp, OVRInput.Controller.RTouch);
		}
		return false;
	}

	public override bool RightPadUp()
	{
		if (IsActive)
		{
			// This is true when the thumbstick is near vertical centre (|y| < 0.1).
			return Mathf.Abs(OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch).y) < 0.1f;
		}
		return false;
	}

	public override bool RightControllerDpadDownRight()
	{
		if (IsActive)
		{
			return OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickRight, OVRInput.Controller.RTouch);
		}
		return false;
	}

	public override bool RightControllerDpadDownLeft()
	{
		if (IsActive)
		{
			return OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickLeft, OVRInput.Controller.RTouch);
		}
		return false;
	}

	/// <summary>
	/// Returns the raw right thumbstick y, or 0 when inactive.
	/// </summary>
	public override float GetRightControllerVertical()
	{
		if (IsActive)
		{
			return OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch).y;
		}
		return 0f;
	}
}
