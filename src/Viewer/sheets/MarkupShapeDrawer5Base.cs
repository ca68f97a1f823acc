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

    /// <summary>A render part of a shape that gives its render data but does not push it itself.</summary>
    class RenderPart : IVectorMarkupDrawablePart
    {
        static int lastId = 1 << 24;
        public VectorDocumentProcessor.MarkupData data;

        public RenderPart()
        {
            Id = System.Threading.Interlocked.Increment(ref lastId);
        }

        public int Id { get; private set; }

        public void UpdateRenderData(ref VectorDocumentProcessor.MarkupData target)
        {
            target = data;
        }
    }

    readonly Dictionary<T, List<RenderPart>> parts = new Dictionary<T, List<RenderPart>>();

    /// <summary>Draws a shape: it pushes its parts itself, or its render data is pushed here.</summary>
    void Push(T shape, bool force)
    {
        if (mupView == null)
            return;
        var changed = shape.UpdateIn(this, mupView);
        if (shape is IVectorMarkupDrawablePart || !(changed || force))
            return;
        List<RenderPart> list;
        if (!parts.TryGetValue(shape, out list))
            parts[shape] = list = new List<RenderPart>();
        var data = shape.GetRenderData() ?? new List<VectorDocumentProcessor.MarkupData>();
        while (list.Count > data.Count)
        {
            mupView.RemoveMarkup(list[list.Count - 1]);
            list.RemoveAt(list.Count - 1);
        }
        for (int i = 0; i < data.Count; ++i)
        {
            if (i == list.Count)
                list.Add(new RenderPart());
            list[i].data = data[i];
            mupView.UpdateMarkup(list[i]);
        }
    }

    void Unpush(T shape)
    {
        List<RenderPart> list;
        if (mupView == null || !parts.TryGetValue(shape, out list))
            return;
        foreach (var part in list)
            mupView.RemoveMarkup(part);
        parts.Remove(shape);
    }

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
            Push(shape, true);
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
        Unpush(shape);
        shape.ClearView();
        Render();
    }

    /// <summary>Draws again the shapes that changed.</summary>
    public void UpdateMarkup(T shape)
    {
        if (shape == null || mupView == null)
            return;
        shape.OnBeforeRender();
        Push(shape, false);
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
        parts.Clear();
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
            {
                m.ChangeImageSize(currentImageRect.size);
                Push(m, false);
            }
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
