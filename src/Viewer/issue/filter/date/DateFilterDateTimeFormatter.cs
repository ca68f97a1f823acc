/*
 * Formats a filter date as a two-digit day, an abbreviated month name and a four-digit year in the
 * current localization culture; the "/" in the pattern is replaced by that culture's date
 * separator.
 */
using System;
using aux;


namespace issue.filter.date {
    public static class DateFilterDateTimeFormatter {

        public static string ToFilterViewDateString(this DateTime dt) {
            var culture = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;
            return dt.ToString("dd/MMM/yyyy", culture);
        }

    }
}
