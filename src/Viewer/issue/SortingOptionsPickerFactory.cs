/*
 * Builds SortingOptionsPicker instances from three prefabs: a header, a two-choice tumbler and a
 * button for each sorting type. Create makes fresh presenters on each call, but the list of type
 * wrappers behind them is built on first use and reused, so pickers share the same wrapper
 * objects. Dispose empties and drops that list and releases the prefab references.
 */
using System;
using System.Collections.Generic;
using vim;

namespace issue
{
    namespace sorting
    {
        public class SortingOptionsPickerFactory : IDisposable
        {
            private List<SortingTypeWrapper> dataWrappers;
            private SortingOptionsPickerHeader headerPrefab;
            private TumblerPrefab tumblerPrefab;
            private ui6.ToggleStrokeButton presenterPrefab;
            public SortingOptionsPickerFactory(
                SortingOptionsPickerHeader headerPrefab,
                TumblerPrefab tumblerPrefab,
                ui6.ToggleStrokeButton presenterPrefab)
            {
                this.headerPrefab = headerPrefab;
                this.tumblerPrefab = tumblerPrefab;
                this.presenterPrefab = presenterPrefab;
            }

            public SortingOptionsPicker Create()
            {
                var headerPresenter = new SortingOptionsPickerHeaderPresenter(headerPrefab);
                var tumblerPresenter = CreateTumblerPresenter();

                var itemPresenters = CreateSortingTypePresenters();

                return new SortingOptionsPicker(headerPresenter, tumblerPresenter, itemPresenters);
            }

            private TumblerPresenter<bool> CreateTumblerPresenter()
            {
                var tumblerRefreshDataList = new List<ui6.Tumbler.RefreshData<bool>>();

                // The tumbler's true value means ascending, which is what
                // SortingOptionsPicker.GetAscending returns; ascending is listed first.
                tumblerRefreshDataList.Add(new ui6.Tumbler.RefreshData<bool>
                {
                    localizableCaption = aux.UserText.AscendingSortKey,
                    value = true
                });
                tumblerRefreshDataList.Add(new ui6.Tumbler.RefreshData<bool>
                {
                    localizableCaption = aux.UserText.DescendingSortKey,
                    value = false
                });

                return new TumblerPresenter<bool>(tumblerPrefab, tumblerRefreshDataList, null);
            }

            private List<SortingTypePresenter> CreateSortingTypePresenters()
            {
                // Built only once; later calls reuse it until Dispose sets it back to null, after
                // which the next call builds it again.
                if (dataWrappers == null) 
                {
                    dataWrappers = CreateSortingTypeWrappers();
                }

                var presenters = new List<SortingTypePresenter>();
                foreach(var wrapperData in dataWrappers) {
                    // Every presenter uses the button prefab's own height.
                    var presenter = new SortingTypePresenter(wrapperData, presenterPrefab, presenterPrefab.height);
                    presenters.Add(presenter);
                }

                // Sorted by localized caption, so the order depends on the language at creation
                // time; the picker re-sorts in RefreshLocale.
                presenters.Sort((p1, p2) => p1.LocalizedText.CompareTo(p2.LocalizedText));

                return presenters;
            }
            
            private List<SortingTypeWrapper> CreateSortingTypeWrappers()
            {
                var list = new List<SortingTypeWrapper>();
                // The first argument is a localization key, not the shown text. Unread has no
                // entry, so it can't be chosen from this menu.
                list.Add(new SortingTypeWrapper("Date Created", SortingType.CreationDate));
                list.Add(new SortingTypeWrapper("Priority", SortingType.Priority));
                list.Add(new SortingTypeWrapper("Status", SortingType.Status));
                list.Add(new SortingTypeWrapper("Deadline", SortingType.Deadline));
                list.Add(new SortingTypeWrapper("Assignee", SortingType.Assignee));
                list.Add(new SortingTypeWrapper("Last Comment Date", SortingType.LastCommentDate));
                list.Add(new SortingTypeWrapper("Last Update Date", SortingType.LastUpdateDate));
                list.Add(new SortingTypeWrapper("Title", SortingType.Title));

                return list;
            }

            public void Dispose()
            {
                if (dataWrappers != null)
                {
                    // Clearing before nulling empties the list object itself, not just this
                    // reference to it.
                    dataWrappers.Clear();
                }
                dataWrappers = null;
                headerPrefab = null;
                tumblerPrefab = null;
                presenterPrefab = null;
            }

        }
    }
}
