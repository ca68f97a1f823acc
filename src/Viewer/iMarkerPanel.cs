/// <summary>
/// A marker panel refreshed from a component and a clash id, or cleared.
/// </summary>
public interface iMarkerPanel
{
    void Refresh(MarkerComponent comp, ClashId clash);
    void Clear();
}
