// Stand-in for the viewer's native vector document plug-in (it opened PDF and DWF sheets, rendered their
// pages and the markups drawn over them into textures on a render thread, and made page previews). No
// renderer runs here: a document opens with what the project's sheet data says of it (the sheets of the
// loaded project whose file it is: its page count, each page's size from the sheet's outline, in points,
// and the sheet's viewports on the page); a PDF that no sheet names yet (an import) gives its pages, their
// MediaBox and their labels (the catalog's /PageLabels). Nothing is drawn: render requests do nothing and
// their textures stay blank, a page's previews are blank PNGs of its proportions. Markup pages
// and render buffers are handed out as handles so that the markup views work; text is measured from its
// length and size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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

    /// <summary>A page of an open document: its size (points), viewports and label.</summary>
    sealed class Page
    {
        public Vector2 extents;
        public string label = "";
        public DocumentViewport[] viewports = new DocumentViewport[0];
    }

    static readonly Dictionary<IntPtr, Page[]> documents = new Dictionary<IntPtr, Page[]>();
    static readonly Dictionary<IntPtr, Page> pages = new Dictionary<IntPtr, Page>();

    /// <summary>Feet of a sheet's outline in points (72 per inch).</summary>
    const float PointsPerFoot = 864f;

    /// <summary>The pages of the document at path: from the loaded project's sheets kept in that file, else from the PDF itself; null if neither knows it.</summary>
    static Page[] ReadDocument(string path)
    {
        string full = Path.GetFullPath(path);
        var sheets = LoadedProject.Instance == null ? new List<ralveto.Project.Sheet>()
            : LoadedProject.Instance.GetListSheets().Where(s => s.Body != null && s.Body.IsLocalExistByIndex(1)
                && string.Equals(Path.GetFullPath(s.Body.FullLocalPathByIndex(1)), full, StringComparison.OrdinalIgnoreCase)).ToList();
        Page[] result = sheets.Count > 0 ? new Page[sheets.Max(s => s.PageNumber) + 1] : ReadPdf(path);
        if (result == null)
            return null;
        foreach (var sheet in sheets)
        {
            vim.SSheet data = sheet.sheet;
            var page = new Page();
            if (data != null && data.outline != null)
            {
                Vector2 size = SheetsHelper.GetSheetSize(data) * PointsPerFoot;
                page.extents = size;
                page.viewports = (data.viewPorts ?? new List<vim.SViewPort>()).Where(p => p.boxMin != null && p.boxMax != null).Select(p =>
                {
                    Rect uv = SheetsHelper.GetPortRectUV(data, p);
                    double scale = p.cropBoxScale > 0 ? p.cropBoxScale : 1;
                    return new DocumentViewport { minX = uv.xMin * size.x, minY = uv.yMin * size.y, maxX = uv.xMax * size.x, maxY = uv.yMax * size.y, scaleX = scale, scaleY = scale };
                }).ToArray();
            }
            result[sheet.PageNumber] = page;
        }
        for (int i = 0; i < result.Length; i++)
            if (result[i] == null)
                result[i] = new Page();
        return result;
    }

    /// <summary>
    /// The pages of a PDF file: each object of "/Type /Page", sized by its MediaBox (or the first one of
    /// the file, which its page tree hands down; else US Letter); null for a file that is not a PDF.
    /// </summary>
    static Page[] ReadPdf(string path)
    {
        string text = File.ReadAllText(path, System.Text.Encoding.GetEncoding(28591));
        if (!text.StartsWith("%PDF"))
            return null;
        var box = new Regex(@"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)");
        Func<Match, Vector2> size = m => new Vector2(Number(m.Groups[3].Value) - Number(m.Groups[1].Value), Number(m.Groups[4].Value) - Number(m.Groups[2].Value));
        Match first = box.Match(text);
        Vector2 inherited = first.Success ? size(first) : new Vector2(612, 792);
        var result = new List<Page>();
        foreach (Match obj in Regex.Matches(text, @"\bobj\b(.*?)\bendobj\b", RegexOptions.Singleline))
        {
            if (!Regex.IsMatch(obj.Groups[1].Value, @"/Type\s*/Page(?![s\w])"))
                continue;
            Match own = box.Match(obj.Groups[1].Value);
            result.Add(new Page { extents = own.Success ? size(own) : inherited });
        }
        // Page labels: the /Nums of /PageLabels, each range from its page on: its prefix, then its decimal number (/S /D, from /St).
        Match nums = Regex.Match(text, @"/PageLabels\s*<<\s*/Nums\s*\[(.*?)\]", RegexOptions.Singleline);
        foreach (Match range in Regex.Matches(nums.Groups[1].Value, @"(\d+)\s*<<(.*?)>>", RegexOptions.Singleline))
        {
            int from = int.Parse(range.Groups[1].Value);
            Match start = Regex.Match(range.Groups[2].Value, @"/St\s+(\d+)");
            bool numbered = Regex.IsMatch(range.Groups[2].Value, @"/S\s*/D");
            for (int i = from; i < result.Count; i++)
                result[i].label = Regex.Match(range.Groups[2].Value, @"/P\s*\((.*?)\)").Groups[1].Value
                    + (numbered ? (i - from + (start.Success ? int.Parse(start.Groups[1].Value) : 1)).ToString() : "");
        }
        return result.ToArray();
    }

    static float Number(string s) { return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }

    public void AsyncGetDocument(string path, int pageIdx, Action<OpenResultCode, VectorDocumentData, VectorDocumentPageDesc> callback)
    {
        Page[] doc = File.Exists(path) ? ReadDocument(path) : null;
        IntPtr handle = doc != null && doc.Length > 0 ? NewHandle() : IntPtr.Zero;
        if (handle != IntPtr.Zero)
            documents[handle] = doc;
        var document = new VectorDocumentData(path, doc != null ? doc.Length : 0, handle, doc != null ? doc.Select(p => p.extents).ToArray() : new Vector2[0]);
        document.Retain();
        VectorDocumentPageDesc page;
        if (!File.Exists(path))
            callback(OpenResultCode.FileNotFound, document, null);
        else if (doc == null)
            callback(OpenResultCode.UnsupportedFormat, document, null);
        else if (!document.GetPage(pageIdx, out page))
            callback(OpenResultCode.PageNotFound, document, null);
        else
            callback(OpenResultCode.Success, document, page);
    }

    public void AsyncGetPage(string path, int pageIdx, Action<VectorDocumentPageDesc> callback)
    {
        Page[] doc = File.Exists(path) ? ReadDocument(path) : null;
        if (doc == null || pageIdx < 0 || pageIdx >= doc.Length)
        {
            callback(null);
            return;
        }
        IntPtr handle = NewHandle();
        pages[handle] = doc[pageIdx];
        callback(new VectorDocumentPageDesc(handle, pageIdx, doc[pageIdx].extents));
    }

    public void DropDocument(VectorDocumentData document, bool immediateClose)
    {
        document.Dispose();
    }

    public static void DoCloseDocument(IntPtr document) { documents.Remove(document); }

    public static void DoOpenPage(IntPtr document, int pageIdx, ref IntPtr page)
    {
        Page[] doc;
        page = IntPtr.Zero;
        if (documents.TryGetValue(document, out doc) && pageIdx >= 0 && pageIdx < doc.Length)
        {
            page = Instance.NewHandle();
            pages[page] = doc[pageIdx];
        }
    }

    public static void DoClosePage(IntPtr page) { pages.Remove(page); }

    /// <summary>The page's label (empty when it has none).</summary>
    public static void DoGetPageLabel(IntPtr page, out string label)
    {
        Page p;
        label = pages.TryGetValue(page, out p) ? p.label : "";
    }

    public static void DoGetPageExtents(IntPtr page, out Vector2 extents)
    {
        Page p;
        extents = pages.TryGetValue(page, out p) ? p.extents : Vector2.zero;
    }

    /// <summary>The page's drawing: not read here, so no paths.</summary>
    public static void DoDumpPageSegments(IntPtr page, out PathPoint[] points) { points = new PathPoint[0]; }

    public static void DoGetViewportData(IntPtr page, out DocumentViewport[] viewports)
    {
        Page p;
        viewports = pages.TryGetValue(page, out p) ? p.viewports : new DocumentViewport[0];
    }

    /// <summary>Makes a page's picture and its title block's picture: blank PNGs (the page's proportions, 256 wide), as no renderer draws them.</summary>
    public void AsyncGetSheetPreview(string path, int pageIdx, int rotation, string thumbPath, string thumbPathOCR, Func<bool> stillWanted, Action<bool> callback)
    {
        Page[] doc = File.Exists(path) ? ReadDocument(path) : null;
        if (doc == null || pageIdx < 0 || pageIdx >= doc.Length || doc[pageIdx].extents.x <= 0 || !stillWanted())
        {
            callback(false);
            return;
        }
        Vector2 size = doc[pageIdx].extents;
        File.WriteAllBytes(thumbPath, new Texture2D(256, Mathf.Max(1, Mathf.RoundToInt(256 * size.y / size.x))).EncodeToPNG());
        File.WriteAllBytes(thumbPathOCR, new Texture2D(64, 16).EncodeToPNG());
        callback(true);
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
