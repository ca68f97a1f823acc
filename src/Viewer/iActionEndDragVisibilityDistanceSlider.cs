/*
 * Action that writes the slider's value to the visibility distance setting when it fires. The
 * slider follows the setting's change events and starts at the stored distance.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
//changes visibility distance according to the selected value on the VisibilityDistanceSlider
public class iActionEndDragVisibilityDistanceSlider : iGUIAction
{
    iGUIFloatHorizontalSlider slider;

	void Start () 
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += (float value) =>
            { this.slider.setValue(value); };

        // This sets the slider's starting position from the stored distance.
        this.slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);
	}

	public override void act (iGUIElement caller)
	{
        Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = this.slider.value;
	}
}
