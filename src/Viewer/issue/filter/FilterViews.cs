using System;
using System.Collections.Generic;
using issue.filter;
using UnityEngine;

/// <summary>
/// The prefabs of the issue filters panel: the header row of a filter and the list rows of each
/// kind of filter value. Rows are spawned from (and recycled to) the prefabs' pools.
/// </summary>
public class FilterElementPrefabs : MonoBehaviour
{
    public FilterHeaderView filterHeaderPrefab;
    public StatusElementView statusFilterElementPrefab;
    public PriorityElementView priorityFilterElementPrefab;
    public ColorElementView colorFilterElementPrefab;
    public AbbreviationElementView abbreviationFilterElementPrefab;
    public LocalizableStringElementView localizableStringElementPrefab;
    public SimpleStringElementView simpleStringFilterElementPrefab;
    public SheetElementView sheetElementPrefab;
}

/// <summary>
/// The second panel of the issue filters: it shows the edit view of one filter at a time, the list
/// view for list filters and the date view for date filters. Showing a filter clears the one shown
/// before.
/// </summary>
public class FilterEditViews : MonoBehaviour
{
    [SerializeField] ListFilterView listView;
    [SerializeField] DateFilterView dateView;
    [SerializeField] ui.common.Area[] scrollContainers;

    IFilterViewSupport currentFilter;

    public bool HasCurrentView { get { return currentFilter != null; } }

    public void ShowListView(IFilterListViewSupport filter)
    {
        ClearCurrentView();
        currentFilter = filter;
        filter.SetView(listView);
    }

    public void ShowDateView(IFilterDateViewSupport filter)
    {
        ClearCurrentView();
        currentFilter = filter;
        filter.SetView(dateView);
    }

    public void ClearCurrentView()
    {
        if (currentFilter != null)
        {
            var filter = currentFilter;
            currentFilter = null;
            filter.ClearView();
        }
    }

    /// <summary>While a scrolling message box is over the panel, its scrolls take no input.</summary>
    public void SetContainersPassive(bool passive)
    {
        if (scrollContainers == null)
            return;
        foreach (var container in scrollContainers)
        {
            if (container != null)
                container.Passive = passive;
        }
    }
}

/// <summary>
/// The edit view of a list filter: a search field, the mode switch (AND / OR / NOT or the filter's
/// own modes), a clear button and the list of values. A filter uses it between SetView (Activate)
/// and ClearView (Release).
/// </summary>
public class ListFilterView : MonoBehaviour
{
    /// <summary>The mode switch: a value per button, one selected.</summary>
    class TumblerAccessor<T> : ITumblerValueAccessor<T>
    {
        readonly List<ui6.Tumbler.RefreshData<T>> values;
        int selectedIndex;

        public event Action<T> SelectedValueChanged;

        public TumblerAccessor(List<ui6.Tumbler.RefreshData<T>> values, int selectedIndex)
        {
            this.values = values;
            this.selectedIndex = selectedIndex;
        }

        public int Count { get { return values.Count; } }
        public int SelectedIndex { get { return selectedIndex; } }

        public string GetCaptionKey(int index) { return values[index].localizableCaption; }

        public T CurrentSelectedValue
        {
            get { return selectedIndex >= 0 && selectedIndex < values.Count ? values[selectedIndex].value : default(T); }
        }

        public void SetSelectedValue(T value)
        {
            selectedIndex = values.FindIndex(v => EqualityComparer<T>.Default.Equals(v.value, value));
        }

        /// <summary>A click on a button: selects its value and reports it.</summary>
        public void Click(int index)
        {
            if (index < 0 || index >= values.Count || index == selectedIndex)
                return;
            selectedIndex = index;
            if (SelectedValueChanged != null)
                SelectedValueChanged(values[index].value);
        }
    }

    [SerializeField] ui.common.Area container;
    [SerializeField] ui6.SimpleFilterViewImpl6 searchField;
    [SerializeField] ui.common.Element clearButton;
    [SerializeField] ui.common.ToggleButton[] modeButtons;
    [SerializeField] ui6.CustomHeightListBuilderIGUI listBuilder;

    public event Action<string> FilterValueChanged;
    /// <summary>The view's modes go through the accessor ActivateTumblerFor gives; kept for its listeners.</summary>
    public event Action<IssueFilterMode> FilterModeClicked;
    public event Action ClearClicked;

    public IssueFilterSet FilterSet { get; private set; }
    public bool IsActive { get; private set; }

    Action<int> modeClick;
    Func<int, string> modeCaption;
    Func<int> modeSelected;
    int modeCount;

    void Awake()
    {
        if (clearButton != null)
            clearButton.clickCallback += HandleClearClicked;
        if (searchField != null)
            searchField.OnFilterValueChanged += HandleSearchChanged;
        if (modeButtons != null)
        {
            for (int i = 0; i < modeButtons.Length; i++)
            {
                int index = i;
                modeButtons[i].clickCallback += () => HandleModeButton(index);
            }
        }
    }

    public void Activate(ui6.IElementsHolderCustom elements, IssueFilterSet filterSet, string filterInput)
    {
        FilterSet = filterSet;
        IsActive = true;
        if (container != null)
            container.setEnabled(true);
        if (searchField != null)
            searchField.Value = filterInput ?? string.Empty;
        if (listBuilder != null)
        {
            listBuilder.LinkList(elements);
            listBuilder.IsActive = true;
        }
    }

