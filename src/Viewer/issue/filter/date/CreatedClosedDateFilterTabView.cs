/*
 * Tab for created and closed date filters. Besides the custom item, it offers only the
 * more-than-N-days-ago and within-last-N-days rows, and it passes false to the custom item's
 * deadline rule set. Rules it has no row for (not set, before now, in N days from now) are shown
 * by deselecting every item.
 */
using JetBrains.Annotations;

namespace issue.filter.date {
    [UsedImplicitly]
    public class CreatedClosedDateFilterTabView : BaseDateFilterTabView {
        [UnityEngine.SerializeField]
        private MoreThanNDaysAgoItemView moreThanNDaysAgoItem;
        [UnityEngine.SerializeField] 
        private WithinLastNDaysItemView withinLastNDaysItem;
        
        protected override void Init() {
            base.Init();

            moreThanNDaysAgoItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(moreThanNDaysAgoItem);
            withinLastNDaysItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser( withinLastNDaysItem );
            
            // The deadline tab passes true here; false is the setting for created and closed dates
            // in the custom item's two date pickers.
            SetUsingDeadlineRuleSet( false );
        }

        /// <summary>
        /// After the base reset, both day rows are refreshed with null rules so they hold no day
        /// count.
        /// </summary>
        public override void Clear() {
            base.Clear();
            
            moreThanNDaysAgoItem.Refresh( null );
            withinLastNDaysItem.Refresh( null );
        }
        
        public override void Show(NotSetRule notSetRule) => TrySelectItem( null );

        public override void Show(BeforeNowRule rule) => TrySelectItem( null );

        public override void Show(MoreThanNDaysAgoRule rule) {
            moreThanNDaysAgoItem.Refresh( rule );
            TrySelectItem( moreThanNDaysAgoItem );
        }

        public override void Show(WithinLastNDaysRule rule) {
            withinLastNDaysItem.Refresh( rule );
            TrySelectItem( withinLastNDaysItem );
        }
        
        public override void Show(InNDaysFromNowRule rule) => TrySelectItem( null );
    }
}
