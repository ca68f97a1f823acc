/*
 * A sheet view that also handles gestures and zoom buttons. It redeclares ZoomIn and ZoomOut with
 * new, hiding the inherited members. It moves to positions, tracks registered position receivers,
 * and reports its document rect, extents and current view UV.
 */
using System;
using UnityEngine;

public interface ISheetView : IBasicSheetView, IGestureHandler, IZoomButtonsHandler
{
    event Action OnDoubleClick;
    new void ZoomIn();
    new void ZoomOut();

    void MoveToPosition(Vector2 pos);
    bool IsMoving {  get; }

    Rect GetDocumentRect();
    float WidthInPoints { get; }

    void AddPositionReciever(ISheetPositionReciever mup);
    void PopPositionReciever(ISheetPositionReciever mup);

    string SheetPath { get;  }
    bool HasExtents { get; }
    Vector2 SheetExtents { get; }

    Rect GetCurrentViewUV();
    IVectorTexureView GetVectorTexureView();
}
