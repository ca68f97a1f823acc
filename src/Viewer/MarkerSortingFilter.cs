/*
 * Builds the marker sorting panel: a primary and a secondary option picker plus an unread-first
 * toggle, laid out as one custom-height list. Awake pools the header and item prefabs, creates
 * both pickers from one factory and subscribes to their changes and to language changes. It then
 * applies localized captions, which also builds the list. User edits raise
 * OnSelectedOptionsChanged with true, while ApplySortingPreset raises it with false, so listeners
 * can tell applied presets from direct edits. Presets are normalized by FixOldfPreset, which turns
 * a legacy Unread sort type into the unread-first flag.
 */
using System;
using System.Collections.Generic;
using iGUI;
using issue.sorting;
using ui.common;
using UnityEngine;
using Daltalia.Localization;

public class MarkerSortingFilter : MonoBehaviour
{
    [SerializeField] private iGUIElement container;
    [SerializeField] private SortingOptionsPickerHeader headerPrefab;
    [SerializeField] private TumblerPrefab tumblerPrefab;
    [SerializeField] private ToggleStrokeButton itemPrefab;
    [SerializeField] private ui6.CustomHeightListBuilderIGUI listBuilder;

    [SerializeField] private SortingOptionsUnreadToggle unreadFirst;

    public ISortingOptionsProvider PrimaryOptionsProvider => primaryOptionsPicker;
    public ISortingOptionsProvider SecondaryOptionsProvider => secondaryOptionsPicker;

    public event Action<bool> OnSelectedOptionsChanged;

    public bool UnreadFirst => unreadFirst.IsOn;

    SortingOptionsPicker primaryOptionsPicker;
    SortingOptionsPicker secondaryOptionsPicker;

    private void Awake()
    {
        unreadFirst.OnClick += HandleUnreadFirstToggled;

        headerPrefab.CreatePool();
        itemPrefab.CreatePool();

        // The factory is disposed as soon as both pickers exist.
        using (var itemsFactory = new SortingOptionsPickerFactory(headerPrefab, tumblerPrefab, itemPrefab))
        {
            primaryOptionsPicker = itemsFactory.Create();
            secondaryOptionsPicker = itemsFactory.Create();
        }

        primaryOptionsPicker.OnAscendingChanged += HandlePrimaryAscendingChanged;
        primaryOptionsPicker.OnSortingTypeChanged += HandlePrimarySortingTypeChanged;
         
		secondaryOptionsPicker.OnAscendingChanged += HandleSecondaryAscendingChanged;
        secondaryOptionsPicker.OnSortingTypeChanged += HandleSecondarySortingTypeChanged;

		// Paired with the removal in OnDestroy, so the localization singleton does not keep
		// calling a destroyed component.
		aux.Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshLocale;

		RefreshLocale();
    }

    void OnDestroy()
    {
		aux.Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= RefreshLocale;
    }

    public void SetContainersPassive(bool passive)
    {
        listBuilder.SetScrollContainerPassive(passive);
    }

	/// <summary>
	/// Raises OnSelectedOptionsChanged with false after setting both pickers and the toggle from
	/// the normalized preset.
	/// </summary>
	public void ApplySortingPreset(SortingPreset preset)
    {
        preset = FixOldfPreset(preset);

		primaryOptionsPicker.SetSortingType(preset.primary.type);
        primaryOptionsPicker.SetAscending(preset.primary.isAscending);

        secondaryOptionsPicker.SetSortingType(preset.secondary.type);
        secondaryOptionsPicker.SetAscending(preset.secondary.isAscending);

        if (preset.unreadFirst) unreadFirst.SetOn();
        else unreadFirst.SetOff();

		DispatchSelectedOptionsChanged(false);
    }

    /// <summary>
    /// Example: primary Unread and secondary X gives unreadFirst true, primary X and the default
    /// secondary. If both are Unread, both slots become the defaults. If only the secondary is
    /// Unread, it becomes the default secondary and unreadFirst is left as it was.
    /// </summary>
    private SortingPreset FixOldfPreset(SortingPreset preset)
    {
        if (preset.primary.type == SortingType.Unread)
        {
            preset.unreadFirst = true;

            if (preset.secondary.type == SortingType.Unread)
                preset.primary = SortingPreset.DEFAULT.primary;
            else
                preset.primary = preset.secondary;

            preset.secondary = SortingPreset.DEFAULT.secondary;
        }

        if (preset.secondary.type == SortingType.Unread)
            preset.secondary = SortingPreset.DEFAULT.secondary;

        return preset;
    }

    /// <summary>
    /// The list scrolls to the top on both enabling and disabling.
    /// </summary>
    public void SetActive(bool active)
    {
        container.setEnabled(active);
        listBuilder.IsActive = active;
        listBuilder.ScrollToTop();
    }

    public SortingPreset GetSelectedOptionsAsPreset()
    {
        return new SortingPreset(
            primaryOptionsPicker,
            secondaryOptionsPicker,
            unreadFirst.IsOn
		);
    }

    /// <summary>
    /// Compares against a preset built from the current picker and toggle state.
    /// </summary>
    public bool IsCurrentPreset(SortingPreset sortingPreset)
    {
        return sortingPreset.IsSame(GetSelectedOptionsAsPreset());
    }

    /// <summary>
    /// Captions change row contents, so the list is rebuilt after they are set.
    /// </summary>
    private void RefreshLocale()
    {
        primaryOptionsPicker.RefreshLocale(aux.UserText.Primary);
        secondaryOptionsPicker.RefreshLocale(aux.UserText.Secondary);

        unreadFirst.SetCaption(aux.UserText.UnreadFirst);

        RebuildList();
    }

	private void RebuildList()
	{
		// Rows are linked in this order: the toggle, then the header, tumbler and items of the
		// primary picker, then the same for the secondary.
		var drawables = new List<ui6.IDrawableCustomHeight>();
		drawables.Add(unreadFirst);

		drawables.Add(primaryOptionsPicker.HeaderPresenter);
		drawables.Add(primaryOptionsPicker.TumblerPresenter);
		foreach (var item in primaryOptionsPicker.ItemPresenters)
			drawables.Add(item);

		drawables.Add(secondaryOptionsPicker.HeaderPresenter);
		drawables.Add(secondaryOptionsPicker.TumblerPresenter);
		foreach (var item in secondaryOptionsPicker.ItemPresenters)
			drawables.Add(item);

		listBuilder.LinkList(new ui6.ElementsHolderCustom<ui6.IDrawableCustomHeight>(drawables));
	}

	private void HandlePrimaryAscendingChanged(bool value)
    {
        DispatchSelectedOptionsChanged(true);
    }

	private void HandleSecondaryAscendingChanged(bool value)
	{
        DispatchSelectedOptionsChanged(true);
	}

	/// <summary>
	/// A new sort type resets the direction to that type's default before the change is dispatched.
	/// </summary>
	private void HandlePrimarySortingTypeChanged(SortingType value)
	{
		primaryOptionsPicker.SetAscending(value.GetDefaultAscending()); 
        DispatchSelectedOptionsChanged(true);
	}

	private void HandleSecondarySortingTypeChanged(SortingType value)
	{
		secondaryOptionsPicker.SetAscending(value.GetDefaultAscending()); 
        DispatchSelectedOptionsChanged(true);
	}

    private void HandleUnreadFirstToggled()
    {
        DispatchSelectedOptionsChanged(true);
    }

	private void DispatchSelectedOptionsChanged(bool byDirectUserAction)
    {
        if (OnSelectedOptionsChanged != null)
            OnSelectedOptionsChanged(byDirectUserAction);
    }
}
