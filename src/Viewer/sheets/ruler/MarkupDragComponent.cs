using markup;
using UnityEngine;

/// <summary>
/// Dragging a markup over a sheet: a drag started on one of its handles moves that handle, one
/// started on its body moves it whole (when movable). Points go through the drawer to sheet units.
/// </summary>
public class MarkupDragComponent<TDrawer, T> where TDrawer : IMarkupMouseTransformer where T : class, IEditableMarkup
{
    readonly TDrawer drawer;
    readonly SelectedClickStrategy strategy;

    T dragged;
    HandleData? handle;
    Vector2 lastLocal;

    public MarkupDragComponent(TDrawer drawer, SelectedClickStrategy strategy)
    {
        this.drawer = drawer;
        this.strategy = strategy;
    }

    public bool IsDragging { get { return dragged != null; } }

    public bool DragStart(T markup, Vector2 fromMouse, Vector2 delta)
    {
        FinishDrag();
        if (markup == null)
            return false;
        var local = drawer.TransformPointToLocal(fromMouse);
        var h = strategy.GetHandle(markup, local);
        if (h == null && !(markup.Movable && strategy.IsOnBody(markup, local)))
            return false;
        Begin(markup, h, local);
        Drag(markup, fromMouse, delta);
        return true;
    }

    /// <summary>Starts a drag already decided (a markup being created, dragged by handle).</summary>
    public void InjectDragStarted(T markup, HandleData handleData, Vector2 delta)
    {
        FinishDrag();
        Begin(markup, handleData, handleData.position);
    }

    void Begin(T markup, HandleData? h, Vector2 local)
    {
        dragged = markup;
        handle = h;
        lastLocal = local;
        markup.SavePositionData();
        if (h != null)
            markup.ToggleSelection(h.Value, true);
    }

    public void Drag(T markup, Vector2 fromMouse, Vector2 delta)
    {
        if (dragged == null || markup != dragged)
            return;
        var local = drawer.TransformPointToLocal(fromMouse + delta);
        if (handle != null)
            dragged.DragHandle(lastLocal, local, handle.Value.index);
        else
            dragged.Move(local - lastLocal);
        lastLocal = local;
    }

    /// <summary>The handle being dragged; null while none (or the body) is.</summary>
    public HandleIndex? DraggingHandleIndex()
    {
        return dragged != null && handle != null ? handle.Value.handleIndex : (HandleIndex?)null;
    }

    public void FinishDrag()
    {
        if (dragged == null)
            return;
        if (handle != null)
            dragged.ToggleSelection(handle.Value, false);
        dragged.OnMouseUp();
        dragged = null;
        handle = null;
    }
}
