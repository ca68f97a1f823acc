/*
 * Reorders a list in place so that its smallest items come first, using quickselect with a Lomuto
 * partition. TakeSmallest turns a count into a target index. QuickSelectSmallest then narrows a
 * left..right window around that index, calling QuickSelectPartition and choosing later pivots at
 * random; Swap is the shared primitive. The first count items end up unordered among themselves.
 */
namespace QuickSelect {
    using System;
    using System.Collections.Generic;
    using UnityEngine;



    // QuickSelectSmallest
    internal static class QuickSelectListExtension {
        public static void TakeSmallest<T>(this List<T> array, int count) where T : IComparable<T> {
            // Count is clamped so that the target index count - 1 stays inside the list; for
            // example, count 10 on 4 items targets index 3.
            count = Mathf.Clamp(count, 1, array.Count);
            QuickSelectSmallest(array, count - 1);
        }

        private static void QuickSelectSmallest<T>(List<T> input, int n) where T : IComparable<T> {
            var left = 0;
            var right = input.Count - 1;

            var pivotIndex = n;
            var rnd = new System.Random();

            // The loop ends once the partition lands on n or the window shrinks to one item; an
            // empty list gives right = -1 and never enters it. The first pivot is the target index
            // itself.
            while (right > left) {
                pivotIndex = QuickSelectPartition(input, left, right, pivotIndex);

                if (pivotIndex == n)
                    break;

                if (pivotIndex > n) right = pivotIndex - 1;
                else left = pivotIndex + 1;

                // Random.Next excludes its upper bound, so right itself is never picked as a
                // pivot.
                pivotIndex = rnd.Next(left, right);
            }
        }

        /// <summary>
        /// Items &lt;= pivot end up before the returned index and larger ones after it. For
        /// example, [5,1,4,2,3] with pivot index 2 (value 4) over 0..4 becomes [1,3,2,4,5] and
        /// returns 3.
        /// </summary>
        private static int QuickSelectPartition<T>(this List<T> list, int startIndex, int endIndex, int pivotIndex) where T : IComparable<T> {
            var pivotValue = list[pivotIndex];
            list.Swap(pivotIndex, endIndex);

            // startIndex doubles as the store position for the next small item.
            for (var i = startIndex; i < endIndex; i++) {
                if (list[i].CompareTo(pivotValue) <= 0) {
                    list.Swap(i, startIndex);
                    startIndex++;
                }
            }

            list.Swap(endIndex, startIndex); // Move pivot to its final place

            return startIndex;
        }

        private static void Swap<T>(this List<T> list, int index1, int index2) {
            if (index1 == index2) {
                return;
            }

            var tmp = list[index1];
            list[index1] = list[index2];
            list[index2] = tmp;
        }
    }
}
