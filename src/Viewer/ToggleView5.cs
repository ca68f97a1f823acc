using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A uGUI list row with a name and an on/off mark, for single-choice lists: a click raises OnClick,
/// the owner sets the state through Refresh.
/// </summary>
public class ToggleView5 : MonoBehaviour, IViewPrefab, IClickable
{
    [SerializeField]
    public float height;

    [SerializeField]
    Button button;

    [SerializeField]
    Text label;

    [SerializeField]
    GameObject selectedMark;

    public event Action OnClick;

    void Awake()
    {
        if (button != null)
        {
            button.onClick.AddListener(FireClick);
        }
    }

    void FireClick()
    {
        if (OnClick != null)
        {
            OnClick();
        }
    }

    public void SetPosition(float x, float y)
    {
        var rect = transform as RectTransform;
        if (rect != null)
        {
            // Rows go down from the top of the content.
            rect.anchoredPosition = new Vector2(x, -y);
        }
    }

    public void Refresh(string name, bool isToggled)
    {
        if (label != null)
        {
            label.text = name ?? string.Empty;
        }
        if (selectedMark != null)
        {
            selectedMark.SetActive(isToggled);
        }
    }
}
