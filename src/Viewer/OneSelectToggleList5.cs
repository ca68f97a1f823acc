using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

/// <summary>
/// Single-choice list on uGUI: the items are presenters laid out by listBuilder, one of them is
/// selected (or none, and the button shows the default text). A user's pick raises
/// OnUserSelectedItem; selections made in code are silent when asked.
/// </summary>
public abstract class OneSelectToggleList5<DATA> : MonoBehaviour where DATA : class, IGotName
{
    [SerializeField] protected ToggleView5 prefab;
    [SerializeField] protected CustomHeightListBuilder5 listBuilder;
    [SerializeField] RectTransform itemsViewport;

    readonly List<ToggleViewModel5<DATA>> presenters = new List<ToggleViewModel5<DATA>>();
    readonly ToggleHolder<ToggleViewModel5<DATA>> selectionHolder = new ToggleHolder<ToggleViewModel5<DATA>>();
    string defaultButtonText = string.Empty;

    public event Action OnUserSelectedItem;

    public DATA SelectedItem
    {
        get { return selectionHolder.current == null ? null : selectionHolder.current.data; }
    }

    public int Count
    {
        get { return presenters.Count; }
    }

    protected virtual void Awake()
    {
        listBuilder.LinkList(new ElementsHolderCustom<ToggleViewModel5<DATA>>(presenters));
    }

    /// <summary>The text the button shows while nothing is selected.</summary>
    public void SetDefaultButtonText(string text, bool refreshNow = false)
    {
        defaultButtonText = text ?? string.Empty;
        if (refreshNow || SelectedItem == null)
        {
            RefreshButtonText();
        }
    }

    /// <summary>
    /// Replaces the items; at most maxVisibleElements rows are shown without scrolling. An index
    /// in range selects that item silently, else nothing is selected.
    /// </summary>
    public void Refresh(List<DATA> elements, int maxVisibleElements, int defaultSelectIndex = -1)
    {
        Clear();
        var height = prefab != null ? prefab.height : 0f;
        foreach (var element in elements)
        {
            var presenter = new ToggleViewModel5<DATA>(element, prefab, height);
            presenter.OnClick += () => Item_OnClick(presenter);
            presenters.Add(presenter);
        }
        if (itemsViewport != null)
        {
            var full = listBuilder.GetHeightForXElementsSameHeight(presenters.Count, height);
            var max = listBuilder.GetHeightForXElementsSameHeight(maxVisibleElements, height);
            itemsViewport.sizeDelta = new Vector2(itemsViewport.sizeDelta.x, Mathf.Min(full, max));
        }
        SelectByIndex(defaultSelectIndex, true);
        listBuilder.SetDirty();
    }

    public void Clear()
    {
        listBuilder.Release();
        presenters.Clear();
        SelectItem(null, true);
        listBuilder.SetDirty();
    }

    /// <summary>-1 (or any index out of range) clears the selection.</summary>
    public void SelectByIndex(int index, bool silent)
    {
        SelectItem(index >= 0 && index < presenters.Count ? presenters[index] : null, silent);
    }

    protected virtual void Item_OnClick(ToggleViewModel5<DATA> model)
    {
        SelectItem(model, false);
    }

    void SelectItem(ToggleViewModel5<DATA> item, bool silent)
    {
        if (!selectionHolder.Set(item))
        {
            return;
        }
        RefreshButtonText();
        if (!silent && OnUserSelectedItem != null)
        {
            OnUserSelectedItem();
        }
    }

    /// <summary>The selected item's name, or the default text.</summary>
    protected string GetButtonText()
    {
        return SelectedItem != null ? SelectedItem.nameStr : defaultButtonText;
    }

    /// <summary>Shows GetButtonText on the list's button; lists with a button override it.</summary>
    protected virtual void RefreshButtonText()
    {
    }
}
