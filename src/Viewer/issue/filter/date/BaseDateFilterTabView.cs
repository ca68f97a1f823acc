/*
 * Base Unity component for one date filter tab: it shows and hides its area, keeps at most one
 * item selected through a ToggleHolder, and turns item selections into rule events. Subclasses
 * wire their own items in Init and implement the Show overloads for preset rules, while every
 * custom comparison rule goes to the shared CustomItemView. A Show overload only refreshes and
 * selects an item and raises no event. A user selection or a date returned from the calendar
 * raises OnRuleSelected with the item's rule, or null when the item has no valid data. The custom
 * item's calendar requests are passed outward through OnCalendarCalled.
 */
using System;
using ui.common;
using ui6;
using UnityEngine;

namespace issue.filter.date {
    public abstract class BaseDateFilterTabView : MonoBehaviour, IDateFilterMainViewTab, IDateFilterRuleView {
        [SerializeField]
        private Area container;

        [SerializeField]
        private CustomItemView customItem;

        /// <summary>
        /// Only one item is toggled at a time; TrySelectItem(null) is used throughout to mean that
        /// no item is selected.
        /// </summary>
        private readonly ToggleHolder<BaseItemView> toggleHolder = new ToggleHolder<BaseItemView>();

        public abstract void Show(NotSetRule notSetRule);
        public abstract void Show(BeforeNowRule rule);
        public abstract void Show(MoreThanNDaysAgoRule rule);
        public abstract void Show(WithinLastNDaysRule withinLastNDaysRule);
        public abstract void Show(InNDaysFromNowRule rule);

        public event Action<IDateFilterRule> OnRuleSelected;
        
        public event Action<DateTime?> OnCalendarCalled;

        private void Awake() {
            Init();
        }

        /// <summary>
        /// Runs from Awake, and overrides call base first so the custom item's events are wired
        /// before their own items are added.
        /// </summary>
        protected virtual void Init() {
            customItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser( customItem );
            customItem.OnCalendarCalled += CustomItem_OnCalendarCalled;
        }

        protected void SetUsingDeadlineRuleSet(bool value) {
            customItem.SetUsingDeadlineRuleSet( value );
        }
        
        /// <summary>
        /// Subclasses extend this to reset their own day rows as well.
        /// </summary>
        public virtual void Clear() {
            customItem.Clear();
            TrySelectItem( null );
        }

        public void Show() {
            container.setEnabled( true );
        }
        public void Hide() {
            container.setEnabled( false );
        }
        
        public void Show(EqualCustomRule rule) {
            customItem.Refresh( rule );
            TrySelectItem( customItem );
        }
        public void Show(LessCustomRule rule) {
            customItem.Refresh( rule );
            TrySelectItem( customItem );
        }
        public void Show(LessOrEqualCustomRule rule) {
            customItem.Refresh( rule );
            TrySelectItem( customItem );
        }
        public void Show(MoreCustomRule rule) {
            customItem.Refresh( rule );
            TrySelectItem( customItem );
        }
        public void Show(MoreOrEqualCustomRule rule) {
            customItem.Refresh( rule );
            TrySelectItem( customItem );
        }
        public void Show(BetweenCustomRule rule) {
            customItem.Refresh( rule );
            TrySelectItem( customItem );
        }
        
        /// <summary>
        /// Call this with the result of an OnCalendarCalled request. The custom item takes the
        /// date, and its rule (or null) is published at once without changing which item is
        /// selected.
        /// </summary>
        public void PassDateFromCalendar(DateTime? dateTimeMaybe) {
            customItem.PassDateFromCalendar( dateTimeMaybe );
            DispatchRuleSelected( customItem );
        }

        private void CustomItem_OnCalendarCalled(DateTime? dateTimeMaybe) {
            OnCalendarCalled?.Invoke( dateTimeMaybe );
        }

        /// <summary>
        /// A user action both selects the item and publishes its rule, unlike the Show overloads,
        /// which select without publishing.
        /// </summary>
        protected void HandleItemSelectedByUser(BaseItemView item) {
            TrySelectItem( item );
            DispatchRuleSelected( item );
        }

        protected void TrySelectItem(BaseItemView item) {
            toggleHolder.Set( item );
        }

        private void DispatchRuleSelected(BaseItemView item) {
            // Listeners receive null when the selected item has no valid data, for example a
            // custom item that has no relation chosen yet.
            var rule = item.HasValidData ? item.TryGetRule() : null;
            OnRuleSelected?.Invoke( rule );
        }
    }
}
