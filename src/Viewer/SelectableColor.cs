/*
 * Colour option in a picker: clicks on its toggle raise OnClick, and Refresh shows selection as
 * toggle state 1 or 0 and fills the swatch with the colour converted from the enum value.
 */
using System;
using markup;
using ui6;
using UnityEngine;
using iGUI;
using ui.common;

public class SelectableColor : BaseViewIGUI, IClickable
{
    public event Action OnClick;

    [SerializeField]
    ui.common.ToggleButton toggle;
    [SerializeField]
    ui.common.Element colorElem;
    [SerializeField]
    public float height;

    void Awake()
    {
        toggle.clickCallback += HandleClick;
    }

    void HandleClick()
    {
        if (OnClick != null) OnClick();
    }

    public void Refresh(ColorTypeEnum data, bool state)
    {
        toggle.CurrentState = state ? 1 : 0;
        colorElem.backgroundColor = ColorsDef.ConvertToColor(data);
    }

}
