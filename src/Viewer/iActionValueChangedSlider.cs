/*
 * Action that writes the calling slider's value into the sibling label, either as a percentage of
 * the slider's range or as the raw value. Callers that are not float sliders are ignored.
 */
using iGUI;
using System;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
// Shows percent or value for given slider
public class iActionValueChangedSlider : iGUIAction {
    iGUILabel info;

    public bool showAsAPecentage = true;

    void Awake() {
        this.info = GetComponent<iGUILabel>();
    }

    public override void act(iGUIElement caller) {
        iGUIFloatHorizontalSlider slider;
        slider = caller as iGUIFloatHorizontalSlider;
        
        if (slider != null) {
            // The percentage is (value - min) / (max - min) * 100, rounded to an integer. For
            // example, 0.6 on a 0.2 to 1.0 slider gives 50.
            float value = this.showAsAPecentage ? Convert.ToInt32((((slider.value - slider.min) / (slider.max - slider.min)) * 100f)) : slider.value;
            // The percentage is clamped to 0 to 100 in case the value lies outside min and max;
            // raw values are left as they are.
            value = this.showAsAPecentage ? Math.Max(0f, Math.Min(value, 100f)) : value;
            this.info.label.text = string.Format("{0:##0}", value);
        }
    }
}
