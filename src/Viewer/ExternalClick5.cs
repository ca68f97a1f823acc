/*
 * Fires OnExternalClick in LateUpdate on a frame when a left or right press (without middle) lands
 * outside this RectTransform and every RectTransform added through AddArea.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;

public class ExternalClick5 : MonoBehaviour
{
	public Action OnExternalClick;

	[NonSerialized]
	List<RectTransform> areas = new List<RectTransform>();

	void Awake ()
	{
		// The object's own rect always counts as inside, before any extra areas are added.
		areas.Add (transform as RectTransform);
	}

	public void AddArea (RectTransform area)
	{
		areas.Add (area);
	}

	bool IsExternalClick 
	{
		get
		{
			if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
				return false;

			// Tests against the raw screen mouse position, which suits Screen Space Overlay
			// canvases.
			foreach (var rt in areas)
			{
				if (RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition))
					return false;
			}
			
			return true;
		}
	}

	void LateUpdate ()
	{
		if (IsExternalClick && OnExternalClick != null)
			OnExternalClick();
	}
}
