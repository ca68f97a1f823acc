/*
 * Three concrete date filters that differ only in their rule type, the boolean passed to
 * BaseDateFilter, the header caption and the usage statistic they log. DeadlineFilter is the only
 * one of the three that passes true.
 */
using JetBrains.Annotations;
using vim;

namespace issue.filter.date {
    [UsedImplicitly]
    public class ClosedDateFilter : BaseDateFilter {
        public ClosedDateFilter() : base(IssueFilterRuleType.ByClosedDate, false) { }
        
        /// <summary>
        /// The caption key comes from the same rule type passed to the base constructor.
        /// </summary>
        public override string GetHeaderCaptionLocaleKey() {
            return IssueFiltersHelper.GetLocalizationString( IssueFilterRuleType.ByClosedDate );
        }
        public override void LogUsageStat() {
            Statistics.AddStat( StatActionType.CHOOSE_CLOSED_DATE_FILTER );
        }
    }

    [UsedImplicitly]
    public class CreatedDateFilter : BaseDateFilter {
        public CreatedDateFilter() : base(IssueFilterRuleType.ByCreatedDate, false) { }
        
        /// <summary>
        /// Same pattern as the closed date filter, keyed by the created date rule type.
        /// </summary>
        public override string GetHeaderCaptionLocaleKey() {
            return IssueFiltersHelper.GetLocalizationString( IssueFilterRuleType.ByCreatedDate );
        }
        public override void LogUsageStat() {
            Statistics.AddStat( StatActionType.CHOOSE_CREATED_DATE_FILTER );
        }
    }

    [UsedImplicitly]
    public class DeadlineFilter : BaseDateFilter {
        public DeadlineFilter() : base(IssueFilterRuleType.ByDeadline, true) { }
        
        /// <summary>
        /// Same pattern again, keyed by the deadline rule type.
        /// </summary>
        public override string GetHeaderCaptionLocaleKey() {
            return IssueFiltersHelper.GetLocalizationString( IssueFilterRuleType.ByDeadline );
        }
        public override void LogUsageStat() {
            Statistics.AddStat( StatActionType.CHOOSE_DEADLINE_DATE_FILTER );
        }
    }
}
