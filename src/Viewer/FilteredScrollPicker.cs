using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;

/// <summary>A row of a FilteredScrollPicker: one item and whether it is the picked one.</summary>
public class PickerItemModel : ViewModelBase<PickerItemView>
{
    public readonly IUniqueData data;
    bool selected;

    public event Action Click = delegate { };

    public PickerItemModel(IUniqueData data)
    {
        this.data = data;
    }

    public bool Selected
    {
        get { return selected; }
        set
        {
            selected = value;
            RefreshView();
        }
    }

    /// <summary>Views are recycled, so old click listeners are removed before binding this row's.</summary>
    protected override void RefreshView()
    {
        if (View != null)
        {
            View.ResetEvents();
            View.Refresh(data.nameStr, selected);
            View.btn.onClick.AddListener(() => Click());
        }
    }
}

/// <summary>The view of a picker row: a text button and a selected look.</summary>
public class PickerItemView : MonoBehaviour, IView5
{
    [SerializeField] RectTransform rect;
    [SerializeField] MultiStateAnimator multistate;
    public TextButton5 btn;

    public bool reparentOnRecycle
    {
        get { return true; }
    }

    public void ResetEvents()
    {
        btn.onClick.RemoveAllListeners();
    }

    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public void Refresh(string text, bool selected)
    {
        btn.text = text;
        if (multistate != null)
        {
            multistate.SetState(selected ? 1 : 0);
        }
    }
}

public class PickerListBuilder : ReusableItemController5<PickerItemModel, PickerItemView>
{
}

/// <summary>
/// A searchable list to pick one item from (rights levels, roles): a click on a row picks it
/// (OnElementPicked) and shows it as picked; the search field filters rows by name.
/// </summary>
public class FilteredScrollPicker : FilteredScroll<PickerListBuilder, PickerItemModel, PickerItemView>
{
    bool initialized;

    public event Action<IUniqueData> OnElementPicked;

    public new PickerListBuilder listBuilder
    {
        get { return base.listBuilder; }
    }

    public new SimpleFilterViewImpl5 filterInput
    {
        get { return base.filterInput; }
    }

    public IUniqueData Selected { get; private set; }

    public bool IsActive
    {
        get { return base.listBuilder.IsActive; }
        set { base.listBuilder.IsActive = value; }
    }

    public override void Init()
    {
        if (!initialized && base.filterInput != null)
        {
            ConnectRequest(new NameSearchRequest(base.filterInput));
        }
        initialized = true;
        base.Init();
    }

    /// <summary>
    /// Shows the items with selected picked; with silent the pick raises nothing (a user's click
    /// always does).
    /// </summary>
    public void Refresh(List<IUniqueData> data, IUniqueData selected, bool silent)
    {
        base.listBuilder.Release();
        items.Clear();
        foreach (var element in data)
        {
            var model = new PickerItemModel(element);
            model.Click += () => Pick(model.data, false);
            items.Add(model);
        }
        Pick(selected, silent);
        ApplyFilter();
    }

    public void ResetModel()
    {
        base.listBuilder.Release();
        items.Clear();
        Selected = null;
        base.listBuilder.SetDirty();
    }

    void Pick(IUniqueData data, bool silent)
    {
        Selected = data;
        foreach (var item in items)
        {
            item.Selected = data != null && item.data.Id == data.Id;
        }
        if (!silent && data != null)
        {
            OnElementPicked?.Invoke(data);
        }
    }

    class NameSearchRequest : SearchRequest5<PickerItemModel>
    {
        public NameSearchRequest(SimpleFilterViewImpl5 view) : base(view)
        {
        }

        public override bool MatchFilter(PickerItemModel item)
        {
            if (StringRequest == string.Empty)
            {
                return true;
            }
            return item.data.nameStr != null && item.data.nameStr.ToLower().Contains(StringRequest.ToLower());
        }
    }
}
