/*
 * Date rule for a range between two user-picked dates given in either order; the bounds are sorted
 * on read.
 */
using issue.filter.date.serialization;


namespace issue.filter.date {    

    public class BetweenCustomRule : IDateFilterRule {

        /// <summary>
        /// The earlier value becomes FromDate; with Date1 at day 10 and Date2 at day 3, From is
        /// Date2 and To is Date1, while equal values keep Date1 as From.
        /// </summary>
        public IDateData FromDate => Date1.Value > Date2.Value
            ? Date2
            : Date1;
        
        public IDateData ToDate => Date1.Value > Date2.Value
            ? Date1
            : Date2;

        public IDateData Date1 { get; private set; }
        public IDateData Date2 { get; private set; }

        public BetweenCustomRule(IDateData date1, IDateData date2) {
            this.Date1 = date1;
            this.Date2 = date2;
        }

        public bool IsSame(IDateFilterRule other) {
            var otherTyped = other as BetweenCustomRule;
            if (otherTyped == null) {
                return false;
            }
            // Compares sorted bounds, so two rules with swapped dates still match.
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
