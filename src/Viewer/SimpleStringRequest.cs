/*
 * Same change tracking as SearchRequest but without per-item matching. It mirrors the view's text
 * into StringRequest and raises OnFilterValueChanged only when the value changed. Setting
 * StringRequest directly raises no event, and a later view value equal to it is then ignored.
 */
using collaboration;
using System;
using aux;
using amazon.lib;
using Daltalia.Localization;

public class SimpleStringRequest
{
    public SimpleFilterViewImpl view;

    public event Action OnFilterValueChanged = () => { };
    public int OrderID { get; set; }
    public string StringRequest { get; set; }

    public SimpleStringRequest(SimpleFilterViewImpl view, int orderId = 0)
    {
        this.view = view;
        this.view.OnFilterValueChanged += OnFilterChanged;
        OrderID = orderId;
        StringRequest = string.Empty;
    }

    private void OnFilterChanged()
    {
        if (view == null)
            return;
        if (StringRequest == view.TextField.Value)
            return;
        StringRequest = view.TextField.Value;
        OnFilterValueChanged();
    }
}
