/*
 * Shows the visibility distance in the sibling label in feet and metres. It updates from the
 * settings change event and, when a slider is assigned, live as the slider moves. The settings
 * subscription is removed on destroy.
 */
using iGUI;
using aux;
using UnityEngine;

//update UILabel with the visibility distance value
[RequireComponent(typeof(iGUILabel))]
public class VisibilityDistanceUpdater : MonoBehaviour
{
	public iGUIFloatHorizontalSlider slider;
	iGUILabel info;

	void Start () 
	{
		info = GetComponent<iGUILabel>();
		Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += this.UpdateValue;
        this.UpdateValue(Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);
		if (null != slider)
		{
			slider.valueChangeCallback += (iGUIElement element) => { this.UpdateValue(slider.value); };
		}
	}

	void OnDestroy()
	{
		Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged -= this.UpdateValue;
	}

	void UpdateValue(float value) 
	{
		// Feet are divided by 3.28084 for metres, e.g. 328.084 shows as "328.08 ft / 100.00 m".
		info.label.text = string.Format("{0:0.00} ft / {1:0.00} m", value, value/3.28084f);
	}
}
