/*
 * Edits the clash visibility distance with a slider on a square-root scale: the slider holds
 * sqrt(distance), and the real distance is the square of the slider value. The label tracks every
 * step of a drag, the setting is written only when the drag ends, and the setting's change event
 * repaints the slider.
 */
using System;
using iGUI;
using UnityEngine;
using aux;

public sealed class ClashDistanceSettingsController : MonoBehaviour
{
    [SerializeField]
    iGUILabel labelValue;
    [SerializeField]
    iGUIFloatHorizontalSlider sliderElement;

    void Start()
    {
        this.sliderElement.restrictValue = true;

        // Real bounds 1 to 1500 become slider bounds 1 to about 38.73.
        this.SetSliderBounds(1f, 1500f);

        sliderElement.valueChangeCallback += HandleSliderValueChanging;
        sliderElement.dragEndCallback += (caller) => HandleDragEnd();

        SettingsService.Instance.CurrentSettings.OnClashVisibilityDistanceChanged += this.Repaint;

        Repaint();
    }

    void HandleSliderValueChanging(iGUIElement caller)
    {
        var realValue = this.GetRealValueFromSlider();
        // A slider value of 10 gives 100, shown as "100.00 ft / 30.48 m".
        labelValue.label.text = string.Format("{0:0.00} ft / {1:0.00} m", realValue, realValue / 3.28084f);
    }

    void HandleDragEnd()
    {
        var realValue = this.GetRealValueFromSlider();

        SettingsService.Instance.CurrentSettings.ClashVisibilityDistance = realValue;
    }

    void Repaint()
    {
        var clashDistance = SettingsService.Instance.CurrentSettings.ClashVisibilityDistance;

        SetSliderValue(clashDistance);
    }

    float GetRealValueFromSlider()
    {
        return convertFromSliderFunc(this.sliderElement.value);
    }

    void SetSliderValue(float realValue)
    {
        this.sliderElement.setValue(convertToSliderFunc(realValue));
    }

    void SetSliderBounds(float min, float max)
    {
        this.sliderElement.allowedMin = this.sliderElement.min = convertToSliderFunc(min);
        this.sliderElement.allowedMax = this.sliderElement.max = convertToSliderFunc(max);
    }

    /// <summary>
    /// Square root and square undo each other for non-negative values. The scale gives finer
    /// control at short distances: the slider's midpoint, about 19.86, maps to roughly 395.
    /// </summary>
    static Func<float, float> convertToSliderFunc = (x) => Mathf.Sqrt(x);
    static Func<float, float> convertFromSliderFunc = (x) => x * x;
}
