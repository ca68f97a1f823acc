using UnityEngine;
using aux;

//! Component that handles the state-changing events
[RequireComponent (typeof (TouchController))]
public class RotationController : MonoBehaviour
{
	//! rotation mapping factor for horizontal axis
	public float horizontalMapping = 180f;

	//! rotation mapping factor for vertical axis
	public float verticalMapping = 90f;

	//! Reference to the related TouchController
	private TouchController touchController;

	//! Performs acquaiting with required components
	void Awake()
	{
		touchController = this.GetComponent<TouchController>();
		touchController.MovedTouch += OnMovedTouch;
	}

	void OnMovedTouch(TouchInput.Touch touch)
	{		
		if (!enabled || UIHelper.IsAnyElementFocusedOrHovered)
		{
			return;
		}

		// The delta is scaled per axis; a swipe across the larger screen side gives
		// horizontalMapping, 180 by default.
		Vector2 changedAxises = new Vector2(touch.deltaPosition.x * horizontalMapping, touch.deltaPosition.y * verticalMapping);

		// Dividing by the larger side makes the result independent of resolution and orientation.
		float largerDimension = Mathf.Max(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
		
		Events.CallSync(new RotationAxesChange(){stateAxes = changedAxises/ largerDimension});
	}
}
