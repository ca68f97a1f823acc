/*
 * Converts the time to local time, then formats it with Markers2's non-converting formatter, fixed
 * flags and a space separator.
 */
using System;

namespace zenrovex.util {
	public static class ZENROVEXDateTimeFormatter {
		public static string ToZENROVEXDateTimeString( this DateTime DT ) {
			return Markers2.GetDateTimeStringNoLocalConvert( DT.ToLocalTime(), true, false, " " );
		}
	}
}
