/*
 * Treats the interactive camera's world height plus the main camera's local height as the
 * elevation, and each frame raises OnCameraElevationChanged when it has moved more than 0.01
 * units.
 */
using System;
using UnityEngine;

public class CameraPositionProvider : MonoBehaviour
{
	[SerializeField] private Transform mainCameraTransform;
	[SerializeField] private Transform InteractiveCamera;

	public float GetCurrentCameraElevation()
	{
		return InteractiveCamera.position.y + mainCameraTransform.localPosition.y;
	}

	private float currentElevation;

	void Update()
	{
		var camHeightNow = GetCurrentCameraElevation();
		if (Math.Abs(currentElevation - camHeightNow) > 0.01f)
		{
			currentElevation = camHeightNow;
			OnCameraElevationChanged(currentElevation);
		}
	}

	public Action<float> OnCameraElevationChanged = (a) => { };
}
