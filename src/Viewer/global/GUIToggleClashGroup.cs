using System;
using iGUI;
using UnityEngine;

/// <summary>
/// The clash group button of an issue row: shows how many clashes the issue holds and whether its
/// clash group is open; a click opens or closes the group (clickCallback).
/// </summary>
public class GUIToggleClashGroup : MonoBehaviour
{
    [SerializeField] private iGUIElement container;
    [SerializeField] private iGUIElement button;
    [SerializeField] private iGUILabel countLabel;
    [SerializeField] private iGUIElement openedIcon;
    [SerializeField] private iGUIElement closedIcon;

    public Action clickCallback;

    public bool IsOpened { get; private set; }
    public int Count { get; private set; }

    private void Awake()
    {
        if (button != null)
            button.clickCallback += e => { if (clickCallback != null) clickCallback(); };
    }

    public bool IsVisible
    {
        get { return container != null && container.enabled; }
        set { if (container != null) container.setEnabled(value); }
    }

    public void SetState(bool opened, Color textColor, int clashesCount)
    {
        IsOpened = opened;
        Count = clashesCount;
        if (countLabel != null)
        {
            countLabel.label.text = clashesCount.ToString();
            countLabel.setLabelColor(textColor);
        }
        if (openedIcon != null)
            openedIcon.setEnabled(opened);
        if (closedIcon != null)
            closedIcon.setEnabled(!opened);
    }
}
