/// <summary>
/// Highlights a drag hovering over the top or the bottom of an item, and removes that highlight.
/// </summary>
public interface ILegacyDragHoverable
{
    void HighlightHoverOverTop();
    void HighlightHoverOverBottom();

    void RemoveDragHighlight();
}
