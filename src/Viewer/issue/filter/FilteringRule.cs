/*
 * Pairs a set of ids with a filter mode that defaults to OR; the constructor copies the ids, so
 * later edits to the caller's set do not change the rule.
 */
using System.Collections.Generic;

namespace issue.filter {
  public class FilteringRule : IFilteringRule {
    public HashSet<string> ids { get; private set; }
    public IssueFilterMode filterMode { get; private set; }

    public FilteringRule(HashSet<string> ids, IssueFilterMode filterMode = IssueFilterMode.OR) {
      this.filterMode = filterMode;
      this.ids = new HashSet<string>(ids);
    }
  }
}
