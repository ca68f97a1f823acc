using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The "new issue" (or "new stamp") button of an iGUI toolbar: its click asks the owner to start making an issue.</summary>
public class AddMarkerButton : MonoBehaviour
{
    [SerializeField] ui.common.Area button;

    public event Action onCreateMarker;

    void Awake()
    {
        if (button == null)
            button = GetComponent<ui.common.Area>();
        if (button != null)
            button.clickCallback += () => onCreateMarker?.Invoke();
    }

    /// <summary>The area a hotkey clicks.</summary>
    public ui.common.Area GetAreaForHotKey()
    {
        return button;
    }
}

/// <summary>The "new issue" button of a uGUI panel.</summary>
public class AddMarkerButton5 : MonoBehaviour
{
    [SerializeField] Button button;

    public event Action onCreateMarker;

    void Awake()
    {
        if (button == null)
            button = GetComponent<Button>();
        if (button != null)
            button.onClick.AddListener(() => onCreateMarker?.Invoke());
    }

    public Button GetAreaForHotKey()
    {
        return button;
    }

    public void ToggleVisible(bool visible)
    {
        gameObject.SetActive(visible);
    }
}
