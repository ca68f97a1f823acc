/*
 * Action that writes the slider's value to the zoom sensitivity setting when it fires. The slider
 * follows the setting's change events and starts at the stored value.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
//changes zoom sensitivity according to the selected value on the slider
public class iActionEndDragZoomSensivitySlider : iGUIAction
{
	iGUIFloatHorizontalSlider slider;

	void Start () 
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivityChanged += (float value) =>
            { this.slider.setValue(value); };
        // This sets the slider's starting position from the stored zoom sensitivity.
        this.slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity);
	}

	public override void act (iGUIElement caller)
	{
        Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity = this.slider.value;
	}
}
