/*
 * Lists users in one group as toggle rows, with current watchers pre-toggled, and hands the
 * toggled users' data to a callback when Done is clicked. The interface Refresh stores that
 * callback, rebuilds presenters from a sorted copy of the users and passes them to the lazily
 * built GroupsListGeneric. Changes to the filter text set each presenter's isFiltered and regroup
 * the list. Clicks and Enter toggle rows through the states the list returns, while Select all and
 * Clear toggle every presenter directly. Keyboard input goes through a consumer queue that holds
 * the list, and the interface Clear drops the callback and empties the rows.
 */
using input2;

using iGUI;

using System;
using System.Collections.Generic;
using System.Linq;

using ui;
using ui.common;
using ui.groups_list;

using UnityEngine;

using aux;

namespace info
{
    /// <summary>
    /// Watchers editor. Every user is listed in one group, and watchers start toggled. Done returns
    /// the data of the toggled users.
    /// </summary>
    [RequireComponent ( typeof ( iGUIElement ) )]
    public partial class GUIMarkerEditWatchers: MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, IConsumer, IRefreshableBy<GUIMarkerEditWatchers.RefreshData>, IClearable
    {
        /// <summary>
        /// Inputs for one Refresh: every user to list, the watchers to pre-toggle, and the callback
        /// that Done invokes.
        /// </summary>
        public struct RefreshData
        {
            public List<UserSelectableData> users;
            public List<UserSelectableData> watchers;
            public Action<List<UserSelectableData>> OnReturn;

            public RefreshData ( List<UserSelectableData> users, List<UserSelectableData> watchers, Action<List<UserSelectableData>> onReturn )
            {
                this.users = users;
                this.watchers = watchers;
                OnReturn = onReturn;
            }
        }

        [SerializeField] private iGUIElement container;

        [SerializeField] private ui6.CustomHeightListBuilderIGUI listBuilder;
        [SerializeField] private ToggleStrokeButtonSelectable userPrefab;
        [SerializeField] private DelimeterView delimeterPrefab;

        [SerializeField] private Element selectAllButton;
        [SerializeField] private Element clearButton;
        [SerializeField] private Element doneButton;

        [SerializeField] private SimpleFilterViewImpl objectsFilterView;

        [SerializeField] private iGUILabel noMatchesFoundLabel;

        /// <summary>
        /// Every presenter is created with this id, so all users share a single group.
        /// </summary>
        private const string GROUP_ID = "_";

        /// <summary>
        /// Same sort key scheme as the tag editor: "1" plus the caption for watchers, "2" plus the
        /// caption for the rest, so watchers appear first.
        /// </summary>
        private const string ORDER_TOGGLED_IN_GROUP   = "1";
        private const string ORDER_NOT_TOGGLED_IN_GROUP = "2";


        /// <summary>
        /// Holds the string filter request connected in Start. PassFilter on it decides each
        /// presenter's isFiltered in HandleFilterChanged.
        /// </summary>
        private FilterImpl<UserSelectableToggleablePresenter> filter           = new FilterImpl<UserSelectableToggleablePresenter>();
        private         List<UserSelectableToggleablePresenter> presenters  = new List<UserSelectableToggleablePresenter>();

        private GroupsListGeneric<UserSelectableToggleablePresenter> _itemsList;
        /// <summary>
        /// Built on first access from Start, ToggleVisible or the interface Refresh, whichever
        /// comes first. The pools for user rows and delimiters are created before the list can
        /// spawn rows, and no group is registered here.
        /// </summary>
        private GroupsListGeneric<UserSelectableToggleablePresenter> itemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    ObjectPoolExtensions.CreatePool(userPrefab, 1);
                    ObjectPoolExtensions.CreatePool(delimeterPrefab, 1);

