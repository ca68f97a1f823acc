/*
 * Binds a toggle button to the fog setting. Start shows the current value and follows later
 * changes through FogChanged. A click inverts the stored value, and the button then updates
 * through that event.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionFogButtonClick2 : iGUIAction
{
	iGUIToggleButtonController owner;
	
	void Start ()
	{
		owner = GetComponent<iGUIToggleButtonController>();	
		Singleton<SettingsService>.Instance.CurrentSettings.FogChanged += (enabled) => { Set(enabled); };
		Set(Singleton<SettingsService>.Instance.CurrentSettings.Fog);
	}
	
	void Set(bool enabled)
	{
		owner.CurrentState = enabled ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.Fog = !Singleton<SettingsService>.Instance.CurrentSettings.Fog;
	}
}
