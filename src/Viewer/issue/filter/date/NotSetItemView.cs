/*
 * Row whose rule is always a new NotSetRule, so its data is always valid.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace issue.filter.date {
    [UsedImplicitly]
    public class NotSetItemView : BaseItemView {
        public override IDateFilterRule TryGetRule() {
            return new NotSetRule();
        }
    }
}
