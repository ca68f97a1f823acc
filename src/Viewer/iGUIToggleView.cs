using System;
using ui.common;
using ui6;
using UnityEngine;

/// <summary>
/// An iGUI list row with a name and an on/off look, for single-choice lists: a click raises
/// OnClick, the owner sets the state through Refresh.
/// </summary>
public class iGUIToggleView : BaseViewIGUI, IClickable
{
    [SerializeField]
    public float height;

    [SerializeField]
    ToggleButton toggleElement;

    public event Action OnClick;

    void Awake()
    {
        if (toggleElement != null)
        {
            toggleElement.clickCallback += FireClick;
        }
    }

    void FireClick()
    {
        if (OnClick != null)
        {
            OnClick();
        }
    }

    public void Refresh(string name, bool isToggled)
    {
        if (toggleElement == null)
        {
            return;
        }
        toggleElement.Title = name ?? string.Empty;
        toggleElement.CurrentState = isToggled ? 1 : 0;
    }
}
