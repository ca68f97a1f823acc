/*
 * Date rule with neither bound; any two instances are equal.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {

    public class NotSetRule : IDateFilterRule {

        public IDateData FromDate => null;
        public IDateData ToDate => null;

        public bool IsSame(IDateFilterRule other) {
            return other is NotSetRule;
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }

    }
}
