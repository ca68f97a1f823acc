/*
 * Unread-first toggle that serves as its own list row: IsViewExist is always true and Create and
 * Release do nothing, so the list uses this scene object directly.
 */
using System;
using iGUI;
using ui.common;
using ui6;
using UnityEngine;

public class SortingOptionsUnreadToggle : BaseViewIGUI, IClickable, IDrawableCustomHeight
{
    [SerializeField] private float _height;
    [SerializeField] private Element titleLabel;
    [SerializeField] private ToggleButton toggleButton;

    public float height => _height;

    public event Action OnClick;

    public bool IsOn => toggleButton.IsOn;

    public bool IsViewExist => true;

    public bool isFiltered { get; set; }

    private void Awake()
    {
        // The button is toggled before OnClick fires, so handlers reading IsOn see the new state.
        // SetOn and SetOff change the state without raising OnClick.
        toggleButton.clickCallback += () =>
        {
            toggleButton.Toggle();
            OnClick?.Invoke();
        };
    }

    public void SetCaption(string capt)
    {
        titleLabel.Title = capt;
    }

    public void SetOn()
    {
        toggleButton.On();
    }

    public void SetOff()
    {
        toggleButton.Off();
    }

    public void Create(Transform parent)
    {
    }

    public void Release()
    {
    }
}
