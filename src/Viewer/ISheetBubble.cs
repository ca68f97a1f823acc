/*
 * A bubble placed on a sheet in 2D: it is positioned, scaled, hit-tested by point, reparented and
 * recycled.
 */
using UnityEngine;

public interface ISheetBubble
{
    void SetPosition2D(Vector2 pos);
    bool IsForSingleView();
    bool IsClicked(Vector2 pos);
    Transform containerTransform { get; }

    void SetScale(float scale);

    void CallRecycle(bool changeParent);
    void EnsureParentIs(Transform targetParent);
}
