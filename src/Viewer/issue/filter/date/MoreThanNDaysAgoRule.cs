/*
 * Date rule with no lower bound and an upper bound N days before now.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {
    
    public class MoreThanNDaysAgoRule : IDateFilterRule {

        public IDateData FromDate => null;
        public IDateData ToDate { get; }
        public int DaysOffset { get; }

        public MoreThanNDaysAgoRule(int daysOffset) {
            this.DaysOffset = daysOffset;
            // The offset is negated; 30 gives a bound 30 days in the past.
            this.ToDate = DerivativeDateData.DaysFromNow(-daysOffset);
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as MoreThanNDaysAgoRule;
            if (otherTyped == null) {
                return false;
            }
            // Compares the resulting bound rather than DaysOffset.
            return ToDate.IsSame(otherTyped.ToDate);
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }

    }
}
