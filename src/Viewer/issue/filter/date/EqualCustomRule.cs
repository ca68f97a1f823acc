/*
 * Date rule covering the single day of the target: from the target up to one day after it.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {
    
    public class EqualCustomRule : IDateFilterRule {

        public IDateData FromDate { get; }
        public IDateData ToDate { get; }

        public EqualCustomRule(IDateData targetDate) {
            this.FromDate = targetDate;
            this.ToDate = targetDate.GetOneDayAfter();
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as EqualCustomRule;
            if (otherTyped == null) {
                return false;
            }
            // Only FromDate is compared because ToDate is derived from it.
            return FromDate.IsSame(otherTyped.FromDate);
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }

    }
}
