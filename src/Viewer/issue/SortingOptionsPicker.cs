/*
 * Backs a sorting menu made of a header, an ascending/descending tumbler and one presenter per
 * sorting type. Tumbler changes are forwarded as OnAscendingChanged; a click on a type presenter
 * marks it in a ToggleHolder and raises OnSortingTypeChanged. SetSortingType and SetAscending push
 * values set from code, and the Get methods read back what the holder and tumbler hold, which lets
 * the picker serve as an ISortingOptionsProvider.
 */
using System;
using System.Collections.Generic;
using ui6;

namespace issue
{
    namespace sorting
    {
        public class SortingOptionsPicker : ISortingOptionsProvider
        {
            public SortingOptionsPickerHeaderPresenter HeaderPresenter { get; private set; }
            public TumblerPresenter<bool> TumblerPresenter { get; private set; }
            public List<SortingTypePresenter> ItemPresenters { get; private set; }
            
            public event Action<SortingType> OnSortingTypeChanged;
            public event Action<bool> OnAscendingChanged;

            /// <summary>
            /// Holds the selected type presenter; GetSortingType reads it without a null check, so
            /// a type must be selected, by click or by SetSortingType, before that call.
            /// </summary>
            private ToggleHolder<SortingTypePresenter> selectionHolder = new ToggleHolder<SortingTypePresenter>();

            public SortingOptionsPicker(
                SortingOptionsPickerHeaderPresenter header,
                TumblerPresenter<bool> tumbler,
                List<SortingTypePresenter> items)
            {
                HeaderPresenter = header;
                TumblerPresenter = tumbler;
                ItemPresenters = items;
                
                tumbler.OnSelectedValueChanged += (value) =>
                {
                    if (OnAscendingChanged != null)
                    {
                        OnAscendingChanged(value);
                    }
                };

                foreach (var presenter in items)
                {
                    presenter.OnClick += () =>
                    {
                        // A click on the type that is already selected returns early, so no repeat
                        // event is raised.
                        if (selectionHolder.current != null && presenter.data.sortingType == selectionHolder.current.data.sortingType)
                        {
                            return;
                        }

                        // If no type has been selected yet, current is empty before any Set call
                        // and the click selects this type.
                        selectionHolder.Set(presenter);
                        if (OnSortingTypeChanged != null)
                        {
                            OnSortingTypeChanged(presenter.data.sortingType);
                        }
                    };
                }
            }

            public void SetSortingType(SortingType value)
            {
                // Sets the selection without raising OnSortingTypeChanged. If no presenter has the
                // type, Find yields null and null is passed to Set.
                var presenterForChange = ItemPresenters.Find(x => x.data.sortingType == value);
                selectionHolder.Set(presenterForChange);
            }

            public void SetAscending(bool value)
            {
                TumblerPresenter.SetSelectedValue(value);
            }

            public SortingType GetSortingType()
            {
                return selectionHolder.current.data.sortingType;
            }

            public bool GetAscending()
            {
                return TumblerPresenter.CurrentSelectedValue;
            }

            public void RefreshLocale(string headerCaption)
            {
                HeaderPresenter.SetCaption(headerCaption);
                foreach (var presenter in ItemPresenters)
                {
                    presenter.HandleLanguageChanged();
                }
                // Re-sorted after relabeling so the menu stays alphabetical in the new language;
                // this sorts the list given to the constructor in place.
                ItemPresenters.Sort((p1, p2) => {
                    return p1.LocalizedText.CompareTo(p2.LocalizedText);
                });
            }
        }
    }
}
