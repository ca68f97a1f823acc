/*
 * Shows every page of a document in one vertical column and renders the part under the viewport
 * into a texture on a background render task. Page rects are laid out in pixels from the zoom. The
 * position is the offset from the current page's center to the viewport center, and it is rebased
 * whenever the viewport center moves onto another page. While dragging, the task can shift the
 * previous buffer by the rounded delta, so _invalidatedArea holds only the newly exposed strip.
 * _prevInvalidatedArea is shared with the render thread under _partialUpdateLock; it holds the
 * strip last submitted and drops to zero height once that strip is drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


// used to render pdf document pages by VanguardApp
public sealed class MultipageDocumentView : DocumentViewBase
{
  /// <summary>
  /// The last rounded drag offset; the blit task shifts the buffer by it, and the scrolled strip is
  /// sized from it.
  /// </summary>
  private Vector2 _positionDelta = Vector2.zero;

  // the mechanism currently supports only vertical scrolling.
  // the value indicates if current settings allow unrendered areas on pages (due to the lack of memory) or not.
  private bool _blitPossible;
  private readonly Vector2[] _pagesExtentsPts;
  private readonly Rect[] _pageRects;
  /// <summary>
  /// Viewport-space area the next render must draw.
  /// </summary>
  private Rect _invalidatedArea;
  private Rect _prevInvalidatedArea;

  private readonly object _partialUpdateLock = new object();
  public const float PageMarginWidthInch = 0.25f;
  /// <summary>
  /// A quarter inch in UI units; for example, dpi 264 with a uiDPIScale of 2 gives 0.25 * 264 / 2 =
  /// 33.
  /// </summary>
  public static float PageMarginWidth { get; }

  /// <summary>
  /// Compares rects by vertical span only and treats any overlap as equal, so a binary search over
  /// the page column finds the page whose span touches the probe.
  /// </summary>
  private class YPosRectComparer : IComparer<Rect>
  {
    public int Compare(Rect left, Rect right)
    {
      if (left.yMax < right.yMin)
        return -1;
      if (left.yMin > right.yMax)
        return 1;
      return 0;
    }
  }

  private static readonly YPosRectComparer PosYRectComparer;


  static MultipageDocumentView()
  {
    PosYRectComparer = new YPosRectComparer();
    PageMarginWidth = PageMarginWidthInch * Screen.dpi / RetinaSupport.uiDPIScale;
  }

  public MultipageDocumentView(VectorDocumentProcessor.DocumentTextureType textureType,
    VectorDocumentData documentDesc, VectorDocumentPageDesc pageDesc, IVectorTexureView view)
    : base(textureType, documentDesc, view)
  {
    _pagesExtentsPts = documentDesc.PagesExtents;

    _pageRects = new Rect[PagesCount];

    UpdateMinZoom();

    // do it before setting the view location
    Page = pageDesc.PageIdx;
  }

  protected override void OnPageChanged ()
  {
    Extents = _pagesExtentsPts[Page];
  }

  /// <summary>
  /// The viewport center is pageRects[Page].center - position. After switching Page, setting the
  /// position to the new page's center minus that same center leaves the view in place.
  /// </summary>
  protected override void InnerSetPosition(Vector2 newPosition, bool finalizeBoundsCheck)
  {
    var outerPosition = newPosition;
    if (finalizeBoundsCheck)
      outerPosition += CalculateOffsetToSuitInBounds(outerPosition);

    var viewportCenter = GetViewportCenter (outerPosition);
    var newPage = CalculateNewPage (viewportCenter);
    if (newPage != Page)
    {
      Page = newPage;
      outerPosition = _pageRects[Page].center - viewportCenter;
    }

    base.InnerSetPosition(outerPosition, finalizeBoundsCheck);
    _invalidatedArea = Viewport;
  }

  protected override bool InnerChangeZoom(float zoomValue, bool finalizeBoundsCheck)
  {
    // Bounds are checked only after the page rects match the new zoom. The texture still holds the
    // old scale, so blitting is turned off.
    var hasChanged = base.InnerChangeZoom(zoomValue, false);
    if (hasChanged)
    {
      CalculatePageRects();
      _blitPossible = false;
      _invalidatedArea = Viewport;
    }

    if (finalizeBoundsCheck)
      hasChanged |= ChangePosition(Position + CalculateOffsetToSuitInBounds(Position), false);

    return hasChanged;
  }

  protected override void OnViewportChanged()
  {
    base.OnViewportChanged();
    _invalidatedArea = Viewport;
  }

  private struct PageRenderPosition
  {
    public int PageIndex;
    public Rect PagePosition;
    public Rect DestTextureRect;
    public VectorDocumentProcessor.ERenderFlags Flags;
  }

  /// <summary>
  /// Moves the invalidated area from viewport space into page-column space and records each page it
  /// overlaps, with the page origin taken relative to the area's origin. Only the first page clears
  /// the area; later pages draw over it.
  /// </summary>
  private List<PageRenderPosition> GetPageRenderPositions()
  {
    var invalidatedArea = _invalidatedArea;
    invalidatedArea.position += GetViewportCenter (Position) - Viewport.center;

    var updateRects = new List<PageRenderPosition>();
    bool cleaned = false;
    for (int i = 0; i < _pageRects.Length; ++i)
    {
      var intersection = _pageRects[i];
      if (invalidatedArea.Overlaps(intersection))
      {
        // Example: a page at (-300, 1000) and an area at (-400, 900) give (100, 100).
        var dp = intersection.position - invalidatedArea.position;

        VectorDocumentProcessor.ERenderFlags flag =
          cleaned ?
            VectorDocumentProcessor.ERenderFlags.ForceRedraw | VectorDocumentProcessor.ERenderFlags.Incremental :
            VectorDocumentProcessor.ERenderFlags.ForceRedraw | VectorDocumentProcessor.ERenderFlags.Incremental | VectorDocumentProcessor.ERenderFlags.Clear;
        cleaned = true;

        updateRects.Add(new PageRenderPosition
        {
          PageIndex = i,
          PagePosition = new Rect(dp, intersection.size),
          DestTextureRect = _invalidatedArea,
          Flags = flag
        });
      }
    }

    return updateRects;
  }

  /// <summary>
  /// The state is read here on the main thread because the returned action runs on the render
  /// thread while these fields keep changing.
  /// </summary>
  private Action<VectorDocumentProcessor.RenderToken> CreateRenderTask()
  {
    var bufferParams = new VectorDocumentProcessor.ImageBufferParams
    {
      rotation = 0,
      textureWidth = Texture.width,
      textureHeight = Texture.height,
      texturePointer = Texture.GetNativeTexturePtr()
    };

    var pageRenderData = GetPageRenderPositions();

    var positionDelta = _positionDelta;
    var docHandle = DocumentDesc;

    // _invalidatedArea changing in the main thread, while rendering in parallel thread
    //  kind of immutable structure is needed for this. class cannot be used because boundaries could be changed for further reuse
    var prevInvalidatedArea = _invalidatedArea;
    lock (_partialUpdateLock)
      _prevInvalidatedArea = _invalidatedArea;

    // During a drag with blitting allowed, the task only shifts the existing buffer by the
    // captured delta.
    if (IsDragging && _blitPossible)
    {
      return rt => {
        if (!IsValid)
          return;
        VectorDocumentProcessor.Instance.DoBlitImageBuffer(RenderBufferHandle, positionDelta);
        renderDocFrameFinished = rt.ThisFrame;
      };
    }
    else
    {
      return
   rt => {
        // The token and the view are checked before each page and between render steps, so a
        // superseded or closed render stops early.
        for (int i = 0, e = pageRenderData.Count; i < e; ++i)
        {
          if (!rt.IsValid || !IsValid)
            return;

          var renderp = pageRenderData[i];

          VectorDocumentPageDesc pd;
          // GetPage may open the page here on the render thread. Pages that are out of range or
          // failed to open are skipped.
          if (!docHandle.GetPage(renderp.PageIndex, out pd))
            continue;

          if (!pd.IsValid)
            continue;

          bool finished = false;
          bufferParams.pageHandle = pd.Handle;
          bufferParams.left = (int)renderp.PagePosition.xMin;
          bufferParams.top = (int)renderp.PagePosition.yMin;
          bufferParams.width = (int)renderp.PagePosition.width;
          bufferParams.height = (int)renderp.PagePosition.height;
          bufferParams.destX = (int)renderp.DestTextureRect.xMin;
          bufferParams.destY = (int)renderp.DestTextureRect.yMin;
          bufferParams.destWidth = (int)renderp.DestTextureRect.width;
          bufferParams.destHeight = (int)renderp.DestTextureRect.height;
          bufferParams.flags = renderp.Flags;

          VectorDocumentProcessor.Instance.DoRender(RenderBufferHandle, bufferParams, ref finished);
          renderDocFrameFinished = rt.ThisFrame;
          // DoRender may leave the page unfinished; DoContinueRender repeats until it reports
          // finished.
          while (!finished)
          {
            if (!rt.IsValid || !IsValid)
              return;

            VectorDocumentProcessor.Instance.DoContinueRender(RenderBufferHandle, ref finished);
          }
        }

        lock (_partialUpdateLock)
        {
          // Marks the strip drawn only if no newer strip was submitted meanwhile.
          if (prevInvalidatedArea == _prevInvalidatedArea)
            _prevInvalidatedArea.height = 0f;
        }
      };
    }
  }

  protected override int RenderImpl()
  {
    var fun = CreateRenderTask();
    // Set after the task was built, so the next drag may shift the image this render produces.
    _blitPossible = true;

    return VectorDocumentProcessor.Instance.AsyncRender(fun, Texture);
  }

  protected override void OpenPageImpl(int pageIdx, Action<VectorDocumentProcessor.OpenResultCode> onOpened)
  {
    VectorDocumentProcessor.Instance.AsyncGetPage(DocumentPath, pageIdx, pd =>
    {
      var result = OnPageOpened(pd);
      if (result == VectorDocumentProcessor.OpenResultCode.Success)
      {
        Page = pageIdx;
        InvalidateRender();
      }

      if (onOpened != null)
        onOpened(result);
    });
  }

  private static float GetZoomToFit(Rect fitRect, Vector2 extents)
  {
    // Inverse of the scale in CalculatePageRects: a fit scale of 2 pixels per point at dpi 144
    // gives zoom 2 / 144 * 72 = 1.
    return GetPageScaleToFitInto(fitRect.size, extents) / Screen.dpi * 72f;
  }

  protected override float GetZoomToFit(Rect fitRect)
  {
    return GetZoomToFit(fitRect, Extents);
  }

  public override bool IsMultipage
  {
    get { return true; }
  }

  /// <summary>
  /// Returns a vertical correction to add to the position so the viewport stays within the page
  /// column plus padding: 194 before the first page and 128 past the last. When both limits are
  /// exceeded, the correction splits the difference. Example: with the first page at y 0 and the
  /// viewport top at -300, yBottom is -106, and adding -106 moves the viewport top to -194.
  /// </summary>
  private Vector2 CalculateOffsetToSuitInBounds(Vector2 position)
  {
    float delta = 0f;
    var currentViewport = Viewport;
    currentViewport.center = _pageRects[Page].center - position;

    var yBottom = currentViewport.yMin - _pageRects[0].yMin;
    var yTop = currentViewport.yMax - _pageRects[_pageRects.Length - 1].yMax;

    const float topPadding = 194f;
    const float bottomPadding = -128f;

    yBottom += topPadding;
    yTop += bottomPadding;
    if (yBottom < 0f && yTop > 0f)
      delta = (yBottom + yTop) * .5f;
    else if (yBottom < 0f)
    {//viewport is higher than the top point
      if (yTop - yBottom > 0f)
        delta = (yBottom + yTop) * .5f;
      else
        delta = yBottom;
    }
    else if (yTop > 0f)
    {//viewport is lower than the bottom point
      if (yBottom - yTop < 0f)
        delta = (yBottom + yTop) * .5f;
      else
        delta = yTop;
    }
    
    return new Vector2(0, delta);
  }

  protected override void SetPositionDelta(Vector2 value, bool finalizeBoundsCheck)
  {
    var delta = value;
    if (finalizeBoundsCheck)
      delta += CalculateOffsetToSuitInBounds(delta + Position);

    // Rounded to whole pixels, so the buffer shift and the strip derived from it are integral.
    delta.x = Mathf.Round(delta.x);
    delta.y = Mathf.Round(delta.y);
    _positionDelta = delta;

    base.SetPositionDelta(delta, false);
    UpdateInvalidatedArea();
  }

  private void UpdateMinZoom()
  {
    var maxSize = Vector2.zero;
    // Component-wise maximum over all pages: sizes 612x792 and 842x595 give 842x792, which sets
    // the smallest zoom at a quarter of the fit for that size.
    Array.ForEach(_pagesExtentsPts, item => maxSize = Vector2.Max(maxSize, item));

    minZoom = GetZoomToFit(Viewport, maxSize) * 0.25f;
  }

  private Vector2 GetViewportCenter(Vector2 position)
  {
    return _pageRects[Page].center - position;
  }

  private int CalculateNewPage(Vector2 viewportPosition)
  {
    // The probe has zero width and PageMarginWidth height around the viewport center, so a center
    // inside a gap between pages still touches a neighbouring page's edge.
    var checkRect = new Rect(viewportPosition.x, viewportPosition.y - PageMarginWidth * 0.5f, 0f, PageMarginWidth);

    int index = Array.BinarySearch(_pageRects, checkRect, PosYRectComparer);
    // Without an overlap this gives the insertion point; past the last page it is clamped to the
    // last page.
    if (index < 0)
      index = ~index;

    index = Math.Min(index, PagesCount - 1);

    return index;
  }

  /// <summary>
  /// Stacks pages top to bottom, centered on x = 0 and separated by PageMarginWidth, scaled by Zoom
  /// * dpi / 72. Example: at zoom 1 and dpi 144, a 612x792 page becomes 1224x1584, and the next
  /// page starts at 1584 plus the margin.
  /// </summary>
  private void CalculatePageRects()
  {
    var scale = Zoom * Screen.dpi / 72f;

    float nextY = 0f;
    for (int i = 0; i < _pagesExtentsPts.Length; ++i)
    {
      var pageRectSize = _pagesExtentsPts[i] * scale;
      var position = new Vector2(-pageRectSize.x * .5f, nextY);
      _pageRects[i] = new Rect(position, pageRectSize);

      nextY += pageRectSize.y + PageMarginWidth;
    }
  }

  private void UpdateInvalidatedArea()
  {
    // don't use blitting if the distance moved is more then the viewport size
    if (Mathf.Abs(_positionDelta.x) > Viewport.width || Mathf.Abs(_positionDelta.y) > Viewport.height)
      _blitPossible = false;

    _invalidatedArea = RecalcInvalidatedArea();
  }

  /// <summary>
  /// Uses the scrolled strip only when blitting is allowed and the shifted image leaves no
  /// unrendered part on a page; otherwise the whole viewport is redrawn.
  /// </summary>
  private Rect RecalcInvalidatedArea()
  {
    if (_blitPossible)
    {
      // capture current boundaries to use it later
      Rect prevInvalidatedArea;
      lock (_partialUpdateLock)
        prevInvalidatedArea = _prevInvalidatedArea;

      var invalidatedArea = RecalcInvalidatedAreaForVertScroll(prevInvalidatedArea);
      if (CheckIfPagesHasNoUnrenderedAreas(invalidatedArea, prevInvalidatedArea))
        return invalidatedArea;
    }

    return Viewport;
  }

  /// <summary>
  /// Grows the strip by the vertical delta, clamped to the viewport. A pending strip is extended
  /// rather than replaced, so its undrawn part stays covered. Example: for a viewport 0..800 and
  /// delta 50, an empty previous strip gives 0..50, and a pending 0..30 gives 0..80.
  /// </summary>
  private Rect RecalcInvalidatedAreaForVertScroll(Rect prevInvalidatedArea)
  {
    Rect newInvalidatedArea;
    if (_positionDelta.y > 0f)
    {
      newInvalidatedArea = Viewport;

      // previous area was empty 
      if (prevInvalidatedArea.height == 0f)
        prevInvalidatedArea.yMax = Viewport.yMin;

      newInvalidatedArea.yMax = Math.Min(prevInvalidatedArea.yMax + _positionDelta.y, newInvalidatedArea.yMax);
    }
    else if (_positionDelta.y < 0f)
    {
      newInvalidatedArea = Viewport;

      // previous area was empty
      if (prevInvalidatedArea.height == 0f)
        prevInvalidatedArea.yMin = Viewport.yMax;

      newInvalidatedArea.yMin = Math.Max(prevInvalidatedArea.yMin + _positionDelta.y, newInvalidatedArea.yMin);
    }
    else
      newInvalidatedArea = prevInvalidatedArea;

    return newInvalidatedArea;
  }

  /// <summary>
  /// Moves the parts left rendered by the new and previous strips into page-column space at the
  /// current and previous positions. For each page the new part overlaps, it fails if the previous
  /// part misses that page, or if the page's horizontal span across both parts exceeds its span
  /// across the previous part.
  /// </summary>
  private bool CheckIfPagesHasNoUnrenderedAreas(Rect newInvalidatedArea, Rect prevInvalidatedArea)
  {
    var blitA = GetBlitArea(newInvalidatedArea);
    var blitB = GetBlitArea(prevInvalidatedArea);

    blitA.position += GetViewportCenter(Position) - Viewport.center;
    blitB.position += GetViewportCenter(Position - _positionDelta) - Viewport.center;

    // check if any unrendered points had not moved into textures
    for (int i = 0, size = _pageRects.Length; i < size; ++i)
    {
      var page = _pageRects[i];
      if (blitA.Overlaps(page))
      {
        if (!blitB.Overlaps(page))
          return false;

        // don't use blitting if locations of the unrendered area on the page in newA differs from locations in prevA
        //  when |pageW ^ (newA ∪ prevA)| > |pageW ^ newA ^ prevA|
        var pageWidthInPts = Math.Min(blitA.xMin, blitB.xMin);
        var pageHeightInPts = Math.Max(blitA.xMax, blitB.xMax);

        var totalUnrenderedWidth =
          Math.Min(page.xMax, blitB.xMax) - Math.Max(page.xMin, blitB.xMin);

        if ((Math.Min(page.xMax, pageHeightInPts) - Math.Max(page.xMin, pageWidthInPts)) > totalUnrenderedWidth)
          return false;
      }
    }

    return true;
  }

  // calculates rendered area from invalidate area of UI
  private Rect GetBlitArea(Rect invalidatedArea)
  {
    // A strip ending above the viewport bottom leaves the area below it, and one starting below
    // the top leaves the area above it. A full-height strip leaves nothing; results are relative
    // to the viewport origin.
    Rect blitArea;
    if (invalidatedArea.yMax < Viewport.yMax)
      blitArea = new Rect(0f, invalidatedArea.height, Viewport.width, Viewport.height - invalidatedArea.height);
    else if (invalidatedArea.yMin > Viewport.yMin)
      blitArea = new Rect(0f, 0f, Viewport.width, Viewport.height - invalidatedArea.height);
    else
      blitArea = Rect.zero;
    return blitArea;
  }

}
