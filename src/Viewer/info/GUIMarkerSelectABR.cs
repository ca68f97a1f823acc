/*
 * Show cleans the given abbreviations, then passes them with the current choice, the none option
 * and the callback to ShowList. Items are compared by exact string equality.
 */
using System;
using System.Collections.Generic;

namespace info
{
    /// <summary>
    /// Stamp abbreviation editor of stamp issues: picks one of the project's stamp abbreviations.
    /// For multi-edit, "none" returns null (no change).
    /// </summary>
    public class GUIMarkerSelectABR : GUIMarkerSelectFromList<string, GUIMarkerSelectABR.RefreshData>
    {
        public struct RefreshData
        {
            public List<string> abrs;
            public string selected;
            public bool canSelectNone;
            public Action<string> OnReturn;
        }

        protected override string GetCaption(string item)
        {
            return item;
        }

        protected override bool IsSame(string a, string b)
        {
            return a == b;
        }

        protected override void Show(RefreshData data)
        {
            // Empty entries and exact duplicates are dropped. Entries that differ only in case,
            // such as "A1" and "a1", both stay.
            var abrs = new List<string>();
            if (data.abrs != null)
                foreach (var abr in data.abrs)
                    if (!string.IsNullOrEmpty(abr) && !abrs.Contains(abr))
                        abrs.Add(abr);
            // Sorting ignores case, so the list order does not depend on the order of the input.
            abrs.Sort(StringComparer.OrdinalIgnoreCase);
            ShowList(abrs, data.selected, data.canSelectNone, data.OnReturn);
        }
    }
}
