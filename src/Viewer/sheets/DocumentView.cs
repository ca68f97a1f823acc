/*
 * Opens a page of a vector document through VectorDocumentProcessor and renders it into a texture
 * at the current zoom and offset. The constructor requests the document. Its callback stores the
 * document and the page, applies the starting zoom and offset, reports success, and then runs any
 * page change asked for meanwhile. TakePage is where pageDesc and Page change, and only on
 * success. Rendering and the UV and fit helpers all build on CurrentSheetRect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The view of one page of a vector document (the sheet views). Zoom 1 fits the page into the
/// viewport; Position is the offset of the page centre from the viewport centre, in pixels (y up).
/// The document opens asynchronously: until then the view has no page and renders nothing.
/// </summary>
public sealed class DocumentView : DocumentViewBase
{
    /// <summary>
    /// Description of the page shown. It is null until a page opens and again after Close.
    /// </summary>
    VectorDocumentPageDesc pageDesc;
    Action<VectorDocumentProcessor.OpenResultCode> pendingOpen;

    /// <summary>
    /// Read on each render. Changing it does not itself ask for a new render.
    /// </summary>
    public int Rotation { get; set; }

    public DocumentView(IVectorTexureView view, string documentPath, int pageIdx, float zoom, Vector2 offset, int rotation, Action<bool> onOpened)
        : base(VectorDocumentProcessor.DocumentTextureType.Default, null, view)
    {
        DocumentPath = documentPath;
        Rotation = rotation;
        VectorDocumentProcessor.Instance.AsyncGetDocument(documentPath, pageIdx, (code, data, pd) =>
        {
            // The view was closed before the document arrived, so the document is released instead
            // of kept.
            if (!IsValid)
            {
                if (data != null)
                    data.Release();
                return;
            }
            // The document is stored even when opening failed. Zoom and offset are applied only
            // when both the document and the page succeed.
            SetDocument(data);
            if (code == VectorDocumentProcessor.OpenResultCode.Success)
                code = TakePage(pageIdx, pd);
            if (code == VectorDocumentProcessor.OpenResultCode.Success)
            {
                Zoom = zoom;
                Position = offset;
                InvalidateRender();
            }
            if (onOpened != null)
                onOpened(code == VectorDocumentProcessor.OpenResultCode.Success);
            // A page change queued while the document was opening runs after onOpened and receives
            // the document's result.
            var next = pendingOpen;
            pendingOpen = null;
            if (next != null)
                next(code);
        });
    }

    VectorDocumentProcessor.OpenResultCode TakePage(int pageIdx, VectorDocumentPageDesc pd)
    {
        var result = OnPageOpened(pd);
        if (result == VectorDocumentProcessor.OpenResultCode.Success)
        {
            // pageDesc is assigned before Page, so OnPageChanged, which reads it, sees the new
            // page. A failed page leaves the previous page in place.
            pageDesc = pd;
            Page = pageIdx;
        }
        return result;
    }

    protected override void OnPageChanged()
    {
        if (pageDesc != null)
            Extents = pageDesc.Extents;
    }

    protected override void OpenPageImpl(int pageIdx, Action<VectorDocumentProcessor.OpenResultCode> onOpened)
    {
        if (DocumentDesc == null)
        {
            // still opening: the page asked last is opened after it
            pendingOpen = code =>
            {
                // If the page asked for is the one the document opened with, or opening failed,
                // the caller gets the result at once. Otherwise that page is requested now.
                if (code == VectorDocumentProcessor.OpenResultCode.Success && pageIdx != Page)
                    OpenPageImpl(pageIdx, onOpened);
                else if (onOpened != null)
                    onOpened(code);
            };
            return;
        }
        VectorDocumentProcessor.Instance.AsyncGetPage(DocumentPath, pageIdx, pd =>
        {
            var result = TakePage(pageIdx, pd);
            if (result == VectorDocumentProcessor.OpenResultCode.Success)
                InvalidateRender();
            if (onOpened != null)
                onOpened(result);
        });
    }

    /// <summary>The page size in pixels at zoom 1: the page fitted into the viewport.</summary>
    public Vector2 InitialSize()
    {
        return InitialSize(Viewport.size);
    }

    /// <summary>The page size in pixels fitted into size.</summary>
    public Vector2 InitialSize(Vector2 size)
    {
        var extents = Extents;
        // With no known extents, the page is taken as filling size.
        if (extents.x <= 0f || extents.y <= 0f)
            return size;
        return extents * GetPageScaleToFitInto(size, extents);
    }

    protected override float GetZoomToFit(Rect fitRect)
    {
        var initial = InitialSize();
        var fit = InitialSize(fitRect.size);
        // Both sizes are the extents times one factor, so they share an aspect and the width ratio
        // is the zoom. Example: widths 1000 and 500 give 0.5.
        return initial.x > 0 ? fit.x / initial.x : 1f;
    }

    /// <summary>The page on screen (y down), for an image of imgSize pixels showing the viewport.</summary>
    public Rect CurrentSheetRect(Vector2 imgSize)
    {
        var size = InitialSize() * Zoom;
        var center = Viewport.center + Position;
        // Flips y to point down. Example: viewport (0,0,1000,800), Position (100,50) and a page of
        // 1000x500 at zoom 1 give centre (600,450) and rect (100,100,1000,500).
        var rect = new Rect(center.x - size.x * 0.5f, Viewport.height - center.y - size.y * 0.5f, size.x, size.y);
        if (Viewport.width > 0 && Viewport.height > 0 && imgSize.x > 0 && imgSize.y > 0)
        {
            var k = new Vector2(imgSize.x / Viewport.width, imgSize.y / Viewport.height);
            rect = new Rect(Vector2.Scale(rect.position, k), Vector2.Scale(rect.size, k));
        }
        return rect;
    }

    /// <summary>The visible part of the page in UV space (0..1).</summary>
    public Rect GetCurrentViewUV()
    {
        var page = CurrentSheetRect(Viewport.size);
        if (page.width <= 0 || page.height <= 0)
            return new Rect(0, 0, 1, 1);
        var min = new Vector2((0 - page.xMin) / page.width, (0 - page.yMin) / page.height);
        var max = new Vector2((Viewport.width - page.xMin) / page.width, (Viewport.height - page.yMin) / page.height);
        min = Vector2.Max(min, Vector2.zero);
        max = Vector2.Min(max, Vector2.one);
        // Clamped to the page and kept non-negative, so a page off screen gives an empty rect.
        // Example: a page at x -500, 2000 wide, in a 1000-wide viewport shows 0.25..0.75.
        return Rect.MinMaxRect(min.x, min.y, Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
    }

    /// <summary>The page width in points.</summary>
    public float GetPointsWidth()
    {
        // Falls back to 1 while the extents are unknown, so callers can divide by it.
        return Extents.x > 0 ? Extents.x : 1f;
    }

    public VectorDocumentProcessor.PathPoint[] GetPageSegments()
    {
        var segments = pageDesc != null ? pageDesc.GetPageSegments() : null;
        return segments != null ? segments.ToArray() : new VectorDocumentProcessor.PathPoint[0];
    }

    /// <summary>The straight segments of the page drawing (a moveTo point starts a new path).</summary>
    public IEnumerator<Edge> GetPageSegmentsEnumerator()
    {
        var points = GetPageSegments();
        // Each point joins the previous one unless it starts a path. Example: A(move), B, C,
        // D(move), E yields AB, BC and DE.
        for (int i = 1; i < points.Length; ++i)
        {
            if (points[i].moveTo)
                continue;
            yield return new Edge(new Vector2(points[i - 1].x, points[i - 1].y), new Vector2(points[i].x, points[i].y));
        }
    }

    public VectorDocumentProcessor.DocumentViewport[] GetDocumentViewports()
    {
        var viewports = pageDesc != null ? pageDesc.GetDocumentViewports() : null;
        return viewports != null ? viewports.ToArray() : new VectorDocumentProcessor.DocumentViewport[0];
    }

    protected override int RenderImpl()
    {
        var pd = pageDesc;
        if (pd == null || !pd.IsValid)
            return 0;
        // Rendered with this frame's rectangle. left and top are where the viewport origin falls
        // on the page, truncated to whole pixels.
        var pageRect = CurrentSheetRect(Viewport.size);
        var bufferParams = new VectorDocumentProcessor.ImageBufferParams
        {
            pageHandle = pd.Handle,
            rotation = Rotation,
            textureWidth = Texture.width,
            textureHeight = Texture.height,
            texturePointer = Texture.GetNativeTexturePtr(),
            left = (int)-pageRect.xMin,
            top = (int)-pageRect.yMin,
            width = (int)pageRect.width,
            height = (int)pageRect.height,
            destX = 0,
            destY = 0,
            destWidth = Texture.width,
            destHeight = Texture.height,
            flags = VectorDocumentProcessor.ERenderFlags.ForceRedraw | VectorDocumentProcessor.ERenderFlags.Clear
        };
        var buffer = RenderBufferHandle;
        return VectorDocumentProcessor.Instance.AsyncRender(rt =>
        {
            // The render stops at any step once the render task or the view is no longer valid,
            // leaving renderDocFrameFinished unchanged.
            if (!rt.IsValid || !IsValid)
                return;
            bool finished = false;
            VectorDocumentProcessor.Instance.DoRender(buffer, bufferParams, ref finished);
            while (!finished)
            {
                if (!rt.IsValid || !IsValid)
                    return;
                VectorDocumentProcessor.Instance.DoContinueRender(buffer, ref finished);
            }
            renderDocFrameFinished = rt.ThisFrame;
        }, Texture);
    }

    public override void Close()
    {
        // Dropping the page and any queued page request makes RenderImpl draw nothing from here
        // on.
        pageDesc = null;
        pendingOpen = null;
        base.Close();
    }
}