                    _itemsList = new GroupsListGeneric<UserSelectableToggleablePresenter>(listBuilder, DelimeterBuilder);
                    _itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
                    _itemsList.ReOrder();
                }
                return _itemsList;
            }
        }

        private IDelimeterInGroup DelimeterBuilder()
        {
            return new DelimeterPresenter(delimeterPrefab);
        }

        private event Action<List<UserSelectableData>> OnDone;

        bool IToggleConsumer.IsActive
        {
            get { return IsOpen(); }
        }

        /// <summary>
        /// Subscriptions are made in Start. itemsList is built lazily here if ToggleVisible has not
        /// built it already.
        /// </summary>
        private void Start()
        {
            doneButton.clickCallback += HandleDoneClicked;
            clearButton.clickCallback += HandleClearClicked;
            selectAllButton.clickCallback += HandleSelectAllClicked;

            filter.ConnectRequest(new ui6.StringFilterRequest<UserSelectableToggleablePresenter>(objectsFilterView));
            filter.OnFilterChanged += HandleFilterChanged;

            // Clicking or focusing the filter box drops the list's passive selection.
            objectsFilterView.TextField.clickCallback += itemsList.ClearAllPassiveSelected;
            objectsFilterView.TextField.focusCallback += delegate (ui.text.TextControl v)
            {
                itemsList.ClearAllPassiveSelected ();
            };

            // Until this runs, queue is null and Consume ignores input.
            InitHotkeys();

            IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
        }

        /// <summary>
        /// While a scrolling message box is visible, the list's scroll container is made passive.
        /// The event is static, so OnDestroy must unsubscribe.
        /// </summary>
        private void HandleMessageBoxWithScroll(bool visible)
        {
            listBuilder.SetScrollContainerPassive(visible);
        }

        private void OnDestroy()
        {
            IGUIMsgWithScroll_VisibilityObserver.OnChangedS -= HandleMessageBoxWithScroll;
        }

        private ConsumersQueueAll queue;
        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("Edit Watchers");
            queue.Register(itemsList);
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            if (queue != null)
            {
                queue.Consume(inputData);
            }
        }

        void IConsumer.Fill ( Input2Log log )
        {
            queue.Fill ( log );
        }

        public bool IsOpen()
        {
            return container.enabled;
        }

        /// <summary>
        /// Turns list input on or off together with the container. IsOpen, and so
        /// IToggleConsumer.IsActive, reads only the container state.
        /// </summary>
        public void ToggleVisible(bool visible)
        {
            itemsList.IsActive = visible;
            container.enabled = visible;
        }
        
        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            OnDone = data.OnReturn;

            // The users list is copied before the in-place Sort below, so the caller's list keeps
            // its order.
            Refresh(new List<UserSelectableData>(data.users), data.watchers);
        }

        void IClearable.Clear()
        {
            OnDone = null;
            ClearList();
        }

        /// <summary>
        /// FullRefresh with the emptied list removes the existing rows from the view.
        /// </summary>
        private void ClearList()
        {
            presenters.Clear();
            itemsList.FullRefresh(presenters, true);
        }

        private void Refresh(List<UserSelectableData> users, List<UserSelectableData> watchers)
        {
            ClearList();

            // Sorts the copy in place, which fixes the order in which presenters are created and
            // added.
            users.Sort(UserSelectableData.Compare);
            foreach (var user in users)
            {
                var initData = new UserSelectableToggleablePresenter.InitData(user, GROUP_ID, userPrefab);
                // Matching is by Email, so a watcher counts as selected even when it is a
                // different object from the user entry.
                var userIsToggled = watchers.Any(x => x.Email == user.Email);
                
                // A watcher with caption "Ann" gets the key "1Ann", and a non-watcher "Bob" gets
                // "2Bob", so "1Ann" sorts ahead of "2Bob".
                initData.orderInGroup = GetItemOrder(initData.caption, userIsToggled);
                initData.toggled = userIsToggled;

                var presenter = new UserSelectableToggleablePresenter(initData);
                // Each row's click is sent through the list, which may return several rows whose
                // state changes.
                presenter.OnClick += () => HandlePresenterClicked(presenter);
                presenters.Add(presenter);
            }

            itemsList.FullRefresh(presenters, true);
            // Setting Value (not silent) may raise the filter change, which reapplies filtering to
            // the new presenters.
            objectsFilterView.TextField.Value = string.Empty;
            objectsFilterView.TextField.focus();

            // Passively selects the first row, so keyboard input can start from it.
            itemsList.SelectFirstPresenterPassive();
        }

        private string GetItemOrder(string itemName, bool isToggled)
        {
            return (isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP) + itemName;
        }


        /// <summary>
        /// The list returns the rows and their new states. Each state is applied with Toggle and
        /// orderInGroup is left unchanged, so a row keeps its place until the next Refresh.
        /// </summary>
        private void HandlePresenterClicked(UserSelectableToggleablePresenter presenter)
        {
            foreach (var item in itemsList.Presenter_OnClick(presenter))
            {
                item.data.Toggle(item.IsToggled);
            }
        }

        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<UserSelectableToggleablePresenter>> toggledItems)
        {
            foreach (var toggledItem in toggledItems)
            {
                toggledItem.data.Toggle(toggledItem.IsToggled);
            }
        }

        private void HandleFilterChanged()
        {
            // Recomputes isFiltered for every presenter from the current filter, then regroups so
            // rows that pass show and the rest hide.
            presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));

            itemsList.RefreshGroups();

            RefreshNoMatchesLabel();
        }

        private void RefreshNoMatchesLabel()
        {
            if (noMatchesFoundLabel != null)
            {
                // Shown only when there are users and every one is filtered out. An empty list
                // never shows "no matches".
                var noMatches = presenters.Count > 0 && presenters.TrueForAll(p => p.isFiltered);
                noMatchesFoundLabel.enabled = noMatches;
                noMatchesFoundLabel.label.text = UserText.NoMatchesFound;
            }
        }
        /// <summary>
        /// Toggles the rows directly, without resorting. Rows keep their positions until the next
        /// Refresh.
        /// </summary>
        private void HandleClearClicked()
        {
            foreach (var p in presenters)
            {
                p.Toggle(false);
            }
        }

        /// <summary>
        /// Turns on every presenter, filtered ones included, without resorting.
        /// </summary>
        private void HandleSelectAllClicked()
        {
            foreach (var p in presenters)
            {
                p.Toggle(true);
            }
        }

        private void HandleDoneClicked()
        {
            // Collects the data of toggled presenters in presenter order, filtered ones included.
            // With no callback set, for example after Clear, the result is dropped.
            var result = presenters.FindAll(p => p.IsToggled).ConvertAll(p2 => p2.data);

            if(OnDone != null)
            {
                OnDone(result);
            }
        }
    }
}
