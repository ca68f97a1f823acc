/*
 * Action that writes the slider's value to the FOV setting when it fires. The slider follows FOV
 * change events and starts at the stored FOV, and its range is left as configured on the slider.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
//sets camera FOV to selected on the FOVSlider
public class iActionEndDragFOVSlider : iGUIAction
{
	iGUIFloatHorizontalSlider slider;

	void Start () 
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += (float value) =>
            { this.slider.setValue(value); };

        // This initial sync covers the time before any FOV change event arrives.
        this.slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
	}

	public override void act (iGUIElement caller)
	{
        Singleton<SettingsService>.Instance.CurrentSettings.FOV = this.slider.value;
	}
}
