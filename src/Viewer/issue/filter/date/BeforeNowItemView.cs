using JetBrains.Annotations;
using UnityEngine;

namespace issue.filter.date {
    [UsedImplicitly]
    public class BeforeNowItemView : BaseItemView {
        /// <summary>
        /// Always returns a new BeforeNowRule, so this row's data is always valid.
        /// </summary>
        public override IDateFilterRule TryGetRule() {
            return new BeforeNowRule();
        }
    }
}