    /// <summary>
    /// Shows the mode switch with the given values; the returned accessor reports the user's choice
    /// and takes the filter's.
    /// </summary>
    public ITumblerValueAccessor<T> ActivateTumblerFor<T>(List<ui6.Tumbler.RefreshData<T>> values, int selectedIndex)
    {
        var accessor = new TumblerAccessor<T>(values, selectedIndex);
        modeClick = accessor.Click;
        modeCaption = accessor.GetCaptionKey;
        modeSelected = () => accessor.SelectedIndex;
        modeCount = accessor.Count;
        accessor.SelectedValueChanged += value => RefreshModeButtons();
        RefreshModeButtons();
        return accessor;
    }

    public void SetListDirty()
    {
        if (listBuilder != null)
            listBuilder.SetDirty();
    }

    public void Release()
    {
        IsActive = false;
        modeClick = null;
        modeCaption = null;
        modeSelected = null;
        modeCount = 0;
        RefreshModeButtons();
        if (listBuilder != null)
            listBuilder.IsActive = false;
        if (searchField != null)
            searchField.Value = string.Empty;
        if (container != null)
            container.setEnabled(false);
    }

    void RefreshModeButtons()
    {
        if (modeButtons == null)
            return;
        int selected = modeSelected != null ? modeSelected() : -1;
        for (int i = 0; i < modeButtons.Length; i++)
        {
            bool shown = i < modeCount;
            modeButtons[i].setEnabled(shown);
            if (shown)
            {
                modeButtons[i].Title = aux.UserText.GetLocalizedString(modeCaption(i));
                modeButtons[i].SetState(i == selected);
            }
        }
    }

    void HandleModeButton(int index)
    {
        if (modeClick != null)
            modeClick(index);
    }

    void HandleSearchChanged()
    {
        if (IsActive && FilterValueChanged != null)
            FilterValueChanged(searchField.Value);
    }

    void HandleClearClicked()
    {
        if (IsActive && ClearClicked != null)
            ClearClicked();
    }
}

/// <summary>The header row of one filter: caption, number of selected values, clear button.</summary>
public class FilterHeaderView : MonoBehaviour
{
    [SerializeField] ui.common.ToggleButton selectButton;
    [SerializeField] ui.common.Element captionLabel;
    [SerializeField] ui.common.Element countLabel;
    [SerializeField] ui.common.Element clearButton;

    public event Action OnSelectClick;
    public event Action OnClearClick;

    void Awake()
    {
        if (selectButton != null)
            selectButton.clickCallback += () => { if (OnSelectClick != null) OnSelectClick(); };
        if (clearButton != null)
            clearButton.clickCallback += () => { if (OnClearClick != null) OnClearClick(); };
    }

    public void Refresh(string caption, int selectedCount, bool toggled)
    {
        if (captionLabel != null)
            captionLabel.Title = caption;
        if (countLabel != null)
        {
            countLabel.setEnabled(selectedCount > 0);
            countLabel.Title = selectedCount.ToString();
        }
        if (clearButton != null)
            clearButton.setEnabled(selectedCount > 0);
        if (selectButton != null)
            selectButton.SetState(toggled);
    }

    public void SetY(float y)
    {
        var root = GetComponent<iGUI.iGUIElement>();
        if (root != null)
            root.setY(y);
    }
}

/// <summary>A filter list row of an issue status: its colour mark and localized caption.</summary>
public class StatusElementView : BaseElementView<MarkersHelper.Status>
{
    [SerializeField] ui.common.Element label;
    [SerializeField] ui.common.Element colorMark;

    public override void RefreshFromData(MarkersHelper.Status value)
    {
        if (colorMark != null)
            colorMark.backgroundColor = value.color;
        RefreshLocale(value.text);
    }

    public void RefreshLocale(string key)
    {
        label.Title = aux.UserText.GetLocalizedString(key);
    }
}

/// <summary>A filter list row of an issue priority: its icon and localized caption.</summary>
public class PriorityElementView : BaseElementView<IssuePriorityData>
{
    [SerializeField] ui.common.Element label;
    [SerializeField] ui.common.Element icon;

    public override void RefreshFromData(IssuePriorityData value)
    {
        if (icon != null)
        {
            icon.backgroundColor = value.backgroundColor;
        }
        RefreshLocale(value.localizationKey);
    }

    public void RefreshLocale(string key)
    {
        label.Title = aux.UserText.GetLocalizedString(key);
    }
}

/// <summary>A filter list row of a markup (stamp) colour: a swatch and the colour's localized name.</summary>
public class ColorElementView : BaseElementView<markup.ColorTypeEnum>
{
    [SerializeField] ui.common.Element label;
    [SerializeField] ui.common.Element swatch;

    public override void RefreshFromData(markup.ColorTypeEnum value)
    {
        if (swatch != null)
            swatch.backgroundColor = ColorsDef.ConvertToColor(value);
        RefreshLocale(MarkersHelper.markupColorsLocalization[value]);
    }

    public void RefreshLocale(string key)
    {
        label.Title = aux.UserText.GetLocalizedString(key);
    }
}
