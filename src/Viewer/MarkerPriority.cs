using aux;
using Daltalia.Localization;
using iGUI;
using UnityEngine;

/// <summary>
/// The priority badge of an issue: its icon in the priority's colour and its localized name, on the
/// priority's background; the badge is as wide as its text.
/// </summary>
public class MarkerPriority : MonoBehaviour
{
    [SerializeField] public iGUILabel label;
    [SerializeField] public iGUIImage icon;
    [SerializeField] public iGUIElement container;

    const float border = 9f;

    public IssuePriorityData priorityData { get; private set; }

    void Awake()
    {
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleLanguageChanged;
    }

    void OnDestroy()
    {
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= HandleLanguageChanged;
    }

    void HandleLanguageChanged()
    {
        if (priorityData != null)
        {
            Refresh(priorityData);
        }
    }

    public void Refresh(IssuePriorityData data)
    {
        priorityData = data;
        if (icon != null)
        {
            icon.setImage(data.texture);
            icon.backgroundColor = data.textureColor;
        }
        if (container != null)
        {
            container.backgroundColor = data.backgroundColor;
        }
        label.label.text = Singleton<LocalizationImpl>.Instance.Localize(data.name);
        if (container != null)
        {
            Vector2 size = label.style.CalcSize(new GUIContent(label.label.text));
            container.setWidth(size.x + border * 2f);
        }
    }
}
