/*
 * Applies, resets or clears a date filter rule, accepting either kind of rule.
 */
namespace issue.filter.date
{
    public interface IDateFilterDataAccessor
    {
        void ApplyRule(IFilteringRule rule);
        void ApplyRule(IDateFilterRule rule);
        bool Reset();
        bool Clear();
    }
}
