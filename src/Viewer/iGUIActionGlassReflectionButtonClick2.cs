/*
 * Mirrors the glass reflection setting on a toggle button. The handler added in Start copies each
 * reported value into the button state, the next line sets the initial state, and act stores the
 * inverted setting.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionGlassReflectionButtonClick2 : iGUIAction
{
	iGUIToggleButtonController owner;
	void Start ()
	{
		owner = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.GlassReflectionChanged += (enabled) => {
			owner.CurrentState = enabled ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off; 
		};
		owner.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.GlassReflection ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.GlassReflection = !Singleton<SettingsService>.Instance.CurrentSettings.GlassReflection;
	}
}
