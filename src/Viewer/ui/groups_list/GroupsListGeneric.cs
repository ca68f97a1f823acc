/*
 * Keeps presenter rows and delimiter rows in one list that the list builder draws, and handles
 * keyboard selection over that list. Each added presenter is wrapped with its group's order key.
 * ReOrder sorts the list and then rebuilds the delimiter rows that sit between neighbouring
 * visible presenters of different groups, reusing unused delimiters before it builds new ones.
 * Selection has two layers. The passive highlight is set here by arrows, Shift, Ctrl-A and the
 * Select methods. Toggle states are never set here: they are returned from Presenter_OnClick or
 * passed out through OnItemsSelectedByEnter. lastActive anchors arrow movement and Shift ranges.
 */
using System;
using System.Collections;


using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using input2;
using ui6;

namespace ui.groups_list
{
    /// <summary>
    /// Delimiter rows and item rows live together in one wrappers list. It is sorted by groupOrder,
    /// a group's delimiter before its items, then by orderInGroup.
    /// </summary>
    public class GroupsListGeneric<PRESENTER> : IToggleConsumer where PRESENTER : class, IToggleablePresenterInGroup
    {
        /// <summary>
        /// Passed to the list builder in the constructor; it holds presenter and delimiter wrappers
        /// in display order.
        /// </summary>
        List<PresenterWrapper<PRESENTER>> wrappers = new List<PresenterWrapper<PRESENTER>>();
        /// <summary>
        /// Maps a presenter's groupId to its Group; ids missing from it fall back to
        /// GetDefaultGroup.
        /// </summary>
        Dictionary<string, Group> id2group = new Dictionary<string, Group>();

        IListBuilder listBuilder;
        UpDownArrowsConsumer arrowsConsumer;

        IComparer<string> groupsComparer;
        IComparer<string> orderInGroupComparer;

        /// <summary>
        /// The row that arrow keys move from and that a Shift range is measured from.
        /// </summary>
        PresenterWrapper<PRESENTER> lastActive;

        private PresenterWrapper<PRESENTER> _shiftBaseElement;

        /// <summary>
        /// Reads as null once the anchor row is filtered out, so the next Shift move picks a fresh
        /// anchor.
        /// </summary>
        PresenterWrapper<PRESENTER> shiftBaseElement
        {
            get
            {
                if (_shiftBaseElement != null && _shiftBaseElement.isFiltered)
                { 
                    return null;
                }
                return _shiftBaseElement;
            }
            set => _shiftBaseElement = value;
        }

        /// <summary>
        /// Gates Shift ranges and Ctrl-A; when false, clicks and arrows highlight single rows only.
        /// </summary>
        bool multiToggleEnabled = true;

