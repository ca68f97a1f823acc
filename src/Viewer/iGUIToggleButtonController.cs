using System;
using iGUI;
using ui.common;
using UnityEngine;

/// <summary>
/// Drives an iGUI area as a two-state toggle (the graphics and input settings toggles): a click raises
/// clickCallback and clickCallback2 and runs the iGUI actions on the object; the owner sets CurrentState.
/// </summary>
[RequireComponent(typeof(Area))]
public class iGUIToggleButtonController : MonoBehaviour
{
    /// <summary>The two state numbers.</summary>
    public static class ToggleState
    {
        public const int Off = 0;
        public const int On = 1;
    }

    private int currentState;

    public event iGUIEventCallback clickCallback;
    public event Action<iGUIToggleButtonController> clickCallback2;
    public event Action<int> CurrentStateChanged;

    public Area area { get { return GetComponent<Area>(); } }

    public int CurrentState
    {
        get { return currentState; }
        set
        {
            if (currentState == value)
                return;
            currentState = value;
            if (CurrentStateChanged != null)
                CurrentStateChanged(value);
        }
    }

    public bool IsOn { get { return currentState == ToggleState.On; } }

    public void SetState(bool on)
    {
        CurrentState = on ? ToggleState.On : ToggleState.Off;
    }

    public bool Passive
    {
        get { return !area.Interactable; }
        set { area.Passive = value; }
    }

    void Awake()
    {
        area.clickCallback += HandleClick;
    }

    private void HandleClick()
    {
        if (clickCallback != null)
            clickCallback(area);
        if (clickCallback2 != null)
            clickCallback2(this);
        foreach (var action in GetComponents<iGUIAction>())
            action.act(area);
    }
}
