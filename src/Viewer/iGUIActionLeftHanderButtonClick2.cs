/*
 * Binds a toggle button to the left-hander setting. Start attaches a handler that shows each
 * reported value and then sets the initial state. A click stores the inverse of the current
 * setting.
 */
using UnityEngine;
using iGUI;
using aux;


[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionLeftHanderButtonClick2 : iGUIAction
{
	iGUIToggleButtonController button;
	
	void Start ()
	{
		button = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.LeftHanderChanged += (enabled) => { button.CurrentState = enabled ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off; };
		button.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.LeftHander ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.LeftHander = !Singleton<SettingsService>.Instance.CurrentSettings.LeftHander;
	}
}
