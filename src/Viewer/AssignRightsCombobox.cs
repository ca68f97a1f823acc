/*
 * Runs a drop-down for choosing an access level from a list of rights descriptors, with an
 * optional extra entry that asks the owner to create a new level. The selection lives in
 * SelectedRights and is shown on both header buttons. Setting AvailableRights, calling Refresh or
 * calling TrySelectRights re-checks the selection against the current list and rebuilds the open
 * list. SetTextUntilUserPick turns on a text mode that stops that automatic selection until a user
 * pick or a TrySelectRights call clears it. The list opens through the header buttons and closes
 * on a pick, when Interactable is turned off, or on a click outside clickArea, which LateUpdate
 * checks every frame.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using project.settings;

/// <summary>
/// Droplist of available access levels
/// </summary>
public sealed class AssignRightsCombobox : UIBehaviour
{
	[SerializeField]
    private ui5.TextButton5 expandElement;

    [SerializeField]
    private ui5.TextButton5 collapseElement;

    [SerializeField]
    private Canvas dropDownCanvas;

    [SerializeField]
    private RectTransform clickArea;

    [SerializeField]
    private FilteredScrollPicker picker;

    /// <summary>
    /// Upper limit on list rows used to size the scroll area; shorter lists shrink it to their own
    /// row count.
    /// </summary>
    [SerializeField]
    private int maxVisibleElements = 6;

    [Header("layout")]
    [SerializeField]
    private LayoutElement scrollContentLayout;

    /// <summary>
    /// When set, each rebuilt list ends with a CreateNewWrapper entry that raises OnCreateNewRights
    /// instead of selecting anything.
    /// </summary>
    [SerializeField]
    private bool hasCreateRightsBtn;

    /// <summary>
    /// Raised by the SelectedRights setter, so it fires for code-driven changes as well as for user
    /// picks.
    /// </summary>
    public System.Action<IRightLevelDescriptor> OnSelectedRightsChanged;
    /// <summary>
    /// Raised only from a user pick, and it fires even when the picked level was already selected.
    /// </summary>
    public System.Action<IRightLevelDescriptor> OnUserSelectedRights;
    public System.Action OnCreateNewRights;

    /// <summary>
    /// Adapts a rights descriptor to the picker's Id and name interfaces; the Id is the
    /// descriptor's Id as a string, so it matches when the same level comes back in a new list.
    /// </summary>
    private class RightsLevelWrapper : IUniqueData, IGotName
    {
        public IRightLevelDescriptor rights;

        public string Id { get { return rights.Id.ToString(); } }
        public string nameStr { get { return rights.Name; } }

        public RightsLevelWrapper(IRightLevelDescriptor rights)
        {
            this.rights = rights;
        }
    }

    private class CreateNewWrapper: IUniqueData, IGotName
    {
        /// <summary>
        /// A fixed Id keeps this entry apart from the wrapped rights, whose Ids come from
        /// descriptor Ids.
        /// </summary>
        public string Id { get { return "new_rights_button_id"; } }
        public string nameStr { get { return UserText.CreateNewAccessLevel; } }
    }

    private IRightLevelDescriptor _selectedRights;
    /// <summary>
    /// Text shown on the header when nothing is selected; SelectRights sets it, for example to the
    /// loading text or to a caller's text in text mode.
    /// </summary>
    private string nullRightsString;

    private Canvas holder;

    public IRightLevelDescriptor SelectedRights
    {
        get
        {
            return _selectedRights;
        }
        
        private set
        {
            // Re-setting the same instance changes nothing: the text is not refreshed and no event
            // fires.
            if (_selectedRights == value)
            {
                return;
            }

            _selectedRights = value;
            RefreshText();

            if (OnSelectedRightsChanged != null)
            {
                OnSelectedRightsChanged(_selectedRights);
            }
        }
    }

    private void SelectRights(IRightLevelDescriptor rights, string nullRightsString)
    {
        // The string is stored before the assignment so that RefreshText inside the setter already
        // uses it when the new value is null.
        this.nullRightsString = nullRightsString;
        SelectedRights = rights;
    }

    private List<IRightLevelDescriptor> _availableRights;
    public List<IRightLevelDescriptor> AvailableRights
    {
        get
        {
            return _availableRights;
        }

        set
        {
            // Assigning the same list instance again does not refresh, so changes made inside that
            // list show only after Refresh is called.
            if (_availableRights == value)
            {
                return;
            }

            _availableRights = value;

            Refresh();
        }
    }

    private bool showTextMode;
    public void SetTextUntilUserPick(string text)
    {
        // Text mode makes RefreshLayout skip auto-selection, so the given text stays on the header
        // until the user picks or TrySelectRights runs.
        showTextMode = true;
        SelectRights(null, text);
        // Needed because the SelectedRights setter returns early without redrawing when the
        // selection was already null.
        RefreshText();
    }

    public void Refresh()
    {
        // Nothing happens while hidden, so any selection fix-up waits until the next Refresh made
        // while visible.
        if (!IsVisible)
        {
            return;
        }

        RefreshLayout(AvailableRights);
        RefreshText();
    }

    private void RefreshLayout(List<IRightLevelDescriptor> rightsCollection)
    {
        if (!showTextMode)
        {
            // Keeps the current choice when the new list still contains it, using the list's own
            // instance; otherwise the first entry is chosen. For example, with a selection whose
            // Id is absent from the list: if that level is assignable it becomes null and falls
            // back to rightsCollection[0]; if it is not assignable it is kept as is. A null or
            // empty list leaves the selection as it was.
            var newSelectedRights = SelectedRights;

            if (rightsCollection != null && rightsCollection.Count > 0)
            {
                if (newSelectedRights == null)
                {
                    newSelectedRights = rightsCollection[0];
                }
                else
                {
                    var prevSelectedRights = rightsCollection.Find(r => r.Id == _selectedRights.Id);

                    if (prevSelectedRights != null || newSelectedRights != null && newSelectedRights.IsAssignable)
                    {
                        newSelectedRights = prevSelectedRights;
                    }

                    if (newSelectedRights == null)
                    {
                        newSelectedRights = rightsCollection[0];
                    }
                }
            }

            // If the selection ends up null (no list yet), the header shows the loading text.
            SelectRights(newSelectedRights, UserText.Loading);
        }

        // Only an already open list is rebuilt; a closed one is built when it is next opened.
        if (AreItemsVisible)
        {
            RefreshItems(rightsCollection);
        }
    }

    private void RefreshText()
    {
        var text = SelectedRights == null ? nullRightsString : _selectedRights.Name;
        expandElement.text = text;
        collapseElement.text = text;
    }

    public bool Interactable
    {
        get
        {            
            return expandElement.button.interactable;
        }

        set
        {
            expandElement.button.interactable = value;

            // Turning interaction off also closes an open list, so the user is not left in a list
            // they can no longer toggle.
            if (!value && AreItemsVisible)
            {
                AreItemsVisible = false;
            }
        }
    }

    public void TrySelectRights(IRightLevelDescriptor rights)
    {
        showTextMode = false;

        SelectRights(rights, UserText.Loading);

        Refresh();
    }

   
    public void HideDropDown()
    {
        if (AreItemsVisible)
        {
            AreItemsVisible = false;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        expandElement.onClick.AddListener(HandleToggleList);
        collapseElement.onClick.AddListener(HandleToggleList);

        // The picker is initialised before its pick event is subscribed.
        picker.Init();
        picker.OnElementPicked += HandleUserPicked;
    }

    protected override void Start()
    {
        base.Start();

        // Reserves room for the full maximum until a real list is built.
        UpdateContentHeight(maxVisibleElements);
    }

    public bool IsVisible
    {
        get
        {
            return UIHelper.IsVisible(this);
        }
    }

    private void HandleCreateNewClicked()
    {
        if (OnCreateNewRights != null)
        {
            OnCreateNewRights();
        }        
    }

    private void HandleToggleList()
    {
        if (AreItemsVisible)
        {
            AreItemsVisible = false;
        }
        else
        {
            // Opening goes through RefreshItems, which shows the list only when at least one entry
            // exists.
            RefreshItems(AvailableRights);
        }
    }

    private bool AreItemsVisible
    {
        get
        {
            return dropDownCanvas.enabled;
        }

        set
        {
            if (AreItemsVisible == value)
            {
                return;
            }

            // Closing also clears the filter text and the picker's model, so the next opening
            // starts unfiltered.
            this.picker.IsActive = value;
            dropDownCanvas.enabled = value;

            if (!this.dropDownCanvas.enabled)
            {
                this.picker.filterInput.Clear();
                this.picker.ResetModel();
            }
        }
    }

    private void RefreshItems(ICollection<IRightLevelDescriptor> rightsCollection)
    {
        // One wrapper per available level; the wrapper whose Id matches the selection is passed to
        // the picker as the highlighted item.
        RightsLevelWrapper selectedData = null;
        List<IUniqueData> extendRights = new List<IUniqueData>();

        if (rightsCollection != null)
        {
            foreach (var rights in this._availableRights)
            {
                var wrapper = new RightsLevelWrapper(rights);
                extendRights.Add(wrapper);

                if (SelectedRights != null && rights.Id == SelectedRights.Id)
                {
                    selectedData = wrapper;
                }
            }
        }
        
        if (hasCreateRightsBtn)
        {
            extendRights.Add(new CreateNewWrapper());
        }

        if (extendRights.Count > 0)
        {
            // Height is capped at maxVisibleElements: 3 levels plus the create entry give 4 rows,
            // while 10 entries give 6 rows with the default limit.
            UpdateContentHeight(Mathf.Min(maxVisibleElements, extendRights.Count));
            picker.Refresh(extendRights, selectedData, true);
            AreItemsVisible = true;
        }
        else
        {
            // With no entries at all the list stays closed rather than opening empty.
            AreItemsVisible = false;
        }
    }

    private void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
    }

    private void HandleUserPicked(IUniqueData data)
    {
        // The list closes before any handler runs, so handlers see it already hidden.
        HideDropDown();

        if (data is RightsLevelWrapper)
        {
            // A real pick ends text mode, so later refreshes may pick a level automatically again.
            showTextMode = false;

            var rights = (data as RightsLevelWrapper).rights;
            SelectRights(rights, UserText.Loading);

            if (OnUserSelectedRights != null)
            {
                OnUserSelectedRights(rights);
            }
        }
        else if (data is CreateNewWrapper)
        {
            HandleCreateNewClicked();
        }
    }

    private void LateUpdate()
    {
        if (!IsVisible)
        {
            return;
        }

        if (IsExternalClick)
        {
            OnExternalClick();
        }
    }

    private void OnExternalClick()
    {
        AreItemsVisible = false;
    }

    /// <summary>
    /// True only when the list is open, a left or right button went down this frame, the middle
    /// button did not, and the pointer is outside clickArea; clicks inside clickArea are left to
    /// the list and the header buttons.
    /// </summary>
    private bool IsExternalClick
    {
        get
        {
            if (AreItemsVisible == false)
            {
                return false;
            }

            bool stateChecking = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1); // Left OR Right click;
            bool startChecking = Input.GetMouseButtonDown(2) == false; // Start Not check 3-th

            if (stateChecking == false || startChecking == false)
            {
                return false;
            }
            else if (RectTransformUtility.RectangleContainsScreenPoint(clickArea, Input.mousePosition))
            {
                return false;
            }

            return true;
        }
    }
}
