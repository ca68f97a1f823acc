/*
 * Maps each rule type to at most one filtering rule; Add replaces any earlier rule of the same
 * type and logs and ignores a null rule. GetRules returns the live dictionary rather than a copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace issue.filter {
  public class FilteringPreset : IFilteringPreset {
    private Dictionary<IssueFilterRuleType, IFilteringRule> rules = new Dictionary<IssueFilterRuleType, IFilteringRule>();

    public void Add(IssueFilterRuleType filter, IFilteringRule rule) {
      if (rule == null) {
        Debug.LogError("filter or rule is null");
        return;
      }

      rules[filter] = rule;
    }

    public Dictionary<IssueFilterRuleType, IFilteringRule> GetRules() {
      return rules;
    }

    public void ClearRules() {
      rules.Clear();
    }
  }
}
