/*
 * Forwards SpaceWare device events to the advanced camera while navigation is active, or when a
 * scene is loaded on a compatible screen. The component is disabled on Android and iPhone.
 */
using UnityEngine;

public class SpaceWareInput : InteractiveCamera.Input
{
	protected override void Awake()
	{
		base.Awake();
		enabled = Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.IPhonePlayer;
	}

	protected override void Start()
	{
		base.Start();
		Events.Subscribe<SpaceWareEvent>(OnSpaceWareEvent);
	}

	public void OnSpaceWareEvent(SpaceWareEvent ev)
	{
		if (!NavigationManager.IsThisNavigationMode)
		{
			if (Scene.vimRoot == null || !NavigationManager.IsThisNavigationCompatibleState)
			{
				return;
			}
		}

		advancedCamera.InjectSpaceWare(ev);
	}
}
