/*
 * Pans and zooms an iGUI image inside its container as a gesture handler. The image's
 * positionAndSize rect holds the layout and is read back and rewritten on every step, while zoom
 * is tracked separately as a multiple of the fitted size. FitHandler resets zoom to 1 and centres
 * the fitted image, ZoomAt scales the rect about a container point, and Drag shifts it.
 * Double-click, wheel and pinch are always consumed, and a drag is taken whenever an image is set,
 * so later handlers in a GestureSystem list do not see them; click, press, hover and mouse-down
 * pass on.
 */
using UnityEngine;

/// <summary>
/// Pans and zooms an image (a snapshot, a photo) within its container: drag moves it, wheel and pinch
/// zoom around the pointer, Fit shows it whole.
/// </summary>
public class ImageGestureHandler : MonoBehaviour, IGestureHandler
{
    /// <summary>How an image is shown: its rect within the container and the zoom (1: fitted).</summary>
    public class ImgProps
    {
        public Rect imageRect;
        public Rect containerRect;
        public float zoom;

        /// <summary>A point of the container in UV of the image (0..1).</summary>
        public Vector2 ToImageUV(Vector2 containerPoint)
        {
            // A zero-size image rect gives zero instead of dividing by zero.
            if (imageRect.width <= 0 || imageRect.height <= 0)
                return Vector2.zero;
            return new Vector2((containerPoint.x - imageRect.x) / imageRect.width, (containerPoint.y - imageRect.y) / imageRect.height);
        }
    }

    [SerializeField] public iGUI.iGUIElement container;
    [SerializeField] public iGUI.iGUIImage image;

    public float zoomKf = 1.2f;
    public float maxZoom = 8f;

    float zoom = 1f;

    Rect ContainerRect { get { return container != null ? container.getAbsoluteRect() : new Rect(); } }

    Vector2 ImageSize
    {
        get { return image != null && image.image != null ? new Vector2(image.image.width, image.image.height) : Vector2.one; }
    }

    float FitScale
    {
        get
        {
            var c = ContainerRect.size;
            var s = ImageSize;
            // The smaller ratio makes the whole image fit: a 1600x800 image in an 800x600
            // container gives min(0.5, 0.75) = 0.5, so 800x400.
            return s.x > 0 && s.y > 0 ? Mathf.Min(c.x / s.x, c.y / s.y) : 1f;
        }
    }

    public ImgProps GetProps()
    {
        return new ImgProps { imageRect = image != null ? image.positionAndSize : new Rect(), containerRect = ContainerRect, zoom = zoom };
    }

    public void FitHandler()
    {
        zoom = 1f;
        var size = ImageSize * FitScale;
        var c = ContainerRect.size;
        // Centres the fitted size, e.g. (800x600 - 800x400) / 2 puts the image at (0, 100).
        SetRect(new Rect((c - size) * 0.5f, size));
    }

    /// <summary>
    /// The container centre is taken in container-local coordinates, the same frame that Local
    /// gives for pointer positions.
    /// </summary>
    public void ZoomInHandler() { ZoomAt(ContainerRect.size * 0.5f, zoomKf); }
    public void ZoomOutHandler() { ZoomAt(ContainerRect.size * 0.5f, 1 / zoomKf); }

    void ZoomAt(Vector2 point, float k)
    {
        if (image == null)
            return;
        // The zoom never drops below 1 (the fitted size). The factor is recomputed to the step
        // actually taken, so at zoom 7 a factor of 1.2 becomes 8/7.
        var newZoom = Mathf.Clamp(zoom * k, 1f, maxZoom);
        k = newZoom / zoom;
        zoom = newZoom;
        var r = image.positionAndSize;
        // Keeps point fixed while scaling: with point (400,300), the rect at (0,100) and k = 2,
        // the rect moves to (-400,-100) and doubles in size.
        var pos = point + (r.position - point) * k;
        SetRect(new Rect(pos, r.size * k));
    }

    void SetRect(Rect r)
    {
        if (image != null)
            image.setPositionAndSize(r);
    }

    Vector2 Local(Vector2 mouse)
    {
        return mouse - ContainerRect.position;
    }

    public bool BlockMouseDown(Vector2 mouse) { return false; }
    public bool Click(Vector2 mouse) { return false; }
    public bool DoubleClick(Vector2 mouse) { FitHandler(); return true; }
    public bool Press(Vector2 mouse) { return false; }
    public bool Hover(Vector2 mouse) { return false; }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return image != null; }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (image == null)
            return;
        var r = image.positionAndSize;
        // The vertical delta is negated because the drag delta and the image rect run in opposite
        // y directions.
        r.position += new Vector2(delta.x, -delta.y);
        SetRect(r);
    }

    public void FinishDrag() { }
    public bool Wheel(Vector2 center, float value) { ZoomAt(Local(center), value > 0 ? zoomKf : 1 / zoomKf); return true; }
    /// <summary>
    /// The pinch value is used as a change, so the factor is value + 1: 0 leaves the zoom as it is
    /// and 0.1 zooms by 1.1.
    /// </summary>
    public bool ZoomGesture(Vector2 center, float value) { ZoomAt(Local(center), value + 1); return true; }
}
