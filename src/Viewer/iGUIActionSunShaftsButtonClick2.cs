/*
 * Keeps a toggle's state equal to the SunShafts setting. Start subscribes to the change event and
 * paints the current value once. A click inverts the setting, and the event then redraws the
 * button. OnDestroy removes the subscription.
 */
using iGUI;
using settings;
using aux;
using aux.Unity;
using application.logic;
using RV.CrossService;
using ui.extensions;
using RV.VR;
using UnityEngine;

[RequireComponent (typeof (iGUIToggleButtonController))]
public class iGUIActionSunShaftsButtonClick2 : iGUIAction
{
	iGUIToggleButtonController owner;

	void Start ()
	{
		owner = GetComponent <iGUIToggleButtonController>();
		SettingsService.Instance.CurrentSettings.SunShaftsChanged += Set;
		Set(SettingsService.Instance.CurrentSettings.SunShafts);
	}

	void OnDestroy ()
	{
		SettingsService.Instance.CurrentSettings.SunShaftsChanged -= Set;
	}

    /// <summary>
    /// Called from Start and from SunShaftsChanged; on maps to state 1 and off to state 0.
    /// </summary>
    void Set(bool enabled)
    {
        owner.CurrentState = enabled ? 1 : 0;
    }

	public override void act (iGUIElement caller)
	{
		SettingsService.Instance.CurrentSettings.SunShafts = !SettingsService.Instance.CurrentSettings.SunShafts;
	}
}
