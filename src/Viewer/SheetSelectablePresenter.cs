/*
 * Binds a sheet entry to a SelectDocumentElementView row, showing its name and toggled state and
 * passing the row's double clicks on as its own event. The filter text is the lower-cased name,
 * computed once in the constructor, so later changes to nameStr don't affect filtering.
 */
using System;
using ui6;

public class SheetSelectablePresenter : ToggleablePresenter<SelectDocumentElementView, SheetFilterWarapper>, IFilterableByString, IDoubleClickable
{
    public event Action OnDoubleClick;

    public SheetSelectablePresenter(SheetFilterWarapper data, SelectDocumentElementView prefab, float height) : base(data, prefab, height)
    {
        _filterString = data.nameStr.ToLower();
    }

    protected override void RefreshView()
    {
        if (IsViewExist)
        {
            View.Refresh(data.nameStr, IsToggled);
        }
    }

    string _filterString;
    string IFilterableByString.filterString { get { return _filterString; } }

    protected override void SubscribeForView()
    {
        base.SubscribeForView();
        View.OnDoubleClick += View_OnDoubleClick;
    }

    protected override void UnsubscribeFromView()
    {
        base.UnsubscribeFromView();
        View.OnDoubleClick -= View_OnDoubleClick;
    }

    void View_OnDoubleClick()
    {
        if (OnDoubleClick != null) OnDoubleClick();
    }
}
