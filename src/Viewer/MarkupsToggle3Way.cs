/*
 * Three-way selector for pins, markups or none: each of three toggles reports its mode through
 * OnFilterModeClick. SetFilterState turns on the toggle for the given mode and turns off the other
 * two. Clicks only report a mode, and the caller applies it by calling SetFilterState.
 */
using UnityEngine;
using System;

public class MarkupsToggle3Way : MonoBehaviour
{
    public enum FilterMode
    {
        PINS,
        MARKUPS,
        NONE,
    }

    [SerializeField]
    public iGUI.iGUIElement container;

    public event Action<FilterMode> OnFilterModeClick;

    [SerializeField]
    ComplexToggle pinsToggle;
    [SerializeField]
    ComplexToggle markupsToggle;
    [SerializeField]
    ComplexToggle noneToggle;

    void Awake()
    {
        pinsToggle.clickCallback += (e) => FireFilterClick(FilterMode.PINS);
        markupsToggle.clickCallback += (e) => FireFilterClick(FilterMode.MARKUPS);
        noneToggle.clickCallback += (e) => FireFilterClick(FilterMode.NONE);
    }

    public void SetFilterState(FilterMode mode)
    {
        pinsToggle.SetState(mode == FilterMode.PINS);
        markupsToggle.SetState(mode == FilterMode.MARKUPS);
        noneToggle.SetState(mode == FilterMode.NONE);
    }

    private void FireFilterClick(FilterMode mode)
    {
        if (OnFilterModeClick != null)
        {
            OnFilterModeClick(mode);
        }
    }
}
