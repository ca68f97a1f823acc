using System;
using UnityEngine;

/// <summary>A toggle button of the issue tracker's and help panels' toolbars (a ui.common toggle that can be switched on and off as a whole).</summary>
public class ToggleButton2 : ui.common.ToggleButton
{
    public void SetEnabled(bool enabled)
    {
        setEnabled(enabled);
    }
}

/// <summary>
/// A toggle made of several elements (its area, and the parts shown when it is on or off); a click on
/// the area reports the toggle, and the owner sets the state.
/// </summary>
public class ComplexToggle : MonoBehaviour
{
    [SerializeField] ui.common.Area area;
    [SerializeField] GameObject onState;
    [SerializeField] GameObject offState;

    public event Action<ComplexToggle> clickCallback;

    public bool On { get; private set; }

    void Awake()
    {
        if (area != null)
            area.clickCallback += () => clickCallback?.Invoke(this);
    }

    public void SetState(bool on)
    {
        On = on;
        if (onState != null) onState.SetActive(on);
        if (offState != null) offState.SetActive(!on);
    }
}
