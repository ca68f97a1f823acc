/*
 * One component serves either mouse axis. The Vertical field, set in the editor, selects which
 * inversion setting Start subscribes to, which one act flips and which one InvertionEnabled reads.
 * The subscription is made once in Start, so changing Vertical later leaves the button following
 * the first axis's events.
 */
using System;
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionInvertmouseButtonClick2 : iGUIAction
{
	public bool Vertical;
	private iGUIToggleButtonController button;
	
	void Start ()
	{
		button = GetComponent<iGUIToggleButtonController>();
		// The same handler serves both axes; only the event it is attached to differs.
		Action<bool> action = (enabled) => { 
			button.CurrentState = enabled ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off; };
		if (Vertical)
			Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVerticalChanged += action;
		else
			Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontalChanged += action;
		button.CurrentState = InvertionEnabled ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off;
	}	

	public override void act (iGUIElement caller)
	{
		if (Vertical)
			Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVertical = !Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVertical;
		else
			Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontal = !Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontal;
	}
	
	bool InvertionEnabled
	{
		get
		{
			return Vertical ? Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVertical 
				: Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontal;
		}
	}
}
