/*
 * Brings the window on this object to the front every frame while it is enabled.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIWindow))]
class TopmostWindow : MonoBehaviour
{
	private iGUIWindow target;

	private void Awake()
	{
		target = GetComponent<iGUIWindow>();
	}

	private void Update()
	{
		if (target.enabled)
		{
			target.bringToFrontLate();
		}
	}
}
