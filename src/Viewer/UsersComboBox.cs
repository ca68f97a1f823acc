/*
 * Runs a drop-down for choosing a team user as the new owner. Two text buttons toggle a separate
 * canvas holding a filtered scroll picker; picking a user closes it and raises
 * OnSelectedUserWasChanged. Assigning AvailableUsers reloads the picker and sizes the list, while
 * a left or right press outside the click area closes it. Refresh and outside-click checks do
 * nothing while this control is hidden.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project;

public sealed class UsersComboBox : UIBehaviour
{
	[SerializeField] TextButton5 expandElement = null;
	[SerializeField] TextButton5 collapseElement = null;
	
	[SerializeField] Canvas dropDownCanvas = null;
	[SerializeField] RectTransform clickArea = null;
	[SerializeField] FilteredScrollUserPicker picker = null;

	[SerializeField] int maxVisibleElements = 6;
	[Header("layout")]
	[SerializeField] LayoutElement scrollContentLayout = null;

	TeamUser _selectedUser;
	public Action<TeamUser> OnSelectedUserWasChanged;

	List<TeamUser> _availableUsers;
	
	public void Refresh()
	{
		if (!UIHelper.IsVisible(this))
			return;

		RefreshDropDown();
		RefreshText();
	}

	void RefreshDropDown()
	{
		picker.FireRequestToRefresh();
	}

	void RefreshText()
	{
		// Until users arrive the button shows a loading text; with a selection it prefers the full
		// name and falls back to the e-mail.
		var defaultText = AvailableUsers == null || AvailableUsers.Count == 0 ? aux.UserText.Loading : aux.UserText.GetLocalizedString("Select a new owner...");
		var userName = SelectedUser == null ? defaultText : !string.IsNullOrEmpty(SelectedUser.FullName) ? SelectedUser.FullName : SelectedUser.EMail;
		expandElement.text = userName;
		collapseElement.text = userName;
	}

	/// <summary>
	/// Visibility is the drop-down canvas's enabled flag; closing also deactivates the picker and
	/// releases it.
	/// </summary>
	bool AreItemsVisible
	{
		get
		{
			return dropDownCanvas.enabled;
		}
		set
		{
			if (dropDownCanvas.enabled == value)
				return;

			dropDownCanvas.enabled = value;
			picker.IsActive = value;
			if (!picker.IsActive)
				picker.Release();
		}
	}

	public TeamUser SelectedUser
	{
		get
		{
			return _selectedUser;
		}
		// Only a pick from the list sets this, and the callback fires only on an actual change.
		private set
		{
			if (_selectedUser == value)
				return;

			_selectedUser = value;
			
			if (OnSelectedUserWasChanged != null)
				OnSelectedUserWasChanged(_selectedUser);
		}
	}
	
	public List<TeamUser> AvailableUsers
	{
		get
		{
			return _availableUsers;
		}
		set
		{
			// Compared by reference, so changing the same list in place does not reload the
			// picker.
			if (_availableUsers == value)
				return;

			_availableUsers = value;

			UpdateItems(AvailableUsers);
		}
	}

	protected override void Awake()
	{
		base.Awake();

		expandElement.onClick.AddListener(HandleToggleList);
		collapseElement.onClick.AddListener(HandleToggleList);
		
		picker.Init();
		picker.OnUserWasPicked += HandleUserPicked;
	}

	protected override void Start()
	{
		base.Start();

		UpdateContentHeight(maxVisibleElements);
	}

	/// <summary>
	/// Writes fields directly, so no selection callback fires and the picker is not reloaded here.
	/// </summary>
	public void ResetModel()
	{
		_availableUsers = null;
		_selectedUser = null;
		AreItemsVisible = false;
		picker.ResetModel();
	}

	void UpdateItems(List<TeamUser> items)
	{
		if (items != null && items.Count > 0)
		{
			// The list height fits the item count up to the cap: 10 users with a cap of 6 show 6
			// rows, 3 users show 3.
			UpdateContentHeight(Mathf.Min(maxVisibleElements, items.Count));
			picker.RefreshModel(items);
			// Reselects the current user in the new list so the highlight survives the reload.
			picker.Select(SelectedUser);
		}
		else
		{
			// With no users there is nothing to show, so an open list closes.
			AreItemsVisible = false;
		}
	}

	void UpdateContentHeight(int elements)
	{
		scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
	}
	
	void HandleUserPicked(TeamUser user)
	{
		AreItemsVisible = false;
		SelectedUser = user;
	}
	
	void LateUpdate()
	{
		if (!UIHelper.IsVisible(this))
			return;

		if (IsExternalClick)
			OnExternalClick();
	}

	void OnExternalClick()
	{
		AreItemsVisible = false;
	}

	bool IsExternalClick
	{
		get
		{
			// Only an open list can be closed by an outside press; the area test uses raw screen
			// coordinates.
			if (!AreItemsVisible)
				return false;

			if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
				return false;

			if (RectTransformUtility.RectangleContainsScreenPoint(clickArea, Input.mousePosition))
				return false;

			return true;
		}
	}

	void HandleToggleList()
	{
		AreItemsVisible = !AreItemsVisible;
	}
}
