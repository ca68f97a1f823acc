/*
 * Resizes the element it sits on to show a slider's position. It runs as an iGUI action called by
 * the slider, and once from Awake with its own element.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class iGUIActionSliderValueChanged2 : iGUIAction
{
	[SerializeField] private float minShortSize = 30f;
	private iGUIElement target;

	private void Awake()
	{
		target = GetComponent<iGUIElement>();
		// At Awake the caller is the element itself, so its size changes only if that element is
		// one of the slider types.
		UpdateUI(target);
	}

	public override void act(iGUIElement caller)
	{
		UpdateUI(caller);
	}

	/// <summary>
	/// Handles only the four slider types; any other caller leaves the element unchanged. The size
	/// passed is the value's fraction of the range, so value 25 on 0..100 gives 0.25 and a negative
	/// result becomes 0. If the resulting rect is still smaller than minShortSize, minShortSize is
	/// applied instead.
	/// </summary>
	public void UpdateUI(iGUIElement caller)
	{
		if (caller is iGUIFloatHorizontalSlider)
		{
			iGUIFloatHorizontalSlider slider = caller as iGUIFloatHorizontalSlider;
			float width = Mathf.Max(0f, (slider.value - slider.min) / (slider.max - slider.min));
			target.setWidth(width);
			if (target.rect.width < minShortSize)
			{
				target.setWidth(minShortSize);
			}
		}
		else if (caller is iGUIIntHorizontalSlider)
		{
			iGUIIntHorizontalSlider slider = caller as iGUIIntHorizontalSlider;
			// The integer values are cast to float, so 3 of 10 gives 0.3 rather than 0.
			float width = Mathf.Max(0f, (float)(slider.value - slider.min) / (float)(slider.max - slider.min));
			target.setWidth(width);
			if (target.rect.width < minShortSize)
			{
				target.setWidth(minShortSize);
			}
		}
		else if (caller is iGUIFloatVerticalSlider)
		{
			iGUIFloatVerticalSlider slider = caller as iGUIFloatVerticalSlider;
			float height = Mathf.Max(0f, (slider.value - slider.min) / (slider.max - slider.min));
			target.setHeight(height);
			if (target.rect.height < minShortSize)
			{
				target.setHeight(minShortSize);
			}
		}
		else if (caller is iGUIIntVerticalSlider)
		{
			iGUIIntVerticalSlider slider = caller as iGUIIntVerticalSlider;
			float height = Mathf.Max(0f, (float)(slider.value - slider.min) / (float)(slider.max - slider.min));
			target.setHeight(height);
			if (target.rect.height < minShortSize)
			{
				target.setHeight(minShortSize);
			}
		}
	}
}
