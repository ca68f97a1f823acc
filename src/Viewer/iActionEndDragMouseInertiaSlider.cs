/*
 * Action that writes the slider's value to the mouse inertia setting when it fires. The slider
 * follows the setting's change events and starts at the stored value.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
//adjusts camera inertia according to the selected value on the HorizontalSlider
public class iActionEndDragMouseInertiaSlider : iGUIAction
{
	iGUIFloatHorizontalSlider slider;

	void Start () 
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.MouseInertiaChanged += (float value) =>
            { this.slider.setValue(value); };

        // This sets the slider's starting position from the stored inertia.
        this.slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.MouseInertia);
	}

	public override void act (iGUIElement caller)
	{
        Singleton<SettingsService>.Instance.CurrentSettings.MouseInertia = this.slider.value;
	}
}
