/*
 * Binds one name to a button view: RefreshView clears the view's old click handlers, shows nameStr
 * and routes the click to OnClick.
 */
using System;
using ui5;
using UnityEngine;

public class SelectNameModel : ViewModelBase<SelectNameView>
{
    public IGotName name;
    public Action OnClick = () => { };

    public SelectNameModel(IGotName name)
    {
        this.name = name;
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            View.ResetEvents();
            View.text = name.nameStr;

            View.OnCickEvent += HandleClick;
        }
    }

    void HandleClick()
    {
        OnClick();
    }
}
