/*
 * Keeps a filter's selection as two id sets: the ids as picked, and the set that the subclass's
 * ConvertIds derives from them, which GetFoundIds, GetSelectedCount and GetCurrentRule read. Every
 * change to the picked ids (ToggleItemsState, Toggle, Clear) and every Refresh ends in
 * HandleSelectedChanged, which replaces the derived set, so that set is never edited in place.
 * ApplyRule overwrites the picked ids and the mode, GetCurrentRule packs the derived set with the
 * mode, and IsCurrentOriginalRule checks a rule against the picked ids. MatchFilter and the id
 * conversion belong to subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using vim;
using vim.list;

namespace issue
{
    namespace filter
    {
        public abstract class BaseCoreFilter : IRuleBasedCoreFilter
        {
            public IssueFilterMode filterMode { get; private set; }
            /// <summary>
            /// Ids as picked; ids that ConvertIds reports missing are kept here and are converted
            /// again on each HandleSelectedChanged.
            /// </summary>
            private HashSet<string> originalIdsSet = new HashSet<string>();
            private HashSet<string> selectedIdsSet = new HashSet<string>();

            public BaseCoreFilter()
            {
                filterMode = IssueFilterMode.OR;
            }

            public int GetSelectedCount()
            {
                return selectedIdsSet.Count;
            }

            protected abstract void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings);

            public abstract bool MatchFilter(Marker marker);

            public void ApplyRule(IFilteringRule rule)
            {
                // Applying a rule replaces the current selection with its ids,
                // and takes over its mode.
                ToggleItemsState(rule.ids, true, true, rule.filterMode);
            }

            /// <summary>
            /// Returns null when the derived set is empty, even if there are picked ids that
            /// conversion dropped.
            /// </summary>
            public IFilteringRule GetCurrentRule()
            {
                if (selectedIdsSet.Any())
                {
                    return new FilteringRule(selectedIdsSet, filterMode);
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Compares with the picked ids, not the derived set. Because both are sets, equal
            /// counts plus every rule id being present means the sets are equal: picked {a,b}
            /// against rule {a,c} fails on c.
            /// </summary>
            public bool IsCurrentOriginalRule(IFilteringRule rule)
            {
                if (filterMode != rule.filterMode || rule.ids.Count != originalIdsSet.Count)
                {
                    return false;
                }

                return rule.ids.All(id => originalIdsSet.Contains(id));
            }

            public bool IsOriginalIdsAny()
            {
                return originalIdsSet.Any();
            }

            /// <summary>
            /// Hands out the live set, not a copy; the next HandleSelectedChanged replaces it, so a
            /// reference kept by a caller goes stale.
            /// </summary>
            public HashSet<string> GetFoundIds()
            {
                return selectedIdsSet;
            }

            public void SetFilterMode(IssueFilterMode filterMode)
            {
                this.filterMode = filterMode;
            }

            public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings)
            {
                ConvertIds(ids, false, out existings, out missings);
            }

            private void HandleSelectedChanged()
            {
                HashSet<string> missings;
                ConvertIds(originalIdsSet, true, out selectedIdsSet, out missings); //copy original to selected;
            }

            public void Refresh()
            {
                HandleSelectedChanged();
            }

            public void MultiToggle(HashSet<string> ids, bool state)
            {
                ToggleItemsState(ids, state, false, filterMode);
            }

            /// <summary>
            /// Flips one id: Remove fails when the id is absent, and the id is then added. The mode
            /// is left as it is.
            /// </summary>
            public void Toggle(string id)
            {
                if (!originalIdsSet.Remove(id))
                {
                    originalIdsSet.Add(id);
                }

                HandleSelectedChanged();
            }
            
            protected void ToggleItemState(string idString, bool state, bool firstClearAll, IssueFilterMode filterMode)
            {
                HashSet<string> idStrings = new HashSet<string>();
                idStrings.Add(idString);
                ToggleItemsState(idStrings, state, firstClearAll, filterMode);
            }

            /// <summary>
            /// The mode is overwritten even when ids are removed, and clearing happens first, so
            /// firstClearAll with state false leaves nothing picked.
            /// </summary>
            protected void ToggleItemsState(HashSet<string> idStrings, bool state, bool firstClearAll, IssueFilterMode filterMode)
            {
                if (firstClearAll)
                {
                    originalIdsSet.Clear();
                }
                this.filterMode = filterMode;

                if (state)
                {
                    foreach (string idString in idStrings)
                    {
                        originalIdsSet.Add(idString);
                    }
                }
                else
                {
                    foreach (string idStr in idStrings)
                    {
                        originalIdsSet.Remove(idStr);
                    }
                }
                HandleSelectedChanged();
            }

            /// <summary>
            /// True when anything changed: the mode was not OR, or Clear removed ids. The compound
            /// |= still runs Clear when the mode has already changed.
            /// </summary>
            public bool Reset() {
                var result = false;
                var previousState = filterMode;
                filterMode = IssueFilterMode.OR;
                if (previousState != filterMode)
                {
                    result = true;
                }
                result |= Clear();
                return result;
            }

            /// <summary>
            /// Skips conversion and returns false when nothing was picked.
            /// </summary>
            public virtual bool Clear()
            {
                if (originalIdsSet.Any())
                {
                    originalIdsSet.Clear();
                    HandleSelectedChanged();
                    return true;
                }
                return false;
            }
        }
    }
}
