/*
 * Action that writes the slider's value to the camera height setting when it fires. The slider
 * follows every camera height change event and starts at the stored height.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
//sets height of camera to selected on the CameraHeightSlider
public class iActionEndDragCameraHeightSlider : iGUIAction
{
	iGUIFloatHorizontalSlider slider;

	void Start () 
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += (float value) =>
            { this.slider.setValue(value); };

		// The range is 1.6 to 13.1234 ft; the upper bound equals 4.00 m.
		slider.min = slider.allowedMin = 1.6f;
		slider.max = slider.allowedMax = 13.1234f;
        this.slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);
	}

	public override void act (iGUIElement caller)
	{
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = this.slider.value;
	}
}
