/*
 * Shows a single-picture legacy sheet in an iGUI image. The view is kept as centerUV (the sheet
 * point at the centre of the area, 0..1) and zoom (1: the sheet fits). GetDocumentRect derives the
 * picture's screen rect from these values, the margins and the screen size. Apply places the image
 * there and then notifies the position receivers, and every change of view ends in Apply. Zoom,
 * drag, focus and fit only rewrite centerUV and zoom. As a gesture handler it takes double-clicks
 * (raising OnDoubleClick), drags, wheel and pinch, and lets clicks, presses, hovers and mouse-down
 * pass.
 */
using System;
using UnityEngine;

/// <summary>
/// The iGUI view of a legacy sheet (one picture, no vector data): pans and zooms the picture within
/// the margins. The point of view is kept as the sheet point (UV) at the centre and a zoom (1: the
/// sheet fits). Receivers are told when it moves.
/// </summary>
public class LegacySheetView : MonoBehaviour, ISheetView
{
    [SerializeField] public iGUI.iGUIElement panel;
    [SerializeField] public iGUI.iGUIImage image;

    public event Action OnDoubleClick = () => { };

    const float zoomKf = 1.2f;
    const float minZoom = 0.25f;
    const float maxZoom = 32f;

    /// <summary>
    /// SetMarkupContainer and AddPositionReciever both add to this same list; each receiver is told
    /// after every Apply.
    /// </summary>
    readonly SheetPositionRecievers recievers = new SheetPositionRecievers();
    RectOffset margins = new RectOffset();
    MySheetTiles tiles;
    string sheetPath;
    Vector2 centerUV = new Vector2(0.5f, 0.5f);
    float zoom = 1f;

    public MySheetTiles Tiles { get { return tiles; } }

    public bool Visible
    {
        get { return panel != null && panel.enabled; }
        set { if (panel != null) panel.setEnabled(value); }
    }

    public string SheetPath { get { return sheetPath; } }
    /// <summary>
    /// HasExtents is true only once a picture with a width is loaded; WidthInPoints falls back to 1
    /// rather than 0 when there is no picture.
    /// </summary>
    public bool HasExtents { get { return PictureSize.x > 0; } }
    public Vector2 SheetExtents { get { return PictureSize; } }
    public float WidthInPoints { get { return PictureSize.x > 0 ? PictureSize.x : 1f; } }
    public bool IsMoving { get { return false; } }

    Vector2 PictureSize
    {
        get { return image != null && image.image != null ? new Vector2(image.image.width, image.image.height) : Vector2.zero; }
    }

    Rect Area
    {
        get
        {
            return new Rect(margins.left, margins.top,
                aux.UnityHelpers.ui3ScreenWidth - margins.horizontal, aux.UnityHelpers.ui3ScreenHeight - margins.vertical);
        }
    }

    float FitScale
    {
        get
        {
            var s = PictureSize;
            var a = Area;
            return s.x > 0 && s.y > 0 ? Mathf.Min(a.width / s.x, a.height / s.y) : 1f;
        }
    }

    public void SetMarkupContainer(ISheetPositionReciever control)
    {
        recievers.AddMarkupContainer(control);
    }

    public void AddPositionReciever(ISheetPositionReciever mup) { recievers.AddMarkupContainer(mup); }
    public void PopPositionReciever(ISheetPositionReciever mup) { recievers.PopMarkupContainer(mup); }

    public void SetMargins(RectOffset value)
    {
        margins = value ?? new RectOffset();
        Apply();
    }

    public void Refresh(string path, MySheetTiles sheetTiles)
    {
        sheetPath = path;
        tiles = sheetTiles;
        // The 2x2 texture is a placeholder that LoadImage resizes; a missing file leaves it as the
        // picture.
        var tex = new Texture2D(2, 2);
        if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            tex.LoadImage(System.IO.File.ReadAllBytes(path));
        if (image != null)
            image.image = tex;
        // Each Refresh resets the view to the whole sheet.
        centerUV = new Vector2(0.5f, 0.5f);
        zoom = 1f;
        Apply();
    }

    /// <summary>Shows the sheet around pos (UV) at scale (zoom); no pos: the whole sheet.</summary>
    public void Refresh(string path, MySheetTiles sheetTiles, Vector2 pos, float scale)
    {
        Refresh(path, sheetTiles);
        // A pos of exactly (0,0) counts as no position, so this overload cannot centre on the
        // top-left corner and shows the whole sheet instead.
        if (pos != Vector2.zero)
        {
            centerUV = pos;
            zoom = Mathf.Clamp(scale, minZoom, maxZoom);
            Apply();
        }
    }

    /// <summary>The point of view: x, y the sheet point (UV) at the centre, z the zoom.</summary>
    public Vector3 GetSheetParams()
    {
        return new Vector3(centerUV.x, centerUV.y, zoom);
    }

    public void Clear()
    {
        sheetPath = null;
        tiles = null;
        if (image != null)
            image.image = null;
    }

