/*
 * Feeds the date filter a closed marker's status time; open markers, and a status time
 * MarkersHelper treats as none, give null.
 */
using System;
using vim;
using aux;

namespace issue.filter.date
{
	public class ClosedDateCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            if(marker.Status != Marker.StatusEnum.Closed
                || MarkersHelper.IsDeadlineNone(marker.t_Status))
            {
                return null;
            }

            return marker.t_Status;
        }
    }
}
