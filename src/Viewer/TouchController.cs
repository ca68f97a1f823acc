using UnityEngine;
using System;
using System.Linq;

/// <summary>
/// Follows one finger at a time inside a screen region and raises Began, Stationary, Moved and
/// Ended for it.
/// </summary>
public class TouchController : MonoBehaviour
{
	//! Describes the rectangle of the screen where we need to recognize touches
	public Rect border = new Rect(0f, 0f, 0f, 0f);

	//! Identifier of the related finger
	private int currentFingerId = unusedFingerId;

	//! Identifier of the related finger
	const int	unusedFingerId = -1;

	//! Defines the part of screen that is controlled by this controller
	public  enum ETouchControlledPart
	{
		eLeft,
		eRight,
		eAll
	}

	public ETouchControlledPart eTouchPart;
	
	public BoundedControl[] excludeControls;

	public iGUI.iGUIContainer[] excludeContainers;

	private bool wasMoved = false;

	//! True if touch had begun from the controlled rectangle
	private bool startInTouchedRect = false;

	//! Controlled rectangle
	private Rect touchControlledRect;

	private ETouchControlledPart originalTouchPart;

	protected virtual void Awake()
	{
		originalTouchPart = eTouchPart;
	}
	
	protected virtual void Start()
	{
	}

	/// <summary>
	/// Subscribes only while enabled, so a disabled controller keeps its finger state until the
	/// next Ended arrives.
	/// </summary>
	private void OnEnable()
	{
		Events.Subscribe<TouchEvent>(OnTouch);		
	}

	private void OnDisable()
	{
		Events.Unsubscribe<TouchEvent>(OnTouch);		
	}

	/// <summary>
	/// Mirrors the configured side every frame for left-handed users, based on the value saved in
	/// Awake; eAll stays unchanged.
	/// </summary>
	protected virtual void Update()
	{
		if (aux.Singleton<SettingsService>.Instance.CurrentSettings.LeftHander)
		{
			if (originalTouchPart == ETouchControlledPart.eLeft)
			{
				eTouchPart = ETouchControlledPart.eRight;
			}
			else if (originalTouchPart == ETouchControlledPart.eRight)
			{
				eTouchPart = ETouchControlledPart.eLeft;
			}
			else
			{
				eTouchPart = ETouchControlledPart.eAll;
			}
		}
		else
		{
			eTouchPart = originalTouchPart;
		}
	}

	protected virtual bool IsActiveOverUIElement => true;

	public bool Touched => currentFingerId != unusedFingerId;

	void ResetTouch()
	{
		currentFingerId = unusedFingerId;
		wasMoved = false;
	}

	public event Action<TouchInput.Touch> BeganTouch;
	public event Action<TouchInput.Touch> StationaryTouch;
	public event Action<TouchInput.Touch> MovedTouch;
	public event Action<TouchInput.Touch> EndedTouch;

	protected virtual void OnTouch(TouchEvent e)
	{
		TouchInput.Touch touch = e.touch;
		if (!NeedToProcess(touch))
		{
			return;
		}

		if (touch.phase == TouchPhase.Began)
		{
			wasMoved = false;
			currentFingerId = touch.fingerId;
			if (BeganTouch != null)
			{
				BeganTouch(touch);
			}				
		}

		// Stationary is raised only until the first move, so a paused drag is not reported as a
		// hold.
		if (touch.phase == TouchPhase.Stationary)
		{
			if (StationaryTouch != null && !wasMoved)
			{
				StationaryTouch(touch);
			}
		}

		if (touch.phase == TouchPhase.Moved)
		{
			wasMoved = true;	// одно из правил жестов - последним событием может быть только Moved, т.к. в нем могут менять параметры
			if (MovedTouch != null)
			{
				MovedTouch(touch);
			}
		}

		if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
		{
			if (EndedTouch != null)
			{
				EndedTouch(touch);
			}
			ResetTouch();
		}
	}

