/*
 * Keeps a toggle button in step with the double-sided materials setting. Start subscribes Refresh
 * to that setting's change event and to shadow-modifiability changes, then runs it once for the
 * initial state. OnDestroy removes both handlers so the settings object keeps no reference to a
 * destroyed component.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIToggleButtonController))]
internal sealed class DoubleSidedMaterialOptionController : iGUIAction {
    iGUIToggleButtonController owner;

	void Start () {
		owner = GetComponent<iGUIToggleButtonController> ();
		SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += Refresh;
		SettingsService.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged += OnShadowsModifiabilityChanged;
		Refresh ();
	}

	void OnDestroy () {
		SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged -= Refresh;
		SettingsService.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged -= OnShadowsModifiabilityChanged;
	}

	void OnShadowsModifiabilityChanged (bool value) {
		Refresh ();
	}

	/// <summary>
	/// Shows the effective value rather than the user value, and makes the button passive while the
	/// option can't be changed.
	/// </summary>
	void Refresh() {
		owner.CurrentState = SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled ? 
			iGUIToggleButtonController.ToggleState.On : 
			iGUIToggleButtonController.ToggleState.Off;

		owner.Passive = !SettingsService.Instance.CurrentSettings.AreDobleSidedMaterialsChangable;
	}
	
	/// <summary>
	/// Stores the negation of the effective value as the user setting, so a click inverts what the
	/// button currently shows; the button itself is redrawn by Refresh when the change event
	/// arrives.
	/// </summary>
	public override void act (iGUIElement caller) {
		SettingsService.Instance.CurrentSettings.AreDobleSidedMaterialsEnabled = 
			!SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled;
	}
}
