/*
 * Date rule for the next N days from now, with the option of leaving out now.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {

    public class InNDaysFromNowRule : IDateFilterRule {

        public IDateData FromDate { get; }
        public IDateData ToDate { get; }
        public int DaysOffset { get; }
        public bool IncludeNow { get; }

        public InNDaysFromNowRule(int daysOffset, bool includeNow) {
            this.DaysOffset = daysOffset;
            this.IncludeNow = includeNow;
            // Without now, the lower bound starts one day ahead; with it, there is no lower bound
            // at all.
            if (!includeNow) {
                this.FromDate = DerivativeDateData.OneDayFromNow();
            }
            // The upper bound is N+1 days ahead; N = 7 gives a ToDate 8 days from now.
            this.ToDate = DerivativeDateData.DaysFromNow(daysOffset + 1);
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as InNDaysFromNowRule;
            if (otherTyped == null) {
                return false;
            }
            // Matches on ToDate and on FromDate, treating two absent lower bounds as equal, so
            // DaysOffset and IncludeNow are compared through the bounds they produced.
            return ToDate.IsSame(otherTyped.ToDate)
                && (FromDate == null && otherTyped.FromDate == null
                    || FromDate != null && otherTyped.FromDate != null && FromDate.IsSame(otherTyped.FromDate));
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }

    }
}
