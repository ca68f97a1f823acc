/*
 * String filter over items that have a filterString. An empty lowered request matches every item;
 * otherwise the item must contain the request according to ContainsCaseInsensitive.
 */
using aux;
using UnityEngine;

namespace ui6 {
    internal class StringFilterRequest<T> : SearchRequest<T> where T : IFilterableByString {
        public StringFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) {}

        public override bool MatchFilter(T item) {
            if (StringRequestLower == string.Empty) {
                return true;
            }

            return item.filterString.ContainsCaseInsensitive(StringRequestLower);
        }
    }
}
