/*
 * Wraps a SheetIssuePins component as a gesture handler and a click event for single issues. Every
 * gesture call goes on to the pins through the IGestureHandler interface. When no pins are set,
 * the call returns false or does nothing. The pins' cluster click is subscribed lazily, at the
 * first Init or Click. It becomes OnMarkerClicked only for clusters that hold exactly one issue.
 */
using System;
using UnityEngine;

/// <summary>
/// The issue pins of a sheet as the older sheet screen names them: a click on the pin of one issue
/// raises OnMarkerClicked with it (the pins themselves are the sheet issue pins).
/// </summary>
public class SheetMarkers : MonoBehaviour, IGestureHandler
{
    [SerializeField] public SheetIssuePins pins;

    public event Action<MarkerComponent, Vector2> OnMarkerClicked;

    /// <summary>
    /// Set once the cluster click handler is attached, so repeated Init or Click calls don't add it
    /// again. It is never unhooked.
    /// </summary>
    bool hooked;

    void Hook()
    {
        if (hooked || pins == null)
            return;
        hooked = true;
        pins.OnClusterClicked += (cluster, pos) =>
        {
            var issues = cluster.issueClusterInfo.issuesInfo;
            // A cluster of two or more issues, or of none, raises nothing. With exactly one issue,
            // its marker and the click position are passed on.
            if (issues.Count == 1 && OnMarkerClicked != null)
                OnMarkerClicked(issues[0].marker, pos);
        };
    }

    public bool Visible
    {
        get { return pins != null && pins.Visible; }
        set { if (pins != null) pins.Visible = value; }
    }

    public void Init(ralveto.Project.Sheet sheetDoc, object unused)
    {
        Hook();
        if (pins != null)
            pins.Refresh(sheetDoc, true, false);
    }

    public void Clear()
    {
        if (pins != null)
            pins.Clear();
    }

    public void SetImageRect(Rect rect)
    {
        if (pins != null)
            pins.SetImageRect(rect);
    }

    IGestureHandler Pins { get { return pins; } }

    /// <summary>
    /// Each gesture reports false (unhandled) when no pins are assigned, rather than throwing.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) { return pins != null && Pins.BlockMouseDown(mouse); }
    /// <summary>
    /// Click also hooks, so the cluster event is wired even when Init never ran before the first
    /// click.
    /// </summary>
    public bool Click(Vector2 mouse) { Hook(); return pins != null && Pins.Click(mouse); }
    public bool DoubleClick(Vector2 mouse) { return pins != null && Pins.DoubleClick(mouse); }
    public bool Press(Vector2 mouse) { return pins != null && Pins.Press(mouse); }
    public bool Hover(Vector2 mouse) { return pins != null && Pins.Hover(mouse); }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return pins != null && Pins.DragStart(mouseFrom, delta); }
    public void Drag(Vector2 mouseFrom, Vector2 delta) { if (pins != null) Pins.Drag(mouseFrom, delta); }
    public void FinishDrag() { if (pins != null) Pins.FinishDrag(); }
    public bool Wheel(Vector2 center, float value) { return pins != null && Pins.Wheel(center, value); }
    public bool ZoomGesture(Vector2 center, float value) { return pins != null && Pins.ZoomGesture(center, value); }
}
