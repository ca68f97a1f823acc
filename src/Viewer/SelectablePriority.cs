/*
 * Priority option in a picker: clicks on its area button raise OnClick, and Refresh passes the
 * priority data to the embedded MarkerPriority view and enables the highlight only when selected.
 */
using System;
using markup;
using ui6;
using UnityEngine;
using iGUI;

public class SelectablePriority : BaseViewIGUI, IClickable
{
    public event Action OnClick;

    [SerializeField]
    private iGUIAreaButton area;
    [SerializeField]
    private iGUIElement highlight;
    [SerializeField]
    private MarkerPriority priority;
    [SerializeField]
    public float height;

    void Awake()
    {
        area.clickCallback += HandleClick;
    }

    void HandleClick(iGUIElement caller)
    {
        if (OnClick != null) OnClick();
    }

    public void Refresh(IssuePriorityData data, bool state)
    {
        priority.Refresh(data);
        highlight.setEnabled(state);
    }

}
