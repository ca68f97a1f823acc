/*
 * Shows a filterable list of tag toggles plus an extra "new tag" entry, and hands the names of the
 * toggled tags to a caller's callback. A caller's Refresh supplies all tags, the selected ones,
 * two add permissions and the callback. Each tag becomes a presenter in the common group, while a
 * single newTag presenter in its own group mirrors the typed text. Typing trims the input,
 * refilters every presenter and reorders the grouped list, and toggling the new-tag entry turns
 * its text into a real toggled tag. The shared resortOnNextRefresh flag records that order keys
 * changed, and the next list refresh consumes it.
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

namespace info
{
    [RequireComponent ( typeof ( iGUIElement ) )]
    public partial class GUIMarkerEditTags: MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, IConsumer, IRefreshableBy<GUIMarkerEditTags.RefreshData>, IClearable
    {
        [SerializeField] private iGUIElement container;
        [SerializeField] private iGUILabel selectedCount;
        [SerializeField] private iGUILabel noMatchesFoundLabel;

        [SerializeField] private Element clearButton;
        [SerializeField] private Element doneButton;
        [SerializeField] private ui.text.TextControl inputField;

        [SerializeField] private ui6.CustomHeightListBuilderIGUI listBuilder;
        [SerializeField] private TagToggleSelectable tagPrefab;
        [SerializeField] private DelimeterView delimeterPrefab;

        /// <summary>
        /// Group order keys are COMMON "0" and NEW_TAG "1", so the new-tag entry's group key
        /// compares after the common tags.
        /// </summary>
        private const string NEW_TAG_GROUP_ID = "NEW_TAG";
        private const string NEW_TAG_GROUP_ORDER = "1";

        private const string COMMON_GROUP_ID = "COMMON";
        private const string COMMON_GROUP_ORDER = "0";

        /// <summary>
        /// Prefixes for an item's order key inside the common group; GetItemOrder puts them in
        /// front of the tag name.
        /// </summary>
        private const string ORDER_TOGGLED_IN_GROUP = "1";
        private const string ORDER_NOT_TOGGLED_IN_GROUP = "2";

        private TagInGroupPresenter newTag;
        private List<TagInGroupPresenter> presenters = new List<TagInGroupPresenter>();

        /// <summary>
        /// Raised whenever items are added or their order keys change. RefreshOtherList passes it
        /// to RefreshOrderOrGroups and then resets it, and a full refresh also resets it.
        /// </summary>
        private bool resortOnNextRefresh;

        /// <summary>
        /// CanAddFlag is true only while both ModeAllowsAdding and HasRightsToAdd are true. A
        /// change in it reruns filtering, which shows or hides the new-tag entry.
        /// </summary>
        private EventedProperty<bool> ModeAllowsAdding;
        private EventedProperty<bool> HasRightsToAdd;
        private AllTrueProps CanAddFlag;

        private GroupsListGeneric<TagInGroupPresenter> _itemsList;

        public struct RefreshData
        {
            public List<string> allTags;
            public List<string> selected;
            public bool addButtonVisible;
            public bool addAccessGranted;
            public Action<List<string>> OnReturn;
        }

        /// <summary>
        /// Built on first access, which happens in Awake through InitHotkeys. Building it creates
        /// one-item pools for the tag and delimiter prefabs, hooks the Enter handler, and declares
        /// both groups before ordering them.
        /// </summary>
        private GroupsListGeneric<TagInGroupPresenter> itemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    ObjectPoolExtensions.CreatePool(tagPrefab, 1);
                    ObjectPoolExtensions.CreatePool(delimeterPrefab, 1);

                    _itemsList = new GroupsListGeneric<TagInGroupPresenter>(listBuilder, DelimeterBuilder);

                    _itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
                    _itemsList.SetGroup(COMMON_GROUP_ID, new Group(COMMON_GROUP_ORDER), false, false);
                    _itemsList.SetGroup(NEW_TAG_GROUP_ID, new Group(NEW_TAG_GROUP_ORDER), false, false);
                    _itemsList.ReOrder();
                }

                return _itemsList;
            }
        }

        private IDelimeterInGroup DelimeterBuilder()
        {
            return new DelimeterPresenter(delimeterPrefab);
        }

        /// <summary>
        /// The flags must exist before InitNewItem filters newTag, because FilterItem reads
        /// CanAddFlag. The new-tag presenter starts with empty text and an empty in-group order.
        /// </summary>
        private void Awake()
        {
            ModeAllowsAdding = new EventedProperty<bool>();
            HasRightsToAdd = new EventedProperty<bool>();
            CanAddFlag = new AllTrueProps (new IGetEventedProperty<bool>[] {ModeAllowsAdding, HasRightsToAdd});
            CanAddFlag.OnChanged += RefreshAddAbility;

            const string orderInNewTagGroup = "";
            var newTagInitData = new TagInGroupPresenter.InitData(orderInNewTagGroup, NEW_TAG_GROUP_ID, "", tagPrefab, false, true);

            newTag = new TagInGroupPresenter(newTagInitData);
            
            InitNewItem(newTag);

            inputField.valueChangeCallback += HandleInputChanged;
            inputField.clickCallback += HandleInputFieldClick;
            inputField.focusCallback += HandleInputFieldFocused;

            doneButton.clickCallback += HandleDoneClicked;
            clearButton.clickCallback += HandleClearClicked;

            InitHotkeys();

            // This is a static event, so OnDestroy has to unsubscribe or the event keeps
            // referencing this component.
            IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
        }

        /// <summary>
        /// While a scrolled message box is visible, the tag list's scroll container is made
        /// passive.
        /// </summary>
        private void HandleMessageBoxWithScroll(bool visible)
        {
            listBuilder.SetScrollContainerPassive(visible);
        }

        private void OnDestroy()
        {
            IGUIMsgWithScroll_VisibilityObserver.OnChangedS -= HandleMessageBoxWithScroll;
        }

        private event Action<List<string>> OnDone;

        bool IToggleConsumer.IsActive
        {
            get { return IsOpen(); }
        }

        private ConsumersQueueAll queue;
        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("Edit Tags");
            queue.Register(itemsList);
        }

        /// <summary>
        /// Input goes to the queue that holds itemsList; the null check covers input that arrives
        /// before Awake has built the queue.
        /// </summary>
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

        /// <summary>
        /// Visibility also switches whether the items list is active; IsOpen and
        /// IToggleConsumer.IsActive read the container state set here.
        /// </summary>
        public void ToggleVisible(bool enable)
        {
            itemsList.IsActive = enable;
            container.enabled = enable;
        }

        public bool IsOpen()
        {
            return container.enabled;
        }

        /// <summary>
        /// The add flags are set before the rebuild, and changing them can already trigger
        /// RefreshOtherList through CanAddFlag.OnChanged. The tags are iterated from a copy of
        /// data.allTags.
        /// </summary>
        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            OnDone = data.OnReturn;
            ModeAllowsAdding.Value = data.addButtonVisible;
            HasRightsToAdd.Value = data.addAccessGranted;
            Refresh(new List<string>(data.allTags), data.selected);
        }

        /// <summary>
        /// Dropping OnDone first means a later Done click reports nothing until the next Refresh.
        /// </summary>
        void IClearable.Clear()
        {
            OnDone = null;
            Clear();
        }

        /// <summary>
        /// Rebuilds from scratch. A tag is toggled when selectedTags holds an exact, case-sensitive
        /// match, and GetCommonInitData derives its order key: for allTags {"b","a"} with "a"
        /// selected, the keys are "2b" and "1a".
        /// </summary>
        private void Refresh(List<string> allTags, List<string> selectedTags)
        {
            Clear();

            foreach (var tag in allTags)
            {
                var tagToggled = selectedTags.Exists(s => s == tag);

                var tagPresenter = new TagInGroupPresenter(GetCommonInitData(tag, tagToggled));

                InitNewItem(tagPresenter);

                presenters.Add(tagPresenter);
            }

            SyncPresentersListsAndRefresh();

            RefreshLabelSelectedCount();

            inputField.focus();

            itemsList.SelectFirstPresenterPassive();
        }

        /// <summary>
        /// Leaves only newTag in the list. resortOnNextRefresh is raised here but reset again by
        /// SyncPresentersListsAndRefresh.
        /// </summary>
        private void Clear()
        {
            inputField.unFocus();

            SetInputSilent(string.Empty);
            resortOnNextRefresh = true;

            presenters.Clear();

            SyncPresentersListsAndRefresh();
            
            RefreshLabelSelectedCount();
        }

        private void RefreshAddAbility(bool can)
        {
            RefreshOtherList();
        }

        private void HandleInputChanged(ui.text.TextControl obj)
        {
            RefreshOtherList();
        }
        /// <summary>
        /// Reapplies the search. The trimmed text is written back through ValueSilent, newTag takes
        /// that text, and every presenter is refiltered. The list reorders if a resort is pending
        /// or any filter state flipped.
        /// </summary>
        private void RefreshOtherList()
        {
            var input = CheckInput(inputField.Value);

            SetInputSilent(input);

            RefreshNewTagText(input);

            var isChanged = FilterItems();

            itemsList.ClearAllPassiveSelected();
            itemsList.RefreshOrderOrGroups(resortOnNextRefresh, isChanged);

            resortOnNextRefresh = false;
        }

        /// <summary>
        /// FullRefresh receives every presenter, newTag included, and the pending resort flag is
        /// cleared afterwards.
        /// </summary>
        private void SyncPresentersListsAndRefresh()
        {
            itemsList.FullRefresh(GetAllPresenters(), true);
            resortOnNextRefresh = false;
        }

        /// <summary>
        /// Untoggles every tag and empties the search. The resort is forced here only when the text
        /// actually changed, because SetItemToggled already raises it for each toggle that flipped.
        /// </summary>
        private void HandleClearClicked()
        {
            presenters.ForEach(p => SetItemToggled(p, false));

            resortOnNextRefresh |= SetInputSilent(string.Empty);
            
            RefreshOtherList();

            RefreshLabelSelectedCount();
        }

        private void RefreshNewTagText(string text)
        {
            newTag.Refresh(text, true);
        }

        /// <summary>
        /// Wires the click to Presenter_OnClick and filters the item against the current text
        /// before it joins the list.
        /// </summary>
        private void InitNewItem(TagInGroupPresenter presenter)
        {
            presenter.OnClick += () => Presenter_OnClick(presenter);

            FilterItem(presenter);

            resortOnNextRefresh = true;
        }

        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<TagInGroupPresenter>> toggleItems)
        {
            ProccessToggle(toggleItems);
        }

        private void Presenter_OnClick(TagInGroupPresenter presenter)
        {
            var toggledItems = itemsList.Presenter_OnClick(presenter);

            ProccessToggle(toggledItems);
        }

        /// <summary>
        /// The new-tag entry is removed from the toggled list, so it is never stored as a toggle.
        /// When it was toggled on, its text, e.g. "Urgent", becomes a new common-group presenter
        /// that is toggled on with key "1Urgent", and the search is emptied. The remaining entries
        /// are then applied one by one, and RefreshOtherList hides newTag and reorders.
        /// </summary>
        private void ProccessToggle(List<ToggleDataStruct<TagInGroupPresenter>> toggledItems)
        {
            var needOrderSilent = false;
            var toggledNewTagFieldId = toggledItems.FindIndex(t => t.data == newTag);

            if (toggledNewTagFieldId >= 0)
            {
                var casedNewTag = toggledItems[toggledNewTagFieldId];

                toggledItems.RemoveAt( toggledNewTagFieldId );

                if (casedNewTag.IsToggled)
                {
                    needOrderSilent = true;

                    resortOnNextRefresh = true;
                    SetInputSilent(string.Empty);

                    // newTag.data still holds the text from the last RefreshNewTagText, even
                    // though the input was just emptied.
                    var tagName = newTag.data;
                    var tagToggled = true;
                    var tagPresenter = new TagInGroupPresenter(GetCommonInitData(tagName, tagToggled));

                    InitNewItem(tagPresenter);

                    presenters.Add(tagPresenter);
                    itemsList.AddRange(new List<TagInGroupPresenter>{tagPresenter});
                }
            }

            foreach (var item in toggledItems)
            {
                SetItemToggled(item.data, item.IsToggled);
            }

            if (needOrderSilent)
            {
                RefreshOtherList();
            }

            RefreshLabelSelectedCount();
        }
        private TagInGroupPresenter.InitData GetCommonInitData(string newName, bool toggle)
        {
            return new TagInGroupPresenter.InitData(newName, COMMON_GROUP_ID, tagPrefab)
            {
                orderInGroup = GetItemOrder(newName, toggle),
                toggled = toggle
            };
        }

        private bool FilterItems()
        {
            var changed = false;
            foreach (var p in GetAllPresenters())
            {
                changed |= FilterItem(p);
            }

            return changed;
        }

        /// <summary>
        /// Returns true when the item's filtered state flipped. newTag stays visible only when
        /// adding is allowed, the text is non-empty and no existing tag equals it ignoring case.
        /// Other tags stay visible when their name contains the text ignoring case, e.g. "Work" for
        /// the text "or".
        /// </summary>
        private bool FilterItem(TagInGroupPresenter presenter)
        {
            var oldFilter = presenter.isFiltered;

            var text = inputField.Value;

            if(presenter == newTag)
            {
                presenter.isFiltered = !ShouldHaveNewItemVisibleInList(text);
            }
            else
            {
                presenter.isFiltered = !aux.TypeHelper.ContainsCaseInsensitive(presenter.data, text);
            }

            return presenter.isFiltered != oldFilter;
        }

        private bool ShouldHaveNewItemVisibleInList(string text)
        {
            if (!CanAddFlag.Value)
            {
                return false;
            }

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return !presenters.Any(p => aux.TypeHelper.EqualsCaseInsensitive(p.data, text));
        }

        /// <summary>
        /// Returns whether the state changed; a change also recomputes the order key, so the tag
        /// moves between the "1" and "2" key ranges.
        /// </summary>
        private bool SetItemToggled(TagInGroupPresenter model, bool state)
        {
            var changed = false;
            if (model.IsToggled != state)
            {
                changed = true;

                model.Toggle(state);
                model.orderInGroup = GetItemOrder(model.data, model.IsToggled);
                resortOnNextRefresh = true;
            }

            return changed;
        }

        /// <summary>
        /// For "alpha" this gives "1alpha" when toggled and "2alpha" when not, so toggled keys
        /// compare lower and ties fall back to the name.
        /// </summary>
        private string GetItemOrder(string itemName, bool isToggled)
        {
            return (isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP) + itemName;
        }

        /// <summary>
        /// Null is treated as empty. Returns true only when the field's value differed and was
        /// replaced through ValueSilent.
        /// </summary>
        private bool SetInputSilent(string searchString = null)
        {
            if (searchString == null)
            {
                searchString = string.Empty;
            }

            if (searchString != inputField.Value)
            {
                inputField.ValueSilent = searchString;
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only leading spaces are removed, so "  tag " becomes "tag ".
        /// </summary>
        private string CheckInput(string text)
        {
            return text == null ? string.Empty : text.TrimStart(' ');
        }

        private void HandleInputFieldFocused(ui.text.TextControl obj)
        {
            itemsList.ClearAllPassiveSelected();
        }

        private void HandleInputFieldClick()
        {
            itemsList.ClearAllPassiveSelected();
        }

        /// <summary>
        /// Yields newTag after all real tags, so filtering and full refreshes cover it as well.
        /// </summary>
        private IEnumerable<TagInGroupPresenter> GetAllPresenters()
        {
            foreach ( var t in presenters)
            {
                yield return t;
            }

            yield return newTag;
        }

        /// <summary>
        /// Collects the names of toggled tags in presenter order; newTag is never part of the
        /// result.
        /// </summary>
        private void HandleDoneClicked()
        {
            var result = presenters.FindAll(p => p.IsToggled).ConvertAll(p2 => p2.data);

            if(OnDone != null)
            {
                OnDone(result);
            }
        }

        /// <summary>
        /// Shows the localized heading followed by the count of toggled tags in black rich text,
        /// e.g. "Selected: 3".
        /// </summary>
        private void RefreshLabelSelectedCount()
        {
            var textTitle = Daltalia.Localization.LocalizationImpl.Instance.Localize("Selected:");
            var val = aux.ListUtil.Count(presenters, p => p.IsToggled).ToString();

            selectedCount.label.text = string.Format( "{0} <color=black>{1}</color>", textTitle, val);
        }
    }
}
