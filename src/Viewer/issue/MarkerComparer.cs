/*
 * Orders marker elements by their marker data in up to four tiers: notification weight with the
 * heavier first (only when unread-first is on), a primary comparison, a secondary comparison, and
 * finally creation order with the newest first. The primary and secondary tiers are SubComparers,
 * each holding a comparison delegate picked by SortingType plus a direction, set from raw values
 * or from an ISortingOptionsProvider. By default the primary tier sorts by creation date
 * descending and the secondary tier has no method, so it ties until it is configured.
 */
using aux;
using services;
using System;
using System.Collections.Generic;
using vim;

namespace issue
{
    namespace sorting
    {
        public class MarkerComparer : IComparer<MarkerElement2>
        {
            /// <summary>
            /// A null Method reports a tie so the next tier decides; Ascending false swaps the
            /// arguments, which reverses the order.
            /// </summary>
            private class SubComparer : IComparer<Marker>
            {
                public Func<Marker, Marker, int> Method;
                public bool Ascending;

                public int Compare(Marker m1, Marker m2)
                {
                    if (Method == null)
                    {
                        return 0;
                    }
                    return Ascending ? Method(m1, m2) : Method(m2, m1);
                }
            }

            /// <summary>
            /// When true, notification weight is compared before any tier, so it overrides the
            /// primary sort.
            /// </summary>
            private bool unreadFirst;
            private SubComparer primaryComparer;
            private SubComparer secondaryComparer;
            private NaturalOrderComparer naturalOrderComparer;

            public MarkerComparer()
            {
                primaryComparer = new SubComparer
                {
                    Method = CompareByCreatedDate,
                    Ascending = false
                };

                secondaryComparer = new SubComparer
                {
                    Method = null,
                    Ascending = false
                };

                naturalOrderComparer = new NaturalOrderComparer();
            }

            public void SetUnreadOption(bool value)
            {
                unreadFirst = value;
            }

            public bool IsUnreadFirst()
            {
                return unreadFirst;
            }

            public void SetPrimarySortingOptions(ISortingOptionsProvider provider)
            {
                SetPrimarySortingOptions(provider.GetSortingType(), provider.GetAscending());
            }

            public void SetSecondarySortingOptions(ISortingOptionsProvider provider)
            {
                SetSecondarySortingOptions(provider.GetSortingType(), provider.GetAscending());
            }

            public void SetPrimarySortingOptions(SortingType type, bool ascending)
            {
                primaryComparer.Method = GetCompareMethodBySortingType(type);
                primaryComparer.Ascending = ascending;
            }

            public void SetSecondarySortingOptions(SortingType type, bool ascending)
            {
                secondaryComparer.Method = GetCompareMethodBySortingType(type);
                secondaryComparer.Ascending = ascending;
            }

            /// <summary>
            /// Delegates made from the same method on the same instance compare equal, so this
            /// finds whether either tier uses the method for that type. Types with no case all map
            /// to CompareById, so any two of them count as the same sort.
            /// </summary>
            public bool HasSortingOfType(SortingType sortingType)
            {
                var method = GetCompareMethodBySortingType(sortingType);
                return primaryComparer.Method == method || secondaryComparer.Method == method;
            }

            public int Compare(MarkerElement2 m1, MarkerElement2 m2)
            {
                // Only markerComponent.data is compared; an element whose component or data is
                // null throws.
                return CompareMarkerDataInternal(m1.markerComponent.data, m2.markerComponent.data);
            }

            private Func<Marker, Marker, int> GetCompareMethodBySortingType(SortingType type)
            {
                switch (type)
                {
                    case SortingType.Deadline:
                        return CompareByDeadline;

                    case SortingType.Status:
                        return CompareByStatus;

                    case SortingType.Priority:
                        return CompareByPriority;

                    case SortingType.Assignee:
                        return CompareByAssigne;

                    case SortingType.LastCommentDate:
                        return CompareByLastCommentDate;

                    case SortingType.LastUpdateDate:
                        return CompareByLastUpdateDate;

                    case SortingType.Unread:
                        // Unread used as a tier sorts by weight in that tier's own direction,
                        // apart from unreadFirst.
                        return CompareByNotificatoin;

                    case SortingType.CreationDate:
                        return CompareByCreatedDate;

                    case SortingType.Title:
                        return CompareByTitle;
                        
                    // Any SortingType without a case sorts by Id.
                    default:
                        return CompareById;
                }
            }

            private int CompareMarkerDataInternal(Marker m1, Marker m2)
            {
                var result = 0;
                if (unreadFirst)
                {
                    // Arguments are swapped so the heavier weight comes first: weights 3 and 0
                    // give 0.CompareTo(3) = -1, which puts m1 ahead.
                    result = CompareByNotificatoin(m2, m1);
                }

                if (result == 0)
                {
                    var mainSortRes = primaryComparer.Compare(m1, m2);
                    if (mainSortRes == 0)
                    {
                        var additionalSortRes = secondaryComparer.Compare(m1, m2);
                        if (additionalSortRes == 0)
                        {
                            // The last tie-break swaps its arguments, so newer creation order
                            // comes first whatever the primary direction is.
                            return CompareByCreatedDate(m2, m1);
                        }

                        return additionalSortRes;
                    }

                    return mainSortRes;
                }

                return result;
            }

