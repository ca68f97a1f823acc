/*
 * Shows whether rendering is downscaled, and toggles it. The button is On for any resolution other
 * than Native or None. A click switches a downscaled mode back to Native, or else picks the mode
 * the parameters give for the current overall quality.
 */
using UnityEngine;
using iGUI;
using aux;


[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionDownscaleRenderingResolutionButtonClick : iGUIAction
{
	iGUIToggleButtonController owner;
	
	void Start ()
	{

		owner = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.OnRenderResolutionWasChanged += Refresh;
		Refresh(Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution);
	}
	
	void Refresh(settings.RenderResolutionEnum renderResolution)
	{
		owner.CurrentState = renderResolution == settings.RenderResolutionEnum.Native || renderResolution ==
			settings.RenderResolutionEnum.None ? iGUIToggleButtonController.ToggleState.Off : iGUIToggleButtonController.ToggleState.On;
	}
	
	public override void act (iGUIElement caller)
	{
		// Without the settings service there is nothing to change, so the click is ignored.
		if (Singleton<SettingsService>.Instance == null)
		{
			return;
		}
		
		var current = Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution;
		if (current != settings.RenderResolutionEnum.Native && current != settings.RenderResolutionEnum.None)
		{
			Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution = settings.RenderResolutionEnum.Native;
		}
		else
		{
			// If the quality's off resolution is Native, turning downscale on would change
			// nothing, so DownScale2x is used instead.
			var res = settings.Paramerters.FindOffRenderResolution(Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality);
			if (res == settings.RenderResolutionEnum.Native)
			{
				res = settings.RenderResolutionEnum.DownScale2x;
			}
			Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution = res;
		}
	}
}
