/*
 * Date rule with no upper bound that starts at the target date itself.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {
    
    public class MoreOrEqualCustomRule : IDateFilterRule {

        public IDateData FromDate { get; }
        public IDateData ToDate => null;

        public MoreOrEqualCustomRule(IDateData targetDate) {
            this.FromDate = targetDate;
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as MoreOrEqualCustomRule;
            if (otherTyped == null) {
                return false;
            }
            // Rules whose lower bounds match are the same.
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
