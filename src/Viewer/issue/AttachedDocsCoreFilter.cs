/*
 * Filters issue markers by the documents they are attached to, using the document-to-issues map in
 * DocIssuesTracker. BaseCoreFilter calls ConvertIds whenever its picked ids change, and ConvertIds
 * fills selectedIds with the ids that resolve to tracked documents. MatchFilter then tests each
 * marker against those documents under the current filter mode. GetDatas lists every tracked
 * document for the UI, marking the ones in the base class's resolved set.
 */
using zenrovex;
using System.Collections.Generic;
using vim;
using System;

namespace issue
{
    namespace filter
    {
        public sealed class AttachedDocsCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
        {
            /// <summary>
            /// Holds the resolved ids that MatchFilter reads, rebuilt only by ConvertIds when
            /// fillSelectedDataFromIds is true.
            /// </summary>
            private List<ZENROVEXId> selectedIds = new List<ZENROVEXId>();

            /// <summary>
            /// Ids that fail to parse or that have no entry in the tracker are reported as missing
            /// and never selected.
            /// </summary>
            protected override void ConvertIds(HashSet<string> strIds, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
            {
                existings = new HashSet<string>();
                missings = new HashSet<string>();
                if (fillSelectedDataFromIds)
                {
                    // Clearing first makes each rebuild replace the old selection instead of
                    // adding to it. TestConvertIds passes false, so it leaves the selection
                    // untouched.
                    selectedIds.Clear();
                }

                var keys = DocIssuesTracker.Instance.Doc2Issues.Keys;
                foreach (string idStr in strIds)
                {
                    ZENROVEXId? id = ZENROVEXId.Create(idStr);
                    bool found = false;
                    if (id.HasValue && keys.Contains(id.Value))
                    {
                        found = true;
                        existings.Add(idStr);
                        if (fillSelectedDataFromIds)
                        {
                            selectedIds.Add(id.Value);
                        }
                    }
                    if (!found)
                    {
                        missings.Add(idStr);
                    }
                }
            }

            public override bool MatchFilter(Marker issue)
            {
                // An empty selection matches every marker in any mode, NOT included, so an empty
                // filter hides nothing.
                if (selectedIds == null || selectedIds.Count == 0)
                {
                    return true;
                }

                // An id whose entry has left the tracker since ConvertIds ran counts as not
                // holding the issue.
                Predicate<ZENROVEXId> matcher = id =>
                {
                    ZENROVEXData data;
                    return DocIssuesTracker.Instance.Doc2Issues.TryGetValue(id, out data)
                        && data.markers.Contains(issue);
                };

                // AND needs every selected document to hold the issue; OR needs at least one; NOT
                // needs none of them.
                if (filterMode == IssueFilterMode.AND)
                {
                    return selectedIds.TrueForAll(matcher);
                }
                else if (filterMode == IssueFilterMode.OR)
                {
                    return selectedIds.Exists(matcher);
                }
                else if (filterMode == IssueFilterMode.NOT)
                {
                    return !selectedIds.Exists(matcher);
                }
                else
                {
                    // Any other mode lets every marker through.
                    return true;
                }
            }

            public IEnumerable<ListFilterData<string>> GetDatas()
            {
                var dict = DocIssuesTracker.Instance.Doc2Issues;
                // This local holds the base class's resolved string ids and shadows the field of
                // the same name.
                var selectedIds = GetFoundIds();
                int counter = 0;
                // The format pads the counter with zeros to the number of entries, for example 3
                // entries give "001", "002", "003", so the strings sort in order as text.
                string orderPlaceholder = dict.Count == 0 ? "#" : new String('0', dict.Count);

                foreach (var pair in dict)
                {
                    // The string form of the key is compared with the string ids held by the base
                    // class.
                    string idStr = pair.Key.strId;
                    var item = new ListFilterData<string>
                    {
                        id = idStr,
                        orderString = (++counter).ToString(orderPlaceholder),
                        isSelected = selectedIds.Contains(idStr),
                        specificData = pair.Value.zenrovexFileName
                    };
                    // Items are yielded lazily, so the tracker's map is read when the caller
                    // enumerates, not when GetDatas is called.
                    yield return item;
                }
            }
        }
    }
}
