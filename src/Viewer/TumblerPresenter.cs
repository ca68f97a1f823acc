/*
 * Keeps a list of entries and the index of the selected one, independently of any view. When a
 * view exists, RefreshView localises the captions and tooltips through the LocalizationImpl
 * singleton and passes them to the tumbler along with the index. SubscribeForView and
 * UnsubscribeFromView attach and detach the handler for the tumbler's index event. Picks the user
 * makes there update the index and raise OnSelectedValueChanged.
 */
using System;
using System.Collections.Generic;
using aux;
using Daltalia.Localization;
using ui6;

/// <summary>
/// Presents a choice between values on a tumbler row: it keeps the selected value whether or not a
/// view exists, and reports user changes through OnSelectedValueChanged (SetSelectedValue is
/// silent).
/// </summary>
public class TumblerPresenter<T> : CustomHeightPresenter<TumblerPrefab>, ITumblerValueAccessor<T>
{
    readonly List<Tumbler.RefreshData<T>> datas;
    readonly IEqualityComparer<T> comparer;
    /// <summary>
    /// The index is -1 only when the list is empty; CurrentSelectedValue then returns default(T).
    /// </summary>
    int selectedIndex;

    public event Action<T> OnSelectedValueChanged;

    /// <summary>
    /// The interface event forwards to the public event, so subscribers through either one receive
    /// the same calls.
    /// </summary>
    event Action<T> ITumblerValueAccessor<T>.SelectedValueChanged
    {
        add { OnSelectedValueChanged += value; }
        remove { OnSelectedValueChanged -= value; }
    }

    /// <summary>The first entry starts selected; comparer null means the default equality of T.</summary>
    public TumblerPresenter(TumblerPrefab prefab, List<Tumbler.RefreshData<T>> datas, IEqualityComparer<T> comparer)
        : base(prefab, prefab != null ? prefab.height : 0f)
    {
        this.datas = datas ?? new List<Tumbler.RefreshData<T>>();
        this.comparer = comparer ?? EqualityComparer<T>.Default;
        selectedIndex = this.datas.Count > 0 ? 0 : -1;
    }

    public T CurrentSelectedValue
    {
        get { return selectedIndex >= 0 ? datas[selectedIndex].value : default(T); }
    }

    public void SetSelectedValue(T value)
    {
        // For duplicate values the first match wins. An unknown value leaves the selection
        // unchanged, and no event is raised either way.
        var index = datas.FindIndex(x => comparer.Equals(x.value, value));
        if (index < 0)
        {
            return;
        }
        selectedIndex = index;
        RefreshView();
    }

    protected override void RefreshView()
    {
        if (!IsViewExist || View.tumbler == null)
        {
            return;
        }
        var localizator = Singleton<LocalizationImpl>.Instance;
        var captions = datas.ConvertAll(x => localizator.Localize(x.localizableCaption));
        // An empty tooltip key gives null rather than a localised string. Both lists stay parallel
        // to datas and to the index.
        var tooltips = datas.ConvertAll(x => string.IsNullOrEmpty(x.localizableTooltip) ? null : localizator.Localize(x.localizableTooltip));
        View.tumbler.Refresh(captions, tooltips, selectedIndex);
    }

    protected override void SubscribeForView()
    {
        if (View.tumbler != null)
        {
            View.tumbler.OnSelectedIndexChanged += HandleSelectedIndexChanged;
        }
    }

    protected override void UnsubscribeFromView()
    {
        if (View.tumbler != null)
        {
            View.tumbler.OnSelectedIndexChanged -= HandleSelectedIndexChanged;
        }
    }

    void HandleSelectedIndexChanged(int index)
    {
        // Out-of-range indexes are dropped. Re-picking the entry that is already selected raises
        // nothing.
        if (index < 0 || index >= datas.Count || index == selectedIndex)
        {
            return;
        }
        selectedIndex = index;
        if (OnSelectedValueChanged != null)
        {
            OnSelectedValueChanged(datas[index].value);
        }
    }
}
