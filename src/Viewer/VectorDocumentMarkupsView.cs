/*
 * Holds the markups of one native markup page, keyed by id, and draws them into a texture. Edits
 * lock the markup list, only change flags on the markup objects and mark the view for rendering.
 * The native updates, reordering and removals happen in UpdateMarkups, which the render task runs
 * before DoRenderMarkups when something changed. Views with the same texture type share one native
 * render buffer through a static map.
 */
using markup;
using System;
using System.Collections.Generic;
using UnityEngine;

public class VectorDocumentMarkupsView
{
  private bool renderInvalidated = false;
  public Texture2D Texture { get; private set; }

  private readonly MarkupsViewDecorator.TextureType textureType;

  private readonly SortedList<int, VectorDocumentMarkup> markups = new SortedList<int, VectorDocumentMarkup>();
  private readonly List<int> markupIdsToDelete = new List<int>();
  // to minimize reorder usage
  private readonly List<VectorDocumentMarkup> markupsToReorder = new List<VectorDocumentMarkup>();

  private readonly IntPtr _pageHandle;
  private readonly IntPtr _renderBufferHandle;

  /// <summary>
  /// Filled once per texture type and shared by all instances; entries are not removed here.
  /// </summary>
  private static readonly Dictionary<MarkupsViewDecorator.TextureType, IntPtr> renderBufferHandles = new Dictionary<MarkupsViewDecorator.TextureType, IntPtr>();

  public VectorDocumentMarkupsView(MarkupsViewDecorator.TextureType textureType)
  {
    this.textureType = textureType;
    _pageHandle = VectorDocumentProcessor.Instance.CreateMarkupPage();

    IntPtr renderBufferHandle;
    if (!renderBufferHandles.TryGetValue(textureType, out renderBufferHandle))
    {
      renderBufferHandle = VectorDocumentProcessor.Instance.AcquireMarkupsRenderBuffer();
      renderBufferHandles[textureType] = renderBufferHandle;
    }

    _renderBufferHandle = renderBufferHandle;

    AcquireTexture();
  }

  public void Open()
  {
    InvalidateRender();
  }

  // for all markups at once
  public void UpdateMarkups()
  {
    // Pushes pending data for each markup, applies layer changes in ascending layer order and then
    // drops deleted markups. Ids are gathered first because the sorted list cannot change during
    // enumeration.
    lock (markups)
    {
      foreach (var mkp in markups)
      {
        mkp.Value.Update();

        if (mkp.Value.IsDeleted)
          markupIdsToDelete.Add(mkp.Key);
        else if (mkp.Value.IsLayerChanged)
          markupsToReorder.Add(mkp.Value);
      }

      markupsToReorder.Sort();
      foreach (var mkp in markupsToReorder)
        mkp.UpdateLayer();
      markupsToReorder.Clear();

      // When every markup is deleted, the list is cleared at once instead of removing ids one by
      // one.
      if (markupIdsToDelete.Count == markups.Count)
        markups.Clear();
      else
      {
        foreach (var mkp in markupIdsToDelete)
          markups.Remove(mkp);
      }
      markupIdsToDelete.Clear();
    }
  }

  public void UpdateMarkup(IVectorMarkupDrawablePart part)
  {
    lock (markups)
    {
      VectorDocumentMarkup vmkp;
      // An unknown id creates a new markup on this page; layer changes and removals ignore unknown
      // ids.
      if (!markups.TryGetValue(part.Id, out vmkp))
      {
        vmkp = new VectorDocumentMarkup(_pageHandle);
        markups.Add(part.Id, vmkp);
      }

      vmkp.UpdateOwnData(part);
    }

    InvalidateRender();
  }

  public void ChangeMarkupLayer(IVectorMarkupDrawablePart part, int layer)
  {
    lock (markups)
    {
      VectorDocumentMarkup vmkp;
      if (markups.TryGetValue(part.Id, out vmkp))
        vmkp.Layer = layer;
    }

    InvalidateRender();
  }

  public void RemoveMarkup(IVectorMarkupDrawablePart part)
  {
    lock (markups)
    {
      VectorDocumentMarkup vmkp;
      if (markups.TryGetValue(part.Id, out vmkp))
        vmkp.SetDeleted();
    }
    InvalidateRender();
  }

  public void ClearMarkups()
  {
    lock (markups)
    {
      foreach (var mkp in markups)
        mkp.Value.SetDeleted();
    }

    InvalidateRender();
  }

  public void InvalidateRender()
  {
    renderInvalidated = true;
  }

  /// <summary>
  /// Turns the rect into a square of its width and moves y by height minus width: a 100x150 rect at
  /// (10, 20) gives offset (10, 70) and size 100x100.
  /// </summary>
  private static void FixRect(Rect rect, out Vector2 offset, out Vector2 size)
  {
    var spare = rect.size.y - rect.size.x;
    offset = new Vector2(rect.xMin, rect.yMin + spare);
    size = new Vector2(rect.size.x, rect.size.x);
  }

  private Action<VectorDocumentProcessor.RenderToken> CreateRenderTask(Rect rect, bool needUpdateMarkups)
  {
    Vector2 offsetMup, sizeMup;
    FixRect(rect, out offsetMup, out sizeMup);
    var textureWidth = Texture.width;
    var textureHeight = Texture.height;
    var texturePointer = Texture.GetNativeTexturePtr();

    // Runs on the render thread; the texture size and pointer were read on the main thread above.
    return rt =>
    {
      if (needUpdateMarkups)
        UpdateMarkups();

      VectorDocumentProcessor.Instance.DoRenderMarkups(_pageHandle,
        offsetMup, sizeMup, texturePointer,
        textureWidth, textureHeight, _renderBufferHandle);
    };
  }

  public void Render(Rect rect, bool renderOnContentChangeOnly)
  {
    // Returns without rendering when only content changes should render and none happened, when
    // there is no texture, or when either side is 1 or less. Markups are updated in the task only
    // when something was invalidated.
    if (renderOnContentChangeOnly && !renderInvalidated)
      return;

    if (Texture == null)
      return;

    if (rect.size.x <= 1f || rect.size.y <= 1f)
      return;

    var fun = CreateRenderTask(rect, renderInvalidated);
    // can go in different direction, start rendering and next, markup rendering is canceled
    VectorDocumentProcessor.Instance.AsyncRender(fun, Texture);
    renderInvalidated = false;
  }

  public void GetTextExtents(IVectorMarkupDrawablePart part, Action<float, float> callback)
  {
    VectorDocumentProcessor.Instance.AsyncGetTextExtents(_pageHandle, part, callback);
  }

  public void GetTextLineExtents(string text, float fontSize, Action<float, float> callback)
  {
    VectorDocumentProcessor.Instance.AsyncGetTextLineExtents(_pageHandle, text, fontSize, callback);
  }

  public Texture2D AcquireTexture()
  {
    Texture = VectorDocumentProcessor.Instance.AcquireMarkupTexture(textureType);
    return Texture;
  }
}
