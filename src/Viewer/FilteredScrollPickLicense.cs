/*
 * A drop-down picker of licenses. A toggle button opens a scrollable list with a text filter, and
 * clicking a row selects that license, puts its name on both buttons and closes the list. Refresh
 * rebuilds the row models from a license list, sorts them by name and selects the previous license
 * again by id. Opening and closing go through IsVisible, and LateUpdate closes the list when the
 * mouse is pressed outside it. The toggle is interactable only while the list has rows and
 * Interactable was not set to false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using ui5;
using vim;
using static vim.UserInfo;
using Button = UnityEngine.UI.Button;

public sealed class FilteredScrollPickLicense : FilteredScroll<PickLicenseListBuilder, PickLicenseModel, PickLicenseView>
{
	#region Fields
	[SerializeField] private TextButton5 toggleBtn;
	[SerializeField] private TextButton5 expandedButton;
	[SerializeField] private GameObject container;
	/// <summary>
	/// Starts true, so the toggle stays disabled until a Refresh brings at least one license.
	/// </summary>
	private bool _noSelectionChoise = true;
	private Canvas valuesGroupElement;
	public Action<PickLicenseModel> OnSelectedChanged;
	public Action<bool> OnVisiblityChanged;
	private bool _forceDisabled = false;
	#endregion
	#region Properties

	public PickLicenseModel selected { get; set; }
	#endregion

	#region Unity Lifecycle
	void Start()
	{
		// When the container carries a Canvas, the container stays active and showing or hiding
		// switches only the Canvas; otherwise the whole container object is switched on or off.
		valuesGroupElement = container.GetComponent<Canvas>();
		if (valuesGroupElement != null)
		{
			container.SetActive(true);
		}
	}
	#endregion
	#region Initialization

	public override void Init()
	{
		toggleBtn.onClick.AddListener(ToggleVisible);
		expandedButton.onClick.AddListener(ToggleVisible);
		var searchRequest = new LicenseItemSearchRequest(filterInput, 0);
		ConnectRequest(searchRequest);
		base.Init();
		// Runs after the listeners are wired, so the toggle starts disabled while there are no
		// rows yet.
		CheckInteractable();
	}
	#endregion
	#region Visibility
	
	public bool IsVisible
	{
		get
		{
			if (valuesGroupElement != null)
			{
				return valuesGroupElement.IsVisible();
			}

			return container.transform.IsVisible();
		}
		set
		{
			if (IsVisible == value)
			{
				return;
			}

			if (valuesGroupElement != null)
			{
				valuesGroupElement.enabled = value;
			}
			else
			{
				container.SetActive(value);
			}

			IsActive = value;
			if (OnVisiblityChanged != null)
			{
				OnVisiblityChanged(value);
			}

			// Closing resets the search text, so the list reopens unfiltered.
			if (false == value)
			{
				filterInput.Clear();
			}
		}
	}

	private bool forceDisabled
	{
		get
		{
			return _forceDisabled;
		}
		set
		{
			_forceDisabled = value;
			CheckInteractable();
		}
	}

	private bool noSelectionChoise
	{
		get
		{
			return _noSelectionChoise;
		}
		set
		{
			_noSelectionChoise = value;
			CheckInteractable();
		}
	}

	private void CheckInteractable()
	{
		toggleBtn.button.interactable = Interactable;
	}
	
	public bool Interactable
	{
		get
		{
			return forceDisabled == false && noSelectionChoise == false;
		}
		set
		{
			forceDisabled = !value;
		}
	}
	
	#endregion
	#region Public Methods/Logic

	public void Clear()
	{
		Refresh(new List<License>());
	}

	public void Refresh(IList<License> licList)
	{
		items.ForEach(it => it.Release());
		items.Clear();
		for (int i = 0; i < licList.Count; i++)
		{
			var newitem = new PickLicenseModel(licList[i]);
			newitem.Click += () => HandleLicenceClick(newitem);
			// Filter state is computed when the row is built, against the current search text.
			newitem.isFiltered = !filter.PassFilter(newitem);
			items.Add(newitem);
		}

		Comparison<PickLicenseModel> comparison = (x, y) => x.license.name.CompareTo(y.license.name);
		items.Sort(comparison);

		// selected still points at a model from the old list; Select(License) finds the new model
		// with the same id, and clears the selection when that license is gone.
		if (selected != null)
		{
			Select(selected.license);
		}

		listBuilder.SetDirty();

		noSelectionChoise = items.Count == 0;
	}

	public void Select(License lic, bool silent = false)
	{
		PickLicenseModel sel = items.Find(m => m.license.id == lic.id);
		Select(sel, silent);
	}

	private void Select(PickLicenseModel licmodel, bool silent)
	{
		int lastselected = -1;
		if (selected != null)
		{
			lastselected = selected.license.id;
			selected.ToggleSelected(false);
		}

		selected = licmodel;

		if (selected != null)
		{
			selected.ToggleSelected(true);
			toggleBtn.text = selected.license.name;
			expandedButton.text = selected.license.name;
		}
		else
		{
			toggleBtn.text = string.Empty;
			expandedButton.text = string.Empty;
		}

		if (!silent)
		{
			bool currn = selected != null;
			// The event fires when the new selection is null or has a different id; e.g. previous
			// id 5 and new id 5 raise nothing, while new id 7 raises it.
			bool currv = currn && selected.license.id == lastselected;

			if (currn == false || currv == false)
			{
				if (OnSelectedChanged != null)
					OnSelectedChanged(selected);
			}
		}
	}
	#endregion
	#region External Interactions
	private void ToggleVisible()
	{
		IsVisible = !IsVisible;
	}

	private void HandleLicenceClick(PickLicenseModel model)
	{
		Select(model.license);
		IsVisible = false;
	}

	private bool IsExternalClick
	{
		get
		{
			// Returns false unless the left or right button went down this frame, and also returns
			// false when the middle button went down.
			if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
				return false;

			if (RectTransformUtility.RectangleContainsScreenPoint(container.transform as RectTransform, Input.mousePosition))
				return false;

			// A press on the toggle is left to its own onClick, which flips visibility itself.
			if (RectTransformUtility.RectangleContainsScreenPoint(toggleBtn.transform as RectTransform, Input.mousePosition))
				return false;

			return true;
		}
	}

	private void LateUpdate()
	{
		if (!toggleBtn.button.IsVisible() || !IsVisible)
			return;

		if (IsExternalClick)
		{
			IsVisible = false;
		}
	}
	
	#endregion

	#region custom subclasses
	private class LicenseItemSearchRequest : SearchRequest5<PickLicenseModel>
	{
		public LicenseItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
		{
		}

		public override bool MatchFilter(PickLicenseModel item)
		{
			// An empty search matches every license; otherwise the name is tested for the text as
			// a substring, ignoring case, e.g. "pro" matches "Professional".
			if (StringRequest == string.Empty)
			{
				return true;
			}

			return item.license.name.ToLower().Contains(StringRequest.ToLower());
		}
	}
	#endregion
}
