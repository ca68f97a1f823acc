/*
 * A multi-touch controller that is active only while the map screen is current, and that also
 * reports itself as active over UI elements.
 */
using application.logic;
using UnityEngine;


public class MapMultiTouchController : MultiTouchController
{
	public override bool ControllerIsActive()
	{
		return aux.Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN;
	}

	protected override bool IsActiveOverUIElement
	{
		get
		{
			return true;
		}
	}
}
