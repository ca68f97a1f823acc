using markup;
using UnityEngine;

/// <summary>How a selected markup is taken by the pointer: by one of its handles, else by its body.</summary>
public class SelectedClickStrategy
{
    public HandleData? GetHandle(IDraggableMarkup markup, Vector2 local)
    {
        return markup != null ? markup.GetHandleByPosition(local) : null;
    }

    public bool IsOnBody(IDrawbleMarkup markup, Vector2 local)
    {
        return markup != null && markup.IsClicked(local);
    }
}

/// <summary>Which markup the pointer is on: the selected one by its handles or body, another by its body.</summary>
public class ClickStrategy<T> where T : class, IEditableMarkup
{
    readonly SelectedClickStrategy selected;

    public ClickStrategy(SelectedClickStrategy selected)
    {
        this.selected = selected;
    }

    public SelectedClickStrategy Selected { get { return selected; } }

    public HandleData? GetSelectedHandle(T selectedMarkup, Vector2 local)
    {
        return selected.GetHandle(selectedMarkup, local);
    }

    public bool IsClicked(T markup, Vector2 local)
    {
        return selected.IsOnBody(markup, local);
    }
}
