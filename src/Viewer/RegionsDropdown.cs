/*
 * A region picker. Refresh reads the server list, rebuilds one toggle button per region under
 * itemsContainer and reselects the region whose id was last saved in PlayerPrefs, falling back to
 * the auto-detect entry. The expand button toggles the list, clicking an item selects it and folds
 * the list, and clicking outside folds it after a short delay. GetRegion returns the selected
 * region's ServerNode.
 */
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using vim;

public class RegionsDropdown : MonoBehaviour
{
	[SerializeField]
	private ui.common.ToggleButton expandButton;

	[SerializeField]
	private ui.common.ToggleButton expandButtonTextComponent;

	[SerializeField]
	private ui.common.Area itemsArea;

	[SerializeField]
	private Transform itemsContainer;

	[SerializeField]
	private iGUIScrollView scrollView;

	[SerializeField]
	private ui.common.ToggleButton itemPrefab;

	[SerializeField]
	private float maxHeight = 204;

	/// <summary>
	/// Wraps a ServerNode for display; a null node or one with id "auto" shows the auto-detect
	/// text, and any other id is shown through its localized string.
	/// </summary>
	private class RegionWrapper
	{
		public ServerNode region { get; private set; }

		public RegionWrapper(ServerNode region)
		{
			this.region = region;
		}

		public string Name 
		{ 
			get
			{
				if (region == null)
				{
					return aux.UserText.AutoDetect;
				}

				if (region.id == "auto")
				{
					return aux.UserText.AutoDetect;
				}

				return aux.UserText.GetLocalizedString(region.id);
			}
		}
		
		public string Id 
		{ 
			get
			{
				// A null node yields an empty id, which is what gets saved when the placeholder
				// auto entry is selected.
				return region == null ? string.Empty : region.id;
			}
		}
	}

	private RegionWrapper selectedItem;

	private Dictionary <RegionWrapper, ui.common.ToggleButton> item2control = new Dictionary<RegionWrapper, ui.common.ToggleButton>();
	private List<ui.common.ToggleButton> toggleItems = new List<ui.common.ToggleButton>();

	private	const string lastSelectedInComboBoxRegionIdKey = "lastSelectedInComboBoxRegionIdKey";

	private string _lastSelectedInComboBoxRegionId;
	private bool _expanded;

	private void Awake()
	{
		_lastSelectedInComboBoxRegionId = PlayerPrefs.GetString(lastSelectedInComboBoxRegionIdKey, string.Empty);

		itemsArea.clickCallback += () =>
		{
			// nothing
		};
		
		itemsArea.OnExternalClick += () =>
		{
			StartCoroutine(FoldWithDelay ());
		};

		expandButton.clickCallback += () =>
		{
			Expanded = !Expanded;
		};
	}

	public ServerNode GetRegion()
	{
		return selectedItem == null ? null : selectedItem.region;
	}

	private string LastSelectedInComboBoxRegionId
	{
		get
		{
			return _lastSelectedInComboBoxRegionId;
		}
		// Writes PlayerPrefs only when the value actually changes.
		set
		{
			if (_lastSelectedInComboBoxRegionId == value)
			{
				return;
			}
			
			_lastSelectedInComboBoxRegionId = value;
			PlayerPrefs.SetString(lastSelectedInComboBoxRegionIdKey, _lastSelectedInComboBoxRegionId);
		}
	}

	public void Refresh()
	{
		// This placeholder auto entry, holding a null node, stays first and current unless a
		// server list arrives.
		RegionWrapper autoItem = new RegionWrapper(null);
		List<RegionWrapper> listItems = new List<RegionWrapper>{autoItem};
		RegionWrapper current = autoItem;

		ServerNodes serversLists = null;
		amazon.lib.Web.GetServersList(ref serversLists);

		if (serversLists != null)
		{
			autoItem = new RegionWrapper(serversLists.auto);
			listItems[0] = autoItem;
			current = autoItem;

			if (serversLists.nodes != null)
			{
				foreach (var newItem in serversLists.nodes)
				{
					RegionWrapper newWrapper = new RegionWrapper(newItem);
                	listItems.Add(newWrapper);

					// A node whose id matches the saved one becomes current; if none matches, the
					// auto entry stays selected.
					if (newItem.id == LastSelectedInComboBoxRegionId)
					{
						current = newWrapper;	
					}
				}
			}
		}

		Refresh(listItems, current);
	}

	private void Refresh(List<RegionWrapper> items, RegionWrapper current)
	{
		toggleItems.ForEach(a =>
		{
			a.transform.parent = null;
			GameObject.Destroy(a.gameObject);
		});

		toggleItems.Clear();
		item2control.Clear();
		// Cleared because item2control was just emptied, so SelectItem would otherwise look up the
		// old wrapper and fail.
		selectedItem = null;
		
		float spacing = 3;
		int order = 0;
        float offset = 0.0f;
        float itemHeight = itemPrefab.rect.height;
		foreach (var item in items)
		{
			var control = GameObject.Instantiate(itemPrefab);
			control.transform.parent = itemsContainer;
			control.order = order;

			control.positionAndSize.y = offset;
			control.gameObject.name = string.Format("{0:000}.{1}", order, item.Name);

			// Each click handler selects its own wrapper and then folds the list.
			var capturedItem = item;

			control.clickCallback += () =>
			{
				SelectItem(capturedItem);
				Expanded = false;
			};
			
			control.Title = item.Name;

			toggleItems.Add(control);
			item2control [item] = control;

            offset += itemHeight + spacing;
            order++;
		}
		
		scrollView.refreshRect();
		
		SelectItem(current);

        // Items stack at itemHeight plus a spacing of 3, so 3 items of height 20 give 20*3 + 3*2 =
        // 66. The list always holds the auto entry, so order is at least 1.
        float scrollHeight = itemHeight * order + spacing * (order - 1);
		RefreshScroll(scrollHeight);
	}

    private void RefreshScroll(float height)
    {
        float itemsAreaHeightCorrection = 10;
        // Adds 10 and caps at maxHeight: 66 becomes 76, while 10 items (200 + 27 = 227) become 237
        // and are capped at 204, leaving the rest to scrolling.
        float itemsAreaHeight = Mathf.Min(height + itemsAreaHeightCorrection, maxHeight);
        itemsArea.setHeight(itemsAreaHeight);
        scrollView.areaHeight = height;
        scrollView.refreshRect();
    }

	private void SelectItem(RegionWrapper item)
	{
		if (selectedItem != null)
		{
			// Only the previous control is turned off, so at most one toggle stays on.
			item2control[selectedItem].Off();
		}
		
		selectedItem = item;
		
		if (item != null)
		{
			item2control[item].On();
			expandButtonTextComponent.Title = item.Name;
			LastSelectedInComboBoxRegionId = item.Id;
		}
		else
		{
			expandButtonTextComponent.Title = aux.UserText.AutoDetect;
			LastSelectedInComboBoxRegionId = string.Empty;
		}
	}

	public bool Expanded
	{
        get
        {
            return _expanded;
        }
        set
        {
            if (_expanded == value)
            {
                return;
            }
            
            _expanded = value;
            
            itemsArea.setEnabled(_expanded);
            expandButton.CurrentState = _expanded ? ui.common.Element.eState.On : ui.common.Element.eState.Off;
        }
	}

    private IEnumerator FoldWithDelay ()
    {
        // Defers the fold so it runs after the click that triggered it has been handled.
        yield return new WaitForSeconds(0.1f);
        
        Expanded = false;
    }
}
