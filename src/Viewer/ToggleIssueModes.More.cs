using System;
using iGUI;
using UnityEngine;

/// <summary>
/// The mode buttons of the switch: a click asks the issue tracker for that mode (OnModeClicked);
/// a mode may be inactive (no sheet, no 3D view); the sheets indicator tells that the issue lies on
/// several sheets (arrow while the sheet list is open, lines otherwise).
/// </summary>
public partial class ToggleIssueModes
{
    [SerializeField] private iGUIElement container;

    /// <summary>One button per mode, in the order of Mode.</summary>
    [SerializeField] private iGUIElement[] modeButtons = new iGUIElement[0];

    [SerializeField] public iGUIElement sheetsIndicator;
    [SerializeField] public iGUIElement sheetsIndicatorArrow;
    [SerializeField] public iGUIElement sheetsIndicatorLines;

    public event Action<Mode> OnModeClicked;

    private bool[] inactive = new bool[Enum.GetValues(typeof(Mode)).Length];
    private bool buttonsSubscribed;

    private void Awake()
    {
        SubscribeButtons();
    }

    private void SubscribeButtons()
    {
        if (buttonsSubscribed)
            return;
        buttonsSubscribed = true;
        for (int i = 0; i < modeButtons.Length; i++)
        {
            var mode = (Mode)i;
            if (modeButtons[i] != null)
                modeButtons[i].clickCallback += e => ClickMode(mode);
        }
    }

    public bool Visible
    {
        get { return container != null ? container.enabled : gameObject.activeSelf; }
        set
        {
            if (container != null)
                container.setEnabled(value);
            else
                gameObject.SetActive(value);
        }
    }

    /// <summary>An inactive mode's button takes no clicks.</summary>
    public void ToggleActive(Mode mode, bool active)
    {
        inactive[(int)mode] = !active;
        int index = (int)mode;
        if (index < modeButtons.Length && modeButtons[index] != null)
            modeButtons[index].setPassive(!active);
    }

    public bool IsActive(Mode mode)
    {
        return !inactive[(int)mode];
    }

    /// <summary>The user asks for a mode; the issue tracker decides whether to switch.</summary>
    public void ClickMode(Mode mode)
    {
        if (!IsActive(mode))
            return;
        if (OnModeClicked != null)
            OnModeClicked(mode);
    }
}
