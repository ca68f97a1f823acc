/*
 * Routes touch and gyro input into the camera. Movement axes go to AdvancedCamera, while rotation
 * and gyro axes go to every MouseLookAdvanced under this object. The component is enabled only
 * with debug mouse or on a touch platform, and only on 3D scene screens. Every handler drops
 * events while IsActive is false.
 */
using UnityEngine;
using application.logic;

public sealed class TouchCameraInput : InteractiveCamera.Input
{
	private MouseLookAdvanced[] lookScripts;

	protected override void Awake()
	{
		base.Awake();
		enabled = InputmodeSelector.Instance.debugMouse || TouchInput.TouchablePlatform;
		// Collected once in Awake, so look scripts added later or sitting on inactive children are
		// not reached.
		lookScripts = GetComponentsInChildren<MouseLookAdvanced>();
	}

	/// <summary>
	/// These are the base class's subscription hooks. The three event types here must stay matched
	/// with the three in InputUnsubscribe.
	/// </summary>
	protected override void InputSubscribe()
	{
		Events.Subscribe<MovementAxesChange>(OnMovementAxesChange);
		Events.Subscribe<RotationAxesChange>(OnRotationAxesChange);
		Events.Subscribe<GyroAxesChange>(OnGyroWereChanged);
	}

	protected override void InputUnsubscribe()
	{
		Events.Unsubscribe<MovementAxesChange>(OnMovementAxesChange);
		Events.Unsubscribe<RotationAxesChange>(OnRotationAxesChange);
		Events.Unsubscribe<GyroAxesChange>(OnGyroWereChanged);
	}

	protected override void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
	{
		switch (to)
		{
			case ScreensEnum.SCENE_SCREEN:
			case ScreensEnum.RULER_SCREEN:
			case ScreensEnum.SECTION_CUT:
				case ScreensEnum.TRACK_RECORDER_SCREEN:
			case application.logic.ScreensEnum.STAMPS_3D_SCREEN:
				enabled = InputmodeSelector.Instance.debugMouse || TouchInput.TouchablePlatform;
				break;
			default:
				enabled = false;
				break;
		}
	}

	public void OnMovementAxesChange(MovementAxesChange ev)
	{
		if (!IsActive)
		{
			return;
		}

		advancedCamera.InjectTouchMovement(ev.stateAxes);
	}

	public void OnGyroWereChanged(GyroAxesChange ev)
	{
		if (!IsActive)
		{
			return;
		}

		if (lookScripts == null)
		{
			return;
		}

		foreach (var look in lookScripts)
		{
			look.InjectLookAxisByGyro(ev.stateAxes);
		}
	}

	public void OnRotationAxesChange(RotationAxesChange ev)
	{
		if (!IsActive)
		{
			return;
		}

		if (lookScripts == null)
		{
			return;
		}

		foreach (var look in lookScripts)
		{
			look.InjectLookAxisByTouch(ev.stateAxes);
		}
	}
}
