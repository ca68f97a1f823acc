using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// A view of a vector document rendered into a texture the size of the viewport: the page shown,
/// the zoom and the position of the page against the viewport. Changing them invalidates the
/// picture; Render starts a new render when one is due (not while locked by a drag). The subclass
/// lays the pages out (RenderImpl, OpenPageImpl, GetZoomToFit).
/// </summary>
public abstract class DocumentViewBase
{
    public const float DefaultMinZoom = 0.01f;
    public const float DefaultMaxZoom = 64f;

    readonly VectorDocumentProcessor.DocumentTextureType textureType;
    readonly IVectorTexureView view;
    string documentPath;
    int page;
    float zoom = 1f;
    Vector2 position;
    Rect viewport;
    bool renderNeeded = true;
    bool renderLocked;
    int lastRenderRequest;
    int renderRequested;

    protected float minZoom = DefaultMinZoom;
    protected float maxZoom = DefaultMaxZoom;

    /// <summary>Frame number of the last render pass finished (written by the render thread).</summary>
    protected volatile int renderDocFrameFinished;

    /// <summary>Called after each change of position or zoom.</summary>
    public Action OnPositionChanged;

    protected DocumentViewBase(VectorDocumentProcessor.DocumentTextureType textureType, VectorDocumentData documentDesc, IVectorTexureView view)
    {
        this.textureType = textureType;
        this.view = view;
        IsValid = true;
        RenderBufferHandle = VectorDocumentProcessor.Instance.AcquireDocRenderBuffer();
        viewport = new Rect(0, 0, Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height));
        SetDocument(documentDesc);
    }

    /// <summary>The open document; null until it is opened.</summary>
    public VectorDocumentData DocumentDesc { get; private set; }

    public string DocumentPath
    {
        get { return DocumentDesc != null ? DocumentDesc.Path : documentPath; }
        protected set { documentPath = value; }
    }

    public VectorDocumentProcessor.DocumentTextureType TextureType { get { return textureType; } }

    /// <summary>False once closed: running render tasks stop.</summary>
    public bool IsValid { get; private set; }

    public IntPtr RenderBufferHandle { get; private set; }

    protected Texture2D Texture { get; private set; }

    public int PagesCount
    {
        get
        {
            if (DocumentDesc == null)
                return 0;
            return DocumentDesc.PagesExtents != null && DocumentDesc.PagesExtents.Length > 0
                ? DocumentDesc.PagesExtents.Length
                : DocumentDesc.TotalPagesCount;
        }
    }

    public int Page
    {
        get { return page; }
        protected set
        {
            page = value;
            OnPageChanged();
        }
    }

    /// <summary>Size of the current page in points.</summary>
    public Vector2 Extents { get; protected set; }

    /// <summary>The area rendered, in pixels.</summary>
    public Rect Viewport { get { return viewport; } }

    public bool IsDragging { get; private set; }

    public virtual bool IsMultipage { get { return false; } }

    public float Zoom
    {
        get { return zoom; }
        set { ChangeZoom(value, true); }
    }

    public Vector2 Position
    {
        get { return position; }
        set { ChangePosition(value, true); }
    }

    /// <summary>A move by delta while dragging (rendering follows when the drag ends).</summary>
    public Vector2 DeltaPosition
    {
        set
        {
            IsDragging = true;
            SetPositionDelta(value, false);
        }
    }

    protected void SetDocument(VectorDocumentData documentDesc)
    {
        DocumentDesc = documentDesc;
        if (documentDesc != null)
            documentPath = documentDesc.Path;
    }

    protected virtual void OnPageChanged()
    {
        if (DocumentDesc != null && DocumentDesc.PagesExtents != null && page >= 0 && page < DocumentDesc.PagesExtents.Length)
            Extents = DocumentDesc.PagesExtents[page];
    }

    /// <summary>Changes the render area (the texture follows on the next render).</summary>
    public void SetViewport(Rect value)
    {
        if (viewport == value)
            return;
        viewport = value;
        OnViewportChanged();
    }

    protected virtual void OnViewportChanged()
    {
        InvalidateRender();
    }

    protected virtual void InnerSetPosition(Vector2 newPosition, bool finalizeBoundsCheck)
    {
        position = newPosition;
    }

    /// <summary>Moves the page; true when it moved.</summary>
    public bool ChangePosition(Vector2 newPosition, bool finalizeBoundsCheck)
    {
        var old = position;
        InnerSetPosition(newPosition, finalizeBoundsCheck);
        if (old == position)
            return false;
        InvalidateRender();
        if (OnPositionChanged != null)
            OnPositionChanged();
        return true;
    }

    protected virtual void SetPositionDelta(Vector2 value, bool finalizeBoundsCheck)
    {
        ChangePosition(position + value, finalizeBoundsCheck);
    }

    protected virtual bool InnerChangeZoom(float zoomValue, bool finalizeBoundsCheck)
    {
        var z = Mathf.Clamp(zoomValue, minZoom, maxZoom);
        if (Mathf.Approximately(z, zoom))
            return false;
        zoom = z;
        return true;
    }

    /// <summary>Sets the zoom; true when it changed.</summary>
    public bool ChangeZoom(float zoomValue, bool finalizeBoundsCheck)
    {
        if (!InnerChangeZoom(zoomValue, finalizeBoundsCheck))
            return false;
        InvalidateRender();
        if (OnPositionChanged != null)
            OnPositionChanged();
        return true;
    }

    /// <summary>Zooms by factor keeping the point anchor (offset from the viewport centre) in place.</summary>
    public void ChangeZoom(float factor, Vector2 anchor)
    {
        var before = zoom;
        if (!InnerChangeZoom(zoom * factor, false))
            return;
        var k = zoom / before;
        ChangePosition(k * (position - anchor) + anchor, true);
        InvalidateRender();
        if (OnPositionChanged != null)
            OnPositionChanged();
    }

    /// <summary>The zoom at which the page fits fitRect.</summary>
    protected abstract float GetZoomToFit(Rect fitRect);

    public void FitInto(Rect fitRect)
    {
        ChangeZoom(GetZoomToFit(fitRect), true);
    }

    /// <summary>Pixels per point that make extents fit into size.</summary>
    public static float GetPageScaleToFitInto(Vector2 size, Vector2 extents)
    {
        if (extents.x <= 0f || extents.y <= 0f)
            return 1f;
        return Mathf.Min(size.x / extents.x, size.y / extents.y);
    }

    public void InvalidateRender()
    {
        renderNeeded = true;
        renderLocked = false;
        IsDragging = false;
    }

    /// <summary>No render until the next InvalidateRender (a drag in progress).</summary>
    public void LockRender()
    {
        renderLocked = true;
    }

    /// <summary>Starts a render when one is due.</summary>
    public void Render()
    {
        if (!IsValid || !renderNeeded || renderLocked)
            return;
        renderNeeded = false;
        EnsureTexture();
        renderRequested = ++lastRenderRequest;
        RenderImpl();
    }

    void EnsureTexture()
    {
        int w = Mathf.Max(1, (int)viewport.width), h = Mathf.Max(1, (int)viewport.height);
        if (Texture != null && Texture.width == w && Texture.height == h)
            return;
        Texture = VectorDocumentProcessor.Instance.AcquireNewTexture(w, h);
        if (view != null)
            view.OnViewportChanged(Texture);
    }

    /// <summary>Waits until the render requested last has drawn (or the view closed).</summary>
    public IEnumerator WaitForRendered()
    {
        while (IsValid && (renderNeeded || renderDocFrameFinished < renderRequested))
            yield return null;
    }

    protected abstract int RenderImpl();

    protected abstract void OpenPageImpl(int pageIdx, Action<VectorDocumentProcessor.OpenResultCode> onOpened);

    /// <summary>Opens a page of the document.</summary>
    public void Open(int pageIdx, Action<bool> onOpened)
    {
        OpenPageImpl(pageIdx, code =>
        {
            if (onOpened != null)
                onOpened(code == VectorDocumentProcessor.OpenResultCode.Success);
        });
    }

    /// <summary>Takes a page just opened: its size becomes the extents.</summary>
    protected VectorDocumentProcessor.OpenResultCode OnPageOpened(VectorDocumentPageDesc pd)
    {
        if (!IsValid)
            return VectorDocumentProcessor.OpenResultCode.Error;
        if (pd == null || !pd.IsValid)
            return VectorDocumentProcessor.OpenResultCode.PageNotFound;
        if (!IsMultipage)
            Extents = pd.Extents;
        return VectorDocumentProcessor.OpenResultCode.Success;
    }

    public virtual void Close()
    {
        if (!IsValid)
            return;
        IsValid = false;
        if (Texture != null)
            VectorDocumentProcessor.Instance.CancelRender(Texture);
        if (DocumentDesc != null)
            DocumentDesc.Release();
    }
}
