/*
 * Shows the selected object's properties as rows and groups in a scroll view, with text search,
 * navigation between matches and gamepad or VR pad scrolling. UpdateTable clears the table and
 * starts a coroutine that generates rows and groups from a DescriptionsWrapper, then subscribes to
 * their Expanded events. Layout changes never repaint at once: they set doesNeedRepaint through
 * FireRequestToRapaint, and LateUpdate performs at most one Repaint per frame, and only while the
 * panel is visible. Each change of the filter text rebuilds foundItems, ordered by row order.
 * SelectItem and the next/previous handlers then walk that list, expanding the group of a hidden
 * row and scrolling the chosen row into view.
 */
using System.Collections;
using System.Collections.Generic;
using application.logic;
using iGUI;
using layers;
using ui.common;
using ui.screens;
using ui5;
using UnityEngine;
using ui.text;
using aux;

[RequireComponent(typeof(iGUIContainer))]
public class Description : MonoBehaviour
{
    public event System.Action OnCloseWasClicked;

    [SerializeField]
    private iGUIElement panelElement;
    [SerializeField]
    private Area noPropertiesElement;

    public iGUIScrollView scrollview;
    public Element closeButton;
    public Element nextFoundItem;
    public Element previosFoundItem;

    public TextControl nameLabel;
    [SerializeField]
    private iGUIContainer SearchResults;
    [SerializeField]
    private iGUIContainer searchContainer;

    public GameObject rowPrefab;
    public GameObject groupPrefab;

    [SerializeField]
    private Element matchCountLabel;
    [SerializeField]
    private SimpleFilterViewImpl objectsFilterView;

    /// <summary>
    /// Index into foundItems. Each filter change resets it to 0.
    /// </summary>
    int selectedIndex = 0;

    /// <summary>
    /// Stays null until the first filter change. SelectItem checks for null before using it.
    /// </summary>
    private List<SearchableItem> foundItems;

    IList<DecriptionRow> items = new List<DecriptionRow>();

    List<DescriptionGroup> groups = new List<DescriptionGroup>();

    iGUIContainer holder;

    /// <summary>
    /// Used only for the stepped scroll: with linesToScroll at 3, one press moves 3 × 48 = 144
    /// pixels.
    /// </summary>
    const int rowHeight = 48;

    BaseVRControllersInput vrInput;

    /// <summary>
    /// While a pad is held, the scroll speed starts at 300 pixels per second, grows by 200 per
    /// second for each unit of pad deflection, and stops at 1800.
    /// </summary>
    [SerializeField] float minScrollPerSecond = 300;
    [SerializeField] float scrollSpeedIncrease = 200;
    [SerializeField] float maxScrollPerSecond = 1800;
    [SerializeField] int linesToScroll = 3;
    [SerializeField] float scrollTime = 0.2f;
    [SerializeField] float delayStartScrolling = 0.5f;

    /// <summary>
    /// True when the next pad press should do one stepped scroll. A press clears it and a release
    /// sets it again.
    /// </summary>
    bool instantScroll = true;

    private int toolBoxHeight
    {
        get {
            // The top toolbar's height when it is visible, otherwise 0. SelectItem uses it as an
            // inset when testing whether a row is on screen.
            return Singleton<SuperTopToolbar>.Instance.IsVisible ? (int)
                   Singleton<SuperTopToolbar>.Instance.container.rect.height :
                   0; }
    }

    public bool Visible
    {
        get { return holder.enabled; }
        set
        {
            // Skips setEnabled when nothing changes, so enable and disable callbacks don't run
            // again.
            if (Visible == value) return;
            holder.setEnabled(value);
        }
    }

