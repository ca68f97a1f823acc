/*
 * Lets an element be created by dragging: it supplies its creation handle data and positions
 * itself from the drag start and image width.
 */
using markup;
using UnityEngine;

public interface ICreatableByDrag
{
    HandleData GetCreationHandleData();
    void SetPositionByDragStart(Vector2 start, float imgWidth);
}
