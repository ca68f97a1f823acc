using aux;
using iGUI;
using UnityEngine;

/// <summary>
/// A yes/no field of the multi-issue info panel (public, I am watching): the value text, "multiple"
/// when the issues differ, and the edit button (passive when no issue allows the change).
/// </summary>
public class GuiMarkerInfoToggle : MonoBehaviour
{
    [SerializeField] public ui.common.Element editButton;
    [SerializeField] public iGUIElement background;
    [SerializeField] private iGUILabel valueLabel;

    public string Text { get; private set; }

    public bool Passive
    {
        get { return editButton != null && !editButton.Interactable; }
        set { if (editButton != null) editButton.Passive = value; }
    }

    public void SetTex(string text)
    {
        Text = text ?? string.Empty;
        if (valueLabel != null)
            valueLabel.label.text = Text;
    }

    public void ShowMultiple()
    {
        SetTex(UserText.GetLocalizedString("Multiple"));
    }
}
