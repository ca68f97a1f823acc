/*
 * Feeds the date filter a marker's deadline, or null when MarkersHelper treats it as none, which
 * only a boundless rule matches.
 */
using System;
using vim;
using aux;

namespace issue.filter.date
{
	public class DeadlineCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            if(MarkersHelper.IsDeadlineNone(marker.Deadline))
            {
                return null;
            }

            return marker.Deadline;
        }
    }
}
