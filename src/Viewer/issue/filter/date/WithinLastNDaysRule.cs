/*
 * Date rule spanning from N days before now to one day ahead.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {
    
    public class WithinLastNDaysRule : IDateFilterRule {

        public IDateData FromDate { get; }
        public IDateData ToDate { get; }
        public int DaysOffset { get; }

        public WithinLastNDaysRule(int daysOffset) {
            this.DaysOffset = daysOffset;
            // N = 7 gives a FromDate 7 days back and a ToDate 1 day ahead, so now falls inside the
            // range.
            this.FromDate = DerivativeDateData.DaysFromNow(-daysOffset);
            this.ToDate = DerivativeDateData.OneDayFromNow();
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as WithinLastNDaysRule;
            if (otherTyped == null) {
                return false;
            }
            // Both bounds must match.
            return FromDate.IsSame(otherTyped.FromDate) && ToDate.IsSame(otherTyped.ToDate);
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }

    }
}
