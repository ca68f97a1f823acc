/*
 * Highlights the separator image at the selected quality index and shows the Unity quality level
 * name for that index. It is driven by slider actions and initialized from the current overall
 * quality at Start.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIContainer))]
public class iActionHightLightValueOnChangingSlider : iGUIAction
{
	public Texture2D normalSeparaotor;
	public Texture2D selectedSeparaotor;
	public iGUILabel valueLabel;
	public iGUIImage[] separators;

	int hightLightedIndex = -1;

	void Start()
	{
		SetValue((int)aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality);
	}

	public override void act(iGUIElement caller)
	{
		iGUIIntHorizontalSlider slider = caller as iGUIIntHorizontalSlider;
		if(slider != null)
		{
			int index = slider.value;
			SetValue(index);
		}
	}

	void SetValue(int index)
	{
		// Out-of-range indices are ignored and the previous highlight stays. Otherwise the old
		// separator is reset before the new one is marked, so only one stays selected. The same
		// index picks the name from QualitySettings.names.
		if(index >= 0 && index < separators.Length)
		{
			if(hightLightedIndex != -1)
			{
				separators[hightLightedIndex].image = normalSeparaotor;
			}
			if(valueLabel != null)
			{
				valueLabel.label.text = UnityEngine.QualitySettings.names[index];
			}
			hightLightedIndex = index;
			separators[index].image = selectedSeparaotor;
		}
	}

}
