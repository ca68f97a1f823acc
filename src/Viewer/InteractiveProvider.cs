using System;
using UnityEngine;

/// <summary>
/// Detects taps from the Began events of the TouchController on the same object.
/// </summary>
[RequireComponent (typeof (TouchController))]
public class InteractiveProvider : MonoBehaviour
{
	public event Action<Vector3> DoubleTap;
	public event Action<Vector3> SingleTap;
	public event Action<Vector3> HoldTap;

	/// <summary>
	/// Not read in the code shown.
	/// </summary>
	public float infoDelay = 1f;

	//! Reference to the related TouchController 
	private TouchController touchController;

	//! time interval between previous touch event checking and current one in realtime mode
	private float lastTapCheckTime = float.MinValue;

	//! time at touch to distinguish between taps while the checking of last event
	private float lastTapId = float.MinValue;

	#region Unity Event Functions

	//! Performs acquaiting with required components
	private void Awake()
	{
		touchController = this.GetComponent<TouchController>();

		touchController.BeganTouch += OnBeganTouch;
		touchController.MovedTouch += OnMovedTouch;
	}

	#endregion

	#region Tap Recognizers
	//! Defines the count of taps, based on touch parameter tapCount and interval since last tap
	/*!
	 * \return 1 for single tap, 2 for double tap, etc.
	 */

	private int TapCount(TouchInput.Touch touch)
	{		
		// Trusts the platform tapCount when it is not 1; otherwise the time since the last tap
		// decides.
		if (touch.tapCount != 1)
		{
			return touch.tapCount;
		}

		// we come here if touch.tapCount == 1
		if (Mathf.Approximately(lastTapCheckTime, Time.realtimeSinceStartup) 
			|| Mathf.Approximately(lastTapId, touch.deltaTime))
		{
			return 1;
		}

		// check the delta between last tap and this tap to differ this tap from double tap time
		float delta = Time.realtimeSinceStartup - lastTapCheckTime;
		lastTapCheckTime = Time.realtimeSinceStartup;
		lastTapId = touch.deltaTime;

		// A second tap between 0.05 and 0.23 seconds after the previous one counts as a double
		// tap.
		if (delta > 0.05f && delta < 0.23f)
		{
			return 2;
		}
		else
		{
			return 1;
		}
	}
	#endregion

	#region Touch Handling
	
	//! Processes the event of beginning touch
	/*!
	 * Distinct values of finger touch: tap, double tap, triangulation, rotation, etc.
	 */

	private void OnBeganTouch(TouchInput.Touch touch)
	{
		if (!enabled)
			return;

		// TapCount runs before the UI check, so a tap over UI still updates the double-tap timer.
		int cnt = TapCount(touch);

		if (UIHelper.IsAnyElementFocusedOrHovered)
		{
			return;
		}
		
		if ((cnt == 1) && (SingleTap != null))
		{
			SingleTap(touch.position);
		}

		// A double tap is raised only if the finger has not moved.
		if ((cnt >= 2) && TouchController.CheckDelta(ref touch.deltaPosition) && (DoubleTap != null))
		{
			DoubleTap(touch.position);
		}		
	}

	//! Processes the event of movement while the finger touch is alive
	private void OnMovedTouch(TouchInput.Touch touch)
	{
		if (!enabled)
			return;
	}
	#endregion

}