    public Rect GetDocumentRect()
    {
        // The size is the picture times the fit scale times the zoom. The rect is placed so that
        // centerUV lands on the area centre: with centre (500,400) and size 1000x800, UV (0.5,0.5)
        // puts the rect at (0,0), and UV (0.25,0.5) puts it at x = 250.
        var size = PictureSize * FitScale * zoom;
        var center = Area.center;
        return new Rect(center - Vector2.Scale(centerUV, size), size);
    }

    public Rect GetCurrentViewUV()
    {
        var doc = GetDocumentRect();
        var a = Area;
        if (doc.width <= 0 || doc.height <= 0)
            return new Rect(0, 0, 1, 1);
        // The area's corners are converted into UV of the picture rect. Example: a picture rect
        // (0,0) of 2000x1600 and an area (0,0) of 1000x800 give UV (0,0) to (0.5,0.5).
        var min = new Vector2((a.xMin - doc.xMin) / doc.width, (a.yMin - doc.yMin) / doc.height);
        var max = new Vector2((a.xMax - doc.xMin) / doc.width, (a.yMax - doc.yMin) / doc.height);
        // Clamping to 0..1 and the Max guard keep the result inside the sheet with no negative
        // size, even when the area is wholly off the picture.
        min = Vector2.Max(min, Vector2.zero);
        max = Vector2.Min(max, Vector2.one);
        return Rect.MinMaxRect(min.x, min.y, Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
    }

    /// <summary>A legacy sheet is one picture: no vector document draws it (its markups go over the picture).</summary>
    public IVectorTexureView GetVectorTexureView()
    {
        return null;
    }

    public void MoveToPosition(Vector2 pos)
    {
        centerUV = pos;
        Apply();
    }

    public void FocusOnRect(Rect focusUV, float zoomKoeff)
    {
        centerUV = focusUV.center;
        // The zoom makes the focus rect fill the fitted size: a rect 0.25 wide and 0.5 high with
        // koeff 1 gives min(4, 2) = 2. A zero-size rect only recentres.
        if (focusUV.width > 0 && focusUV.height > 0)
            zoom = Mathf.Clamp(Mathf.Min(1f / focusUV.width, 1f / focusUV.height) * zoomKoeff, minZoom, maxZoom);
        Apply();
    }

    public void FitToScreen()
    {
        centerUV = new Vector2(0.5f, 0.5f);
        zoom = 1f;
        Apply();
    }

    public void Fit() { FitToScreen(); }
    public void ZoomIn() { ZoomAt(Area.center, zoomKf); }
    public void ZoomOut() { ZoomAt(Area.center, 1 / zoomKf); }

    void ZoomAt(Vector2 screenPoint, float k)
    {
        var doc = GetDocumentRect();
        if (doc.width <= 0 || doc.height <= 0)
            return;
        // under is the sheet UV below the pointer before zooming, and the factor is then
        // recomputed to the clamped step.
        var under = new Vector2((screenPoint.x - doc.x) / doc.width, (screenPoint.y - doc.y) / doc.height);
        var newZoom = Mathf.Clamp(zoom * k, minZoom, maxZoom);
        k = newZoom / zoom;
        zoom = newZoom;
        // Moving the centre toward under by 1/k keeps that point under the pointer. With under
        // (0.75,0.5), centre (0.5,0.5) and k = 2, the centre becomes (0.625,0.5).
        centerUV = under + (centerUV - under) / k;
        Apply();
    }

    void Apply()
    {
        if (image != null)
            image.setPositionAndSize(GetDocumentRect());
        recievers.CallSheetPositionUpdated();
    }

    public bool BlockMouseDown(Vector2 mouse) { return false; }
    public bool Click(Vector2 mouse) { return false; }

    public bool DoubleClick(Vector2 mouse)
    {
        OnDoubleClick();
        return true;
    }

    public bool Press(Vector2 mouse) { return false; }
    public bool Hover(Vector2 mouse) { return false; }
    /// <summary>
    /// Always takes the drag and applies its first delta at once.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { Drag(mouseFrom, delta); return true; }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        var doc = GetDocumentRect();
        if (doc.width <= 0 || doc.height <= 0)
            return;
        // The pixel delta is divided by the picture's screen size to get UV and subtracted so the
        // picture follows the pointer; y is negated for the opposite vertical direction. On a
        // picture 1000 pixels wide, a 100-pixel drag moves centre.x by -0.1.
        centerUV -= new Vector2(delta.x / doc.width, -delta.y / doc.height);
        Apply();
    }

    public void FinishDrag() { }
    public bool Wheel(Vector2 center, float value) { ZoomAt(center, value > 0 ? zoomKf : 1 / zoomKf); return true; }
    /// <summary>
    /// The pinch value is a change, so the factor is value + 1, as in ImageGestureHandler.
    /// </summary>
    public bool ZoomGesture(Vector2 center, float value) { ZoomAt(center, value + 1); return true; }
}
