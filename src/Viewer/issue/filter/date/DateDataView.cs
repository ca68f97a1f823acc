/*
 * Shows one filter bound as a date label plus a marker saying whether the date is relative or
 * absolute.
 */
using System;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using Element = ui.common.Element;


namespace issue.filter.date {

    public class DateDataView : MonoBehaviour {

        [SerializeField]
        private Element dateLabel;
        [SerializeField]
        private Element isRelativeLabel;

        public void Refresh(IDateData data) {
            // A missing bound shows a dash and hides the marker.
            if (data == null) {
                isRelativeLabel.enabled = false;
                dateLabel.Title = "-";
                return;
            }
            isRelativeLabel.enabled = true;
            isRelativeLabel.Title = data.IsRelative
                ? UserText.DateDataRelative
                : UserText.DateDataAbsolute;
            var culture = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;
            var nowDateTime = DateTime.UtcNow;
            var dataDateTime = data.Value;
            // Dates in the current year, checked against UTC now, drop the year: "MMM dd" versus
            // "MMM dd, yyyy", with month names from the current localization culture.
            if (dataDateTime.Year == nowDateTime.Year) {
                dateLabel.Title = dataDateTime.ToString("MMM dd", culture);
            } else {
                dateLabel.Title = dataDateTime.ToString("MMM dd, yyyy", culture);
            }
        }

    }
}
