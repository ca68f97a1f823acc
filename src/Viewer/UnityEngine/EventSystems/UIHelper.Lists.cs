using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public static partial class UIHelper
    {
        /// <summary>
        /// Matches a list's elements to fresh data: an element that matches a datum is present
        /// (isExist) and is updated with it, the others are marked absent; the returned indices point
        /// into datas at the data no element matched (to create elements for).
        /// </summary>
        public static List<int> CheckNewAndDeleted<E, D>(IList<E> elements, IList<D> datas, Func<E, D, bool> match, Action<E, D, int> update) where E : IExist
        {
            var matched = new bool[datas.Count];
            foreach (var element in elements)
            {
                element.isExist = false;
                for (int i = 0; i < datas.Count; i++)
                {
                    if (matched[i] || !match(element, datas[i]))
                        continue;
                    matched[i] = true;
                    element.isExist = true;
                    update(element, datas[i], i);
                    break;
                }
            }
            var newIndices = new List<int>();
            for (int i = 0; i < matched.Length; i++)
            {
                if (!matched[i])
                    newIndices.Add(i);
            }
            return newIndices;
        }
    }
}
