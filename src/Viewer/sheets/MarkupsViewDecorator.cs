using System;
using UnityEngine;

/// <summary>
/// The markups drawn over a sheet view: their drawable parts go to a vector markups page rendered
/// into a texture of the screen's size (one render buffer per texture type), which the holder shows
/// over the sheet.
/// </summary>
public class MarkupsViewDecorator
{
    public enum TextureType
    {
        Default,
        Transparent,
        Ruler,
        JumpTo3D,
        CreatePort,
        Links,
        Stamps,
    }

    readonly VectorDocumentMarkupsView view;
    readonly markup.IMarkupTextureHolder holder;

    public TextureType textureType { get; private set; }

    public MarkupsViewDecorator(TextureType textureType, markup.IMarkupTextureHolder holder)
    {
        this.textureType = textureType;
        this.holder = holder;
        view = new VectorDocumentMarkupsView(textureType);
        if (holder != null)
            holder.SetTexture(view.Texture);
    }

    public Texture2D Texture { get { return view.Texture; } }
    public IVectorTexureView DrawWithVectorDocument { get { return holder != null ? holder.DrawWithVectorDocument : null; } }

    public void Open()
    {
        view.Open();
    }

    public void UpdateMarkup(markup.IVectorMarkupDrawablePart part)
    {
        view.UpdateMarkup(part);
    }

    public void ChangeMarkupLayer(markup.IVectorMarkupDrawablePart part, int layer)
    {
        view.ChangeMarkupLayer(part, layer);
    }

    public void RemoveMarkup(markup.IVectorMarkupDrawablePart part)
    {
        view.RemoveMarkup(part);
    }

    public void ClearMarkups()
    {
        view.ClearMarkups();
    }

    public void InvalidateRender()
    {
        view.InvalidateRender();
    }

    /// <summary>Renders the markups for the sheet at rect (only when they changed, if asked so).</summary>
    public void Render(Rect rect, bool onContentChangeOnly)
    {
        view.Render(rect, onContentChangeOnly);
    }

    public void GetTextExtents(markup.IVectorMarkupDrawablePart part, Action<float, float> callback)
    {
        view.GetTextExtents(part, callback);
    }

    public void GetTextLineExtents(string text, float fontSize, Action<float, float> callback)
    {
        view.GetTextLineExtents(text, fontSize, callback);
    }
}
