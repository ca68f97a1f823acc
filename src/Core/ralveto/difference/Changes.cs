/*
 * Classifies two key lists. An item in both deleted and inserted, matched by comparer, is a
 * change; an item only in deleted is a deletion, and one only in inserted is an insertion.
 * GetLists returns false with null outputs when both lists are null. An optional eqComparer drops
 * matched pairs that it finds equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using SQLite;

namespace ralveto.difference
{
	public class Changes {
		public List<string> inserted = null;
		public List<string> deleted = null;

		public bool GetLists(out List<string> resChangedOld, out List<string> resChangedNew, out List<string> resDeleted, out List<string> resInserted, IComparer<string> comparer = null, EqualityComparer<string> eqComparer = null) {
			resChangedOld = null;
			resChangedNew = null;
			resDeleted = null;
			resInserted = null;
			if (inserted == null && deleted == null)
				return false;

			if (comparer == null)
				comparer = Comparer<string>.Default;

			resChangedOld = new List<string>();
			resChangedNew = new List<string>();
			resDeleted = new List<string>();
			resInserted = new List<string>();

			var collectedIns = new List<string>();
			if (deleted!=null) {
				foreach (var itemd in deleted) {
					string itemIns;
					// With deleted {a,b} and inserted {b,c} under the default comparer: b matches,
					// giving old b and new b unless eqComparer calls them equal, and a is deleted.
					// In the next loop c is inserted.
					if (inserted!=null && (itemIns = inserted.Find((itemi) => comparer.Compare(itemi, itemd) == 0)) != null) { //the same item was deleted and inserted means - changed
						collectedIns.Add(itemIns);
						if (eqComparer == null || !eqComparer.Equals(itemIns, itemd)) {
							resChangedNew.Add(itemIns);
							resChangedOld.Add(itemd);
						}
					}
					else { //only deleted
						resDeleted.Add(itemd);
					}
				}

				if (inserted!=null) {
					foreach (var itemi in inserted) {
						string itemCollectedIns;
						// Inserted items already matched to a deleted item are skipped, so a
						// change is not also reported as an insertion.
						if ((itemCollectedIns = collectedIns.Find((itemc) => comparer.Compare(itemi, itemc) == 0)) == null) {
							resInserted.Add(itemi);
						}
					}
				}
			}
			else {
				if (inserted!=null)
					resInserted.AddRange(inserted);
			}

			return true;
		}

		/// <summary>
		/// Gives text such as "del:2, ins:3", or an empty string when both lists are null.
		/// </summary>
		public override string ToString() {
			string sum = deleted==null ? "" : "del:" + deleted.Count;
			if (inserted!=null) {
				if (sum.Length>0)
					sum += ", ";
				sum += "ins:" + inserted.Count;
			}
			return sum;
		}

	}
}
