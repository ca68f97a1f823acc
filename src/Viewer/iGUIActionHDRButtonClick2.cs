/*
 * Binds a toggle button to the HDR setting. The button state is re-read from the setting on every
 * frame in Update rather than through an event, while HDRAllowedChanged only switches whether the
 * button is passive. A click inverts the stored HDR value.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionHDRButtonClick2 : iGUIAction
{
	iGUIToggleButtonController owner;
	
	void Awake ()
	{
		owner = GetComponent<iGUIToggleButtonController>();
		if (owner == null)
			DebugConsole.LogError("Invalid owner: {0}", caller);
		Singleton<SettingsService>.Instance.CurrentSettings.HDRAllowedChanged += (enabled) => {
			owner.Passive = !enabled;
		};
	}
	
	void Update ()
	{
		owner.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.HDR ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.HDR = !Singleton<SettingsService>.Instance.CurrentSettings.HDR;
	}
}
