/*
 * Shows the objects or rooms of one layer as a filterable, sortable list in the right-hand panel,
 * spawning rows only for a slice near the scroll position. UpdateListView starts a coroutine that
 * wraps each object in a CategoryItemWrapper, taking the objects from SceneBuilder2 or
 * RoomsProvider according to the mode set through SetMode. The coroutine then sorts the wrappers
 * and hands them to SynchronizeVisibleItems. That method returns every row to the pool and
 * respawns only the rows near the scroll position. It reruns on scroll changes polled in Update,
 * on filter or sort changes and on selection. Selection is kept as a Guid rather than a row,
 * because rows are recycled on every sync.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;
using ui;
using ui.common;
using ui.screens;
using Daltalia.Localization;

namespace layers
{
    public class LayerItemsWindow : PanelChild
    {
        public enum Mode { RoomsView, ItemsView }
        public ExpandableComboBox sortingComboBox;

        public Element returnToLayerWindowButton;
        public Element closeWindowButton;
        public iGUIScrollViewExtented scrollView;
        public iGUIElement scrollViewHolder;
        public TextureAnimation progressAnimation;
        public Element LayerName;
        public ItemElement itemPrefab;

        public iGUILabel windowTitle;

        /// <summary>
        /// All wrappers for the active layer, in the current sort order; rows are spawned only for
        /// a slice of the filtered view of this list.
        /// </summary>
        List<CategoryItemWrapper> layerItems = new List<CategoryItemWrapper>();
        FilterImpl<CategoryItemWrapper> filter = new FilterImpl<CategoryItemWrapper>();

        iGUIElement progressAnimationHolder;
        iGUIElement parentHolder;
        Area cbSortHolder;
        int activeLayerID;
        Coroutine buildListRoutine;

        /// <summary>
        /// Upper bound on rows spawned per sync; Awake replaces this default with a value based on
        /// screen height.
        /// </summary>
        int maxItemCount = 30;
        /// <summary>
        /// Guid.Empty means nothing is selected; each spawned row compares its wrapper's ID with
        /// this to draw itself as selected.
        /// </summary>
        Guid selectedItemID = Guid.Empty;

        [SerializeField]
        SimpleFilterViewImpl objectsFilterView;

        /// <summary>
        /// Added above the rows when AdoptScrollViewHeight sizes the holder.
        /// </summary>
        const float toolBarHeight = 192f;
        /// <summary>
        /// Fixed row height; all row positions and the index arithmetic in SynchronizeVisibleItems
        /// assume every row is exactly this tall.
        /// </summary>
        const float itemHeight = 48f;
        const float minVerticalSpace = 0f;

        /// <summary>
        /// Update counts this down by frame time and checks the scroll position only when it
        /// reaches zero, so roughly every checkDtime seconds.
        /// </summary>
        float checkDtimeLeft;
        float checkDtime = 0.1f;

        private const string loadingMessage = "Loading objects. Please wait...";
        private string noObjectsMessage => currentMode == Mode.ItemsView ? "No Matches Found" : "No Rooms Found";
        private const string noCollisions = "Optimization settings for this project don't allow working with objects' info (collisions are disabled)";

        /// <summary>
        /// Starts at -1 so that the first scroll check normally differs from the real position and
        /// forces a sync.
        /// </summary>
        float previousScrollPosition = -1f;

        private Mode currentMode;

        public bool HasSelectedItem()
        {
            return !(selectedItemID == Guid.Empty);
        }

        public override void Minimize()
        {
        }

        public override void Open()
        {
        }

        void OnClose()
        {
            BeforeClose();
            FireClosed();
        }

        /// <summary>
        /// Shared cleanup for closing and returning: clears the filter text, stops an unfinished
        /// build so it cannot keep adding wrappers, returns rows to the pool and empties the list.
        /// </summary>
        void BeforeClose()
        {
            objectsFilterView.TextField.Value = string.Empty;

            if (buildListRoutine != null)
            {
                StopCoroutine(buildListRoutine);
                buildListRoutine = null;
                DeactivateProgressIndicator();
            }

            ClearAllItems();

            // The object highlight is cleared only while the tooltip is inactive.
            if (!ToolTip.Instance.IsActive)
            {
                ToolTip.Instance.BacklightObject(null, false);
            }
        }

        public override void Hide()
        {
            ToolTip.Instance.IsActive = false;

            if (RoomsManager.Instance.isActiveAndEnabled)
            {
                RoomsManager.Instance.Hide();
            }

            base.Hide();
        }

        protected override void Awake()
        {
            base.Awake();

            cbSortHolder = sortingComboBox.GetComponent<Area>();
            // Example: a screen height of 1080 gives 1080 / 48 = 22 after truncation, so at most
            // 32 rows are spawned per sync.
            maxItemCount = 10 + (int)(UnityHelpers.ui3ScreenHeight / itemHeight);
            parentHolder = transform.parent.GetComponent<iGUIContainer>();

            if (this.itemPrefab != null)
            {
                // Pre-fills the pool with 30 rows so the first syncs do not have to create them.
                ObjectPoolExtensions.CreatePool(this.itemPrefab, 30);
            }

            Singleton<FeaturesHlp>.Instance.AreCollisionsPresentChanged                    += AreCollisionsPresentChanged;
            SceneLoader.Instance.SceneLoaded                                                 += OnSceneLoaded;

            if (closeWindowButton != null)
            {
                closeWindowButton.clickCallback                                              += OnClose;
            }
            if (returnToLayerWindowButton != null)
            {
                returnToLayerWindowButton.clickCallback                                        += OnReturn;
            }
            if (progressAnimation != null)
            {
                progressAnimationHolder = progressAnimation.GetComponent<iGUIElement>();
            }

            if (objectsFilterView != null)
            {
                filter.ConnectRequest(new LayerItemsFilterRequest(objectsFilterView, 0));
                // Any change in the filter re-slices the visible rows from the full list.
                filter.OnFilterChanged += () => { SynchronizeVisibleItems(); }; ;
            }
        }

        void Start()
        {
            if (sortingComboBox != null)
            {
                sortingComboBox.Items.OnSelectedItemWasChanged += OnSelectedSortingStrategyChanged;
                // While the sorting list is expanded, the filter text field is made passive.
                sortingComboBox.OnExpandedChanged              += (b) => { objectsFilterView.TextField.passive = b; };
                sortingComboBox.Items.SelectedItemId = 0;
            }

            LocalizationImpl.Instance.OnLanguageWasChanged                                 += RefreshLabel;

            // Applies the current collisions state once, so the empty-list message is right before
            // any change event arrives.
            AreCollisionsPresentChanged(Singleton<FeaturesHlp>.Instance.AreCollisionsPresent);
        }

        /// <summary>
        /// Id 1 sorts by Number and any other id by Title, both ordinal and case-insensitive;
        /// GetItems repeats the same choice, so the two places must change together.
        /// </summary>
        void OnSelectedSortingStrategyChanged(long id)
        {
            if (id == 1)
            {
                layerItems.Sort((l1, l2) => { return string.Compare(l1.Number, l2.Number, StringComparison.OrdinalIgnoreCase); });
            }
            else
            {
                layerItems.Sort((l1, l2) => { return string.Compare(l1.Title, l2.Title, StringComparison.OrdinalIgnoreCase); });
            }

            SynchronizeVisibleItems();
        }

        void OnReturn()
        {
            BeforeClose();

            // Only the rooms view switches the panel back to the rooms window; in the objects view
            // a return just runs the cleanup.
            if (currentMode == Mode.RoomsView)
            {
                RightPanel.Instance.Child = RoomsWindow.Instance;
            }
        }

        void ActivateProgressIndicator()
        {
            SetLoadingEmptyMessage();

            if (!progressAnimation)
            {
                return;
            }

            progressAnimationHolder.enabled = true;
            progressAnimation.Play();
        }

        void DeactivateProgressIndicator()
        {
            SetDefaultEmptyMessage();

            if (!progressAnimation)
            {
                return;
            }

            progressAnimation.Stop();
            progressAnimationHolder.enabled = false;
        }

        /// <summary>
        /// Stacks the scroll view's items top to bottom with minVerticalSpace between them.
        /// Example: three 48-pixel items end at y = 144, giving an area height of 143; an empty
        /// view gives 0.
        /// </summary>
        void ArrangeItems(iGUIScrollView scrollView)
        {
            float minVerticalSpace = LayerItemsWindow.minVerticalSpace;
            float y = minVerticalSpace;
            foreach (iGUIElement item in scrollView.items)
            {
                item.setY(y);
                var itemRect = item.getAbsoluteRectNonScaled();
                y += minVerticalSpace + itemRect.height;
            }

            scrollView.areaHeight = y > 0 ? y - 1 : 0;
            scrollView.refreshRect();
        }

        /// <summary>
        /// Selects the wrapper whose object is itemObj and scrolls to it when it lies outside the
        /// visible band. Its offset is 48 times its index among the entries that have an object
        /// link, counted over the unfiltered list.
        /// </summary>
        void SelectCategoryItem(SceneBuilder.Obj itemObj)
        {
            float posY = 0f;
            foreach (CategoryItemWrapper item in layerItems)
            {
                if (item == null || item.ObjectLink == null)
                {
                    continue;
                }

                if (item.ObjectLink == itemObj)
                {
                    selectedItemID = item.ID;
                    Vector2 itemPosition = new Vector2(0, posY);
                    bool isInvisible = itemPosition.y > scrollView.scrollPosition.y + scrollView.getAbsoluteRectNonScaled().height;
                    isInvisible |= itemPosition.y < scrollView.scrollPosition.y;
                    if (scrollView && isInvisible)
                    {
                        // Jumps at once, with a zero duration.
                        scrollView.scrollTo(itemPosition, 0f);
                    }

                    SynchronizeVisibleItems();
                    return;
                }

                posY += LayerItemsWindow.itemHeight;
            }
        }

        void OnItemSelected(ItemElement item)
        {
            // Rows are recycled, so the selection is compared by Id rather than by element.
            bool selectionChanged = item.Id != this.selectedItemID;

            if (selectionChanged)
            {
                UnselectCurrentItem();
                this.selectedItemID = item.Id;

                Vector2 itemPosition = new Vector2(item.Holder.positionAndSize.x, item.Holder.positionAndSize.y);
                bool itemIsInvisible = itemPosition.y > scrollView.scrollPosition.y + scrollView.getAbsoluteRectNonScaled().height;
                itemIsInvisible |= itemPosition.y < scrollView.scrollPosition.y;

                if (scrollView && itemIsInvisible)
                {
                    scrollView.scrollTo(itemPosition);
                }
            }

            // For objects, every click highlights the object and forces transparent visibility,
            // even a repeated click on the same row; for rooms, the tooltip is notified only when
            // the selection actually changed.
            if (!item.IsRoom)
            {
                ToolTip.Instance.BacklightObject(item.ObjectLink, false);
                if (Scene.vimRoot != null)
                {
                    Scene.vimRoot.SceneVisibility = SceneVisibilityEnum.ForciblyMakeTransparentVisibleObjects;
                }
            }
            else
            {
                if (selectionChanged)
                {
                    ToolTip.Instance.NotifySelectedObjectChanged(item != null ? item.ObjectLink : null);
                }
            }
        }

        /// <summary>
        /// Searches only the filtered list. If the selected row is not spawned, or is a room, the
        /// highlight and scene visibility are left as they are. The selection ID is cleared in
        /// every case, even when no match is found.
        /// </summary>
        public void UnselectCurrentItem()
        {
            foreach (CategoryItemWrapper item in filter.PassFilter(layerItems))
            {
                if (item.ID == selectedItemID)
                {
                    var itemElement = item.GetItem();
                    if (itemElement == null)
                    {
                        break;
                    }

                    itemElement.Unselect();

                    if (itemElement.IsRoom)
                    {
                        break;
                    }

                    ToolTip.Instance.BacklightObject(null, false);

                    if (Scene.vimRoot != null)
                    {
                        Scene.vimRoot.SceneVisibility = SceneVisibilityEnum.Normal;
                    }

                    break;
                }
            }

            selectedItemID = Guid.Empty;
        }

        /// <summary>
        /// In the rooms view, first shows or hides the rooms on the scene as RoomsWindow decides,
        /// then sets the layer title and rebuilds. GetItems reads currentMode when the build runs,
        /// so SetMode has to come first for a mode change to take effect.
        /// </summary>
        public void UpdateListView(int layerID, string layerName, Action callback = null)
        {
            if (currentMode == Mode.RoomsView)
            {
                if (RoomsWindow.Instance.RoomsOnSceneShouldBeVisible())
                {
                    RoomsManager.Instance.Show();
                }
                else
                {
                    RoomsManager.Instance.Hide();
                }
            }

            if (LayerName != null)
            {
                LayerName.Title = layerName;
            }

            UpdateListView(layerID, callback);
        }

        /// <summary>
        /// Stops any running build before starting the new one; otherwise two coroutines would add
        /// wrappers to the same layerItems. The new coroutine begins with ClearAllItems in
        /// BuildList.
        /// </summary>
        void UpdateListView(int layerID, Action callback = null)
        {
            activeLayerID = layerID;
            ActivateProgressIndicator();
            var viewer = BuildList(activeLayerID, callback);
            if (buildListRoutine != null)
            {
                StopCoroutine(buildListRoutine);
            }
            buildListRoutine = StartCoroutine(viewer);
        }

        void ClearAllItems()
        {
            ObjectPoolExtensions.RecycleAll(this.itemPrefab, detachFromParent: true);
            layerItems.Clear();
        }

        /// <summary>
        /// Passes on every yield of GetItems so Unity spreads the build over frames, then runs
        /// callback before the progress indicator is turned off.
        /// </summary>
        IEnumerator BuildList(int layerID, Action callback = null)
        {
            ClearAllItems();

            IEnumerator items = GetItems(layerID);

            while (items.MoveNext())
            {
                yield return items.Current;
            };

            if (callback != null)
            {
                callback();
            }

            DeactivateProgressIndicator();
        }

        IEnumerator GetItems(int layerID)
        {
            float progress = 0f;

            List<SceneBuilder2.ObjectColliderMem> objmems = new List<SceneBuilder2.ObjectColliderMem>();
            if (SceneBuilder2.Instance != null)
            {
                if (currentMode == Mode.ItemsView)
                {
                    objmems = SceneBuilder2.Instance.GetLayersObjectList(layerID);
                }
                else
                {
                    objmems = Singleton<RoomsProvider>.Instance.GetObjectsForLevel(layerID);
                }
            }

            float step = 1.0f / objmems.Count;
            int objectCounter = 0;

            foreach (var item in objmems)
            {
                var categoryElement = new CategoryItemWrapper(item)
                {
                    ItemPrefab = itemPrefab
                };

                categoryElement.OnSelect += OnItemSelected;
                categoryElement.OnTeleport += LayerItemTeleporter.Teleport;

                layerItems.Add(categoryElement);

                // Yields at objects 0, 30, 60 and so on, so each frame wraps about 30 objects; the
                // yielded value is the progress fraction.
                if (objectCounter % 30 == 0) // 30 is good balance.
                {
                    yield return progress += step;
                }

                objectCounter++;

                progress += step;
            }

            // Repeats the sorting choice of OnSelectedSortingStrategyChanged, so a rebuilt list
            // keeps the order picked in the combo box.
            if (sortingComboBox.Items.SelectedItemId == 1)
            {
                layerItems.Sort((l1, l2) => { return string.Compare(l1.Number, l2.Number, StringComparison.OrdinalIgnoreCase); });
            }
            else
            {
                layerItems.Sort((l1, l2) => { return string.Compare(l1.Title, l2.Title, StringComparison.OrdinalIgnoreCase); });
            }

            SynchronizeVisibleItems();
        }

        void Update()
        {
            if (!Visible)
            {
                return;
            }

            checkDtimeLeft -= Time.deltaTime;
            if (checkDtimeLeft <= 0f)
            {
                checkDtimeLeft = checkDtime;

                // No sync when the scroll position has not moved since the last check.
                if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < Mathf.Epsilon)
                {
                    return;
                }

                previousScrollPosition = scrollView.scrollPosition.y;
                SynchronizeVisibleItems();
            }
        }

        void SynchronizeVisibleItems()
        {
            float scrollPositionOffset = scrollView.scrollPosition.y;

            // Every row goes back to the pool first and only the slice is respawned, so no spawned
            // row outlives a sync.
            ObjectPoolExtensions.RecycleAll(this.itemPrefab, detachFromParent: true);

            List<CategoryItemWrapper> filteredItemsList = filter.PassFilter(layerItems);

            // The slice starts 336 pixels, or seven rows, above the scroll offset. Example: an
            // offset of 960 gives floor(624 / 48) = 13, so rows from index 13 are spawned starting
            // at y = 624; offsets below 336 clamp to row 0.
            int firstItemIndex = Convert.ToInt32(Mathf.Floor((scrollPositionOffset - 336f) / itemHeight));
            firstItemIndex = Mathf.Clamp(firstItemIndex, 0, filteredItemsList.Count);

            // Trims the slice at the end of the list. Example: 40 filtered items, first index 13
            // and a maximum of 32 give 27 rows; when the first index equals the count, the slice
            // is empty.
            int showItemCount = firstItemIndex + maxItemCount > filteredItemsList.Count
                ? filteredItemsList.Count - firstItemIndex
                : maxItemCount;

            List<CategoryItemWrapper> visibleItemsList = filteredItemsList.GetRange(firstItemIndex, showItemCount);

            float posY = (firstItemIndex) * itemHeight;

            foreach (CategoryItemWrapper item in visibleItemsList)
            {
                item.Spawn(scrollView.transform, posY, selectedItemID == item.ID);
                posY += itemHeight;
            }

            AdoptScrollViewHeight(filteredItemsList.Count);
        }

        void AdoptScrollViewHeight(int itemCount)
        {
            if (scrollViewHolder == null)
            {
                return;
            }
            // Without collisions the empty-list space is 60 pixels instead of one row height.
            float emptyTopSpace = Singleton<FeaturesHlp>.Instance.AreCollisionsPresent ? LayerItemsWindow.itemHeight : 60f; //has difference, coz we don't need extra ScollView height to apply our empty message
            float neededHeight = itemCount > 0 ? LayerItemsWindow.itemHeight * itemCount : emptyTopSpace;

            var parentHeight = parentHolder.getAbsoluteRectNonScaled().height;
            // Holder height is the rows plus the toolbar, capped at the parent's height. Example:
            // 3 items give 144 + 192 = 336; an empty list with collisions gives 48 + 192 = 240.
            float ourViewMaxHeight = Mathf.Min(neededHeight + LayerItemsWindow.toolBarHeight, parentHeight);

            float scrollViewContentHeight = 0f;
            scrollViewContentHeight += itemCount * LayerItemsWindow.itemHeight;

            // Content height is one pixel less than the total row height, or the empty-list space
            // when there are no rows.
            scrollView.areaHeight = scrollViewContentHeight > 0 ? scrollViewContentHeight -1: emptyTopSpace;
            scrollViewHolder.setHeight(ourViewMaxHeight);
        }

        void SetEmptyMessage(string message)
        {
            if (scrollView != null)
            {
                scrollView.NoElementsMessage = message;
            }
        }

        /// <summary>
        /// Picks the empty-list message from the collisions state and resyncs only while the window
        /// is visible.
        /// </summary>
        void AreCollisionsPresentChanged(bool state)
        {
            string message = state ? noObjectsMessage : noCollisions;
            SetEmptyMessage(message);
            if (Visible)
            {
                SynchronizeVisibleItems();
            }
        }

        void SetLoadingEmptyMessage()
        {
            SetEmptyMessage(loadingMessage);
        }

        void SetDefaultEmptyMessage()
        {
            string message = Singleton<FeaturesHlp>.Instance.AreCollisionsPresent ? noObjectsMessage : noCollisions;
            SetEmptyMessage(message);
        }

        void OnSceneLoaded()
        {
            SetDefaultEmptyMessage();
        }

        /// <summary>
        /// The mode picks the data source in GetItems, the empty-list message and the title; the
        /// sorting combo box is enabled only in the rooms view.
        /// </summary>
        public void SetMode(Mode mode)
        {
            currentMode = mode;
            RefreshLabel();

            if (cbSortHolder != null)
            {
                cbSortHolder.setEnabled(currentMode == Mode.RoomsView);
            }
        }

        void RefreshLabel()
        {
            // The title is localized again on each language change, because Start subscribes this
            // method to that event.
            var viewTitle = currentMode == Mode.ItemsView ? "Objects" : "Rooms";
            windowTitle.label.text = LocalizationImpl.Instance.Localize(viewTitle);
        }
    }
}
