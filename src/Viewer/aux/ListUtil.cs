/*
 * List helpers for counting, casting, joining into text, checking that all items share one field
 * value, building dictionaries and stepping to neighbouring items. FindConsecutiveElem locates a
 * pivot item, steps one index with IterateIndex, then searches with FindConsecutiveItemIndex; when
 * the pivot is absent it starts from the first or last item. GetConsecutiveIndex pairs
 * IterateIndex with CheckIndexInRange for plain index stepping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace aux {
    public static class ListUtil {
        public static int Count<T>(List<T> list, Predicate<T> predicate) {
            int count = 0;
            for (int i = 0; i < list.Count; i++) {
                if (predicate.Invoke(list[i])) {
                    count++;
                }
            }
            return count;
        }

        public static List<G> Convert<T, G>(List<T> items) where T : class, G where G : class {
            // Each item is cast by reference to G, which the constraint T : G permits; null items
            // stay null.
            return items.ConvertAll(t => (G)t);
        }
		/// <summary>
		/// A null list gives an empty string; items are joined with ", ", e.g. {"a", "b", "c"}
		/// gives "a, b, c".
		/// </summary>
		public static string FormString(List<string> list) {
			if (list == null) { return string.Empty; }

			var result = new StringBuilder("");
			if (list.Any()) {
				result.Append(list[0]);
				for (int i = 1; i < list.Count; i++) {
					result.Append(", ");
					result.Append(list[i]);
				}
			}

			return result.ToString();
		}

		public static string FormStringGeneric<T>(this List<T> list,
														 string separator = null, Func<T, string> converter = null) {
			if (list == null) { return string.Empty; }

			if (separator == null) { separator = ", "; }
			// The default converter calls ToString on each item, so a null element needs a
			// converter that handles it.
			if (converter == null) { converter = x => x.ToString(); }

			var result = new StringBuilder("");
			if (list.Any()) {
				result.Append(converter(list[0]));
				for (int i = 1; i < list.Count; i++) {
					result.Append(separator);
					result.Append(converter(list[i]));
				}
			}

			return result.ToString();
		}
		
		/// <summary>
		/// Returns true for zero or one item. sameFiled receives the first item's value, or default
		/// when the list is empty.
		/// </summary>
		public static bool IsSameFields<ITEM, DATA>(
			List<ITEM> infoItems, Func<ITEM, DATA> getter, Func<DATA, DATA, bool> isEqual, out DATA sameFiled) {
			sameFiled = default(DATA);
			if (infoItems.Count > 0) {
				sameFiled = getter(infoItems[0]);
			}
			if (infoItems.Count > 1) {
				// The value is copied into a local because an out parameter cannot be captured by
				// a lambda.
				var sameFiledCopy = sameFiled;
				// TrueForAll stops at the first item whose field isEqual rejects, which makes the
				// result false.
				return infoItems.TrueForAll(m => isEqual(getter(m), sameFiledCopy));
			}
			return true;
		}


		public static Dictionary<KEY, VALUE> ConvertToDict<KEY, VALUE, LIST_ITEM>(this IEnumerable<LIST_ITEM> list,
		Func<LIST_ITEM, KEY> item2key, Func<LIST_ITEM, VALUE> item2value) {

			var dictionary = new Dictionary<KEY, VALUE>();
			foreach (var item in list) {
				// Assigning through the indexer means a later item with the same key overwrites an
				// earlier one instead of throwing.
				dictionary[item2key(item)] = item2value(item);
			}
			return dictionary;
		}



		/// <summary>
		/// Finds index of the first suitable item starting from the pivot index, searching forward or backward.
		/// </summary>
		/// <param name="list">list to search</param>
		/// <param name="pivotIndex">index to start from</param>
		/// <param name="next">search forward if true, otherwise backward</param>
		/// <param name="IsSuitable">condition for the item; if null the pivot index is returned</param>
		/// <returns>found index or -1</returns>
		public static int FindConsecutiveItemIndex<T>(List<T> list, int pivotIndex, bool next = true, 
			Predicate<T> IsSuitable = null) where T : class{
			
			// An out-of-range pivot returns -1 without searching; a null predicate returns the
			// pivot itself, unchecked.
			if (pivotIndex >= 0 && pivotIndex < list.Count) {
				if (next) {
					if (IsSuitable != null) {
						// FindIndex scans from the pivot to the end; FindLastIndex below scans
						// from the pivot down to 0.
						return list.FindIndex(pivotIndex, node => IsSuitable(node));           
					}
					else {
						return pivotIndex;
					}
				}
				else {
					if (IsSuitable != null) {
						return list.FindLastIndex(pivotIndex, node => IsSuitable(node));
					}
					else {
						return pivotIndex;
					}
				}
			}
			return -1;
		}       

		public static T FindConsecutiveElem<T>(List<T> list, T pivotItem = null, bool next = true, Predicate<T> IsSuitable = null, bool tryReturnLastOrFirst = true) where T: class {

            int index = -1;
            int pivotItemIndex = -1;
            if(list.Count > 0) {
                if(pivotItem != null) {
                    // == on a class-constrained T compares references, so the pivot is matched by
                    // identity at its first occurrence.
                    pivotItemIndex = list.FindIndex(d => d == pivotItem);
                }
                if(pivotItemIndex >= 0) {
                    // The search starts one step past the pivot, so the pivot itself is never
                    // returned; e.g. a pivot at 2 with next=false searches from 1 downwards.
                    // Stepping past either end gives an out-of-range start, which yields -1 and a
                    // null result, with no wraparound.
                    var pivotindex = IterateIndex(pivotItemIndex, next);

                    index = FindConsecutiveItemIndex(list, pivotindex, next, IsSuitable);
                }
                else if(tryReturnLastOrFirst) {
                    // Without the pivot in the list, the search starts at index 0 going forward or
                    // at the last index going backward, and only when tryReturnLastOrFirst is
                    // true.
                    if(next) {
                        index = FindConsecutiveItemIndex(list, 0, next, IsSuitable);
                    } else {
                        index = FindConsecutiveItemIndex(list, list.Count - 1, next, IsSuitable);
                    }
                }
            }
            // Any -1 from the helpers ends here as null.
            if(index >= 0 && index < list.Count) {
                return list[index];
            }
            return null;
        }

        public static int IterateIndex(int index, bool next) {
            if(next) {
                index++;
            }
            else {
                index--;
            }
            return index;
        }

        public static int? CheckIndexInRange<T>(List<T> list, int index) {
            // An index outside 0..Count-1 gives null; e.g. stepping back from 0 gives -1 and so
            // null.
            if(0 <= index && index < list.Count) {
                return index;
            }
            return null;
        }

        public static int? GetConsecutiveIndex<T>(List<T> list, int index, bool next) {
            index = IterateIndex(index, next);
            return CheckIndexInRange(list, index);
        }
    }
}
