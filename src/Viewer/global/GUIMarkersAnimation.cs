using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// The panels of the issue tracker, side by side on the right (each 256 pixels wide): the issue list,
/// the info, its chat and the filters (in one or two columns). Show and Hide open and close a
/// panel and then call their onFinish; listeners hear each panel shown or hidden.
/// </summary>
public sealed class GUIMarkersAnimation : MonoBehaviour
{
    public enum ePanel { LIST, INFO, CHAT, FILTERS, FILTERS_2 }

    [SerializeField] private iGUIElement listPanel;
    [SerializeField] private iGUIElement infoPanel;
    [SerializeField] private iGUIElement chatPanel;
    [SerializeField] private iGUIElement filtersPanel;
    [SerializeField] private iGUIElement filters2Panel;

    private readonly HashSet<ePanel> visible = new HashSet<ePanel>();

    public event Action<ePanel> OnPanelShowed;
    public event Action<ePanel> OnPanelHidden;

    public bool IsVisible(ePanel panel)
    {
        return visible.Contains(panel);
    }

    public int VisiblePanelsCount()
    {
        return visible.Count;
    }

    public bool IsVisibleMoreThanOne()
    {
        return visible.Count > 1;
    }

    /// <summary>True when the info, chat and filters panels are all open beside the list.</summary>
    public bool IsMaximumPanelsVisible()
    {
        return visible.Contains(ePanel.INFO) && visible.Contains(ePanel.CHAT) && visible.Contains(ePanel.FILTERS);
    }

    /// <summary>The panel shown when the tracker opens; the others are closed.</summary>
    public void SetVisibleAsDefault(ePanel panel)
    {
        foreach (ePanel p in Enum.GetValues(typeof(ePanel)))
            apply(p, p == panel);
        visible.Clear();
        visible.Add(panel);
    }

    public void Show(ePanel panel, Action onFinish = null)
    {
        if (visible.Add(panel))
        {
            apply(panel, true);
            if (OnPanelShowed != null)
                OnPanelShowed(panel);
        }
        if (onFinish != null)
            onFinish();
    }

    public void Hide(ePanel panel, Action onFinish = null)
    {
        if (visible.Remove(panel))
        {
            apply(panel, false);
            if (OnPanelHidden != null)
                OnPanelHidden(panel);
        }
        if (onFinish != null)
            onFinish();
    }

    /// <summary>Closes every panel but the list.</summary>
    public void HideAll(Action onFinish = null)
    {
        foreach (ePanel p in new List<ePanel>(visible))
            if (p != ePanel.LIST)
                Hide(p);
        if (onFinish != null)
            onFinish();
    }

    void apply(ePanel panel, bool show)
    {
        iGUIElement element = panel == ePanel.LIST ? listPanel : panel == ePanel.INFO ? infoPanel : panel == ePanel.CHAT ? chatPanel
            : panel == ePanel.FILTERS ? filtersPanel : filters2Panel;
        if (element != null)
            element.setEnabled(show);
    }
}
