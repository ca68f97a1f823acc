/*
 * Picks the pointer's cursor over the selected markup. The drawer turns the screen point into
 * sheet-local units, then the click strategy tests the markup's handles first and its body second.
 * GetCursor only returns a cursor; Close applies the default one through the cursor manager.
 */
using markup;
using UnityEngine;

/// <summary>The cursor over markups: a hand on the selected markup's handles or body, the default elsewhere.</summary>
public class HoverCursorComponent<TDrawer, T> where TDrawer : IMarkupMouseTransformer where T : class, IEditableMarkup
{
    readonly TDrawer drawer;
    readonly ClickStrategy<T> strategy;
    bool closed;

    public HoverCursorComponent(TDrawer drawer, ClickStrategy<T> strategy)
    {
        this.drawer = drawer;
        this.strategy = strategy;
    }

    public CursorManager.CURSOR GetCursor(T selected, Vector2 mouse)
    {
        // Re-arms Close, so the first Close after a GetCursor resets the cursor and any further
        // Close does nothing.
        closed = false;
        if (selected == null)
            return CursorManager.CURSOR.eDEFAULT;
        var local = drawer.TransformPointToLocal(mouse);
        if (strategy.GetSelectedHandle(selected, local) != null)
            return CursorManager.CURSOR.eHAND;
        // A body that cannot be moved shows that it can be selected instead of a hand.
        if (strategy.IsClicked(selected, local))
            return selected.Movable ? CursorManager.CURSOR.eHAND : CursorManager.CURSOR.eCAN_SELECT;
        return CursorManager.CURSOR.eDEFAULT;
    }

    /// <summary>Puts the default cursor back.</summary>
    public void Close()
    {
        if (closed)
            return;
        closed = true;
        CursorManager.SetCursor(CursorManager.CURSOR.eDEFAULT);
    }
}
