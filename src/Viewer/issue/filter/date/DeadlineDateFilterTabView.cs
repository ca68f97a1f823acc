/*
 * Tab for the deadline filter. Besides the custom item, it has rows for not set, now overdue, more
 * than N days overdue and due in the next N days, and it turns on the deadline rule set in the
 * custom item's date pickers. Within-last-N-days rules have no row here and are shown by
 * deselecting every item.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace issue.filter.date {
    [UsedImplicitly]
    public class DeadlineDateFilterTabView : BaseDateFilterTabView {
        [SerializeField]
        private NotSetItemView notSetItem;
        [SerializeField]
        private BeforeNowItemView nowOverdueItem;
        /// <summary>
        /// Overdue days are entered through the more-than-N-days-ago row type and rule.
        /// </summary>
        [SerializeField]
        private MoreThanNDaysAgoItemView moreThanNDaysOverdueItem;
        [SerializeField]
        private InNDaysFromNowItemView dueInNextNDaysItem;

        protected override void Init() {
            base.Init();

            notSetItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser( notSetItem );
            nowOverdueItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser( nowOverdueItem );
            moreThanNDaysOverdueItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser( moreThanNDaysOverdueItem );
            dueInNextNDaysItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser( dueInNextNDaysItem );
            
            SetUsingDeadlineRuleSet( true );
        }

        /// <summary>
        /// Only the two rows that hold day counts are reset; the not-set and overdue rows carry no
        /// data.
        /// </summary>
        public override void Clear() {
            base.Clear();
            
            moreThanNDaysOverdueItem.Refresh( null );
            dueInNextNDaysItem.Refresh( null );
        }
        
        /// <summary>
        /// Rules without data only select their row; no row needs refreshing.
        /// </summary>
        public override void Show(NotSetRule notSetRule) => TrySelectItem( notSetItem );
        public override void Show(BeforeNowRule rule) => TrySelectItem( nowOverdueItem );
        public override void Show(MoreThanNDaysAgoRule rule) {
            moreThanNDaysOverdueItem.Refresh( rule );
            TrySelectItem( moreThanNDaysOverdueItem );
        }
        public override void Show(WithinLastNDaysRule rule) => TrySelectItem( null );
        public override void Show(InNDaysFromNowRule rule) {
            dueInNextNDaysItem.Refresh( rule );
            TrySelectItem( dueInNextNDaysItem );
        }
    }
}
