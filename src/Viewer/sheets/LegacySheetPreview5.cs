/*
 * Shows a legacy sheet image in a uGUI RawImage and pans and zooms it. Its state is zoom (screen
 * pixels per image pixel) and position (the image's anchored position), and Apply writes both onto
 * the RectTransform after each change. Refresh loads the file into a new texture but keeps the
 * current zoom and position, while FitToScreen scales the image to fit the area inside the
 * margins. As a gesture handler it takes mouse-down and drags only while visible, but wheel and
 * pinch even when hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

/// <summary>
/// The uGUI view of a legacy (tiled image) sheet: shows the sheet image, moves and zooms it within the
/// margins.
/// </summary>
public class LegacySheetPreview5 : MonoBehaviour, IBasicSheetView
{
    [SerializeField] public GameObject container;
    [SerializeField] public RawImage img;

    const float zoomKf = 1.2f;
    const float minZoom = 0.05f;
    const float maxZoom = 20f;

    RectOffset margins = new RectOffset();
    MySheetTiles tiles;
    string sheetPath;
    float zoom = 1f;
    Vector2 position;

    public string SheetPath { get { return sheetPath; } }
    public MySheetTiles Tiles { get { return tiles; } }
    public float ZoomValue { get { return zoom; } }
    public Vector2 Position { get { return position; } }

    public bool Visible
    {
        get { return container != null && container.activeSelf; }
        set { if (container != null) container.SetActive(value); }
    }

    public void Init()
    {
        Visible = false;
    }

    public void SetMargins(RectOffset value)
    {
        margins = value ?? new RectOffset();
    }

    /// <summary>Shows the sheet image of the file at path.</summary>
    public void Refresh(string path, MySheetTiles sheetTiles)
    {
        sheetPath = path;
        tiles = sheetTiles;
        // The 2x2 texture is a placeholder: LoadImage resizes it to the file's image, and a
        // missing file leaves the 2x2 texture shown.
        var tex = new Texture2D(2, 2);
        if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            tex.LoadImage(System.IO.File.ReadAllBytes(path));
        img.texture = tex;
        Apply();
    }

    public void Clear()
    {
        sheetPath = null;
        tiles = null;
        if (img != null)
            img.texture = null;
    }

    Vector2 ImageSize { get { return img != null && img.texture != null ? new Vector2(img.texture.width, img.texture.height) : Vector2.zero; } }

    Rect FitArea
    {
        get
        {
            // The area inside the margins; margins.horizontal is left plus right, so a right
            // margin of 300 on a 1920-wide screen leaves 1620.
            return new Rect(margins.left, margins.top,
                UnityHelpers.ui3ScreenWidth - margins.horizontal, UnityHelpers.ui3ScreenHeight - margins.vertical);
        }
    }

    public void FitToScreen()
    {
        var size = ImageSize;
        var area = FitArea;
        // The smaller ratio fits the whole image: an area of 1000x800 and an image of 2000x1000
        // give min(0.5, 0.8) = 0.5.
        zoom = size.x > 0 && size.y > 0 ? Mathf.Min(area.width / size.x, area.height / size.y) : 1f;
        position = area.center;
        Apply();
    }

    public void ZoomIn() { ZoomAt(FitArea.center, zoomKf); }
    public void ZoomOut() { ZoomAt(FitArea.center, 1 / zoomKf); }

    void ZoomAt(Vector2 center, float k)
    {
        var newZoom = Mathf.Clamp(zoom * k, minZoom, maxZoom);
        // The position is scaled about centre by the actual ratio before zoom is updated, so the
        // order matters: with centre (500,400), position (600,400) and zoom going from 1 to 2, the
        // position becomes (700,400).
        position = center + (position - center) * (newZoom / zoom);
        zoom = newZoom;
        Apply();
    }

    void Apply()
    {
        if (img == null)
            return;
        img.rectTransform.sizeDelta = ImageSize * zoom;
        img.rectTransform.anchoredPosition = position;
    }

    public bool BlockMouseDown(Vector2 mouse) { return Visible; }
    public bool Click(Vector2 mouse) { return false; }
    public bool DoubleClick(Vector2 mouse) { return false; }
    public bool Press(Vector2 mouse) { return false; }
    public bool Hover(Vector2 mouse) { return false; }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return Visible; }
    /// <summary>
    /// The delta is added unflipped, and no bounds are kept, so the image can be dragged fully off
    /// the area.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta) { position += delta; Apply(); }
    public void FinishDrag() { }
    public bool Wheel(Vector2 center, float value) { ZoomAt(center, value > 0 ? zoomKf : 1 / zoomKf); return true; }
    /// <summary>
    /// Unlike LegacySheetView, the pinch value is used directly as the factor, so a value of 0 is
    /// clamped up to minZoom.
    /// </summary>
    public bool ZoomGesture(Vector2 center, float value) { ZoomAt(center, value); return true; }
}
