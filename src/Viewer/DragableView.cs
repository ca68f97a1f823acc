using UnityEngine;

/// <summary>
/// The image of a dragged tree row that follows the pointer while viewpoints are dragged; spawned from
/// a pool and given back with Release when the drag ends.
/// </summary>
public class DragableView : MonoBehaviour
{
    public virtual void Release()
    {
        this.Recycle(true);
    }
}
