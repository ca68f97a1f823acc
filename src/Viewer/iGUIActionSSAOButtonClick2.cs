/*
 * Toggle button for SSAO. Update copies the SSAO setting into the button state every frame, and a
 * click flips the setting. The modifiability event makes the button passive while SSAO can't be
 * changed.
 */
using iGUI;
using settings;
using aux;
using aux.Unity;
using application.logic;
using RV.CrossService;
using ui.extensions;
using RV.VR;

public class iGUIActionSSAOButtonClick2 : iGUIAction
{
	iGUIToggleButtonController owner;

	void Awake ()
	{
        owner = GetComponent<iGUIToggleButtonController>();

        // A missing toggle is only logged; Awake carries on.
        if (owner == null)
        {
            DebugConsole.LogError("Invalid owner: {0}", caller);
        }

        SettingsService.Instance.CurrentSettings.SSAOModifiabilityWasChanged +=
            (enabled) => owner.Passive = !enabled;
	}

	void Update ()
	{
		// Polled every frame, so the button follows the setting no matter where it was changed.
		owner.CurrentState = !SettingsService.Instance.CurrentSettings.SSAO ? 0 : 1;
	}

	public override void act (iGUIElement caller)
	{
		SettingsService.Instance.CurrentSettings.SSAO = !SettingsService.Instance.CurrentSettings.SSAO;
	}
}
