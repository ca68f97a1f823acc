/*
 * Holds a set of issue GUIDs: while the set is non-empty only markers whose GUID it contains
 * match, and while it is empty every marker matches. SetIssueGuids returns whatever
 * TypeHelper.ReplaceHashSetInPlace returns for the existing and the new set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using vim;

namespace issue.filter.custom
{
	public class SpecificIssuesCustomCoreFilter : ICoreFilter
	{
		public bool IsActive => Guids != null && Guids.Any();
		public HashSet<Guid> Guids { get; private set; }

		public SpecificIssuesCustomCoreFilter()
		{
			Guids = new HashSet<Guid>();
		}

		public bool SetIssueGuids(HashSet<Guid> guids)
		{
			return TypeHelper.ReplaceHashSetInPlace(Guids, guids);
		}

		public bool MatchFilter(Marker marker)
		{
			if (!IsActive)
				return true;
			return Guids.Contains(marker.GUID);
		}
	}
}
