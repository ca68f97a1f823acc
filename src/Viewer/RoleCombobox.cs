/*
 * Drop-down for choosing a replacement role from AvailableRoles, always followed by an extra "Has
 * no access" entry with Id -1 that Start creates and that is renamed when the language changes.
 * Setting AvailableRoles rebuilds the picker's entries; picking closes the list, stores
 * SelectedRole and raises OnSelectedRoleWasChanged. The header text changes only in Refresh, which
 * the owner calls after a change. The header buttons toggle the list, and LateUpdate closes it on
 * a left or right click outside clickArea.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using project.settings;

public sealed class RoleCombobox : UIBehaviour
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

    [SerializeField]
    private int maxVisibleElements = 6;

    [Header("layout")]
    [SerializeField]
    private LayoutElement scrollContentLayout;

    private IRightLevelDescriptor _selectedRole;

    public Action<IRightLevelDescriptor> OnSelectedRoleWasChanged;

    private class RoleWrapper : IUniqueData, IGotName
    {
        public RoleWrapper(IRightLevelDescriptor role)
        {
            Descriptor = role;
        }

        public IRightLevelDescriptor Descriptor { get; private set; }

        public string Id
        {
            get
            {
                return Descriptor.Id.ToString();
            }
        }

        public string nameStr
        {
            get
            {
                return Descriptor.Name;
            }
        }
    }

    public void Refresh()
    {
        if (!UIHelper.IsVisible(this))
        {
            return;
        }

        RefreshDropDown();
        RefreshText();
    }

    private void RefreshDropDown()
    {
        // Only marks the existing list for rebuilding; the entries themselves change only when
        // AvailableRoles is set.
        this.picker.listBuilder.SetDirty();
    }

    private void RefreshText()
    {
        
        // An empty or missing role list shows the loading text; otherwise a prompt is shown until
        // a role is chosen.
        var defaultString = (AvailableRoles == null || AvailableRoles.Count == 0) ? UserText.Loading :
            UserText.GetLocalizedString("Select a replacement role...");

        var text = SelectedRole == null ? defaultString : SelectedRole.Name;

        expandElement.text = text;
        collapseElement.text = text;
    }

    private bool AreItemsVisible
    {
        get
        {
            return dropDownCanvas.enabled;
        }

        set
        {
            if (dropDownCanvas.enabled == value)
            {
                return;
            }

            dropDownCanvas.enabled = value;

            picker.IsActive = value;

            // Closing releases the list builder's items, and the picker keeps its model.
            if (!picker.IsActive)
            {
                picker.listBuilder.Release();
            }
        }
    }

    public IRightLevelDescriptor SelectedRole
    {
        get
        {
            return _selectedRole;
        }

        private set
        {
            // Only the event is raised here; the header text updates on the next Refresh.
            if (_selectedRole == value)
            {
                return;
            }

            _selectedRole = value;

            if (OnSelectedRoleWasChanged != null)
            {
                OnSelectedRoleWasChanged(_selectedRole);
            }
        }
    }

    private List<IRightLevelDescriptor> _availableRoles;
    public List<IRightLevelDescriptor> AvailableRoles
    {
        get
        {
            return _availableRoles;
        }

        set
        {
            if (_availableRoles == value)
            {
                return;
            }

            // The entries are rebuilt even while the control is hidden; assigning the same list
            // instance again does nothing.
            _availableRoles = value;

            UpdateItems(AvailableRoles);
        }
    }

    protected override void Awake()
    {
        base.Awake();

        expandElement.onClick.AddListener(HandleToggleList);
        collapseElement.onClick.AddListener(HandleToggleList);

        picker.Init();
        picker.OnElementPicked += HandleItemPicked;
    }

    protected override void Start()
    {
        base.Start();

        // Id -1 is used for the "Has no access" entry; the descriptor is kept and renamed in place
        // on language changes.
        HasNoAccessDescriptor = new RightLevelDescriptor(new amazon.lib.RevisionControl.EdAccessRoleHeader(-1, UserText.GetLocalizedString("Has no access")));

        Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleLanguageWasChanged;

        UpdateContentHeight(maxVisibleElements);
    }

    private void HandleLanguageWasChanged()
    {
        // The name changes in place, so wrappers already in the list show the new text after the
        // redraw.
        HasNoAccessDescriptor.ed.Name = UserText.GetLocalizedString("Has no access");
        Refresh();
    }

    protected override void OnDestroy()
    {
        Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged -= HandleLanguageWasChanged;

        base.OnDestroy();
    }

    public void ResetModel()
    {
        // Fields are cleared directly so that OnSelectedRoleWasChanged is not raised, and the next
        // AvailableRoles assignment rebuilds even if the same list comes back.
        _availableRoles = null;
        _selectedRole = null;

        AreItemsVisible = false;

        picker.ResetModel();
    }

    public RightLevelDescriptor HasNoAccessDescriptor { get; private set; }

    private void UpdateItems(List<IRightLevelDescriptor> items)
    {
        if (items != null && items.Count > 0)
        {
            // One row is added for the "Has no access" entry: 3 roles give 4 rows, and 8 roles
            // give 6 rows with the default limit.
            UpdateContentHeight(Mathf.Min(maxVisibleElements, items.Count + 1));

            List<IUniqueData> roles = new List<IUniqueData>();
            IUniqueData selectedData = null;

            for (int i = 0; i < items.Count; i++)
            {
                var descriptor = items[i];
                RoleWrapper wrapper = new RoleWrapper(descriptor);

                if (SelectedRole != null && descriptor.Id == SelectedRole.Id)
                {
                    selectedData = wrapper;
                }

                roles.Add(wrapper);
            }

            // The "Has no access" entry is added last, after the real roles.
            roles.Add(new RoleWrapper(HasNoAccessDescriptor));

            picker.Refresh(roles, selectedData, true);
        }
        else
        {
            // With no roles the list is closed instead of showing only the "Has no access" entry.
            AreItemsVisible = false;
        }
    }

    private void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
    }

    private void HandleItemPicked(IUniqueData data)
    {
        AreItemsVisible = false;

        // Every entry in this picker is a RoleWrapper, including the "Has no access" one.
        SelectedRole = (data as RoleWrapper).Descriptor;
    }

    private void LateUpdate()
    {
        if (!UIHelper.IsVisible(this))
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
    /// button did not, and the pointer is outside clickArea.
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

    private void HandleToggleList()
    {
        // Opening only shows the existing entries; it does not rebuild them.
        AreItemsVisible = !AreItemsVisible;
    }

}
