/*
 * Builds the sharing screen's member list. FilteredScrollSharing.Refresh releases the old row
 * models, then adds an owner model followed by member models sorted by display name. It wires each
 * member model's events to its own public events and then re-applies the search filter. Each
 * SharingUserModel fills a reusable SharingUserView, clearing and re-subscribing the view's events
 * every time it refreshes so that a recycled row only reports for its current member.
 * SearchRequest matches rows by display name or e-mail, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using project.settings;
using UnityEngine;
using UnityEngine.UI;
using TeamUser = ralveto.Project.TeamUser;

namespace ui5
{
    /// <summary>
    /// One member row of the sharing list: name, e-mail, the level chooser (only for members whose level
    /// may be changed), the remove button and the info button. The owner's row shows "Owner" and has
    /// no buttons.
    /// </summary>
    public sealed class SharingUserView : MonoBehaviour, IView5
    {
        [SerializeField] private RectTransform rect = null;
        [SerializeField] private Text nameElement = null;
        [SerializeField] private Text emailElement = null;
        [SerializeField] private Text rightsElement = null;
        [SerializeField] private Dropdown rightsSelector = null;
        [SerializeField] private Button deleteButton = null;
        [SerializeField] private Button infoButton = null;

        public event Action OnDelete;
        public event Action OnInfo;
        public event Action<int> OnRightsSelected;

        public bool reparentOnRecycle { get { return true; } }

        private void Awake()
        {
            if (deleteButton != null) deleteButton.onClick.AddListener(() => { if (OnDelete != null) OnDelete(); });
            if (infoButton != null) infoButton.onClick.AddListener(() => { if (OnInfo != null) OnInfo(); });
            if (rightsSelector != null) rightsSelector.onValueChanged.AddListener(i => { if (OnRightsSelected != null) OnRightsSelected(i); });
        }

        /// <summary>
        /// Called by the model before it rebinds. Without it, a recycled row would still raise
        /// events for the member it showed before.
        /// </summary>
        public void ResetEvents()
        {
            OnDelete = null;
            OnInfo = null;
            OnRightsSelected = null;
        }

        /// <summary>
        /// y counts downward from the top, so the row is placed at -y.
        /// </summary>
        public void Repaint(float y)
        {
            var r = rect != null ? rect : transform as RectTransform;
            if (r != null)
                r.anchoredPosition = new Vector2(0, -y);
        }

        /// <summary>
        /// The plain rights label shows for the owner or a read-only member. The chooser and delete
        /// button show only for a non-owner who can edit, and the info button shows for every
        /// non-owner.
        /// </summary>
        public void Refresh(string name, string email, string rights, List<string> levels, int selected, bool owner, bool canEdit)
        {
            if (nameElement != null) nameElement.text = name;
            if (emailElement != null) emailElement.text = email;
            if (rightsElement != null)
            {
                rightsElement.text = owner ? aux.UserText.GetLocalizedString("Owner") : rights;
                rightsElement.enabled = owner || !canEdit;
            }
            if (rightsSelector != null)
            {
                rightsSelector.gameObject.SetActive(!owner && canEdit);
                // The options are rebuilt on every refresh because the view may have shown another
                // member with another list.
                rightsSelector.ClearOptions();
                rightsSelector.AddOptions(levels);
                // A missing level (-1) displays as the first option. The without-notify call keeps
                // this from raising OnRightsSelected.
                rightsSelector.SetValueWithoutNotify(Math.Max(0, selected));
            }
            if (deleteButton != null) deleteButton.gameObject.SetActive(!owner && canEdit);
            if (infoButton != null) infoButton.gameObject.SetActive(!owner);
        }
    }

    /// <summary>A row of the sharing list: the owner, or a member with its level.</summary>
    public sealed class SharingUserModel : ViewModelBase<SharingUserView>
    {
        public readonly TeamUser user;
        public readonly TeamUserWrapper wrapper;
        /// <summary>
        /// The owner model has no wrapper and an empty level list, so its row never counts as
        /// editable.
        /// </summary>
        public readonly bool isOwner;
        private readonly List<IRightLevelDescriptor> levels;

        public event Action<SharingUserModel> Delete;
        public event Action<SharingUserModel> Info;
        public event Action<SharingUserModel, IRightLevelDescriptor> RightsSelected;

        public SharingUserModel(TeamUser owner)
        {
            user = owner;
            isOwner = true;
            levels = new List<IRightLevelDescriptor>();
        }

        public SharingUserModel(TeamUserWrapper wrapper, List<IRightLevelDescriptor> levels)
        {
            this.wrapper = wrapper;
            user = wrapper.user;
            this.levels = levels ?? new List<IRightLevelDescriptor>();
        }

        /// <summary>
        /// Falls back to the e-mail when the full name is empty. The sort order and the search both
        /// use this value.
        /// </summary>
        public string DisplayName { get { return user == null ? string.Empty : (string.IsNullOrEmpty(user.FullName) ? user.EMail : user.FullName); } }

        protected override void RefreshView()
        {
            if (View == null)
                return;
            View.ResetEvents();
            var rights = wrapper != null && wrapper.rights != null ? wrapper.rights : null;
            // -1 when the member has no rights or its level Id is not in the assignable list.
            int selected = rights == null ? -1 : levels.FindIndex(l => l.Id == rights.Id);
            View.Refresh(DisplayName, user != null ? user.EMail : string.Empty, rights != null ? rights.Name : string.Empty,
                levels.Select(l => l.Name).ToList(), selected, isOwner, wrapper != null && wrapper.canEditRights);
            View.OnDelete += () => { if (Delete != null) Delete(this); };
            View.OnInfo += () => { if (Info != null) Info(this); };
            View.OnRightsSelected += i =>
            {
                // Picking the level the member already holds does nothing. For example, holding
                // the Id of levels[2] and choosing index 2 raises nothing, while choosing 1 raises
                // RightsSelected with levels[1]. rights is the value captured at this refresh.
                if (i >= 0 && i < levels.Count && (rights == null || levels[i].Id != rights.Id) && RightsSelected != null)
                    RightsSelected(this, levels[i]);
            };
        }
    }

    public sealed class SharingUserListBuilder : ReusableItemController5<SharingUserModel, SharingUserView>
    {
    }

    /// <summary>
    /// The team of the sharing screen: the owner first, then the members by name; the search field
    /// filters by name or e-mail. A row's buttons raise OnUserDelete, OnUserInfoClick and (a level
    /// chosen) OnUserRightsChange.
    /// </summary>
    public sealed class FilteredScrollSharing : FilteredScroll<SharingUserListBuilder, SharingUserModel, SharingUserView>
    {
        public event Action<TeamUser> OnUserDelete;
        public event Action<TeamUser, IRightLevelDescriptor> OnUserRightsChange;
        public event Action<TeamUserWrapper> OnUserInfoClick;

        private SearchRequest searchRequest;

        public override void Init()
        {
            base.Init();
            if (searchRequest == null)
            {
                searchRequest = new SearchRequest(filterInput);
                ConnectRequest(searchRequest);
            }
        }

        public void Refresh(TeamUser owner, List<TeamUserWrapper> users)
        {
            // Old models are released before the list is cleared so their views are given back.
            foreach (var item in items)
                item.Release();
            items.Clear();
            var manager = ProjectTeamManager.LicenseManagerInstance;
            // One level list is shared by every member model. It is empty when the manager or its
            // rights are missing.
            var levels = manager != null && manager.AssignableRights != null ? manager.AssignableRights : new List<IRightLevelDescriptor>();

            if (owner != null)
                items.Add(new SharingUserModel(owner));
            // Null entries are skipped, and so is any member whose e-mail equals the owner's
            // ignoring case, so the owner appears once. Sorting only the members keeps the owner
            // first.
            var members = (users ?? new List<TeamUserWrapper>())
                .Where(u => u != null && u.user != null && (owner == null || !string.Equals(u.user.EMail, owner.EMail, StringComparison.OrdinalIgnoreCase)))
                .Select(u => new SharingUserModel(u, levels))
                .OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase);
            foreach (var model in members)
            {
                // Each handler passes on the row's user or wrapper, not the model.
                model.Delete += m => { if (OnUserDelete != null) OnUserDelete(m.user); };
                model.Info += m => { if (OnUserInfoClick != null) OnUserInfoClick(m.wrapper); };
                model.RightsSelected += (m, level) => { if (OnUserRightsChange != null) OnUserRightsChange(m.user, level); };
                items.Add(model);
            }
            // Without Init, searchRequest stays null and only ApplyFilter runs.
            if (searchRequest != null)
                searchRequest.RefreshValue();
            ApplyFilter();
        }

        /// <summary>Closes the open level chooser before the screen goes.</summary>
        public void WillDisappear()
        {
            // Without an argument, GetComponentsInChildren skips inactive objects, so only
            // choosers on active rows are hidden.
            foreach (var dropdown in GetComponentsInChildren<Dropdown>())
                dropdown.Hide();
        }

        private sealed class SearchRequest : SearchRequest5<SharingUserModel>
        {
            public SearchRequest(SimpleFilterViewImpl5 view) : base(view, 0, true) { }

            public override bool MatchFilter(SharingUserModel item)
            {
                // With no active search every row passes.
                if (!IsActive)
                    return true;
                // Both sides are lowercased, so "ann" matches the name "Anna" or an e-mail
                // containing "ANN".
                string text = StringRequest.ToLower();
                return item.DisplayName.ToLower().Contains(text) || (item.user != null && item.user.EMail != null && item.user.EMail.ToLower().Contains(text));
            }
        }
    }
}