        bool moveSelectorOnEnter;
        bool _isActive;
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                _isActive = value;
                listBuilder.IsActive = value;
            }
        }

        /// <summary>
        /// Raised by Enter with one entry per highlighted visible presenter, all carrying the same
        /// requested toggle state.
        /// </summary>
        public event Action<List<ToggleDataStruct<PRESENTER>>> OnItemsSelectedByEnter;
        Func<IDelimeterInGroup> delimeterBuilder;
        List<TriggerData> triggers;

        /// <summary>
        /// Null comparers fall back to Comparer&lt;string&gt;.Default, for group order and for
        /// order within a group alike.
        /// </summary>
        public GroupsListGeneric(IListBuilder listBuilder, Func<IDelimeterInGroup> delimeterBuilder, IComparer<string> groupsComparer = null, IComparer<string> orderInGroupComparer = null, bool moveSelectorOnEnter = false)
        {
            this.listBuilder = listBuilder;
            this.delimeterBuilder = delimeterBuilder;
            this.groupsComparer = groupsComparer ?? Comparer<string>.Default;
            this.orderInGroupComparer = orderInGroupComparer ?? Comparer<string>.Default;
            this.moveSelectorOnEnter = moveSelectorOnEnter;


            // Linked before the first refresh, because RefreshOrderOrGroups ends with
            // listBuilder.SetDirty.
            listBuilder.LinkList(new ElementsHolderCustom<PresenterWrapper<PRESENTER>>(wrappers));

            InitHotkeys();
            RefreshOrderOrGroups(true, true);
        }

        public void FocusOnElem(PRESENTER elem, float time, bool forceFocusOnTop, bool tryExecuteThisFrame, bool centerOnElement)
        {
            var wrapper = FindWrapper(elem);
            if (wrapper != null)
            {
                listBuilder.FocusOnElem(wrapper, time, forceFocusOnTop, tryExecuteThisFrame, centerOnElement);
            }
        }

        /// <summary>
        /// Only a real change of the flag clears the passive highlight; passing the current value
        /// keeps it.
        /// </summary>
        public void ToggleMultiOpertaions(bool enabled)
        {
            if (multiToggleEnabled != enabled)
            {
                multiToggleEnabled = enabled;
                ClearAllPassiveSelected();
            }
        }

        #region groups

        /// <summary>
        /// Replaces any group stored under the same id. A wrapper stores groupOrder only when it is
        /// created, so presenters already in the list keep their old sort key. Delimiter captions
        /// are looked up again on every delimiter refresh.
        /// </summary>
        public void SetGroup(string groupid, Group group, bool refreshOrder = true, bool refreshDelimeters = true)
        {
            id2group[groupid] = group;
            RefreshOrderOrGroups(refreshOrder, refreshDelimeters);
        }

        public void RemoveGroup(string groupid, bool refreshOrder, bool refreshDelimeters)
        {
            id2group.Remove(groupid);
            RefreshOrderOrGroups(refreshOrder, refreshDelimeters);
        }

        public void RemoveAllGroups(bool refreshOrder, bool refreshDelimeters)
        {
            id2group.Clear();
            RefreshOrderOrGroups(refreshOrder, refreshDelimeters);
        }
        #endregion

        #region presenters

        /// <summary>
        /// The RemoveAll predicate runs RemoveItemData on every wrapper, delimiters included, so
        /// all old views are released before the new presenters are added. With instantRefresh
        /// false, the new rows stay unsorted and have no delimiters until ReOrder.
        /// </summary>
        public void FullRefresh(IEnumerable<PRESENTER> presentersData, bool instantRefresh = true)
        {
            wrappers.RemoveAll(w =>
            {
                RemoveItemData(w.commonPart);
                return true;
            });
            AddRange(presentersData);
            if (instantRefresh)
                ReOrder();
        }

        /// <summary>
        /// Highlights the topmost unfiltered presenter; on an empty or fully filtered list nothing
        /// is highlighted and lastActive becomes null.
        /// </summary>
        public void SelectFirstPresenterPassive()
        {
            ClearAllPassiveSelected();
            int? nextIndex;
            var first = FindConsecutiveVisibleElement(0, true, out nextIndex);
            if(first != null)
            {
                first.SelectIfPresenter(true);
            }
            SetPresenterAsLastActive(first);
        }

        /// <summary>
        /// If the presenter is not in the list, the highlight stays cleared and lastActive is left
        /// unchanged.
        /// </summary>
        public void SelectSpecificPresenterPassive(PRESENTER presenter)
        {
            ClearAllPassiveSelected();
            foreach (PresenterWrapper<PRESENTER> pres in wrappers)
            {
                if(pres.presenter == presenter)
                {
                    presenter.Select(true);
                    SetPresenterAsLastActive(pres);
                    break;
                }
            }
        }

        public void AddRange(IEnumerable<PRESENTER> presentersData, bool instantRefresh = true)
        {
            // The one-argument call resolves to the private overload, which C# prefers because it
            // needs no default argument, so this does not recurse.
            AddRange(presentersData);
            if (instantRefresh)
                ReOrder();
        }

        /// <summary>
        /// Matches wrappers by their commonPart reference, so delimiter items can be removed as
        /// well; items not in the list are ignored.
        /// </summary>
        public void Remove(IEnumerable<ICommonPresenterInGroup> presentersData, bool instantRefresh = true)
        {
            var removedSet = new HashSet<ICommonPresenterInGroup>(presentersData);
            wrappers.RemoveAll(w =>
            {
                if (removedSet.Contains(w.commonPart))
                {
                    RemoveItemData(w.commonPart);
                    return true;
                }
                return false;
            });

            if (instantRefresh)
                ReOrder();
        }

        public void ReOrder()
        {
            RefreshOrderOrGroups(true, true);
        }

        public void RefreshGroups()
        {
            RefreshOrderOrGroups(false, true);
        }

        /// <summary>
        /// A sort is always followed by a delimiter rebuild, because delimiter positions depend on
        /// the order; SetDirty runs in every case, even when both flags are false.
        /// </summary>
        public void RefreshOrderOrGroups(bool order, bool delimeters)
        {
            if (order)
                Sort();
            if ((delimeters || order))
                RefreshDelimetersVisibility();
            listBuilder.SetDirty();
        }

        /// <summary>
        /// Returns toggle requests instead of applying them. With Shift and multi toggle on,
        /// UIHelper.ShiftToggle chooses the range between lastActive and the clicked presenter, and
        /// it also chooses the state for the whole range. Otherwise a single entry flips the
        /// clicked presenter's state. An unknown presenter gives an empty list and leaves
        /// lastActive unchanged. The passive highlight is cleared in every case.
        /// </summary>
        public List<ToggleDataStruct<PRESENTER>> Presenter_OnClick(PRESENTER presenter)
        {
            ClearAllPassiveSelected();

            var selecteds = new List<ToggleDataStruct<PRESENTER>>();

            var wrapper = FindWrapper(presenter);
            if (wrapper != null)
            {
                if (multiToggleEnabled && InputHelper.IsAnyShiftPressed)
                {
                    // Delimiter rows and filtered presenters are left out, so the range covers
                    // only the presenters the user can see.
                    UIHelper.ShiftToggle(wrappers.Select(w => w.presenter).Where(r => r != null && !r.isFiltered).ToList(), LastActiveAsPresenter(), presenter, out List<PRESENTER> toggleds, out bool toggle);

                    foreach (PRESENTER r in toggleds)
                        selecteds.Add(new ToggleDataStruct<PRESENTER>(r, toggle));
                }
                else
                {
                    selecteds = new List<ToggleDataStruct<PRESENTER>>() { new ToggleDataStruct<PRESENTER>(presenter, !presenter.IsToggled) };
                }

                SetPresenterAsLastActive(wrapper);
            }

            return selecteds;
        }

        PRESENTER LastActiveAsPresenter()
        {
            return lastActive == null ? null : lastActive.presenter;
        }
        #endregion
        /// <summary>
        /// Linear search by reference; returns null for a null or absent presenter.
        /// </summary>
        PresenterWrapper<PRESENTER> FindWrapper(PRESENTER presenter)
        {
            if (presenter == null)
                return null;

            int found = wrappers.FindIndex(w => w.presenter == presenter);
            return found >= 0 ? wrappers[found] : null;
        }

        void SetPresenterAsLastActive(PresenterWrapper<PRESENTER> presenter)
        {
            lastActive = presenter;
        }

        #region private

        /// <summary>
        /// Each presenter's group is looked up here, once, and its order is frozen into the
        /// wrapper; no sorting happens here.
        /// </summary>
        private void AddRange(IEnumerable<PRESENTER> dataList)
        {
            foreach (PRESENTER tagData in dataList)
            {
                wrappers.Add(CreateWrapper(tagData, GetItemGroup(tagData)));
            }
        }

        bool IToggleConsumer.IsActive => IsActive;

        /// <summary>
        /// Arrow keys are handled first, then the Enter and Ctrl-A triggers.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            arrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }


        void IConsumer.Fill(Input2Log log)
        {
            log.Add("GroupsList");
            arrowsConsumer.Fill(log);
            TriggerData.Fill(log, triggers, true);
        }

        #region hotkeys
        void InitHotkeys()
        {
            arrowsConsumer = new UpDownArrowsConsumer();
            arrowsConsumer.HandleArrow += HandleVerticalArrow;


            // The Ctrl-A trigger also has a condition, so it fires only while multiToggleEnabled
            // is true.
            triggers = new List<TriggerData>()
            {
                new TriggerData("Enter", HandleEnter, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                new TriggerData("Ctrl-A", PassiveSelectAll, ()=>multiToggleEnabled, new HotKeyConfig(KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl)),
            };
        }

        /// <summary>
        /// Moves the highlight to the next visible presenter in the arrow's direction. When GetNext
        /// finds nothing, for example because lastActive is null or no longer listed, the highlight
        /// jumps to the first visible presenter (down) or the last one (up).
        /// </summary>
        void HandleVerticalArrow(bool down, IReusableData inputData)
        {
            int? nextIndex = null;
            var next = GetNext(down, out nextIndex);
            if (next == null)
            {
                //move first/last
                if (down)
                    next = FindConsecutiveVisibleElement(0, true, out nextIndex);
                else
                    next = FindConsecutiveVisibleElement(wrappers.Count - 1, false, out nextIndex);
            }
            if (next != null)
            {
                ClearAllPassiveSelected();
                listBuilder.FocusOnElem(next);
                // With Shift, every row from the anchor to the new row, inclusive, is highlighted.
                // For example, an anchor at index 5 and a move up to index 2 highlight rows 2 to
                // 5. SelectIfPresenter skips any delimiter rows in that range.
                if (multiToggleEnabled && inputData.AnyShiftPressed())
                {
                    // lastActive still points at the previous row here, because it is updated only
                    // at the end of this method, so the range starts from where the cursor was.
                    if (shiftBaseElement == null)
                        shiftBaseElement = lastActive;
                    if (shiftBaseElement == null)
                        shiftBaseElement = next;

                    if (shiftBaseElement != null)
                    {
                        int fromIndex = wrappers.FindIndex(p => p == shiftBaseElement);
                        int toIndex = wrappers.FindIndex(p => p == next);
                        if (fromIndex >= 0 && toIndex >= 0)
                        {
                            int min = UnityEngine.Mathf.Min(fromIndex, toIndex), max = UnityEngine.Mathf.Max(fromIndex, toIndex);
                            for (int i = min; i <= max; ++i)
                            {
                                wrappers[i].SelectIfPresenter(true);
                            }
                        }
                    }
                }
                else
                {
                    // A plain arrow drops the anchor, so the next Shift move starts a new range
                    // from the current row.
                    shiftBaseElement = null;
                    next.SelectIfPresenter(true);
                }
                SetPresenterAsLastActive(next);
            }
        }

        /// <summary>
        /// A row counts as visible only if it holds an unfiltered presenter, so delimiter rows are
        /// never returned. nextIndex gives the returned row's index, or null.
        /// </summary>
        PresenterWrapper<PRESENTER> FindConsecutiveVisibleElement(int index, bool down, out int? nextIndex)
        {
            nextIndex = null;
            if (wrappers.Count == 0)
            {
                return null;
            }
            int i = aux.ListUtil.FindConsecutiveItemIndex(wrappers, index, down, w => w.presenter != null && !w.presenter.isFiltered);
            if (i >= 0)
            {
                nextIndex = i;
                return wrappers[i];
            }
            else
            {
                nextIndex = null;
                return null;
            }
        }

        /// <summary>
        /// The targets are highlighted presenters that are unfiltered. If every target is already
        /// toggled, all are requested off; otherwise all are requested on. For example, three
        /// targets with two toggled give three requests to turn on. The highlight is moved or
        /// cleared before the event is raised.
        /// </summary>
        void HandleEnter()
        {
            var targets = wrappers.Select(w => w.presenter).Where(r => r != null && !r.isFiltered && r.IsSelected).ToList();
            if (targets.Any())
            {
                bool toToggle = true;
                if (targets.TrueForAll(p => p.IsToggled))
                    toToggle = false;

                var selecteds = new List<ToggleDataStruct<PRESENTER>>();
                foreach (PRESENTER p in targets)
                {
                    selecteds.Add(new ToggleDataStruct<PRESENTER>(p, toToggle));
                }

                if (moveSelectorOnEnter)
                {
                    // PassiveSelectNext moves from lastActive, so a multi-row highlight collapses
                    // to the single next row.
                    PassiveSelectNext();
                }
                else
                {
                    ClearAllPassiveSelected();
                }
                if (selecteds.Any() && OnItemsSelectedByEnter != null)
                {
                    OnItemsSelectedByEnter(selecteds);
                }
            }
        }

        /// <summary>
        /// Highlights every presenter row, filtered ones included, and leaves lastActive and the
        /// Shift anchor untouched.
        /// </summary>
        void PassiveSelectAll()
        {
            if (multiToggleEnabled)
                foreach (PresenterWrapper<PRESENTER> p in wrappers)
                {
                    p.SelectIfPresenter(true);
                }
        }

        public void ClearAllPassiveSelected()
        {
            foreach (PresenterWrapper<PRESENTER> p in wrappers)
            {
                p.SelectIfPresenter(false);
            }
        }

        /// <summary>
        /// Returns null when lastActive is null or no longer in the list. When no visible row
        /// follows in the given direction, it searches from the active row in the other direction
        /// instead.
        /// </summary>
        PresenterWrapper<PRESENTER> GetNext(bool down, out int? nextIndex)
        {
            int prevActive = wrappers.FindIndex(w => w == lastActive);
            PresenterWrapper<PRESENTER> next = null;
            nextIndex = null;
            if (prevActive >= 0)
            {
                var nextIndexCandidat = aux.ListUtil.GetConsecutiveIndex(wrappers, prevActive, down);
                if (nextIndexCandidat.HasValue)
                {
                    next = FindConsecutiveVisibleElement(nextIndexCandidat.Value, down, out nextIndex);
                }
                if (next == null)
                {
                    next = FindConsecutiveVisibleElement(prevActive, !down, out nextIndex);
                }
            }
            return next;
        }

        /// <summary>
        /// Unlike the arrow handler, this does nothing when GetNext returns null.
        /// </summary>
        public void PassiveSelectNext()
        {
            int? nextIndex = null;
            var next = GetNext(true, out nextIndex);
            if (next != null)
            {
                ClearAllPassiveSelected();
                listBuilder.FocusOnElem(next);
                next.SelectIfPresenter(true);
                SetPresenterAsLastActive(next);
            }
        }
        #endregion

        #region orders


        /// <summary>
        /// With the default comparer, the empty order sorts ahead of any non-empty group order.
        /// </summary>
        Group GetDefaultGroup()
        {
            return new Group("", null);
        }

        /// <summary>
        /// An unregistered groupId gets an empty order and no caption, so its sort key is empty.
        /// </summary>
        Group GetItemGroup(PRESENTER presenter)
        {
            Group result;
            if (id2group.TryGetValue(presenter.groupId, out result))
            {
                return result;
            }
            return GetDefaultGroup();
        }

        #region wrappers

        /// <summary>
        /// The delimiter takes its group's order, so Sort keeps it with that group's rows.
        /// </summary>
        PresenterWrapper<PRESENTER> CreateWrapper(DelimeterData delimeterData, Group group)
        {
            var result = new PresenterWrapper<PRESENTER>(delimeterData);
            result.groupOrder = group.order;
            listBuilder.SetDirty();
            return result;
        }

        PresenterWrapper<PRESENTER> CreateWrapper(PRESENTER presenter, Group group)
        {
            var result = new PresenterWrapper<PRESENTER>(presenter);
            result.groupOrder = group.order;
            listBuilder.SetDirty();
            return result;
        }

        /// <summary>
        /// Predicate for RemoveAll: it releases and drops delimiters that the current refresh did
        /// not claim, and it keeps every presenter row.
        /// </summary>
        bool RemoveUnusedDelimeters(PresenterWrapper<PRESENTER> wrapper)
        {
            if (wrapper.delimeterData != null)
            {
                if (!wrapper.delimeterData.used)
                {
                    RemoveItemData(wrapper.commonPart);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called for every row that leaves the list, so its view is released and the builder
        /// redraws.
        /// </summary>
        void RemoveItemData(ICommonPresenterInGroup presenter)
        {
            if (presenter == lastActive)
                SetPresenterAsLastActive(null);
            if (presenter == shiftBaseElement)
            {
                shiftBaseElement = null;
            }
            presenter.Release();
            listBuilder.SetDirty();
        }
        #endregion

        #region delimeters

        void LogErrorInUnityEditor(string str)
        {
        }

        /// <summary>
        /// удаляет старые и создаёт новые дэлиметры
        /// </summary>
        void RefreshDelimetersVisibility()
        {
            // Every delimiter starts the pass as unused; GetDelimeterAndUseAt marks the ones it
            // places, and the rest are released at the end.
            wrappers.ForEach(d => { if (d.delimeterData != null) d.delimeterData.used = false; });

            PRESENTER lastPreset = null;
            // Walks from the bottom, keeping the nearest visible presenter below the current row
            // in lastPreset. When the current visible presenter's group differs from it, a
            // delimiter for lastPreset's group goes at i+1, right above that group. For example,
            // visible A1, A2, B1 at indices 0 to 2 give A1, A2, delimiter, B1. Inserting at i+1
            // leaves the indices below i, which are still to be visited, where they were.
            for (int i = wrappers.Count - 1; i >= 0; --i)
            {
                var wrapper = wrappers[i];
                if (wrapper.presenter != null)
                {

                    if (!wrapper.presenter.isFiltered)
                    {
                        if (lastPreset != null && !lastPreset.isFiltered && !IsSameGroup(wrapper.presenter, lastPreset))
                        {
                            var lastGroup = GetItemGroup(lastPreset);
                            GetDelimeterAndUseAt(i + 1, lastGroup);
                        }
                        lastPreset = wrapper.presenter;
                    }
                }
            }
            // After the walk, lastPreset is the topmost visible presenter. A delimiter above it is
            // placed only when its group has a caption, while delimiters between groups are placed
            // even without one.
            if (lastPreset != null && !lastPreset.isFiltered)
            {
                var beginGroup = GetItemGroup(lastPreset);
                if (beginGroup.visibleCaption != null)
                {
                    GetDelimeterAndUseAt(0, beginGroup);
                }
            }

            //remove unused delimeters
            wrappers.RemoveAll(RemoveUnusedDelimeters);
        }

        /// <summary>
        /// Reuse comes first: an unused delimiter already at i, else the last unused delimiter
        /// anywhere in the list, else a new one built and inserted at i. The chosen delimiter gets
        /// the group's caption, is marked used, and is moved to i if it sits elsewhere.
        /// </summary>
        void GetDelimeterAndUseAt(int i, Group group)
        {
            DelimeterData delimeterD = null;

            // i is always a valid index here, because callers pass 0 for a non-empty list or i+1
            // where a later row exists.
            var nextTo = wrappers[i];
            if (nextTo.delimeterData != null && !nextTo.delimeterData.used)
            {
                delimeterD = nextTo.delimeterData;
            }

            if (delimeterD == null)
            {
                var sameGrougp = wrappers.FindLast(p => p.delimeterData != null && !p.delimeterData.used);
                if (sameGrougp != null)
                {
                    delimeterD = sameGrougp.delimeterData;
                }
            }

            if (delimeterD == null)
            {
                var item = ConstuctDelimeter();
                if (item != null)
                {
                    delimeterD = new DelimeterData(item, false);
                    wrappers.Insert(i, CreateWrapper(delimeterD, group));
                }
            }

            if (delimeterD != null)
            {
                delimeterD.item.Refresh(group.visibleCaption);

                delimeterD.used = true;
                var index = wrappers.FindIndex(w => w.delimeterData == delimeterD);
                if (index >= 0)
                {
                    //reorder
                    if (index != i)
                    {
                        var comon = wrappers[index];
                        wrappers.RemoveAt(index);
                        // Removing from a lower index shifts the target down by one. For example,
                        // with the delimiter at index 1 and i = 4, the row that was at 4 is now at
                        // 3, so the delimiter is inserted at 3, just before it.
                        wrappers.Insert(index < i ? i - 1 : i, comon);
                    }
                }
                else
                {
                    LogErrorInUnityEditor("delimeter in delimeters list but not in presenters");
                }
            }
        }

        /// <summary>
        /// Returns null when no builder was given; in that case no delimiter is placed.
        /// </summary>
        IDelimeterInGroup ConstuctDelimeter()
        {
            if (delimeterBuilder != null)
                return delimeterBuilder();
            LogErrorInUnityEditor("delimeter builder required");
            return null;
        }

        #endregion

        /// <summary>
        /// Compares groupId rather than group order, so two ids with the same order still get a
        /// delimiter between them.
        /// </summary>
        bool IsSameGroup(PRESENTER a, PRESENTER b)
        {
            return a.groupId == b.groupId;
        }

        void Sort()
        {
            wrappers.Sort(WrappersComparer);
            listBuilder.SetDirty();
        }

        /// <summary>
        /// Within one group and one row kind, a null orderInGroup sorts before any non-null one.
        /// For example, "b", null, "a" sort as null, "a", "b".
        /// </summary>
        int WrappersComparer(PresenterWrapper<PRESENTER> x, PresenterWrapper<PRESENTER> y)
        {
            var groupCompare = groupsComparer.Compare(x.groupOrder, y.groupOrder);
            if (groupCompare != 0)
                return groupCompare;
            if ((x.delimeterData != null) != (y.delimeterData != null))
                return x.delimeterData != null ? -1 : 1;
            var xOrderInGroup = x.commonPart.orderInGroup;
            var yOrderInGroup = y.commonPart.orderInGroup;
            if (xOrderInGroup != null && yOrderInGroup != null)
            {
                return orderInGroupComparer.Compare(xOrderInGroup, yOrderInGroup);
            }
            else if (xOrderInGroup == null && yOrderInGroup == null)
            {
                return 0;
            }
            else if (xOrderInGroup == null)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// used is a per-refresh mark that tells RefreshDelimetersVisibility which delimiters to keep.
    /// </summary>
    class DelimeterData
    {
        public IDelimeterInGroup item;
        public bool used;

        public DelimeterData(IDelimeterInGroup item, bool used)
        {
            this.item = item;
            this.used = used;
        }
    }

    /// <summary>
    /// Wraps either a presenter or a delimiter. commonPart points at whichever one is set, and
    /// drawing, filtering and release are all forwarded to it.
    /// </summary>
    class PresenterWrapper<PRESENTER> : IDrawableCustomHeight where PRESENTER : class, IDrawableCustomHeight, ICommonPresenterInGroup, ISelectable
    {
        public string groupOrder;
        public PRESENTER presenter { get; private set; }
        public DelimeterData delimeterData { get; private set; }
        public ICommonPresenterInGroup commonPart { get; private set; }

        public PresenterWrapper(PRESENTER presenter) : this(presenter, null)
        {
        }

        public PresenterWrapper(DelimeterData delimeterData) : this(null, delimeterData)
        {
        }

        PresenterWrapper(PRESENTER presenter, DelimeterData delimeterData)
        {
            this.delimeterData = delimeterData;
            this.presenter = presenter;
            if (presenter != null)
            {
                commonPart = presenter;
            }
            else if (delimeterData != null)
            {
                commonPart = delimeterData.item;
            }
        }

        public bool IsViewExist => commonPart.IsViewExist;

        public void SelectIfPresenter(bool select)
        {
            if (presenter != null)
            {
                presenter.Select(select);
            }
        }

        #region ICommonPresenterInGroup
        /// <summary>
        /// Reads and writes the wrapped item's flag, so a delimiter's filter state belongs to its
        /// delimiter item.
        /// </summary>
        public bool isFiltered { get => commonPart.isFiltered; set => commonPart.isFiltered = value; }
        #endregion

        #region Drawable
        public float height => commonPart.height;
        public void Create(UnityEngine.Transform parent)
        {
            commonPart.Create(parent);
        }

        public void Release()
        {
            commonPart.Release();
        }

        public void SetPosition(float x, float y)
        {
            commonPart.SetPosition(x, y);
        }
        #endregion
    }
}
