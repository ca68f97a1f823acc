using System;
using UnityEngine;

/// <summary>
/// A button that also repeats while held: a short press raises OnClick, holding it (or its hotkey)
/// raises OnPressing every frame after the delay. Inactive, it raises nothing.
/// </summary>
public class ContiniousButton : MonoBehaviour
{
    [SerializeField] public ui.common.Element button;

    public KeyCode hotkey = KeyCode.None;
    public float repeatDelay = 0.3f;

    public event Action OnClick;
    public event Action OnPressing;

    bool pressActive;
    bool pressed;
    float pressedSince;

    public void SetPressActive(bool active)
    {
        pressActive = active;
        pressed = false;
    }

    /// <summary>The pointer went down on the button.</summary>
    public void PointerDown()
    {
        if (!pressActive)
            return;
        pressed = true;
        pressedSince = Time.time;
    }

    /// <summary>The pointer was released: a click when it did not repeat yet.</summary>
    public void PointerUp()
    {
        if (!pressActive || !pressed)
            return;
        pressed = false;
        if (Time.time - pressedSince < repeatDelay && OnClick != null)
            OnClick();
    }

    void Update()
    {
        if (!pressActive)
            return;
        if (hotkey != KeyCode.None)
        {
            if (Input.GetKeyDown(hotkey))
                PointerDown();
            else if (Input.GetKeyUp(hotkey))
                PointerUp();
        }
        if (pressed && Time.time - pressedSince >= repeatDelay && OnPressing != null)
            OnPressing();
    }
}
