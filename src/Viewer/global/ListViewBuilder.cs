using System.Collections.Generic;
using iGUI;
using ui6;
using UnityEngine;

/// <summary>
/// A scrolled list of models drawn with pooled views: only the models inside the visible part of
/// the scroll view (plus a margin) hold a view. Filtered models take no space. The layout is
/// rebuilt on the next Update after SetDirty, and whenever the scroll position moved.
/// </summary>
public class ListViewBuilder<MODEL, VIEW> : MonoBehaviour
    where MODEL : class, IViewLogic<VIEW>, IHasHeight
    where VIEW : Component, IView
{
    [SerializeField] protected VIEW viewPrefab;
    [SerializeField] protected iGUIScrollView scrollView;
    [SerializeField] protected iGUIContainer itemsContainer;
    /// <summary>Extra height above and below the viewport whose models also get views.</summary>
    [SerializeField] protected float viewMargin = 100f;

    private List<MODEL> models = new List<MODEL>();
    private readonly Dictionary<MODEL, float> positions = new Dictionary<MODEL, float>();
    private readonly HashSet<MODEL> withView = new HashSet<MODEL>();
    private bool dirty = true;
    private bool poolCreated;
    private float lastScroll = -1f;
    private float totalHeight;

    public float TotalHeight { get { return totalHeight; } }

    /// <summary>The list drawn; the caller changes it in place and calls SetDirty.</summary>
    public void LinkList(List<MODEL> list)
    {
        Clear();
        models = list ?? new List<MODEL>();
        SetDirty();
    }

    public void SetDirty()
    {
        dirty = true;
    }

    protected virtual void Update()
    {
        if (dirty || (scrollView != null && scrollView.scrollPosition.y != lastScroll))
            Rebuild();
    }

    private float ViewportHeight
    {
        get { return scrollView != null ? scrollView.rect.height : 0f; }
    }

    public float GetScrollPosition()
    {
        return scrollView != null ? scrollView.scrollPosition.y : 0f;
    }

    public void SetScrollPosition(float y)
    {
        if (scrollView != null)
            scrollView.setVerticalScrollPosition(y);
        SetDirty();
    }

    public void SetScrollsContainerPassive(bool passive)
    {
        if (scrollView != null)
            scrollView.setPassive(passive);
    }

    /// <summary>Lays the models out and gives views to the visible ones.</summary>
    public void Rebuild()
    {
        dirty = false;
        positions.Clear();
        float y = 0f;
        foreach (var model in models)
        {
            if (model.isFiltered)
                continue;
            positions[model] = y;
            y += model.height;
        }
        totalHeight = y;
        if (scrollView != null)
        {
            scrollView.setAreaHeight(totalHeight);
            scrollView.setVerticalScrollPosition(scrollView.scrollPosition.y);
        }
        if (itemsContainer != null)
            itemsContainer.setHeight(Mathf.Max(1f, totalHeight));

        float top = GetScrollPosition() - viewMargin;
        float bottom = GetScrollPosition() + ViewportHeight + viewMargin;
        lastScroll = GetScrollPosition();

        foreach (var model in new List<MODEL>(withView))
        {
            float pos;
            if (!positions.TryGetValue(model, out pos) || pos + model.height < top || pos > bottom)
                RemoveView(model);
        }
        foreach (var pair in positions)
        {
            var model = pair.Key;
            if (pair.Value + model.height < top || pair.Value > bottom)
                continue;
            if (!withView.Contains(model))
                GiveView(model);
            if (model.view != null)
                model.view.SetY(pair.Value);
        }
    }

    private void GiveView(MODEL model)
    {
        if (viewPrefab == null)
            return;
        if (!poolCreated)
        {
            ObjectPool.CreatePool(viewPrefab, 1);
            poolCreated = true;
        }
        var view = ObjectPool.Spawn(viewPrefab, itemsContainer != null ? itemsContainer.transform : transform);
        model.SetView(view);
        withView.Add(model);
    }

    /// <summary>Takes the model's view back into the pool.</summary>
    public void RemoveView(MODEL model)
    {
        if (model == null || !withView.Remove(model))
            return;
        var view = model.view;
        model.ForgetView();
        if (view != null)
        {
            view.ResetEvents();
            ObjectPool.Recycle(view);
        }
    }

    /// <summary>Takes every view back; the list stays linked.</summary>
    public void Clear()
    {
        foreach (var model in new List<MODEL>(withView))
            RemoveView(model);
        positions.Clear();
        SetDirty();
    }

    private bool TryGetPosition(MODEL model, out float pos)
    {
        if (dirty)
            Rebuild();
        return positions.TryGetValue(model, out pos);
    }

    /// <summary>Whether the whole model lies inside the viewport.</summary>
    public bool IsElemVisible(MODEL model)
    {
        float pos;
        if (model == null || !TryGetPosition(model, out pos))
            return false;
        float scroll = GetScrollPosition();
        return pos >= scroll && pos + model.height <= scroll + ViewportHeight;
    }

    /// <summary>
    /// Scrolls to the model. With relativePosition 0 the list scrolls only as far as needed to show
    /// it (by keyboard: one row at a time); otherwise the model is put at that fraction of the
    /// viewport's height from its top.
    /// </summary>
    public void FocusOnElem(MODEL model, float relativePosition, bool animated, bool byKeyboard)
    {
        float pos;
        if (model == null || !TryGetPosition(model, out pos))
            return;
        float scroll = GetScrollPosition();
        float viewport = ViewportHeight;
        float target = scroll;
        if (relativePosition > 0f)
            target = pos - relativePosition * viewport;
        else if (pos < scroll)
            target = pos;
        else if (pos + model.height > scroll + viewport)
            target = pos + model.height - viewport;
        if (target != scroll)
            SetScrollPosition(Mathf.Max(0f, target));
    }

    /// <summary>
    /// A row moved from index from to index to (indices of the linked list, after the move): when it
    /// crossed the top of the viewport, the scroll follows so the rows shown stay in place.
    /// </summary>
    public void CompensateFromElementMove(int from, int to)
    {
        if (from == to || to < 0 || to >= models.Count)
            return;
        var moved = models[to];
        if (moved.isFiltered)
        {
            SetDirty();
            return;
        }
        float oldPos;
        bool hadPos = positions.TryGetValue(moved, out oldPos);
        Rebuild();
        float newPos;
        if (!hadPos || !positions.TryGetValue(moved, out newPos))
            return;
        float scroll = GetScrollPosition();
        bool wasAbove = oldPos + moved.height <= scroll;
        bool isAbove = newPos + moved.height <= scroll;
        if (wasAbove && !isAbove)
            SetScrollPosition(scroll - moved.height);
        else if (!wasAbove && isAbove)
            SetScrollPosition(scroll + moved.height);
    }
}
