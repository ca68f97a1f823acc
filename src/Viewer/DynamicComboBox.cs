/*
 * Builds a collapsible drop-down selector over a DynamicRadioGroup, with a toggle button as header
 * and a search field filtering the list. Assigning Models resets the selection and loads the list;
 * clicks on the header, on an item, or outside the open list change IsExpanded. Every change only
 * sets a repaint flag, and Update performs the actual Repaint while the header is visible, so
 * several changes in one frame cost one repaint. The header title mirrors the selected item's name
 * when that model is INamed.
 */
using System;
using System.Collections.Generic;
using iGUI;
using ui5;
using ui.common;
using UnityEngine;

public sealed class DynamicComboBox : MonoBehaviour
{
    #region Editor

    [SerializeField] ui.common.ToggleButton expandElement = null;
	[SerializeField] SimpleFilterViewImpl searchElement = null;
	[SerializeField] ui.common.DynamicRadioGroup itemsGroupElement = null;
	
    #endregion

    #region Model

    public ulong SelectedId
    {
        get
        {
            // The group stores a signed id and Start sets it to -1 for no selection; in the
            // default unchecked context that cast yields ulong.MaxValue here.
            return (ulong)itemsGroupElement.SelectedItemId;
        }
    }
    
    #endregion

	public EventedProperty<ICollection<IUnique<ulong>>> Models = new EventedProperty<ICollection<IUnique<ulong>>>();
    public event Action<long> SelectedIdWasChanged
    {
		add
		{
			itemsGroupElement.OnSelectedItemWasChanged += value;
		}
		remove
		{
			itemsGroupElement.OnSelectedItemWasChanged -= value;
		}
	}

	FilterImpl<IUnique<ulong>> listFilter = new FilterImpl<IUnique<ulong>>();

    /// <summary>
    /// The list is usable only with more than one model: with zero or one, the header goes passive
    /// and stays collapsed even when IsExpanded is true.
    /// </summary>
    void Repaint()
	{
		var isEnabled = Models.Value != null && Models.Value.Count > 1;

		expandElement.Passive = !isEnabled;
		expandElement.CurrentState = isEnabled && IsExpanded ? 1 : 0;
        itemsGroupElement.Holder.setEnabled(isEnabled && IsExpanded);

		var selectedItemId = (ulong)itemsGroupElement.SelectedItemId;
		var node = itemsGroupElement.FindModel(selectedItemId) as INamed;
		expandElement.Title = node != null ? node.Title : string.Empty;
	}

    bool _doesNeedRepaint;
    /// <summary>
    /// Marks this control dirty for the next Update and asks the list to refresh its own items
    /// immediately.
    /// </summary>
    public void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
		itemsGroupElement.FireRefreshRequest();
	}
	
	#region Commander members
	
	/// <summary>
	/// Writes the backing field directly, bypassing the IsExpanded setter, so no repaint is
	/// requested; it also disables the list component.
	/// </summary>
	public void ResetView()
	{
		_isExpanded = false;

        expandElement.CurrentState = 0;
        this.itemsGroupElement.enabled = false;
	}

    #endregion
    
	void Start()
	{
		// New models invalidate any old selection, so the id is cleared before the list receives
		// them.
		Models.OnChanged += value =>
		{
			itemsGroupElement.SelectedItemId = -1;
			itemsGroupElement.Models = value;
			FireRepaintRequest();
		};

		expandElement.clickCallback += () => IsExpanded = !IsExpanded;
        // Choosing an item selects it and collapses the list in one step.
        itemsGroupElement.OnItemWasClicked += id =>
        {
            itemsGroupElement.SelectedItemId = id;
            IsExpanded = false;
        };

        itemsGroupElement.Holder.OnExternalClick += () =>
        {
            if (IsExternalClick)
                IsExpanded = false;
        };
		
		var request = new DynamicRadioGroup.NodeSearchRequest(searchElement, 0);
		listFilter.ConnectRequest(request);
		listFilter.OnFilterChanged += FireRepaintRequest;

		// The group asks per item whether to hide it; an id that fails the search filter is
		// hidden.
		itemsGroupElement.IsNodeFiltered += id => !listFilter.PassFilter(id);
	}

    bool _isExpanded;
    public bool IsExpanded
    {
        get
        {
            return _isExpanded;
        }
        set
        {
            if (_isExpanded == value)
                return;

            _isExpanded = value;

            FireRepaintRequest();
        }
    }

    bool IsExternalClick
    {
        get
        {
            // Precedence makes this (neither left nor right pressed) or middle pressed, so only a
            // left or right press without a middle press continues.
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                return false;

            if (Event.current == null)
                return false;

            // Uses Event.current mouse coordinates against the element rects, so a press inside
            // the open list or on the header is not external.
            if (itemsGroupElement.Holder.rect.Contains(Event.current.mousePosition))
                return false;

            if (expandElement.rect.Contains(Event.current.mousePosition))
                return false;

            return true;
        }
    }

    void Update()
    {
		// Repaint waits while the header is hidden; the flag stays set until it becomes visible
		// again.
		if (!iGUIHelper.IsVisible(expandElement))
			return;

        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }
}
