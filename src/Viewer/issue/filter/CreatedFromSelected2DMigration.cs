using System.Collections.Generic;

namespace issue.filter {
  /// <remarks>
  /// To simulate the experimental behavior of filtering the selected 2D sheet
  ///   and replace original behaviors of system.
  /// Users who have filter setting set with selected 2D before will be migrated
  ///   to filter by formal sheet id.
  /// </remarks>
  public class CreatedFromSelected2DMigration {
    public const IssueFilterRuleType REQUIRED_RULE_TYPE = IssueFilterRuleType.ByCreatedFrom;
    public const string BY_SELECTED_2D_ID = "Selected 2D";

    public static void Apply(Dictionary<IssueFilterRuleType, FilteringRule> rules) {
      FilteringRule createdFromRule = rules[IssueFilterRuleType.ByCreatedFrom];
      if (createdFromRule.ids.Contains(BY_SELECTED_2D_ID)) {
        createdFromRule.ids.Remove(BY_SELECTED_2D_ID);

        FilteringRule sheetRule;
        // An existing sheets rule gets the id added to it, and a HashSet ignores a duplicate.
        // Without a sheets rule, a new OR rule is created holding only this id.
        if (rules.TryGetValue(IssueFilterRuleType.BySheets, out sheetRule)) {
          sheetRule.ids.Add("f7866d11-a54d-4d30-8ced-71d9127fc0b1");
        } else {
          var newIds = new HashSet<string>();
          newIds.Add("f7866d11-a54d-4d30-8ced-71d9127fc0b1");
          sheetRule = new FilteringRule(newIds);
          rules.Add(IssueFilterRuleType.BySheets, sheetRule);
        }
      }
    }
  }
}
