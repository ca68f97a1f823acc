using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The model of one row of a recycled uGUI list (ReusableItemController5): the list lends it a view while
/// the row is in sight (RefreshView then fills the view) and takes the view back on Release. A filtered
/// row takes no place in the list.
/// </summary>
public abstract class ViewModelBase<V> where V : Component, IView5
{
    public bool isFiltered;

    private Action<V> giveBack;

    public V View { get; private set; }

    public bool IsViewExist { get { return View != null; } }

    /// <summary>Lends the model a view of the list (the list takes it back through giveBack).</summary>
    public void Bind(V view, Action<V> giveBack)
    {
        if (View == view)
            return;
        Release();
        View = view;
        this.giveBack = giveBack;
        RefreshView();
    }

    /// <summary>Gives the view back to the list; the model keeps its data.</summary>
    public virtual void Release()
    {
        if (View == null)
            return;
        var view = View;
        var back = giveBack;
        View = null;
        giveBack = null;
        view.ResetEvents();
        if (back != null)
            back(view);
    }

    /// <summary>Shows the model's data in View (when it has one).</summary>
    protected abstract void RefreshView();
}

/// <summary>
/// A virtualised vertical list of models: only the rows inside the viewport (plus extraRowsCount rows
/// above and below) have views, made from itemPrefab and reused; filtered rows take no place. The content
/// is as high as all unfiltered rows. The layout is redone on SetDirty and every updateInterval seconds
/// while the list scrolls.
/// </summary>
public class ReusableItemController5<M, V> : MonoBehaviour where M : ViewModelBase<V> where V : Component, IView5
{
    [SerializeField] protected ScrollRect scrollView;
    [SerializeField] protected V itemPrefab;
    [SerializeField] protected float elemHeight = 48f;
    [SerializeField] protected float spacing;
    [SerializeField] protected float top;
    [SerializeField] protected float bottom;
    [SerializeField] protected int extraRowsCount = 2;
    [SerializeField] protected float updateInterval = 0.2f;

    private readonly Stack<V> pool = new Stack<V>();
    private IList<M> models = new List<M>();
    private bool isActive;
    private bool dirty;
    private float timeToUpdate;
    private float lastPosition = -1f;

    public bool IsActive
    {
        get { return isActive; }
        set
        {
            isActive = value;
            if (isActive)
                SetDirty();
        }
    }

    public void LinkList(IList<M> models)
    {
        this.models = models ?? new List<M>();
        SetDirty();
    }

    public void SetDirty()
    {
        dirty = true;
    }

    /// <summary>Takes back the views of all rows.</summary>
    public void Release()
    {
        foreach (var m in models)
            m.Release();
    }

    /// <summary>The content height count rows take, with spacing and the top and bottom paddings.</summary>
    public float GetHeightForXElements(int count)
    {
        if (count <= 0)
        {
            return top + bottom;
        }
        return top + count * elemHeight + (count - 1) * spacing + bottom;
    }

    public float GetContentHeight()
    {
        var content = scrollView != null ? scrollView.content : null;
        return content != null ? content.sizeDelta.y : 0f;
    }

    public void SetTopOffsetNow(float offset)
    {
        if (scrollView == null)
            return;
        UIHelper.SetTopOffset(scrollView, scrollView.viewport != null ? scrollView.viewport : (RectTransform)scrollView.transform, offset);
        SetDirty();
    }

    protected virtual void Update()
    {
        if (!isActive || scrollView == null)
            return;
        timeToUpdate -= Time.deltaTime;
        if (!dirty && timeToUpdate > 0f)
            return;
        timeToUpdate = updateInterval;
        float position = UIHelper.TopOffset(scrollView, scrollView.viewport);
        if (!dirty && Mathf.Approximately(position, lastPosition))
            return;
        dirty = false;
        lastPosition = position;
        Layout(position);
    }

    private void Layout(float topOffset)
    {
        var viewport = scrollView.viewport != null ? scrollView.viewport : (RectTransform)scrollView.transform;
        float renderDistance = extraRowsCount * elemHeight;
        float from = topOffset - renderDistance;
        float to = topOffset + viewport.rect.height + renderDistance;

        float y = top;
        bool first = true;
        foreach (var m in models)
        {
            if (m.isFiltered)
            {
                m.Release();
                continue;
            }
            if (!first)
                y += spacing;
            first = false;
            if (y + elemHeight < from || y > to)
                m.Release();
            else
            {
                if (!m.IsViewExist)
                    m.Bind(TakeView(), GiveBack);
                m.View.Repaint(y);
            }
            y += elemHeight;
        }
        var content = scrollView.content;
        if (content != null)
            content.sizeDelta = new Vector2(content.sizeDelta.x, y + bottom);
    }

    private V TakeView()
    {
        if (pool.Count > 0)
        {
            var view = pool.Pop();
            view.gameObject.SetActive(true);
            if (view.reparentOnRecycle)
                view.transform.SetParent(scrollView.content, false);
            return view;
        }
        return Instantiate(itemPrefab, scrollView.content, false);
    }

    private void GiveBack(V view)
    {
        if (view == null)
            return;
        view.gameObject.SetActive(false);
        if (view.reparentOnRecycle)
            view.transform.SetParent(transform, false);
        pool.Push(view);
    }
}

/// <summary>
/// A list with a search field: the models in items, shown by listBuilder; a request connected with
/// ConnectRequest filters them, and the list lays out again when a request changes.
/// </summary>
public class FilteredScroll<B, M, V> : MonoBehaviour
    where B : ReusableItemController5<M, V>
    where M : ViewModelBase<V>
    where V : Component, IView5
{
    [SerializeField] public B listBuilder;
    [SerializeField] protected SimpleFilterViewImpl5 filterInput;

    protected readonly List<M> items = new List<M>();
    protected readonly FilterImpl<M> filter = new FilterImpl<M>();

    public void ConnectRequest(FilterRequest<M> request)
    {
        filter.ConnectRequest(request);
    }

    /// <summary>Whether the list lays its rows out (a hidden list keeps its rows until shown again).</summary>
    public bool IsActive
    {
        get { return listBuilder != null && listBuilder.IsActive; }
        set { if (listBuilder != null) listBuilder.IsActive = value; }
    }

    /// <summary>Hands the models to the list builder and starts it; the requests filter from here on.</summary>
    public virtual void Init()
    {
        filter.OnFilterChanged -= ApplyFilter;
        filter.OnFilterChanged += ApplyFilter;
        listBuilder.LinkList(items);
        listBuilder.IsActive = true;
        ApplyFilter();
    }

    protected void ApplyFilter()
    {
        foreach (var item in items)
            item.isFiltered = !filter.PassFilter(item);
        listBuilder.SetDirty();
    }
}
