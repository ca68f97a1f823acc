/*
 * Lists the scene's room objects in a scroll view, sorted by name or by first number, or grouped
 * under level headers, and filtered by typed text. A coroutine builds per-level nested lists and a
 * flat list of all objects. The state moves from dirty to loading to loaded, and goes back to
 * dirty when a scene loads or closes. Only rows near the scroll position are spawned from object
 * pools, and Update rechecks the scroll every 0.1 s. Sort mode and the rooms toggle are saved in
 * PlayerPrefs.
 */
using layers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace layers
{
	public class RoomsWindow : ui.screens.PanelChild
	{
		public static RoomsWindow Instance { get { return aux.Singleton<RoomsWindow>.Instance; } }
		#region Interface declarations
		public ui.common.ExpandableComboBox sortingComboBox;

		public ui.common.ToggleButton toggleRooms;

		public ui.common.Element closeWindowButton;

		public ItemElement itemPrefab;

		public ItemElement nestedItemPrefab;

		public RoomsLayerElement layerPrefab;

		public iGUI.iGUIElement scrollViewHolder;

		public ui.iGUIScrollViewExtented scrollView;

		[SerializeField] SimpleFilterViewImpl objectsFilterView = default;

		#endregion

		#region Inner members

		/// <summary>
		/// Lifecycle: dirty means a rebuild is needed. StartLoadingObjects moves to loading,
		/// BuildList ends in loaded, and a scene load or close resets it to dirty.
		/// </summary>
		enum InnerState
		{
			loading,
			loaded,
			dirty
		}
		/// <summary>
		/// These integer values are saved in PlayerPrefs and matched to the combo box item ids, so
		/// their order matters.
		/// </summary>
		enum sortingType { Name, Number, Levels };

		iGUI.iGUIElement holder;
		LayerObjectsFilterRequest filterRequest;

		FilterImpl<CategoryItem> filter = new FilterImpl<CategoryItem>();

		List<CategoryRoomLayerWrapper> layers = new List<CategoryRoomLayerWrapper>();

		/// <summary>
		/// Per-layer objects keyed by layer wrapper ID. Each real level's list is sorted by title.
		/// They are read in Levels mode and when filtering nested items.
		/// </summary>
		Dictionary<Guid, List<CategoryItem>> nestedItemsByParentID = new Dictionary<Guid, List<CategoryItem>>();
		/// <summary>
		/// Flat list of all room objects, used by the Name and Number modes. GetItems replaces it
		/// with a new list on every build.
		/// </summary>
		List<CategoryItemWrapper> itemsByParentID = new List<CategoryItemWrapper>();
		/// <summary>
		/// The running BuildList coroutine, kept so that a new build or a scene close can stop it.
		/// It is null when no build is running.
		/// </summary>
		IEnumerator enumerator;

		/// <summary>
		/// Starts at -1 so the first scroll check after the window shows always sees a change and
		/// resyncs.
		/// </summary>
		float previousScrollPosition = -1;
		const float checkDtime = 0.1f;
		float checkDtimeLeft = 0;

		Guid selectedItemID = Guid.Empty;

		string roomsEnabledSaveString = "SceneRoomsEnabled";

		public bool RoomsOnSceneShouldBeVisible()
		{
			return (toggleRooms.CurrentState == 1);
		}

		// Interface method to get items for the item dropdowns.
		public List<CategoryItem> GetItemsForLayer(int layerID)
		{
			// Matches on CategoryID, the level id, not on the wrapper's Guid. It returns the
			// stored list itself, so callers share it, or a new empty list when the level is
			// unknown or has no objects.
			foreach (CategoryRoomLayerWrapper level in layers)
			{
				if (level.CategoryID == layerID)
				{
					if (nestedItemsByParentID.ContainsKey(level.ID))
					{
						return nestedItemsByParentID[level.ID];
					}
					break;
				}
			}
			return new List<CategoryItem>();
		}

		public bool HasSelectedItem()
		{
			return selectedItemID != Guid.Empty;
		}

		/// <summary>
		/// Clears the highlight only when an item is selected and the tooltip is not active.
		/// </summary>
		public override void Hide()
		{
			BottomToolbarProgress.Instance.ToggleRoomsProgress(false);
			RoomsManager.Instance.Hide();
			objectsFilterView.TextField.unFocus();
			base.Hide();

			if (HasSelectedItem() && !ToolTip.Instance.IsActive)
			{
				ToolTip.Instance.BacklightObject(null);
			}
		}

		public override void Minimize()
		{

		}

		public override void Open()
		{
			// State 1 means the rooms toggle is on.
			if (toggleRooms.CurrentState == 1)
			{
				RoomsManager.Instance.Show();
			}
		}

		private void OnCloseButton()
		{
			ToolTip.Instance.IsActive = false;
			ToolTip.Instance.BacklightObject(null);
			FireClosed();
			// Runs again after FireClosed, so the highlight is cleared if the tooltip is still
			// inactive once the closed handlers have run.
			if (!ToolTip.Instance.IsActive)
			{
				ToolTip.Instance.BacklightObject(null);
			}
		}

		protected override void Awake()
		{
			// Set before base.Awake so that the first StartLoadingObjects call builds the list.
			innerState = InnerState.dirty;

			base.Awake();

			// Defaults to 1, meaning on, when nothing was saved.
			toggleRooms.CurrentState = PlayerPrefs.GetInt(roomsEnabledSaveString, 1);
			toggleRooms.clickCallback += HandleToggleRoomsCallback;

			cameraPositionProvider = GetComponent<CameraPositionProvider>();
			if (cameraPositionProvider != null)
			{
				cameraPositionProvider.OnCameraElevationChanged += OnCameraElevationChanged;
			}
			// Enough rows to fill the screen plus ten spare: a screen height of 940 gives 10 + 940
			// / 47 = 30.
			maxItemCount = 10 + (int)(aux.UnityHelpers.ui3ScreenHeight / itemHeight);

			if (nestedItemPrefab != null)
			{
				ObjectPoolExtensions.CreatePool<ItemElement>(nestedItemPrefab, 30);
			}

			if (layerPrefab != null)
			{
				ObjectPoolExtensions.CreatePool<RoomsLayerElement>(layerPrefab, 10);
			}

			if (itemPrefab != null)
			{
				ObjectPoolExtensions.CreatePool<ItemElement>(itemPrefab, 10);
			}

			if (closeWindowButton != null)
			{
				closeWindowButton.clickCallback += OnCloseButton;
			}

			SceneLoader.Instance.SceneClosed += OnSceneClosed;
			SceneLoader.Instance.SceneLoaded += OnSceneLoaded;

			// Restores the saved sort mode, and 0 maps to Name.
			currentState = (sortingType)PlayerPrefs.GetInt(keyRoomsFilter, 0);

			if (objectsFilterView != null)
			{
				filterRequest = new LayerObjectsFilterRequest(objectsFilterView, 0);

				filter.ConnectRequest(filterRequest);
				// Every change to the filter respawns the visible rows.
				filter.OnFilterChanged += () => { SynchronizeVisibleItems(); };
			}

			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
		}

		void HandleMessageBoxWithScroll(bool visible)
		{
			iGUIHelper.SetScrollsContainerPassive(scrollView, visible);
		}

		void OnDestroy()
		{
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS -= HandleMessageBoxWithScroll;
		}

		void Start()
		{
			if (sortingComboBox != null)
			{
				sortingComboBox.Items.SelectedItemId = (int)currentState;
				sortingComboBox.Items.OnSelectedItemWasChanged += OnSelectedSortingStrategyChanged;

				sortingComboBox.OnExpandedChanged += (bool b) => {
					objectsFilterView.TextField.passive = b;
				};
			}

			LoadedProject.OnProjectWasChanged += (ralveto.Project from, ralveto.Project to) =>
			{
				objectsFilterView.Clear();
			};
		}

		void OnSelectedSortingStrategyChanged(long id)
		{
			// An id of -1 falls back to Name.
			sortingType newState = id != -1 ? (sortingType)id : sortingType.Name;

			if (currentState == newState)
			{
				return;
			}
			currentState = newState;

			// Levels mode needs no sort here because it reads the layer lists, which GetItems has
			// already ordered.
			if (currentState == sortingType.Name)
			{
				itemsByParentID.Sort((CategoryItemWrapper l1, CategoryItemWrapper l2) =>
				{
					return string.Compare(l1.Title, l2.Title, StringComparison.OrdinalIgnoreCase);
				});
			}
			else if(currentState == sortingType.Number)
			{
				itemsByParentID.Sort((CategoryItemWrapper l1, CategoryItemWrapper l2) =>
				{
					return CompareNumberStrings(l1, l2);
				});
			}
			UnselectCurrentItem();
			SynchronizeVisibleItems();

			PlayerPrefs.SetInt(keyRoomsFilter, (int)currentState);
		}

		void HandleToggleRoomsCallback()
		{
			// Toggle flips the state first, so the check below and the saved value both see the
			// new state.
			toggleRooms.Toggle();
			if (toggleRooms.CurrentState == 1)
			{
				RoomsManager.Instance.Show();
			}
			else
			{
				RoomsManager.Instance.Hide();
			}

			PlayerPrefs.SetInt(roomsEnabledSaveString, toggleRooms.CurrentState);
		}

		public void StartLoadingObjects()
		{
			// Only a dirty list is rebuilt, so repeated calls do nothing until a scene is loaded
			// or closed.
			if (innerState != InnerState.dirty)
			{
				return;
			}
			innerState = InnerState.loading;

			// Update all the elements of the scene.
			UpdateListView();
		}

		void OnSceneLoaded()
		{
			innerState = InnerState.dirty;
		}

		void OnSceneClosed()
		{
			// Stops an unfinished build so it cannot refill the lists after they are cleared
			// below.
			if (enumerator != null)
			{
				StopCoroutine(enumerator);
			}
			Visible = false;
			RecycleAll();
			this.layers.Clear();
			nestedItemsByParentID.Clear();
			innerState = InnerState.dirty;
		}

		void SetLoadingEmptyMessage()
		{
			if (scrollView != null)
			{
				scrollView.NoElementsMessage = aux.UserText.GetLocalizedString("Loading objects. Please wait...");
			}
		}

		void SetDefaultEmptyMessage()
		{
			if (scrollView != null)
			{
				scrollView.NoElementsMessage = aux.UserText.NoMatchesFound;
			}
		}

		void ActivateProgressIndicator()
		{
			SetLoadingEmptyMessage();
			BottomToolbarProgress.Instance.ToggleRoomsProgress(true);
		}

		void DeactivateProgressIndicator()
		{
			SetDefaultEmptyMessage();
			BottomToolbarProgress.Instance.ToggleRoomsProgress(false);
		}

		void RecycleAll()
		{
			ObjectPoolExtensions.RecycleAll<ItemElement>(itemPrefab, true);
			ObjectPoolExtensions.RecycleAll<ItemElement>(nestedItemPrefab, true);
			ObjectPoolExtensions.RecycleAll<RoomsLayerElement>(layerPrefab, true);
		}

		/// <summary>
		/// Fills the list viewer with the room layout and its objects.
		/// </summary>
		public void UpdateListView()
		{
			// A running build is stopped and a fresh one started. The progress indicator stays on
			// until BuildList reaches its end.
			if (enumerator != null)
			{
				StopCoroutine(enumerator);
			}
			
			enumerator = BuildList();
			ActivateProgressIndicator();
			StartCoroutine(enumerator);
		}

		IEnumerator BuildList()
		{
			RecycleAll();

			this.layers.Clear();
			nestedItemsByParentID.Clear();

			// Passes on each value GetItems yields, so this coroutine pauses wherever GetItems
			// does.
			IEnumerator localEnumerator = GetItems();
			while (localEnumerator.MoveNext())
			{
				yield return localEnumerator.Current;
			}
			DeactivateProgressIndicator();

			enumerator = null;
			innerState = InnerState.loaded;
		}

		IEnumerator GetItems()
		{
			List<vim.LevelDef> levels = SceneBuilder.Instance.Levels;
			itemsByParentID = new List<CategoryItemWrapper>();

			foreach (var level in levels)
			{
				var categoryLayer = new CategoryRoomLayerWrapper(new LayerState(level.id, level.name) { Passive = false })
				{
					LayerPrefab = layerPrefab,
					Elevation = (float)level.elevation
				};

				List<SceneBuilder2.ObjectColliderMem> roomObjects = RoomsProvider.Instance.GetObjectsForLevel(level.id);
				if (roomObjects.Count == 0)
				{
					// don't bother, if the layer has no objects
					continue;
				}

				layers.Add(categoryLayer);
				nestedItemsByParentID.Add(categoryLayer.ID, new List<CategoryItem>());

				foreach (var obj in roomObjects)
				{
					// Nested items are bound to their layer and use the nested row prefab. The
					// flat list below has no layer and uses the plain prefab.
					var item = new CategoryItemWrapper(obj, categoryLayer)
					{
						ItemPrefab = nestedItemPrefab
					};

					item.OnSelect += OnItemSelected;
					item.OnTeleport += LayerItemTeleporter.Teleport;

					nestedItemsByParentID[categoryLayer.ID].Add(item);
				}

				nestedItemsByParentID[categoryLayer.ID].Sort((CategoryItem l1, CategoryItem l2) =>
				{
					return string.Compare(l1.Title, l2.Title, StringComparison.OrdinalIgnoreCase);
				});
			}

			// Yields once after the level lists are built, before the flat list is built.
			yield return 0.5f;

			// Uses CategoryRoomLayerWrapper's own comparison. The Current layer is inserted after
			// sorting, so it always stays first.
			layers.Sort();

			// Pseudo-layer with level id -1 that follows the camera's elevation. Its nested list
			// starts empty and is filled by OnCameraElevationChanged.
			var currentLevelElem = new CategoryRoomLayerWrapper(new LayerState(-1, "Current") { Passive = false })
			{
				LayerPrefab = layerPrefab,
				Elevation = cameraPositionProvider.GetCurrentCameraElevation()
			};
			currentLevelID = currentLevelElem.ID;
			layers.Insert(0, currentLevelElem);
			nestedItemsByParentID.Add(currentLevelID, new List<CategoryItem>());

			foreach (var obj in RoomsProvider.Instance.GetAllRoomObjects())
			{
				if (obj == null)
				{
					continue;
				}
				var item = new CategoryItemWrapper(obj, null)
				{
					ItemPrefab = itemPrefab
				};
				item.OnSelect += OnItemSelected;
				item.OnTeleport += LayerItemTeleporter.Teleport;
				
				itemsByParentID.Add(item);
			}

			// Levels mode leaves the flat list in provider order.
			if (currentState == sortingType.Name)
			{
				itemsByParentID.Sort((CategoryItemWrapper l1, CategoryItemWrapper l2) =>
				{
					return string.Compare(l1.Title, l2.Title, StringComparison.OrdinalIgnoreCase);
				});
			}
			else if(currentState == sortingType.Number)
			{
				itemsByParentID.Sort((l1, l2) => CompareNumberStrings(l1, l2));
			}

			SynchronizeVisibleItems();
			yield return 100f;
		}

		/// <summary>
		/// Orders by the first run of digits in Number. Items without digits come before items with
		/// them. Two items with digits compare numerically, so "Room 3" comes before "Room 12" even
		/// though text order would not, and "3A" ties with "3B". Items with no digits compare as
		/// case-insensitive ordinal text.
		/// </summary>
		private int CompareNumberStrings(CategoryItemWrapper c1, CategoryItemWrapper c2)
		{
			int res = 0;
			int num1 = 0;
			int index1 = 0;
			var f1 = findFirstNum(c1.Number, out num1, out index1);
			int num2 = 0;
			int index2 = 0;
			var f2 = findFirstNum(c2.Number, out num2, out index2);
			if(!f1 && !f2)
			{
				res = string.Compare(c1.Number, c2.Number, StringComparison.OrdinalIgnoreCase);
			}
			else if(f1 && !f2)
			{
				res = 1;
			}
			else if(!f1 && f2)
			{
				res = -1;
			}
			else
			{
				res = num1.CompareTo(num2);
			}
			return res;
		}

		private bool findFirstNum(string text, out int num, out int index)
		{
			// Takes the first run of digits. If it is too long for an int, TryParse fails and the
			// text counts as having no number.
			System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("\\d+");
			System.Text.RegularExpressions.Match m = r.Match(text);
			num = 0;
			index = 0;
			if (m.Success)
			{
				index = m.Index;
				return int.TryParse(m.Value, out num);
			}
			return false;
		}

		void OnCameraElevationChanged(float newElevation)
		{
			// There is nothing to update until a build has created the Current layer.
			if (layers == null || layers.Count == 0 || currentLevelID == Guid.Empty)
			{
				return;
			}

			// Update visible elevation only if filter isn't enabled
			
			if (!String.IsNullOrEmpty(filterRequest.StringRequest))
			{
				return;
			}

			CategoryRoomLayerWrapper firstElem = layers.FirstOrDefault((layer) => layer.ID == currentLevelID);

			if (firstElem == null)
			{
				return;
			}
			
			// The elevation is stored even while the window is hidden, but the object list is
			// refreshed only while it is visible.
			firstElem.Elevation = newElevation;
			if (!Visible)
			{
				return;
			}
			if (!nestedItemsByParentID.ContainsKey(currentLevelID))
			{
				return;
			}
			// Objects for level -1 replace the Current layer's list and, unlike the real levels,
			// are not sorted.
			nestedItemsByParentID[currentLevelID].Clear();

			foreach (var obj in RoomsProvider.Instance.GetObjectsForLevel(-1))
			{
				var item = new CategoryItemWrapper(obj, firstElem)
				{
					ItemPrefab = nestedItemPrefab
				};
				item.OnSelect += OnItemSelected;
				item.OnTeleport += LayerItemTeleporter.Teleport;
				nestedItemsByParentID[currentLevelID].Add(item);
			}

			// Only Levels mode displays nested lists, so the other modes skip the resync.
			if (currentState == sortingType.Levels)
			{
				SynchronizeVisibleItems();
			}
		}

		void OnItemSelected(ItemElement item)
		{
			// Just don't do anything if item's already selected.
			if (item.Id == selectedItemID)
			{
				return;
			}

			// Deselect current item. We should always do this, even if there's no item given (meaning the button control was used to deselect).
			// The reason is that the user may have selected a new item but the scroll bar wasn't updated, which means that the old item
			// is still highlighted.
			UnselectCurrentItem();

			// Save ID of the newly selected item.
			selectedItemID = item.Id;

			// Notify ToolTip to name it.
			ToolTip.Instance.NotifySelectedObjectChanged(item != null ? item.ObjectLink : null);
		}

		public void UnselectCurrentItem()
		{
			// Searches only the rows that pass the current filter. If the selected item is
			// filtered out, no element is unselected, but the ID is still cleared.
			var items = GetFilteredItems();
			foreach (var elem in items)
			{
				if (elem.ID == selectedItemID)
				{
					var item = ((CategoryItemWrapper)elem).GetItem();
					if (item != null)
					{
						item.Unselect();
					}
					break;
				}
			}

			selectedItemID = Guid.Empty;
		}

		void Update()
		{
			if (!Visible)
			{
				return;
			}

			// Checks at most every 0.1 s, and resyncs only if the vertical scroll position changed
			// since the last check.
			checkDtimeLeft -= UnityEngine.Time.deltaTime;
			if (checkDtimeLeft <= 0)
			{
				checkDtimeLeft = checkDtime;

				if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < Mathf.Epsilon)
				{
					return;
				}
				previousScrollPosition = scrollView.scrollPosition.y;
				SynchronizeVisibleItems();
			}
		}

		/// <summary>
		/// Recycles every pooled row, then respawns only a window of rows, each placed at y = index
		/// × 47. It then sizes the scroll area for the full filtered count.
		/// </summary>
		void SynchronizeVisibleItems()
		{
			float scrollPos = scrollView.scrollPosition.y; // current scroll position

			// Recycle items in the popup.
			RecycleAll();

			var items = GetFilteredItems();
			// Determine first item to show.
			int firstItem = Convert.ToInt32(Mathf.Floor((scrollPos - 470f) / itemHeight));
			// The window begins 470 units, which is ten rows of 47, above the scroll position, and
			// is clamped to the list. A scroll of 1000 gives floor(530 / 47) = 11, so rows start
			// at y = 517. A scroll of 200 gives a negative index that is clamped to 0.
			firstItem = Mathf.Clamp(firstItem, 0, items.Count);

			// Takes maxItemCount rows, or fewer near the end: 15 items starting at row 11 give
			// only 4.
			int itemsToShow = (firstItem + maxItemCount) > items.Count ? (items.Count - firstItem) : maxItemCount;
			List<CategoryItem> subset = items.GetRange(firstItem, itemsToShow);

			// Position of the first item
			var y = firstItem * itemHeight;
			foreach (var item in subset)
			{
				item.Spawn(scrollView.transform, y, selectedItemID == item.ID);
				y += itemHeight;
			}

			AdoptScrollViewHeight(items.Count);
		}

		/// <summary>
		/// In Levels mode a layer header is added if it passes the filter. When there is filter
		/// text, matching nested items follow their layer, and the header is added once if the
		/// layer itself did not match. Other modes list the flat items, all of them when the filter
		/// text is empty.
		/// </summary>
		List<CategoryItem> GetFilteredItems()
		{
			var items = new List<CategoryItem>();
			bool isFilterEmpty = String.IsNullOrEmpty(filterRequest.StringRequest);
			if (currentState == sortingType.Levels)
			{
				foreach (var categoryLayer in layers)
				{
					bool isLayerAdded = false;
					if (filter.PassFilter(categoryLayer))
					{
						items.Add(categoryLayer);
						isLayerAdded = true;
					}

					if (!isFilterEmpty && nestedItemsByParentID.ContainsKey(categoryLayer.ID))
					{
						var addTitle = !isLayerAdded;
						foreach (var item in nestedItemsByParentID[categoryLayer.ID])
						{
							if (filter.PassFilter(item))
							{
								if (addTitle)
								{
									items.Add(categoryLayer);
									addTitle = false; //add the layer once only
								}
								items.Add(item);
							}
						}
					}
				}
			}
			else
			{

				foreach (var item in itemsByParentID)
				{
					if (filter.PassFilter(item) || isFilterEmpty)
						items.Add(item);
				}
			}
			return items;
		}

		private void AdoptScrollViewHeight(int itemCount)
		{
			if (scrollViewHolder == null)
			{
				return;
			}

			// patch to avoid zero-height elements
			itemCount = itemCount == 0 ? 1 : itemCount;

			float viewArea = 0;

			viewArea += itemCount * itemHeight;

			// The area is one less than the total row height: 5 items give 235 − 1 = 234, and an
			// empty list is sized as one row, which gives 46.
			scrollView.areaHeight = (viewArea > 0) ? viewArea - 1 : 0;
			scrollViewHolder.refreshRect();
		}
		#endregion

		const float minVerticalSpace = 0f;
		const float toolBarHeight = 144;

		/// <summary>
		/// Row height used for positioning, for the spawn window and for the scroll area size.
		/// </summary>
		const float itemHeight = 47f;

		const string keyRoomsFilter = "rooms.filter";
		/// <summary>
		/// Replaced in Awake with a value based on screen height.
		/// </summary>
		int maxItemCount = 30;

		CameraPositionProvider cameraPositionProvider;
		/// <summary>
		/// Guid of the Current pseudo-layer. It stays Empty until the first build.
		/// </summary>
		Guid currentLevelID = Guid.Empty;

		InnerState innerState;
		sortingType currentState;
	}
}
