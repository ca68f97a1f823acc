// Stand-in for the viewer's native vector document plug-in (it opened PDF and DWF sheets, rendered their
// pages and the markups drawn over them into textures on a render thread, and made page previews). No
// such renderer runs here: a document cannot be opened (AsyncGetDocument answers Error), so a sheet shows
// no page; render requests do nothing and their textures stay blank. Markup pages and render buffers are
// handed out as handles so that the markup views work; text is measured from its length and size.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class VectorDocumentProcessor
{
    public enum OpenResultCode { Success, Error, FileNotFound, UnsupportedFormat, PageNotFound }

    public enum DocumentTextureType { Default, Compare }

    /// <summary>What a page holds: a paper-space sheet (layout), the model space, or a scanned image.</summary>
    public enum DocumentType { Unknown, PaperSpace, Modelspace, Raster }

    [Flags]
    public enum ERenderFlags { None = 0, ForceRedraw = 1, Incremental = 2, Clear = 4 }

    /// <summary>A viewport of a document's page: its area (points) and its drawing scale on each axis.</summary>
    public struct DocumentViewport
    {
        public float minX, minY, maxX, maxY;
        public double scaleX, scaleY;
    }

    /// <summary>A point of a page's vector paths; a point that starts a path is marked.</summary>
    public struct PathPoint
    {
        public float x, y;
        public bool moveTo;
    }

    /// <summary>The drawing of one markup as the renderer takes it.</summary>
    public struct MarkupData
    {
        public int markupType;
        public Color color;
        public float lineWidth;
        /// <summary>The shape's points (page points): its outline, path or arrow ends.</summary>
        public Vector2[] points;
        public string text;
        public float fontSize;
    }

    public struct ImageBufferParams
    {
        public IntPtr pageHandle;
        public int left, top, width, height, rotation;
        public int textureWidth, textureHeight;
        public IntPtr texturePointer;
        public ERenderFlags flags;
        public int destX, destY, destWidth, destHeight;
    }

    /// <summary>A render request; it stays valid until a newer request for the same texture replaces it.</summary>
    public sealed class RenderToken
    {
        public bool IsValid { get; internal set; }
        public int ThisFrame { get; internal set; }
    }

    static VectorDocumentProcessor instance;
    public static VectorDocumentProcessor Instance { get { return instance ?? (instance = new VectorDocumentProcessor()); } }

    public static void CloseInstance()
    {
        instance = null;
    }

    /// <summary>Lets the renderer work through the requests of the frame (the engine's render event).</summary>
    public static void IssuePluginEvent() { }

    long nextHandle = 1;
    IntPtr NewHandle() { return new IntPtr(nextHandle++); }
    int nextRender = 1;

    public bool IsOpen { get; private set; }

    public void Open()
    {
        IsOpen = true;
    }

    #region documents and pages

    public void AsyncGetDocument(string path, int pageIdx, Action<OpenResultCode, VectorDocumentData, VectorDocumentPageDesc> callback)
    {
        var document = new VectorDocumentData(path, 0, IntPtr.Zero, new Vector2[0]);
        document.Retain();
        callback(System.IO.File.Exists(path) ? OpenResultCode.Error : OpenResultCode.FileNotFound, document, null);
    }

    public void AsyncGetPage(string path, int pageIdx, Action<VectorDocumentPageDesc> callback)
    {
        callback(null);
    }

    public void DropDocument(VectorDocumentData document, bool immediateClose)
    {
        document.Dispose();
    }

    public static void DoCloseDocument(IntPtr document) { }
    public static void DoOpenPage(IntPtr document, int pageIdx, ref IntPtr page) { page = IntPtr.Zero; }
    public static void DoClosePage(IntPtr page) { }
    public static void DoGetPageExtents(IntPtr page, out Vector2 extents) { extents = Vector2.zero; }
    public static void DoDumpPageSegments(IntPtr page, out PathPoint[] points) { points = new PathPoint[0]; }
    public static void DoGetViewportData(IntPtr page, out DocumentViewport[] viewports) { viewports = new DocumentViewport[0]; }

    /// <summary>Makes a page's picture and its title block's picture: no renderer, so none is made.</summary>
    public void AsyncGetSheetPreview(string path, int pageIdx, int rotation, string thumbPath, string thumbPathOCR, Func<bool> stillWanted, Action<bool> callback)
    {
        callback(false);
    }

    #endregion

    #region rendering

    public IntPtr AcquireDocRenderBuffer() { return NewHandle(); }
    public IntPtr AcquireMarkupsRenderBuffer() { return NewHandle(); }

    public Texture2D AcquireNewTexture(int width, int height) { return new Texture2D(width, height); }

    public Texture2D AcquireMarkupTexture(MarkupsViewDecorator.TextureType textureType)
    {
        return new Texture2D(Screen.width > 0 ? Screen.width : 1, Screen.height > 0 ? Screen.height : 1);
    }

    /// <summary>Runs the render task (nothing is drawn by it here); answers the request's number.</summary>
    public int AsyncRender(Action<RenderToken> task, Texture texture)
    {
        task(new RenderToken { IsValid = true, ThisFrame = Time.frameCount });
        return nextRender++;
    }

    public void AsyncRenderQueued(Action<RenderToken> task, Texture2D texture, Action<Texture2D> onRendered)
    {
        AsyncRender(task, texture);
        onRendered(texture);
    }

    public void CancelRender(Texture2D texture) { }

    public void DoRender(IntPtr renderBuffer, ImageBufferParams parameters, ref bool finished) { finished = true; }
    public void DoContinueRender(IntPtr renderBuffer, ref bool finished) { finished = true; }
    public void DoBlitImageBuffer(IntPtr renderBuffer, Vector2 delta) { }

    #endregion

    #region markups

    public IntPtr CreateMarkupPage() { return NewHandle(); }

    public void DoCreateMarkup(IntPtr page, int markupType, ref IntPtr markup) { markup = NewHandle(); }
    public void DoUpdateMarkup(IntPtr page, IntPtr markup, ref MarkupData data) { }
    public void DoChangeLayer(IntPtr page, IntPtr markup, int layer) { }
    public void DoClearMarkup(IntPtr page, IntPtr markup) { }

    public void DoRenderMarkups(IntPtr page, Vector2 offset, Vector2 size, IntPtr texture, int textureWidth, int textureHeight, IntPtr renderBuffer) { }

    /// <summary>Width and height of a line of text of the given size: about half the size per character.</summary>
    public void AsyncGetTextLineExtents(IntPtr page, string text, float fontSize, Action<float, float> callback)
    {
        callback((text ?? "").Length * fontSize * 0.5f, fontSize);
    }

    public void AsyncGetTextExtents(IntPtr page, markup.IVectorMarkupDrawablePart part, Action<float, float> callback)
    {
        var data = new MarkupData();
        part.UpdateRenderData(ref data);
        float width = 0, height = 0;
        foreach (var line in (data.text ?? "").Split('\n'))
        {
            width = Mathf.Max(width, line.Length * data.fontSize * 0.5f);
            height += data.fontSize;
        }
        callback(width, height);
    }

    #endregion
}
