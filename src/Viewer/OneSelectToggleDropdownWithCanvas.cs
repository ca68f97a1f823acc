using ui5;
using UnityEngine;

/// <summary>
/// Dropdown whose list lives on its own canvas (drawn above the screen's other elements); the canvas
/// is enabled together with Expanded, and the control button shows the selection.
/// </summary>
public class OneSelectToggleDropdownWithCanvas<DATA>
    : OneSelectToggleDropdown<DATA> where DATA : class, IGotName
{
    [Header("DropdownWithCanvas")]
    [SerializeField] private TextButton5 controlButton;
    [SerializeField] private Canvas dropdownCanvas;

    public override bool Expanded
    {
        get { return base.Expanded; }
        set
        {
            base.Expanded = value;
            dropdownCanvas.enabled = Expanded;
        }
    }

    public override bool Interactable
    {
        set
        {
            controlButton.button.interactable = value;
            base.Interactable = value;
        }
    }

    protected override void Awake()
    {
        controlButton.onClick.AddListener(() => { Expanded = !Expanded; });
        base.Awake();
        dropdownCanvas.enabled = Expanded;
    }

    protected override void RefreshButtonText()
    {
        controlButton.text = GetButtonText();
    }
}