	protected virtual bool NeedToProcess(TouchInput.Touch touch)
	{
		if (touch == null)
		{
			return false;
		}

		// The rect check is also redone on Moved with no tracked finger, but the rule below still
		// rejects such moves.
		if (touch.phase == TouchPhase.Began && !Touched
		    || touch.phase == TouchPhase.Moved && !Touched)
		{
			startInTouchedRect = IsInTouchedRect(touch.position);
		}


		// check for the Began
		if (touch.phase == TouchPhase.Began
			&& Touched)
			return false;

		// Skip this Touch if we started touching in another zone of screen
		if (touch.phase == TouchPhase.Began
			&& !IsInTouchedRect(touch.position))
			return false;

		// ignore move and end events if they are not related to the Touch we've processed
		if (touch.phase != TouchPhase.Began)
			if (!Touched
				|| touch.fingerId != currentFingerId
				|| !startInTouchedRect
				)
				return false;

		// UIHelper.IsAnyElementHovered intercepts touch input when ui3 window is shown, UI3.ProcessInput uses and it's necessary to use this method
		if (touch.phase == TouchPhase.Began && !IsActiveOverUIElement && UIHelper.IsAnyElementFocusedOrHovered)
		{
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// border values up to 1 are fractions of the native screen, larger values are pixels; an x or
	/// y of exactly 1 aligns the rect to the right or bottom edge. eRight always aligns to the
	/// right edge.
	/// </summary>
	private Rect TouchControlledRect
	{
		get
		{
			int screenWidth = aux.UnityHelpers.NativeScreenWidth;
			int screenHeight = aux.UnityHelpers.NativeScreenHeight;
			touchControlledRect.width = this.GetAbsoluteValue(border.width, screenWidth);
			touchControlledRect.height = this.GetAbsoluteValue(border.height, screenHeight);

			if ((eTouchPart == ETouchControlledPart.eLeft) || (eTouchPart == ETouchControlledPart.eAll))
			{
				if (Mathf.Approximately(border.x, 1f))
				{
					touchControlledRect.x = screenWidth - touchControlledRect.width;
				}
				else
				{
					touchControlledRect.x = this.GetAbsoluteValue(border.x, screenWidth);
				}
			}
			else
			{
				touchControlledRect.x = screenWidth - touchControlledRect.width;
			}

			if (Mathf.Approximately(border.y, 1f))
			{
				touchControlledRect.y = screenHeight - touchControlledRect.height;
			}
			else
			{
				touchControlledRect.y = GetAbsoluteValue(border.y, screenHeight);
			}

			return touchControlledRect;
		}
	}

	//! Return the absolute value
	/*!
	 * \param presentOfAbsolute - absolute value (if > 1) or its part (0 < presentOfAbsolute <= 1)
	 * \param relativeTo - value that serves as absolute (if presentOfAbsolute is part of absolute)
	 */
	private float GetAbsoluteValue(float presentOfAbsolute, float relativeTo)
	{
		// A 0.5 on a 2000 px screen gives 1000, while 1.5 is taken as 1.5 pixels, so a value of 1
		// means the full size.
		if (presentOfAbsolute <= 1f)
			return presentOfAbsolute * relativeTo;
		else
			return presentOfAbsolute;
	}

	bool CheckExcludeControls(Vector3 pos)
	{
		foreach (BoundedControl ctrl in excludeControls)
		{
			if (ctrl.Bound.Contains(pos))
			{
				return true;
			}
		}

		return excludeContainers.Any(ctrl =>
			ctrl.enabled && !ctrl.passive && ctrl.getAbsoluteRect().Contains(pos));
	}

	//! Test: did we start touching inside rectangle of this TouchController?
	protected bool IsInTouchedRect(Vector3 pos)
	{
		if (!TouchControlledRect.Contains(pos))
			return false;

		return !CheckExcludeControls(pos);
	}

	/// <summary>
	/// True when the delta is about zero, meaning the finger did not move.
	/// </summary>
	public static bool CheckDelta(ref Vector2 delta)
	{
		return Mathf.Approximately(delta.sqrMagnitude, 0f);
	}
}
