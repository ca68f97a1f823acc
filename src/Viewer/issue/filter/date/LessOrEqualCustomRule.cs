/*
 * Date rule with no lower bound that moves its upper bound one day past the target, unlike
 * LessCustomRule, which stops at the target.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {

    public class LessOrEqualCustomRule : IDateFilterRule {

        public IDateData FromDate => null;
        public IDateData ToDate { get; }
        /// <summary>
        /// The target is kept separately because ToDate is already shifted.
        /// </summary>
        public IDateData TargetDate { get; }

        public LessOrEqualCustomRule(IDateData targetDate) {
            this.TargetDate = targetDate;
            this.ToDate = targetDate.GetOneDayAfter();
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as LessOrEqualCustomRule;
            if (otherTyped == null) {
                return false;
            }
            // Compares the shifted bound rather than TargetDate.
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
