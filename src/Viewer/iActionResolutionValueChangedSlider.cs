/*
 * Binds an integer slider to the video resolution setting and shows the matching pixel size in a
 * label. Start subscribes Refresh to VideoResulutionChanged and shows the current value. Moving
 * the slider writes the value back to the settings, and the subscription routes later changes back
 * into Refresh.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIIntHorizontalSlider))]
public class iActionResolutionValueChangedSlider : iGUIAction
{
	public iGUILabel info;

	iGUIIntHorizontalSlider slider;

	void Start()
	{
		slider = GetComponent<iGUIIntHorizontalSlider>();
		aux.Singleton<SettingsService>.Instance.CurrentSettings.VideoResulutionChanged += Refresh;
		Refresh(aux.Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution);
	}

	public override void act(iGUIElement caller)
	{
		aux.Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution = (settings.Paramerters.VideoResolutionEnum)slider.value;
	}

	void Refresh(settings.Paramerters.VideoResolutionEnum value)
	{
		int valueInt = (int)value;
		// Sets the slider only when it disagrees with the setting, so a matching value is not
		// pushed back into the slider.
		if(valueInt != slider.value)
		{
			slider.setValue(valueInt);
		}

		string newValueString = string.Empty;

		// For example, P720 shows "1280 x 720". Any value not listed falls back to the 360p text.
		switch(value)
		{
		case settings.Paramerters.VideoResolutionEnum.P360:
			newValueString = "640 x 360";
			break;
		case settings.Paramerters.VideoResolutionEnum.P480:
			newValueString = "854 x 480";
			break;
		case settings.Paramerters.VideoResolutionEnum.P540:
			newValueString = "960 x 540";
			break;
		case settings.Paramerters.VideoResolutionEnum.P720:
			newValueString = "1280 x 720";
			break;
		case settings.Paramerters.VideoResolutionEnum.P1080:
			newValueString = "1920 x 1080";
			break;
		default:
			newValueString = "640 x 360";
			break;
		}

		if(this.info != null)
		{
			this.info.label.text = newValueString;
		}
	}

}