    void Start()
    {
        holder = GetComponent<iGUIContainer>();
        closeButton.clickCallback += OnClose;
        matchCountLabel.Title = string.Empty;
        // Each time the panel is enabled, the close button turns passive at once and goes back to
        // active two frames later through SetBlockerWithDelay.
        holder.enableCallback += delegate(iGUIElement e)
        {
            closeButton.Passive = true;
            SetBlockerWithDelay(false);
        };
        if (objectsFilterView) objectsFilterView.OnFilterValueChanged += OnFilterValueChange;
        if (nextFoundItem) nextFoundItem.clickCallback += OnNextFoundItem;
        if (previosFoundItem) previosFoundItem.clickCallback += OnPreviousFoundItem;
        // ClearTable matches these with RecycleAll on the same prefabs.
        if (rowPrefab != null) rowPrefab.CreatePool(20);
        if( groupPrefab != null) groupPrefab.CreatePool(20);

        vrInput = Singleton<VRManager>.Instance.Controllers;

        Events.Subscribe<ResolutionChange>(OnResolutionChange);
        // Showing or hiding the search results changes the right margin of the search field.
        SearchResults.enableCallback += delegate { RefreshSearch(); };
        SearchResults.disableCallback += delegate { RefreshSearch(); };

        Singleton<BottomPanel>.Instance.AnimationFinished += BottomPanelVisibilityWasChangedHandler;

        // Requests the first layout, which runs on the first LateUpdate in which the panel is
        // visible.
        FireRequestToRapaint();
    }

    void BottomPanelVisibilityWasChangedHandler(bool isMinimized)
    {
        FireRequestToRapaint();
    }


    void RefreshSearch()
    {
        var margin = searchContainer.margin;
        // The right margin equals the results width while the results are shown, otherwise 12.
        margin.right = SearchResults.enabled ? (int)SearchResults.rect.width : 12;
        searchContainer.margin = margin;
    }

    void OnResolutionChange(ResolutionChange e)
    {
        FireRequestToRapaint();
    }

    public void OnClose()
    {
        // Closing is ignored on the observer screen.
        if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
            return;

        ClearTable();
        if (nameLabel != null) nameLabel.Value = string.Empty;
        if (OnCloseWasClicked != null) OnCloseWasClicked();
        // The backlight is cleared only when the layer items window doesn't still show a selected
        // item.
        if (!Singleton<LayerItemsWindow>.Instance.Visible || Singleton<RightPanel>.Instance.Minimized
            || !Singleton<LayerItemsWindow>.Instance.HasSelectedItem())
            ToolTip.Instance.BacklightObject(null, false);
        ToolTip.Instance.IsActive = false;
        if (SearchResults)
        {
            SearchResults.setEnabled(false);
        }
        if (objectsFilterView) objectsFilterView.TextField.Value = string.Empty;
    }

    /// <summary>
    /// On the Xbox path these helpers read the edge flags that UpdateXbox sets, so UpdateXbox must
    /// run earlier in the same frame.
    /// </summary>
    bool PadUp(bool useVive)
    {
        if (useVive) return vrInput.RightPadUp();
        return XboxUp;
    }

    bool PadDown_Top(bool useVive)
    {
        if (useVive) return vrInput.RightPadTop_IsDown();
        return XBoxDown && Input.GetAxis("360DpadY") > 0;
    }

    bool PadDown_Bottom(bool useVive)
    {
        if (useVive) return vrInput.RightPadBottom_IsDown();
        return XBoxDown && Input.GetAxis("360DpadY") < 0;
    }

    float PadPressed(bool useVive)
    {
        if (useVive) return 1.5f * vrInput.GetRightControllerVertical();
        // Xbox input gives a fixed strength of 1.2 signed by the D-pad direction. The VR pad gives
        // 1.5 times the controller's vertical value.
        return 1.2f * Mathf.Sign(Input.GetAxis("360DpadY"));
    }

    bool padIsDown;

    bool XboxUp;
    bool XBoxDown;
    bool XBoxPressed;
    float lastDownTime;

    /// <summary>
    /// Edge detection: XBoxDown is true only on the first frame the D-pad axis is non-zero, and
    /// XboxUp only on the first frame it returns to zero. XBoxPressed carries the held state
    /// between frames.
    /// </summary>
    void UpdateXbox()
    {
        XboxUp = false;
        XBoxDown = false;
        if (Input.GetAxisRaw("360DpadY") != 0)
        {
            if (!XBoxPressed) XBoxDown = true;
            XBoxPressed = true;
        }
        if (Input.GetAxisRaw("360DpadY") == 0)
        {
            if (XBoxPressed) XboxUp = true;
            XBoxPressed = false;
        }
    }

