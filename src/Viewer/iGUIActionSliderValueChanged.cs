/*
 * Sizes this element as a fill bar for a slider. An action from a horizontal slider sets the
 * element's width, and one from a vertical slider sets its height, to the slider's position as a
 * fraction of its range.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class iGUIActionSliderValueChanged : iGUIAction
{
	iGUIElement target;

	void Awake()
	{
		target = GetComponent<iGUIElement>();
		// At Awake the element itself is passed, so the initial update has an effect only when
		// this element is itself a slider.
		UpdateUI(target);
	}

	public override void act(iGUIElement caller)
	{
		UpdateUI(caller);
	}

	void UpdateUI(iGUIElement caller)
	{
		if(caller is iGUIFloatHorizontalSlider)
		{
			iGUIFloatHorizontalSlider horizontal = caller as iGUIFloatHorizontalSlider;
			// Fraction of the range, clamped below at 0. For example, value 25 in 0..100 gives
			// 0.25. A resulting width under 30 is raised to 30; vertical sliders have no such
			// floor.
			float newWidth = Mathf.Max(0, (horizontal.value-horizontal.min)/(horizontal.max - horizontal.min));
			target.setWidth(newWidth);
			if(target.rect.width < 30)
			{
				target.setWidth(30);
			}
		}
		else if(caller is iGUIIntHorizontalSlider)
		{
			iGUIIntHorizontalSlider horizontal = caller as iGUIIntHorizontalSlider;
			// Casts to float so integer sliders get a fraction rather than integer division. For
			// example, value 2 in 0..4 gives 0.5, not 0.
			float newWidth = Mathf.Max(0, (float)(horizontal.value-horizontal.min)/(float)(horizontal.max - horizontal.min));
			target.setWidth(newWidth);
			if(target.rect.width < 30)
			{
				target.setWidth(30);
			}
		}
		else if(caller is iGUIFloatVerticalSlider)
		{
			iGUIFloatVerticalSlider vertical = caller as iGUIFloatVerticalSlider;
			float newHeight = Mathf.Max(0, (vertical.value-vertical.min)/(vertical.max - vertical.min));
			target.setHeight(newHeight);
		}
		else if(caller is iGUIIntVerticalSlider)
		{
			iGUIIntVerticalSlider vertical = caller as iGUIIntVerticalSlider;
			float newHeight = Mathf.Max(0, (float)(vertical.value-vertical.min)/(float)(vertical.max - vertical.min));
			target.setHeight(newHeight);
		}

	}
}
