/*
 * Clickable list row for a document element. Single and double clicks on the container are
 * forwarded as OnClick and OnDoubleClick. Refresh sets the label text and paints the background
 * with highlightedColor when selected, or white otherwise.
 */
using System;
using ui6;
using UnityEngine;
using ui.common;

public class SelectDocumentElementView : BaseViewIGUI, IClickable, IDoubleClickable
{
    public event Action OnClick;
    public event Action OnDoubleClick;

    [SerializeField]
    Element container;

    [SerializeField]
    private Element label;

    [SerializeField]
    private Color highlightedColor;

    [SerializeField]
    public float height;

    void Awake()
    {
        container.clickCallback += () =>
        {
            FireClick(doubleClick: false);
        };
        container.doubleClickCallback += () =>
        {
            FireClick(doubleClick: true);
        };
    }

    public void Refresh(string name, bool state)
    {
        label.Title = name;
        container.backgroundColor = state ? highlightedColor : Color.white;
    }

    void FireClick(bool doubleClick)
    {
        if (doubleClick)
        {
            if (OnDoubleClick != null) OnDoubleClick();
        }
        else
        {
            if (OnClick != null) OnClick();
        }
    }
}
