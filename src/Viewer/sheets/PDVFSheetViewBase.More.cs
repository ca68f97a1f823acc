using UnityEngine;

public abstract partial class PDVFSheetViewBase
{
    public bool Wheel(Vector2 center, float value)
    {
        return ZoomWheel(center, value);
    }

    public void Fit()
    {
        FitToScreen();
    }

    public void AddPositionReciever(ISheetPositionReciever mup)
    {
        AddMarkupContainer(mup);
    }

    public void PopPositionReciever(ISheetPositionReciever mup)
    {
        PopMarkupContainer(mup);
    }

    /// <summary>True once an open document gives its page size.</summary>
    public bool HasExtents
    {
        get { return docView != null && docView.Extents.x != 0; }
    }

    public float WidthInPoints
    {
        get { return GetPointsWidth(); }
    }

    /// <summary>The vector document shown; null while none is open.</summary>
    public VectorDocumentData DocumentData
    {
        get { return docView != null ? docView.DocumentDesc : null; }
    }
}
