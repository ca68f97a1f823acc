/*
 * Binds a toggle button to the realtime shadows setting. The button shows the effective value and
 * turns passive when shadows can't be changed, and a settings event keeps each of these current. A
 * click stores the inverse of the effective value as the user's choice.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionDisableLightingButtonClick2 : iGUIAction
{
	iGUIToggleButtonController owner;

	void Start () {
		owner = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += Set;
		// Modifiability changes only update passivity; the shown state comes from the other event.
		Singleton<SettingsService>.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged += (value) => {
			RefreshAccessability(); 
		};
		Refresh ();
	}

	void Refresh() {
		RefreshAccessability();
		Set(Singleton<SettingsService>.Instance.CurrentSettings.AreTotalRealtimeShadowsEnabled);
	}

	void RefreshAccessability() {
		owner.Passive = !Singleton<SettingsService>.Instance.CurrentSettings.AreRealtimeShadowsChangable;
	}

	void Set(bool enabled) {
		owner.CurrentState = enabled ? iGUIToggleButtonController.ToggleState.On : iGUIToggleButtonController.ToggleState.Off;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.AreRealtimeShadowsSetByUserEnabled = !Singleton<SettingsService>.Instance.CurrentSettings.AreTotalRealtimeShadowsEnabled;
	}
}
