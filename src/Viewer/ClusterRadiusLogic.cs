/*
 * Keeps the issue cluster radius, PlayerPrefs and one bound slider in step. SetSlider shows the
 * stored radius as a 0..1 position, and each slider move is mapped back to pixels, stored and
 * announced through OnRadiusChanged.
 */
using System;
using UnityEngine;

/// <summary>
/// The radius (in sheet image pixels) within which issue pins on a sheet merge into a cluster, set
/// with the bottom toolbar's slider and kept between sessions. The slider runs 0..1 over
/// MinRadius..MaxRadius.
/// </summary>
public class ClusterRadiusLogic
{
    const string prefsKey = "IssueClusterRadius";
    public const float MinRadius = 0f;
    public const float MaxRadius = 150f;
    public const float DefaultRadius = 40f;

    ui.FloatHorizontalSliderExtented slider;
    iGUIActionSliderValueChanged2 strokeUpdater;

    public event Action OnRadiusChanged;

    public float currentRadius { get; private set; }

    public ClusterRadiusLogic()
    {
        // With no saved value the radius is 40 pixels, and a saved value outside 0..150 is clamped
        // into it.
        currentRadius = Mathf.Clamp(PlayerPrefs.GetFloat(prefsKey, DefaultRadius), MinRadius, MaxRadius);
    }

    public void SetSlider(ui.FloatHorizontalSliderExtented newSlider, iGUIActionSliderValueChanged2 newStrokeUpdater)
    {
        // The old slider is unhooked so that it no longer drives the radius, and so that setting
        // the same slider twice does not add the handler twice.
        if (slider != null)
        {
            slider.OnValueChanged -= HandleSliderChanged;
        }
        slider = newSlider;
        strokeUpdater = newStrokeUpdater;
        if (slider == null)
        {
            return;
        }
        slider.min = 0f;
        slider.max = 1f;
        // The position is set before the handler is hooked, so showing it cannot count as a move;
        // radius 40 gives 40 / 150 ≈ 0.267.
        slider.SetValueSilent(Mathf.InverseLerp(MinRadius, MaxRadius, currentRadius));
        UpdateStroke();
        slider.OnValueChanged += HandleSliderChanged;
    }

    void HandleSliderChanged(float value)
    {
        // The stroke is redrawn on every move, even when the radius does not change.
        UpdateStroke();
        var radius = Mathf.Lerp(MinRadius, MaxRadius, value);
        // Position 0.5 gives 75 pixels. A move that leaves the radius the same writes no
        // preference and raises no event.
        if (Mathf.Approximately(radius, currentRadius))
        {
            return;
        }
        currentRadius = radius;
        PlayerPrefs.SetFloat(prefsKey, radius);
        if (OnRadiusChanged != null)
        {
            OnRadiusChanged();
        }
    }

    void UpdateStroke()
    {
        if (strokeUpdater != null && slider != null)
        {
            strokeUpdater.UpdateUI(slider);
        }
    }
}
