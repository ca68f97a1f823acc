/*
 * Day-count row for "more than N days ago"; Refresh takes the rule's offset, or null for no rule.
 */
using JetBrains.Annotations;

namespace issue.filter.date {
    [UsedImplicitly]
    public class MoreThanNDaysAgoItemView : BaseDaysInputView {
        
        public void Refresh(MoreThanNDaysAgoRule rule) {
            Refresh( (ushort?)rule?.DaysOffset );
        }
        
        /// <summary>
        /// Returns null until the row holds a day value.
        /// </summary>
        public override IDateFilterRule TryGetRule() {
            if ( value.HasValue )
                return new MoreThanNDaysAgoRule( value.Value );
            return null;
        }
    }
}
