/*
 * Feeds the date filter a marker's creation time, or null when MarkersHelper treats it as none.
 */
using System;
using vim;
using aux;

namespace issue.filter.date
{
	public class CreatedDateCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            if(MarkersHelper.IsDeadlineNone(marker.Created))
            {
                return null;
            }

            return marker.Created;
        }
    }
}
