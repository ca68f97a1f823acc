/*
 * Same string match as StringFilterRequest, but built on SearchRequest5 and SimpleFilterViewImpl5
 * and using the request text as given. An empty request matches every item.
 */
using Caching.CachingHelpers;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ui6 {
    internal class StringFilterRequest5<T> : SearchRequest5<T> where T : IFilterableByString {
        public StringFilterRequest5(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, true)
        { }

        public override bool MatchFilter(T item) {
            if (StringRequest == string.Empty) {
                return true;
            }

            return item.filterString.ContainsCaseInsensitive(StringRequest);
        }


    }
}
