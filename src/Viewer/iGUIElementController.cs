using System;
using iGUI;
using ui.common;
using UnityEngine;

/// <summary>
/// Drives an iGUI area as a plain button: a click raises clickCallback and clickCallback2 and runs the iGUI actions on
/// the object.
/// </summary>
[RequireComponent(typeof(Area))]
public class iGUIElementController : MonoBehaviour
{
    public event iGUIEventCallback clickCallback;
    public event Action clickCallback2;

    public Area area { get { return GetComponent<Area>(); } }

    /// <summary>The container the element sits in.</summary>
    public iGUIContainer container { get { return area.container; } }

    void Awake()
    {
        area.clickCallback += HandleClick;
    }

    void HandleClick()
    {
        if (clickCallback != null)
            clickCallback(area);
        if (clickCallback2 != null)
            clickCallback2();
        foreach (var action in GetComponents<iGUIAction>())
            action.act(area);
    }
}
