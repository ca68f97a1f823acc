/*
 * Decides whether a Marker passes the user's criteria: a category, a text search, required
 * watchers, tags, allowed assignees and clash conditions. IsFiltered returns true when the marker
 * is kept. It returns false at the first criterion that fails. An empty list or empty search
 * string leaves that criterion out. Clash checks use seven parallel slots in clash_lists and
 * clash_or, indexed by Marker.ClashProp. The constructor fills all seven, so IsClashFiltered can
 * index them without null checks.
 */
using System;
using System.Collections.Generic;

namespace vim {
    public class MarkerFilter {

        public enum Category {
            MyOpen,
            MyReported,
            MyWatched,
            Closed,
            NotClosed,
        }
        public enum Clashes {
            Only,
            No,
            All,
        }
        protected Category _category;
        public virtual Category category {
            get {
                return this._category;
            }
            set {
                if (this._category != value) {
                    this._category = value;
                }
            }
        }
        protected Clashes _clashes;
        public virtual Clashes clashes {
            get {
                return this._clashes;
            }
            set {
                if (this._clashes != value) {
                    this._clashes = value;
                }
            }
        }
        public List<String> watchers = new List<String>();
        public List<String> tags = new List<String>();
        public List<String> assigneds = new List<String>();
        /// <summary>
        /// When true a marker needs any one of tags; when false it needs every one.
        /// </summary>
        public Boolean tags_or;
        public String subString = "";

        /// <summary>
        /// An empty list at an index means that clash property is not checked.
        /// </summary>
        public List<String>[] clash_lists;
        /// <summary>
        /// Per index, true means any one listed value is enough and false means all are required.
        /// </summary>
        public Boolean[] clash_or;

        /// <summary>
        /// A marker with no clash passes here. Otherwise each non-empty slot must match.
        /// </summary>
        public Boolean IsClashFiltered(Marker m) {
            if (m.IsExistClash()) {
                for (int i = 0; i < 7; i++) {
                    List<String> LType = clash_lists[i];
                    if (LType.Count > 0) {
                        if (clash_or[i]) {
                            if (!m.IsExistOneOfClashProps((Marker.ClashProp)i, LType)) return false;
                        } else {
                            if (!m.IsExistAllClashProps((Marker.ClashProp)i, LType)) return false;
                        }
                    }
                }

            }
            return true;
        }

        public Boolean IsAssignedFiltered(Marker m) {
            return IsAssignedFiltered(m.Assigned);
        }
        /// <summary>
        /// An empty assigneds list passes everyone. Otherwise Assigned must equal one listed name
        /// by exact, case-sensitive comparison, and a null Assigned matches no non-null name.
        /// </summary>
        public Boolean IsAssignedFiltered(String Assigned) {
            if (assigneds.Count > 0) {
                bool b_FindAssigned = false;
                foreach (String Name in assigneds) {
                    if (String.Equals(Assigned, Name)) {
                        b_FindAssigned = true;
                        break;
                    }
                }
                if (!b_FindAssigned) return false;
            }
            return true;
        }

        public MarkerFilter() {
            category = Category.NotClosed;
            clashes = Clashes.All;
            clash_lists = new List<String>[7];
            clash_or = new Boolean[7];
            // Slots 2 and 3 stay false, so those clash properties require every listed value by
            // default.
            clash_or[0] = true;
            clash_or[1] = true;
            clash_or[4] = true;
            clash_or[5] = true;
            clash_or[6] = true;
            for (int i = 0; i < 7; i++) {
                clash_lists[i] = new List<String>();
            }
        }

        public Boolean IsFiltered(Marker m) {
            switch (category) {
                case Category.MyOpen:
                    // MyOpen keeps markers assigned to the current user that are neither solved
                    // nor closed.
                    if ((m.Status == Marker.StatusEnum.Solved) || (m.Status == Marker.StatusEnum.Closed) || (m.Assigned != UserInfo.CurrentUserEMail)) return false;
                    break;
                case Category.MyReported:
                    if (m.Reporter != UserInfo.CurrentUserEMail) return false;
                    if (m.Status == Marker.StatusEnum.Closed) return false;
                    break;
                case Category.MyWatched:
                    if (m.Status == Marker.StatusEnum.Closed) return false;
                    // Being the assignee counts as watching, so the watcher list is not checked
                    // then.
                    if (m.Assigned == UserInfo.CurrentUserEMail) break;
                    if (m.Watchers == null) return false;
                    bool b_FindWatcher = false;
                    foreach (string Name in m.Watchers) {
                        if (Name == UserInfo.CurrentUserEMail) {
                            b_FindWatcher = true;
                            break;
                        }
                    }
                    if (!b_FindWatcher) return false;
                    break;
                case Category.Closed:
                    if (m.Status != Marker.StatusEnum.Closed) return false;
                    break;
                case Category.NotClosed:
                    if (m.Status == Marker.StatusEnum.Closed) return false;
                    break;
                default:
                    break;
            }

            // A marker with no title skips the text search. The title match ignores case. The id
            // match is a plain substring test, so searching "12" keeps marker 312.
            if (!String.IsNullOrEmpty(subString) && !String.IsNullOrEmpty(m.Title)) {
                if ((m.Title.IndexOf(subString, StringComparison.InvariantCultureIgnoreCase) < 0)
                    && m.Id.ToString().IndexOf(subString) < 0
                    ) return false;
            }

            // Every listed watcher must be in watchersSet. A null set counts as zero matches and
            // fails.
            if (watchers.Count > 0) {//filter by watchersSet
                int FinedTags = 0;
                if (m.watchersSet != null) {
                    foreach (String Name in watchers) {
                        if (m.watchersSet.Contains(Name)) {
                            FinedTags++;
                        }
                    }
                }
                if (FinedTags != watchers.Count) return false;
            }

            if (tags.Count > 0) {//filter by tagsSet
                int FinedTags = 0;
                if (m.tagsSet != null) {
                    foreach (String Name in tags) {
                        if (m.tagsSet.Contains(Name)) {
                            FinedTags++;
                        }
                    }
                }
                // Example: with tags {a, b} and a marker holding only a, OR mode counts 1 and
                // passes, while AND mode needs 2 and fails.
                if (tags_or) {
                    if (FinedTags == 0) return false;
                } else {
                    if (FinedTags != tags.Count) return false;
                }
            }

            if (assigneds.Count > 0) {
                bool b_FindAssigned = false;
                foreach (String Name in assigneds) {
                    if (String.Equals(m.Assigned, Name)) {
                        b_FindAssigned = true;
                        break;
                    }
                }
                if (!b_FindAssigned) return false;
            }

            // No returns at once, so clash lists are never checked for it. Only and All go on to
            // IsClashFiltered, which lets All keep markers without clashes.
            switch (clashes) {
                case Clashes.Only:
                    if (!m.IsExistClash()) return false;
                    break;
                case Clashes.No:
                    if (m.IsExistClash()) return false;
                    return true;
            }

            return IsClashFiltered(m);
        }
    }
}