    bool UpdateScroll()
    {
        // Pad scrolling works only when VR is forced.
        if (!VRManager.VRForced) return false;

        // The VR pad is used only when both controllers are active and the right pad is set for
        // GUI scrolling. Otherwise the Xbox D-pad is read.
        bool useVive = vrInput != null && vrInput.BothControllersIsActive() && vrInput.UseRightPadForGuiScroll;
        if (!useVive) UpdateXbox();
        bool needToUpdatePosition = false;

        if (PadDown_Top(useVive) || PadDown_Bottom(useVive))
        {
            padIsDown = true;
            if (instantScroll)
            {
                instantScroll = false;
                lastDownTime = Time.time;
                float movementPosition = scrollview.scrollPosition.y;

                // Bottom scrolls down and top scrolls up. With the defaults, a scroll position of
                // 500 moves to 644 or 356, animated over scrollTime.
                movementPosition = PadDown_Bottom(useVive) ? movementPosition + rowHeight * linesToScroll : movementPosition - rowHeight * linesToScroll;

                scrollview.scrollToVertical(movementPosition, scrollTime);
                needToUpdatePosition = true;
            }
        }

        if (PadUp(useVive))
        {
            instantScroll = true;
            padIsDown = false;
        }

        // Once the pad has been held longer than delayStartScrolling (0.5 seconds by default),
        // continuous scrolling takes over from the single step.
        if (padIsDown && (Time.time - lastDownTime > delayStartScrolling))
        {
            float pressed = PadPressed(useVive);
            float x = scrollview.scrollPosition.y;
            if (pressed != 0)
            {
                // A positive pressed value lowers the scroll position, moving toward the top. At
                // 300 pixels per second and a deltaTime of 0.02, that is 6 pixels per frame.
                x -= Mathf.Sign(pressed) * scrollPerSecond * Time.deltaTime;
                scrollview.setVerticalScrollPosition(x);
                needToUpdatePosition = true;
                // The speed grows with the hold. With a deltaTime of 0.02, an increase of 200 and
                // a strength of 1.2, it rises by 4.8 per frame until it reaches
                // maxScrollPerSecond.
                scrollPerSecond += Time.deltaTime * scrollSpeedIncrease * Mathf.Abs(pressed);
                scrollPerSecond = Mathf.Min(scrollPerSecond, maxScrollPerSecond);
            }
        }
        if (!padIsDown)
        {
            // Resetting on release makes every new hold ramp up from the minimum speed again.
            scrollPerSecond = minScrollPerSecond;
        }
        return needToUpdatePosition;
    }

    bool doesNeedRepaint = false;
    [SerializeField]
    float scrollPerSecond;

    void LateUpdate()
    {
        if (!Visible) return;

        // Batches every request made during earlier frames into a single layout pass.
        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }

