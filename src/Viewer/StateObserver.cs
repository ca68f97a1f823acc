/*
 * Tracks whether one screen is the current one. The constructor reads FeaturesController's current
 * state and subscribes to its changes. HandleStateChanged raises OnChanged only when the flag
 * actually flips. If no controller instance exists at construction, the value stays false.
 */
using System;
using application.logic;
using aux;

/// <summary>True while the application shows the given screen (FeaturesController.CurrentState).</summary>
public class StateObserver : IGetEventedProperty<bool>
{
    readonly ScreensEnum screen;
    bool value;

    public event Action<bool> OnChanged;

    public StateObserver(ScreensEnum screen)
    {
        this.screen = screen;
        var features = Singleton<FeaturesController>.Instance;
        value = features != null && features.CurrentState == screen;
        if (features != null)
        {
            features.CurrentStateChanged += HandleStateChanged;
        }
    }

    public bool Value
    {
        get { return value; }
    }

    void HandleStateChanged(ScreensEnum from, ScreensEnum to)
    {
        var now = to == screen;
        // A move between two other screens leaves the flag false and raises nothing.
        if (now == value)
        {
            return;
        }
        value = now;
        OnChanged?.Invoke(now);
    }
}
