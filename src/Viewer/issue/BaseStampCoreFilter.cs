/*
 * Filters markers by stamp id. Conversion splits ids into those in the current project's id set
 * and the rest, and when asked to, it keeps a copy of the found ones for MatchFilter. With no
 * found ids every marker passes; otherwise non-stamp markers fail, and stamps pass by membership
 * in OR mode and by non-membership in NOT mode.
 */
using aux;
using System.Collections.Generic;
using vim;
using vim.list;

namespace issue
{
    namespace filter
    {
        public abstract class BaseStampCoreFilter : BaseCoreFilter
        {
            private HashSet<string> currentProjectIds = new HashSet<string>();
            private HashSet<string> selectedIds;

            protected abstract string GetIdFromMarker(Marker marker);
            protected abstract void FillProjectIds(ref HashSet<string> projectIds);

            protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
            {
                existings = new HashSet<string>();
                missings = new HashSet<string>();

                // Project ids are refilled on every conversion, so the split follows the current
                // project.
                FillProjectIds(ref currentProjectIds);

                foreach (string id in idsSet)
                {
                    if (currentProjectIds.Contains(id))
                    {
                        existings.Add(id);
                    }
                    else
                    {
                        missings.Add(id);
                    }
                }

                if (fillSelectedDataFromIds)
                {
                    // Example: ids {a,b} with project {a} give existings {a} and missings {b}.
                    // Zero found ids set null, which lets every marker match.
                    selectedIds = existings.Count == 0 ? null : new HashSet<string>(existings);
                }
            }

            public override bool MatchFilter(Marker marker)
            {
                if (selectedIds == null)
                {
                    return true;
                }
                if (!marker.IsStamp())
                {
                    return false;
                }

                var markerStampId = GetIdFromMarker(marker);

                switch (filterMode)
                {
                    case IssueFilterMode.OR:
                        return selectedIds.Contains(markerStampId);

                    case IssueFilterMode.NOT:
                        return !selectedIds.Contains(markerStampId);

                    // Any mode other than OR and NOT lets the marker through.
                    default:
                        return true;
                }
            }

            protected static Stamps StampsRef { get { return LSingleton<Stamps>.Instance; } }
        }
    }
}