        // Scrolling moves the rows, so a layout pass is scheduled for the next frame.
        if (UpdateScroll()) FireRequestToRapaint();
    }

    void FireRequestToRapaint()
    {
        doesNeedRepaint = true;
    }

    void Repaint()
    {
        // Writes the field directly, not through OffsetX, so the repaint doesn't queue another
        // repaint.
        _offsetX = (int)SceneObjectTreePanel.Instance.LeftBorderX;
        UpdateLayout();
        // The "no properties" element is shown exactly when the scroll view holds no items.
        noPropertiesElement.enabled = scrollview.items.Length == 0;
        panelElement.positionAndSize.x = OffsetX;
        ResizeTableHeight();
        holder.refreshRect();
    }


    void UpdateLayout()
    {
        RectOffset offset = this.holder.margin;
        // The bottom margin is the bottom toolbar's height when that toolbar is visible. The top
        // margin is TopMargin plus the main toolbar's height.
        offset.bottom = MainBottomToolbar.Instance.Visible ? MainBottomToolbarExpanderer.Instance.BottomToolbarHeight : 0;
        var toolbarHeight = (Singleton<MainToolbar>.Instance.IsVisible ? Singleton<MainToolbar>.Instance.Holder.rect.height : 0);
        offset.top = TopMargin + (int)toolbarHeight;
        this.holder.margin = offset;
    }

    void OnNextFoundItem()
    {
        // Wraps around: moving past the last match selects the first one.
        if (selectedIndex + 1 >= foundItems.Count)
        {
            SelectItem(0);
            return;
        }
        SelectItem(selectedIndex + 1);
    }


    void OnPreviousFoundItem()
    {
        // Wraps around: moving back from the first match selects the last one.
        if (selectedIndex - 1 < 0)
        {
            SelectItem(foundItems.Count - 1);
            return;
        }
        SelectItem(selectedIndex - 1);
    }

    void SelectItem(int index)
    {
        if (foundItems == null) return;
        if (foundItems.Count == 0) return;
        // An out-of-range index leaves the selection unchanged.
        if (index < 0 || (index) > foundItems.Count - 1) return;
        if (selectedIndex != index)
        {
            // The old selection goes back to the highlight color before the new item takes the
            // selection color.
            foundItems[selectedIndex].HighlightItem();
        }

        selectedIndex = index;
        var selectedItem = foundItems[index];
        selectedItem.SelectItem();
        matchCountLabel.Title = string.Format(UserText.NumberOf, index + 1, foundItems.Count);

        // A hidden row is made visible by expanding its parent group, if it has one.
        if (selectedItem.IsHided())
        {

            DescriptionGroup parent = selectedItem.GetGroupParent();
            if (parent != null) parent.Expand(true);
        }
        Vector2 y;
        y = scrollview.scrollPosition;
        // Scrolls when the row's absolute y is not strictly between the holder's top plus the
        // toolbar height and its bottom minus the toolbar height.
        if (!((selectedItem.GetYPosition() < holder.getAbsoluteRectNonScaled().y + holder.positionAndSize.height - toolBoxHeight)
              && (selectedItem.GetYPosition() > holder.getAbsoluteRectNonScaled().y + toolBoxHeight)))
        {
            // The new scroll y is the current scroll plus the row's y minus the holder's height.
            // For example, 200 + 900 − 600 = 500.
            Vector2 pos = new Vector2(0, y.y + selectedItem.GetYPosition()- holder.getAbsoluteRectNonScaled().height);
            scrollview.scrollTo(pos);
        }
    }

    void SearchResultsAnimation(bool state)
    {
        SearchResults.setEnabled(state);
    }

    void OnFilterValueChange()
    {
        // A fresh list is built on every change, and matches are counted only for non-empty text.
        foundItems = new List<SearchableItem>();
        string searchText = objectsFilterView.TextField.Value;
        if (SearchResults)
        {
            SearchResultsAnimation(!string.IsNullOrEmpty(searchText));
        }
        selectedIndex = 0;
        foreach (var item in items)
        {
            // Contains runs for every item first, so each row's match flags are refreshed even
            // when the text is empty.
            if (item.Contains(searchText) && !string.IsNullOrEmpty(searchText))
            {
                foundItems.Add(item);
                item.HighlightItem();
            }
            else
            {
                item.RemoveHighlighting();
            }
        }
        // Sorting by row order makes navigation follow the rows as they are laid out.
        foundItems.Sort(
            delegate(SearchableItem item1, SearchableItem item2)
            {
                return item1.GetOrder().CompareTo(item2.GetOrder());
            });
        // With matches the first one is selected. Otherwise the counter shows 0 of 0.
        if (foundItems.Count > 0) SelectItem(selectedIndex);
        else matchCountLabel.Title = string.Format(UserText.NumberOf, 0, 0);
        panelElement.refreshRect();
    }

    IEnumerator SetBlocker(bool isBlockerActive)
    {
        // Waits until the end of two frames before changing the button.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        closeButton.Passive = isBlockerActive;
        // Clearing the handle lets the next request start.
        setBlockerRoutine = null;
    }

    Coroutine setBlockerRoutine;
    void SetBlockerWithDelay(bool isBlockerActive)
    {
        // While a change is pending, a new request is dropped, even if it asks for a different
        // value.
        if (setBlockerRoutine != null) return;
        setBlockerRoutine = StartCoroutine(SetBlocker(isBlockerActive));
    }

    Coroutine updateTableRoutine;
    public void UpdateTable(DescriptionsWrapper properties)
    {
        if (!scrollview) return;
        // Stops any generation still running before clearing, so two runs never fill the same
        // view.
        if (updateTableRoutine != null) StopCoroutine(updateTableRoutine);
        ClearTable();

        updateTableRoutine = StartCoroutine(UpdateTableAsync(properties));
    }

    IEnumerator UpdateTableAsync(DescriptionsWrapper properties)
    {
        // A null or empty wrapper only requests a repaint, since the table has already been
        // cleared.
        if ((properties != null ? properties.EntriesCount() : 0) == 0)
        {
            FireRequestToRapaint();
            yield break;
        }

        var coroutine = properties.Generate(scrollview.transform, rowPrefab, groupPrefab);
        // Steps the wrapper's generator here. After each step the scroll area is refreshed and a
        // repaint requested, then the generator's own yielded value is passed on to Unity.
        while (coroutine.MoveNext())
        {
            scrollview.refreshRect();
            FireRequestToRapaint();

            yield return coroutine.Current;
        }
        // The name and both lists are set only after generation has finished.
        nameLabel.Value = properties.Name;

        groups = properties.GetGroups();
        // Subscribing makes each expand or collapse schedule a repaint, which recomputes the table
        // height.
        foreach (var elem in groups) { elem.Expanded += OnExpandedClicked; };
        items = properties.GetItems();
        foreach (var elem in items) { elem.Expanded += OnExpandedClicked; }
        scrollview.refreshRect();
        FireRequestToRapaint();
    }

    void OnExpandedClicked()
    {
        FireRequestToRapaint();
    }

    int _offsetX;
    public int OffsetX
    {
        get { return _offsetX; }
        set
        {
            // A repaint is requested only when the value actually changes.
            if (_offsetX == value)
                return;
            _offsetX = value;
            FireRequestToRapaint();
        }
    }

    int _topMargin;
    public int TopMargin
    {
        get { return _topMargin; }
        set
        {
            // A repaint is requested only when the value actually changes.
            if (_topMargin == value)
                return;
            _topMargin = value;
            FireRequestToRapaint();
        }
    }

    void ResizeTableHeight()
    {
        float height = 0;
        // The content height is the sum of the heights of the scroll view's direct items.
        foreach (iGUIElement item in scrollview.items)
        {
            height += item.rect.height;
        }
        UpdateScrollViewLayout(height);
    }

    private void UpdateScrollViewLayout(float height)
    {
        float viewPortHeignt = panelElement.getAbsoluteRectNonScaled().height;
        // Scroll bars are hidden when the content fits inside the panel's height.
        scrollview.hideScrollBars = height <= viewPortHeignt;
        scrollview.areaHeight = height;
        scrollview.refreshRect();
    }

    void ClearTable()
    {
        if (foundItems != null)
        {
            foundItems.Clear();
        }
        if (groups != null)
        {
            groups.Clear();
        }
        if (items != null)
        {
            items.Clear();
        }

        // Runs after the lists are emptied, so no stale references to the recycled rows remain.
        if (rowPrefab != null) rowPrefab.RecycleAll(true);
        if (groupPrefab != null) groupPrefab.RecycleAll(true);

        if (objectsFilterView) objectsFilterView.TextField.Value = string.Empty;
        // Resets the scroll position and area height so the next table starts at the top.
        scrollview.scrollPosition = Vector2.zero;
        scrollview.areaHeight = 0;
        scrollview.refreshRect();
    }
}
