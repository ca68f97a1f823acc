/*
 * Mirrors one markup into a native markup on a page. Edits only record change flags; Update
 * creates the native markup on first use, pushes the data when it changed, or clears the markup
 * once it is deleted. Layer changes are applied separately through UpdateLayer, and CompareTo
 * orders markups by Layer so a caller can apply them in layer order.
 */
using System;
using UnityEngine;

public sealed class VectorDocumentMarkup : IComparable<VectorDocumentMarkup>
{
  // changes of handle are not significant, so handle is not marked as changes
  // what to render much more data than what to update
  [Flags]
  public enum EChanges
  {
    None = 0,
    Data = 1 << 0,
    Layer = 1 << 1,
    Deleted = 1 << 7
  }

  private readonly IntPtr pageHandle;
  private VectorDocumentProcessor.MarkupData data;
  private int _layer;
  private IntPtr handle = IntPtr.Zero;
  /// <summary>
  /// Starts with Data set, so the first Update pushes the initial data.
  /// </summary>
  private EChanges flagsChanges = EChanges.Data;

  public VectorDocumentMarkup(IntPtr pageHandle)
  {
    this.pageHandle = pageHandle;
  }

  public int Layer
  {
    get
    {
      return _layer;
    }
    set
    {
      _layer = value;
      flagsChanges |= EChanges.Layer;
    }
  }

  public bool IsLayerChanged
  {
    get
    {
      return (flagsChanges & EChanges.Layer) == EChanges.Layer;
    }
  }

  public bool IsDeleted
  {
    get
    {
      return (flagsChanges & EChanges.Deleted) == EChanges.Deleted;
    }
  }

  public void SetDeleted()
  {
    flagsChanges |= EChanges.Deleted;
  }

  public void UpdateOwnData(markup.IVectorMarkupDrawablePart part)
  {
    part.UpdateRenderData(ref data);
    flagsChanges |= EChanges.Data;
  }

  public void Update()
  {
    if (IsDeleted)
    {
      if (handle != IntPtr.Zero)
        VectorDocumentProcessor.Instance.DoClearMarkup(pageHandle, handle);
      return;
    }

    if (handle == IntPtr.Zero)
    {
      VectorDocumentProcessor.Instance.DoCreateMarkup(pageHandle, data.markupType, ref handle);
    }

    if ((flagsChanges & EChanges.Data) == EChanges.Data)
      VectorDocumentProcessor.Instance.DoUpdateMarkup(pageHandle, handle, ref data);

    // Only the Data flag is cleared here; a pending layer change stays set for UpdateLayer.
    flagsChanges &= ~EChanges.Data;
  }

  public void UpdateLayer()
  {
    // Relies on Update having created the handle.
    VectorDocumentProcessor.Instance.DoChangeLayer(pageHandle, handle, _layer);

    flagsChanges &= ~EChanges.Layer;
  }

  public int CompareTo(VectorDocumentMarkup other)
  {
    return Layer.CompareTo(other.Layer);
  }
}
