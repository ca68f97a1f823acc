/*
 * Status option in a picker: clicks on its area button raise OnClick, and Refresh passes the
 * status to the embedded MarkerStatus view and enables the highlight only when selected.
 */
using System;
using markup;
using ui6;
using UnityEngine;
using iGUI;

public class SelectableStatus : BaseViewIGUI, IClickable
{
    public event Action OnClick;

    [SerializeField]
    private iGUIAreaButton area;
    [SerializeField]
    private iGUIElement highlight;
    [SerializeField]
    private MarkerStatus status;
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

    public void Refresh(MarkersHelper.Status data, bool state)
    {
        status.Refresh(data);
        highlight.setEnabled(state);
    }

}
