/*
 * Base for text filters bound to a SimpleFilterViewImpl. The constructor subscribes to the view's
 * change event. On each change, the text field's value is copied into StringRequest, whose setter
 * also caches a lower-case copy. OnFilterValueChanged fires only when the value actually differs.
 * Subclasses decide per item through MatchFilter.
 */
using collaboration;
using System;
using aux;
using amazon.lib;
using Daltalia.Localization;

public abstract class SearchRequest<T> : FilterRequest<T>
{
    public SimpleFilterViewImpl view;

    /// <summary>
    /// Starts with an empty handler, so raising it needs no null check.
    /// </summary>
    public event Action OnFilterValueChanged = () => { };
    public int OrderID { get; set; }
    public string StringRequest { get { return _stringRequest; }
        protected set
        {
            if (_stringRequest == value)
                return;
            _stringRequest = value;
            // Null or empty values are stored as they are, without lowering.
            StringRequestLower = string.IsNullOrEmpty(_stringRequest) ? _stringRequest : _stringRequest.ToLower();
        }
    }
    public string StringRequestLower { get; private set; }
    public virtual bool IsActive { get { return !string.IsNullOrEmpty(StringRequest); } }
    private string _stringRequest = string.Empty;

    public SearchRequest(SimpleFilterViewImpl view, int orderId = 0)
    {
        this.view = view;
        this.view.OnFilterValueChanged += OnFilterChanged;
        OrderID = orderId;
        StringRequest = string.Empty;
        // Needed because the setter returns early when given the initial empty string, which would
        // otherwise leave StringRequestLower null.
        StringRequestLower = string.Empty;
    }

    private void OnFilterChanged()
    {
        if (view == null)
            return;
        // An unchanged value raises no event.
        if (StringRequest == view.TextField.Value)
            return;
        StringRequest = view.TextField.Value;
        OnFilterValueChanged();
    }

    public abstract bool MatchFilter(T item);
}
