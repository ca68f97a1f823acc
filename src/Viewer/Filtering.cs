using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>An input that filters a list: it tells when its value changed.</summary>
public interface FilterView
{
    event Action OnFilterValueChanged;
}

/// <summary>One condition of a list filter; inactive requests let everything through.</summary>
public interface FilterRequest<T>
{
    bool IsActive { get; }
    int OrderID { get; }
    bool MatchFilter(T item);
    event Action OnFilterValueChanged;
}

/// <summary>
/// A list filter made of requests: an item passes when every active request matches it (the requests
/// are asked in the order of their OrderID). A change of any request raises OnFilterChanged.
/// </summary>
public class FilterImpl<T>
{
    private readonly List<FilterRequest<T>> requests = new List<FilterRequest<T>>();

    public event Action OnFilterChanged;

    public void ConnectRequest(FilterRequest<T> request)
    {
        if (request == null || requests.Contains(request))
            return;
        requests.Add(request);
        requests.Sort((a, b) => a.OrderID.CompareTo(b.OrderID));
        request.OnFilterValueChanged += FireChanged;
        FireChanged();
    }

    public void DisconnectRequest(FilterRequest<T> request)
    {
        if (request == null || !requests.Remove(request))
            return;
        request.OnFilterValueChanged -= FireChanged;
        FireChanged();
    }

    /// <summary>Some request is active (the list is searched or filtered).</summary>
    public bool IsActive
    {
        get { return requests.Any(r => r.IsActive); }
    }

    public bool PassFilter(T item)
    {
        foreach (var r in requests)
            if (r.IsActive && !r.MatchFilter(item))
                return false;
        return true;
    }

    public List<T> PassFilter(IEnumerable<T> items)
    {
        return items.Where(PassFilter).ToList();
    }

    private void FireChanged()
    {
        if (OnFilterChanged != null)
            OnFilterChanged();
    }
}

/// <summary>
/// A filter request on the text of a uGUI search field (SimpleFilterViewImpl5): active while the text is
/// not empty; the subclass matches items against StringRequest.
/// </summary>
public abstract class SearchRequest5<T> : FilterRequest<T>
{
    private readonly SimpleFilterViewImpl5 view;
    private readonly bool trim;
    private string value = string.Empty;

    public event Action OnFilterValueChanged;

    protected SearchRequest5(SimpleFilterViewImpl5 view, int orderId = 0, bool trim = false)
    {
        this.view = view;
        this.trim = trim;
        OrderID = orderId;
        RefreshValue();
        if (view != null)
            view.OnFilterValueChanged += () =>
            {
                RefreshValue();
                if (OnFilterValueChanged != null) OnFilterValueChanged();
            };
    }

    public int OrderID { get; private set; }

    /// <summary>The field's text as last read (on a change of the field, or by RefreshValue).</summary>
    public string StringRequest
    {
        get { return value; }
    }

    /// <summary>Reads the field's text again (a list rebuilt from new items filters on the current text).</summary>
    public void RefreshValue()
    {
        string text = view != null ? view.Value ?? string.Empty : string.Empty;
        value = trim ? text.Trim() : text;
    }

    public bool IsActive { get { return StringRequest.Length > 0; } }

    public abstract bool MatchFilter(T item);
}
