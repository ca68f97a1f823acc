/*
 * Date rule with no upper bound whose lower bound is one day after the target, unlike
 * MoreOrEqualCustomRule, which starts at the target.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {
    
    public class MoreCustomRule : IDateFilterRule {

        public IDateData FromDate { get; }
        public IDateData ToDate => null;
        /// <summary>
        /// The target is kept separately because FromDate is already shifted.
        /// </summary>
        public IDateData TargetDate { get; }

        public MoreCustomRule(IDateData targetDate) {
            this.TargetDate = targetDate;
            this.FromDate = targetDate.GetOneDayAfter();
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as MoreCustomRule;
            if (otherTyped == null) {
                return false;
            }
            // Compares the shifted bound rather than TargetDate.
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
