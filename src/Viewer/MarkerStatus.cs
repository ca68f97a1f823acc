/*
 * Shows a marker status as a coloured, localized label whose container is sized to fit the text.
 * Refresh stores the status, colours the label and stroke, and sets the localized text, which
 * resizes the container. A language change runs Refresh again with the stored status.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using iGUI;
using aux;
using Daltalia.Localization;

[ExecuteInEditMode]
public class MarkerStatus : MonoBehaviour
{
    public MarkersHelper.Status statusData {
        get;
        private set;
    }

    [SerializeField] public iGUILabel label;
    [SerializeField] public iGUIPanel stroke;
    [SerializeField] public iGUIElement container;
    GUIContent content;
    [SerializeField] bool update;
    /// <summary>
    /// Padding added on each side of the measured text, so 18 units are added to the width in
    /// total.
    /// </summary>
    float border = 9f;

    void Awake ()
    {
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
        content = new GUIContent ();
    }

    void OnDestroy ()
    {
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
    }

    void HandleOnLanguageWasChanged ()
    {
        // Until Refresh has stored a status, there is nothing to localize again.
        if (statusData != null)
        {
            Refresh (statusData);
        }
    }

    public void Refresh (MarkersHelper.Status data)
    {
        statusData = data;

        SetColor (statusData.color);
        SetText (Singleton<LocalizationImpl>.Instance.Localize(data.text));
    }

    public void SetText (string str)
    {
        label.label.text = str;
        RefreshWidth ();
    }

    public void SetColor (Color color)
    {
        label.labelColor = color;
        stroke.backgroundColor = color;
    }

    void RefreshWidth ()
    {
        content.text = label.label.text;

        // For example, text measured at 100 wide gives a container width of 100 + 9 * 2 = 118.
        Vector2 size = label.style.CalcSize (content);
        container.setWidth (size.x + border * 2f);
    }
}
