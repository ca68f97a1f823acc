using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A fixed tooltip of a uGUI control: its text (and the control's hotkeys after it) shows while the
/// pointer is over the control.
/// </summary>
public class StaticTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    GameObject tooltipObject;

    [SerializeField]
    Text tooltipText;

    [SerializeField]
    string text;

    string hotkeys;

    /// <summary>The shown text: the tooltip, then the hotkeys in brackets.</summary>
    public string FullText
    {
        get
        {
            if (string.IsNullOrEmpty(hotkeys))
            {
                return text ?? string.Empty;
            }
            return string.IsNullOrEmpty(text) ? "(" + hotkeys + ")" : text + " (" + hotkeys + ")";
        }
    }

    public bool IsShown { get; private set; }

    public void SetText(string value)
    {
        text = value;
        Refresh();
    }

    public void SetHotkeys(string value)
    {
        hotkeys = value;
        Refresh();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        IsShown = !string.IsNullOrEmpty(FullText);
        Refresh();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        IsShown = false;
        Refresh();
    }

    void OnDisable()
    {
        IsShown = false;
        Refresh();
    }

    void Refresh()
    {
        if (tooltipText != null)
        {
            tooltipText.text = FullText;
        }
        if (tooltipObject != null)
        {
            tooltipObject.SetActive(IsShown);
        }
    }
}
