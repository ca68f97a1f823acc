using System;
using UnityEngine;

/// <summary>
/// Clicks on the issue markups drawn over a sheet: a click on a markup of an issue (the opaque ones
/// first, then the transparent ones) raises OnMarkerMarkupClicked with that issue. Inactive, it
/// takes no gesture.
/// </summary>
public class MarkupsSheetClickHandler : IGestureHandler
{
    readonly MarkupManager opaque;
    readonly MarkupManager transparent;

    public event Action<MarkerComponent> OnMarkerMarkupClicked;

    public bool IsActive { get; set; }

    public MarkupsSheetClickHandler(MarkupManager opaque, MarkupManager transparent)
    {
        this.opaque = opaque;
        this.transparent = transparent;
    }

    MarkupManager.Shown Find(Vector2 mouse)
    {
        if (!IsActive)
            return null;
        var hit = opaque != null ? opaque.HitTest(mouse) : null;
        if (hit == null && transparent != null)
            hit = transparent.HitTest(mouse);
        return hit != null && hit.issue != null ? hit : null;
    }

    public bool Click(Vector2 mouse)
    {
        var hit = Find(mouse);
        if (hit == null)
            return false;
        if (OnMarkerMarkupClicked != null)
            OnMarkerMarkupClicked(hit.issue);
        return true;
    }

    public bool BlockMouseDown(Vector2 mouse) { return false; }
    public bool DoubleClick(Vector2 mouse) { return Find(mouse) != null; }
    public bool Press(Vector2 mouse) { return false; }
    public bool Hover(Vector2 mouse) { return false; }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return false; }
    public void Drag(Vector2 mouseFrom, Vector2 delta) { }
    public void FinishDrag() { }
    public bool Wheel(Vector2 center, float value) { return false; }
    public bool ZoomGesture(Vector2 center, float value) { return false; }
}