            private int CompareById(Marker m1, Marker m2)
            {
                return m1.Id.CompareTo(m2.Id);
            }

            private int CompareByNotificatoin(Marker m1, Marker m2)
            {
                int w1 = MarkersHelper.NotificationsWeight(m1);
                int w2 = MarkersHelper.NotificationsWeight(m2);
                return w1.CompareTo(w2);
            }

            /// <summary>
            /// When exactly one marker has Id 0, Created decides, since an Id of 0 would otherwise
            /// sort below every other id; for example, an Id 0 marker created after an Id 5 marker
            /// sorts after it. Otherwise Id decides, and Created only breaks equal ids.
            /// </summary>
            private int CompareByCreatedDate(Marker m1, Marker m2)
            {
                bool m1Optimistic = m1.Id == 0;
                bool m2Optimistic = m2.Id == 0;
                if (m1Optimistic != m2Optimistic)
                {
                    return m1.Created.CompareTo(m2.Created);
                }
                else
                {
                    var idResult = CompareById(m1, m2);
                    if (idResult == 0)
                    {
                        return m1.Created.CompareTo(m2.Created);
                    }
                    return idResult;
                }
            }

            /// <summary>
            /// Priority and status order by their enum integer values.
            /// </summary>
            private int CompareByPriority(Marker m1, Marker m2)
            {
                return ((int)m1.Priority).CompareTo((int)m2.Priority);
            }

            private int CompareByStatus(Marker m1, Marker m2)
            {
                return ((int)m1.Status).CompareTo((int)m2.Status);
            }

            /// <summary>
            /// Users come from AccountController and are looked up on every comparison. If both are
            /// found, full names compare by culture-aware string comparison. If exactly one is
            /// found, it goes first. If neither is found, a null Assigned sorts after a non-null
            /// one, two nulls tie, and other values compare as raw strings.
            /// </summary>
            private int CompareByAssigne(Marker m1, Marker m2)
            {
                var assignedUser1 = Singleton<AccountController>.Instance.FindUser(m1.Assigned);
                var assignedUser2 = Singleton<AccountController>.Instance.FindUser(m2.Assigned);
                if (assignedUser1 == null || assignedUser2 == null)
                {
                    if (assignedUser1 == assignedUser2)
                    {
                        // can be both null or both empty string
                        if (m1.Assigned == null || m2.Assigned == null)
                        {
                            return m1.Assigned == m2.Assigned ? 0 : (m2.Assigned == null ? -1 : 1);
                        }
                        else
                        {
                            return m1.Assigned.CompareTo(m2.Assigned);
                        }
                    }
                    else
                    {
                        return assignedUser2 == null ? -1 : 1;
                    }
                }
                else
                {
                    return assignedUser1.FullName.CompareTo(assignedUser2.FullName);
                }
            }

            /// <summary>
            /// Booleans order false before true, so in ascending order markers without a deadline
            /// (NONE_DEADLINE) go after those with one; two such markers compare equal.
            /// </summary>
            private int CompareByDeadline(Marker m1, Marker m2)
            {
                bool m1NoDeadline = m1.Deadline == MarkersHelper.NONE_DEADLINE;
                bool m2NoDeadline = m2.Deadline == MarkersHelper.NONE_DEADLINE;
                if (m1NoDeadline != m2NoDeadline)
                {
                    return m1NoDeadline.CompareTo(m2NoDeadline);
                }
                else
                {
                    return m1.Deadline.CompareTo(m2.Deadline);
                }
            }

            private int CompareByLastCommentDate(Marker m1, Marker m2)
            {
                // An unset date (default DateTime) means no comment. If both are unset,
                // notification weight decides; if one is unset, it sorts after the dated one in
                // ascending order; otherwise the dates compare.
                bool m1NoComments = m1.Commented == default(DateTime);
                bool m2NoComments = m2.Commented == default(DateTime);
                if (m1NoComments && m2NoComments)
                {
                    return CompareByNotificatoin(m1, m2);
                }
                else if (m1NoComments != m2NoComments)
                {
                    return m1NoComments.CompareTo(m2NoComments);
                }
                else
                {
                    return m1.Commented.CompareTo(m2.Commented);
                }
            }
            
            private int CompareByLastUpdateDate(Marker m1, Marker m2)
            {
                // Same rules as for comments, applied to Updated.
                bool m1NoChanges = m1.Updated == default(DateTime);
                bool m2NoChanges = m2.Updated == default(DateTime);
                if (m1NoChanges && m2NoChanges)
                {
                    return CompareByNotificatoin(m1, m2);
                }
                else if (m1NoChanges != m2NoChanges)
                {
                    return m1NoChanges.CompareTo(m2NoChanges);
                }
                else
                {
                    return m1.Updated.CompareTo(m2.Updated);
                }
            }

            /// <summary>
            /// One NaturalOrderComparer instance is reused for every title comparison.
            /// </summary>
            private int CompareByTitle(Marker m1, Marker m2)
            {
                return naturalOrderComparer.Compare(m1.Title, m2.Title);
            }
        }
    }
}
