using System;
using System.Collections.Generic;
using markup;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws shapes over a sheet view (uGUI): the shapes' vector parts are rendered into a texture laid
/// over the sheet's rectangle. Points are in sheet units: the sheet is 1 wide, y grows with the
/// height ratio (TransformPointToLocal gives a screen point in those units, before that ratio).
/// Refresh clears, takes the sheet view and rectangle, then runs the action that adds the shapes.
/// </summary>
public abstract class MarkupShapeDrawer5Base<T> : MonoBehaviour, IMarkupTextureHolder, IMarkupMouseTransformer where T : class, IDrawbleMarkup
{
    [SerializeField] protected RawImage img;
    [SerializeField] protected GameObject container;

    protected MarkupsViewDecorator mupView;
    protected readonly List<T> markups = new List<T>();
    protected Rect currentImageRect = new Rect(0, 0, 1, 1);

    IVectorTexureView drawWith;
    bool visible;

    protected virtual void Awake()
    {
    }

    protected virtual void Start()
    {
    }

    public void Init(MarkupsViewDecorator.TextureType textureType)
    {
        mupView = new MarkupsViewDecorator(textureType, this);
    }

    public virtual bool Visible
    {
        get { return visible; }
        set
        {
            visible = value;
            if (container != null)
                container.SetActive(value);
            else if (img != null)
                img.gameObject.SetActive(value);
        }
    }

    /// <summary>The sheet's width on screen, in pixels.</summary>
    protected float rectWidth { get { return currentImageRect.width; } }

    public IList<T> Markups { get { return markups; } }

    public IVectorTexureView DrawWithVectorDocument { get { return drawWith; } }

    public void SetTexture(Texture2D texture)
    {
        if (img != null)
            img.texture = texture;
    }

    /// <summary>Starts again over a sheet view: init adds the shapes.</summary>
    public void Refresh(Action init, IVectorTexureView sheetDrawer, Rect rect)
    {
        Clear();
        drawWith = sheetDrawer;
        if (mupView != null)
            mupView.Open();
        SetImageRect(rect);
        if (init != null)
            init();
        Render();
    }

    /// <summary>Adds a shape (on top, or at layer).</summary>
    public void AddMarkup(T shape, int layer = -1)
    {
        if (shape == null)
            return;
        if (layer >= 0 && layer < markups.Count)
            markups.Insert(layer, shape);
        else
            markups.Add(shape);
        shape.ChangeImageSize(currentImageRect.size);
        if (mupView != null)
        {
            shape.UpdateIn(this, mupView);
            if (layer >= 0)
                shape.ChangeMarkupLayerIn(this, mupView, layer);
        }
        if (shape.IsTextElement())
            UpdateMarkupTextExtents(shape);
        Render();
    }

    public void RemoveMarkup(T shape)
    {
        if (shape == null || !markups.Remove(shape))
            return;
        if (mupView != null)
            shape.RemoveMarkupPartsIn(this, mupView);
        shape.ClearView();
        Render();
    }

    /// <summary>Draws again the shapes that changed.</summary>
    public void UpdateMarkup(T shape)
    {
        if (shape == null || mupView == null)
            return;
        shape.OnBeforeRender();
        shape.UpdateIn(this, mupView);
        Render();
    }

    public virtual void Clear()
    {
        foreach (var m in markups)
        {
            if (mupView != null)
                m.RemoveMarkupPartsIn(this, mupView);
            m.ClearView();
        }
        markups.Clear();
        if (mupView != null)
            mupView.ClearMarkups();
    }

    /// <summary>The sheet moved or was zoomed: the shapes follow.</summary>
    public void SetImageRect(Rect rect)
    {
        bool changedPosition = rect.position != currentImageRect.position;
        bool changedSize = rect.size != currentImageRect.size;
        currentImageRect = rect;
        if (changedPosition || changedSize)
            HangleRectChanged(changedPosition, changedSize);
    }

    protected virtual void HangleRectChanged(bool changedPosition, bool changedSize)
    {
        if (changedSize)
            foreach (var m in markups)
                m.ChangeImageSize(currentImageRect.size);
        if (mupView != null)
            mupView.InvalidateRender();
        Render();
    }

    void Render()
    {
        if (mupView != null && visible)
            mupView.Render(currentImageRect, false);
    }

    /// <summary>A text shape takes the size its text measures.</summary>
    protected virtual void UpdateMarkupTextExtents(T shape)
    {
        var part = shape.TextExtentsPart_ToUpdate();
        if (part == null || mupView == null)
            return;
        mupView.GetTextExtents(part, (w, h) =>
        {
            shape.RefreshWithTextExtents(w, h);
            UpdateMarkup(shape);
        });
    }

    /// <summary>The last drawn (front) shape that meets condition, or null.</summary>
    public virtual T GetFrontMarkupByCondition(Predicate<T> condition)
    {
        for (int i = markups.Count - 1; i >= 0; --i)
            if (condition(markups[i]))
                return markups[i];
        return null;
    }

    public Vector2 TransformPointToLocal(Vector2 pos)
    {
        var r = currentImageRect;
        if (r.width <= 0 || r.height <= 0)
            return Vector2.zero;
        return new Vector2((pos.x - r.x) / r.width, (pos.y - r.y) / r.height);
    }

    public Vector2 TransformLocalDeltaToScreen(Vector2 delta)
    {
        return new Vector2(delta.x * currentImageRect.width, delta.y * currentImageRect.height);
    }

    public Vector2 TransformLocalPointToScreen(Vector2 pos)
    {
        return currentImageRect.position + TransformLocalDeltaToScreen(pos);
    }
}
