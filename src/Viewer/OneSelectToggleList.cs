/*
 * Drop-down single-choice list. An expand button shows or hides a scrollable area of toggle rows
 * built from a list of named items; picking a row selects it, shows its name on the button and
 * folds the list. Refresh rebuilds the rows, sizes the area and selects a default item without
 * raising OnUserSelectedItem, which only user clicks raise. An optional text filter hides rows
 * that do not pass it, and a click outside the open area folds it after a short delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ui.common;
using ui6;
using UnityEngine;

public class OneSelectToggleList<DATA> : MonoBehaviour where DATA : class, IGotName
{
    [SerializeField] ui.common.ToggleButton expandButton;
    [SerializeField] ui.common.ToggleButton expandButtonTextComponent;
    [SerializeField] iGUIToggleView prefab;
    [SerializeField] CustomHeightListBuilderIGUI listBuilder;
    [SerializeField] ui.common.Area itemsArea;
    [Header("optional")]
    [SerializeField] SimpleFilterViewImpl objectsFilterView;

    private List<ToggleViewModel<DATA>> presenters = new List<ToggleViewModel<DATA>>();
    
    /// <summary>
    /// When false, the items area opens above its anchor because RefreshScroll moves it to minus
    /// its height.
    /// </summary>
    private bool dropDirectioIsDown = true;

    /// <summary>
    /// Setting the current value does nothing; otherwise the list builder, the items area and the
    /// button state all follow the new value.
    /// </summary>
    public bool Expanded 
    {
        get => _expanded;
        set
        {   
            if (_expanded == value)
                return;
            _expanded = value;
            listBuilder.IsActive = value;
            itemsArea.setEnabled(_expanded);
            expandButton.CurrentState = _expanded ? 1 : 0;
        }
    }
    private bool _expanded;
    public bool Interactable
    {
        set => expandButton.Interactable = value;
    }
    public iGUI.iGUIElement GestureBlockerElement => itemsArea;

    ToggleHolder<ToggleViewModel<DATA>> selectionHolder = new ToggleHolder<ToggleViewModel<DATA>>();
    FilterImpl<ToggleViewModel<DATA>> filter = new FilterImpl<ToggleViewModel<DATA>>();

    public event Action OnUserSelectedItem;
    /// <summary>
    /// Null while nothing is selected, for example after Clear or after a Refresh with no elements.
    /// </summary>
    public DATA SelectedItem => selectionHolder.current == null ? default(DATA) : selectionHolder.current.data;

    protected virtual void Awake()
    {
        itemsArea.clickCallback += () => { };
        // A click outside the open area folds it 0.1 s later through FoldWithDelay.
        itemsArea.OnExternalClick += () => StartCoroutine(FoldWithDelay());
        expandButton.clickCallback += () => Expanded = !Expanded;

        listBuilder.LinkList(new ElementsHolderCustom<ToggleViewModel<DATA>>(presenters));

        ObjectPoolExtensions.CreatePool<iGUIToggleView>(prefab, 1);
        // Filtering is wired only when the optional filter view is assigned.
        if (objectsFilterView != null)
        {
            filter.ConnectRequest(new StringFilterRequest<ToggleViewModel<DATA>>(objectsFilterView));
            filter.OnFilterChanged += HandleFilterValueChanged;
        }
    }

    public void Clear()
    {
        if (objectsFilterView != null)
        {
            objectsFilterView.Clear();
        }

        listBuilder.Release();

        presenters.Clear();
        // Silent, so clearing never raises OnUserSelectedItem; the button title becomes empty.
        SelectItem(null, true);

        listBuilder.SetDirty();
    }

    /// <summary>
    /// Every call starts with Clear, so earlier rows, selection and filter text are dropped first.
    /// </summary>
    public void Refresh(List<DATA> elements, int maxVisibleElements, int defaultSelectIndex, bool dropDirectioIsDown)
    {
        this.dropDirectioIsDown = dropDirectioIsDown;
        Clear();
        presenters.AddRange(elements.ConvertAll(d => new ToggleViewModel<DATA>(d, prefab, prefab.height)));

        RefreshScroll(elements.Count, maxVisibleElements);

        if (presenters.Count > 0)
        {
            var index = 0;
            // Out-of-range defaults fall back to the first row: with 3 items, 5 or -1 selects
            // index 0, while 2 selects index 2.
            if (defaultSelectIndex >= 0 && defaultSelectIndex < presenters.Count)
            {
                index = defaultSelectIndex;
            }
            SelectItem(presenters[index], true);

            foreach (ToggleViewModel<DATA> presentr in presenters)
            {
                var toggleVm = presentr;
                // Each row's click selects that row and folds the list.
                toggleVm.OnClick += () => Item_OnClick(toggleVm);
            }
        }
        else
        {
            SelectItem(null, true);
        }

        listBuilder.SetDirty();
    }

    private void Item_OnClick(ToggleViewModel<DATA> model)
    {
        SelectItem(model, false);
        Expanded = false;
    }

    private void SelectItem(ToggleViewModel<DATA> item, bool silent)
    {
        // The title and the event are updated only when Set returns true.
        if (selectionHolder.Set(item))
        {
            if (SelectedItem != null)
            {
                expandButtonTextComponent.Title = SelectedItem.nameStr;
            }
            else
            {
                expandButtonTextComponent.Title = string.Empty;
            }

            if (!silent && OnUserSelectedItem != null)
            {
                OnUserSelectedItem();
            }
        }
    }

    private void HandleFilterValueChanged()
    {
        // Rows that fail the filter are marked isFiltered, and the builder is set dirty to lay
        // them out again.
        presenters.ForEach(p  => p.isFiltered = !filter.PassFilter(p));
        listBuilder.SetDirty();
    }

    void RefreshScroll(int itemsCount, int maxElements)
    {
        var fullHeight = listBuilder.GetHeightForXElementsSameHeight(itemsCount, prefab.height);
        var maxHeight = listBuilder.GetHeightForXElementsSameHeight(maxElements, prefab.height);
        
        // The area fits all items but is never taller than maxElements rows: with 10 items and a
        // maximum of 5 it gets the height of 5 rows, and with 3 items the height of 3.
        var height = Mathf.Min(fullHeight, maxHeight);

        itemsArea.setHeight(height);
        if (!dropDirectioIsDown)
        {
            itemsArea.setY(-height);
        }
    }

    private IEnumerator FoldWithDelay()
    {
        yield return new WaitForSeconds(0.1f);
        Expanded = false;
    }
}
