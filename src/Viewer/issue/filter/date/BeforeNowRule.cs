/*
 * Date rule with no lower bound and an upper bound one day ahead of now; writing and display go
 * through double dispatch on the writer and view.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {

    public class BeforeNowRule : IDateFilterRule {

        public IDateData FromDate => null;
        public IDateData ToDate { get; }
        
        public BeforeNowRule() {
            this.ToDate = DerivativeDateData.OneDayFromNow();
        }

        /// <summary>
        /// Any two instances match, since the rule has no parameters.
        /// </summary>
        public bool IsSame(IDateFilterRule other) {
            return other is BeforeNowRule;
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }

    }
}
