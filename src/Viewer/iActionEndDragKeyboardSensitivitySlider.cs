/*
 * Action that writes the slider's value to the keyboard sensitivity setting when it fires. The
 * slider follows the setting's change events and starts at the stored value.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
//changes keyboard sensitivity according to the selected value on the slider
public class iActionEndDragKeyboardSensitivitySlider : iGUIAction
{
	iGUIFloatHorizontalSlider slider;

	void Start () 
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.KeyboardSensitivityChanged += (float value) =>
            { this.slider.setValue(value); };

        // This sets the slider's starting position from the current settings.
        this.slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.KeyboardSensitivity);
	}

	public override void act (iGUIElement caller)
	{
        Singleton<SettingsService>.Instance.CurrentSettings.KeyboardSensitivity = this.slider.value;
	}
}
