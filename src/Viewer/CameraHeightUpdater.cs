/*
 * Shows the camera height in the sibling label in feet and metres. It refreshes from the settings
 * change event and, when a slider is assigned, live while the slider moves.
 */
using aux;
using iGUI;
using UnityEngine;


[RequireComponent(typeof(iGUILabel))]
public class CameraHeightUpdater : MonoBehaviour
{
	public iGUIFloatHorizontalSlider slider;
	iGUILabel info;

	void Start () 
	{
		info = GetComponent<iGUILabel>();
		Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += this.UpdateValue;
        this.UpdateValue(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);
		if (null != slider)
		{
			slider.valueChangeCallback += (iGUIElement element) => { this.UpdateValue(slider.value); };
		}
	}

	void UpdateValue(float value) 
	{
		// The value is taken as feet and divided by 3.28084 for metres, e.g. 13.1234 shows as
		// "13.12 ft / 4.00 m".
		info.label.text = string.Format("{0:0.00} ft / {1:0.00} m", value, value/3.28084f);
	}
}
