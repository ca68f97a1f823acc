/*
 * Moves a fraction of screen width between two TouchControllers: ToggleBorderShift(true) widens
 * the move controller by delta and narrows the rotation controller equally, and false undoes it.
 * Example: widths 0.5 and 0.5 with delta 0.2 become 0.7 and 0.3. Awake only logs errors for
 * out-of-range settings.
 */
using System;
using UnityEngine;

public class TouchControllerBorderModificator : MonoBehaviour
{
	private void Awake()
	{
		if (rotationController.border.width > 1f || moveController.border.width > 1f)
		{
			Debug.LogError("unsupported values, need to adjust behaviour");
		}

		if ((delta < 0f) || (delta > 1f))
		{
			Debug.LogError("wrong values");
		}

		if ((moveController.border.width + delta) > 1f)
		{
			Debug.LogError("wrong values");
		}

		if ((rotationController.border.width - delta) < 0f)
		{
			Debug.LogError("wrong values");
		}
	}

	public void ToggleBorderShift(Boolean shift)
	{
		if (shifted != shift)
		{
			shifted = shift;

			float shiftValue = shift ? delta : -delta;

			moveController.border.width += shiftValue;
			rotationController.border.width -= shiftValue;
		}
	}

	[SerializeField]
	TouchController rotationController;

	[SerializeField]
	TouchController moveController;

	[SerializeField]
	float delta = 0f;

	private bool shifted;
}
