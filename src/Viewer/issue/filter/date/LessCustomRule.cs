/*
 * Date rule with no lower bound and the target date itself as its upper bound, unlike
 * LessOrEqualCustomRule, which moves the bound a day further.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {

    public class LessCustomRule : IDateFilterRule {

        public IDateData FromDate => null;
        public IDateData ToDate { get; }

        public LessCustomRule(IDateData targetDate) {
            this.ToDate = targetDate;
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as LessCustomRule;
            if (otherTyped == null) {
                return false;
            }
            // Rules with equal upper bounds are the same.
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
