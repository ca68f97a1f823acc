/*
 * Keeps an integer slider and the overall quality setting in step. Start loads the current level
 * and subscribes to OverallQualityChanged for later changes, and each iGUI action writes the
 * slider value back as a QualityLevel.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIIntHorizontalSlider))]
public class iActionEndDragQualitySlider : iGUIAction
{
	iGUIIntHorizontalSlider slider;

	void Start()
	{
		slider = GetComponent<iGUIIntHorizontalSlider>();
		aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged += OnQualityChanged;
		slider.setValue((int)aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality);
	}

	void OnDestroy()
	{
		// Unsubscribes so the settings object stops calling into a destroyed component.
		aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged -= OnQualityChanged;
	}

	void OnQualityChanged(settings.QualityLevel OverallQuality)
	{
		slider.setValue((int)OverallQuality);
	}

	public override void act(iGUIElement caller)
	{
		aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality = (settings.QualityLevel)slider.value;
	}
}
