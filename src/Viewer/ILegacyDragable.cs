/// <summary>
/// Lets an item say whether it can be dragged at this moment.
/// </summary>
public interface ILegacyDragable
{
    bool CanBeDraggedNow();
}
