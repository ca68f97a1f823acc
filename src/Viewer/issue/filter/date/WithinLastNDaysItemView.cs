/*
 * Day-count row for "within the last N days"; Refresh takes the rule's offset, or null for no
 * rule.
 */
using JetBrains.Annotations;

namespace issue.filter.date {
    [UsedImplicitly]
    public class WithinLastNDaysItemView : BaseDaysInputView {

        public void Refresh(WithinLastNDaysRule rule) {
            Refresh( (ushort?)rule?.DaysOffset );
        }
        
        /// <summary>
        /// Returns null until the row holds a day value.
        /// </summary>
        public override IDateFilterRule TryGetRule() {
            if ( value.HasValue )
                return new WithinLastNDaysRule( value.Value );
            return null;
        }
    }
}
