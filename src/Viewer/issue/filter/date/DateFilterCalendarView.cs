/*
 * Calendar panel wrapping a DatePicker created from a prefab in Awake; the label above it mirrors
 * the picker value, and Cancel or Done ends the session through OnFinishedPickingValue. Show must
 * come after Awake, since it passes the initial value to the picker created there. A null argument
 * to the event comes both from Cancel and from Done with no date picked.
 */
using System;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using UserText = aux.UserText;


namespace issue.filter.date {

    public class DateFilterCalendarView : MonoBehaviour {

        [SerializeField]
        private Area container;
        [SerializeField]
        private Element cancelButton;
        [SerializeField]
        private Element doneButton;
        [SerializeField]
        private Element dateLabel;
        [SerializeField]
        private Transform datePickerContainer;
        [SerializeField]
        private DatePicker datePickerPrefab;
        [SerializeField]
        private DatePickerColorScheme datePickerColorScheme;

        private DatePicker datePicker;

        public event Action<DateTime?> OnFinishedPickingValue;

        private void Awake() {
            // The picker is created once and reused by every Show.
            datePicker = Instantiate(datePickerPrefab, datePickerContainer);
            datePicker.ApplyColorScheme(datePickerColorScheme);
            datePicker.Value.OnChanged += HandleDatePickerValueChanged;
            cancelButton.clickCallback += CancelButton_clickCallback;
            doneButton.clickCallback += DoneButton_clickCallback;
            // Fills the label before the first value change arrives.
            RefreshDateLabel();
        }

        public void Show(DateTime? dateTimeMaybe) {
            container.setEnabled(true);
            datePicker.Show(dateTimeMaybe);
        }
        
        public void Hide() {
            container.setEnabled(false);
        }

        private void HandleDatePickerValueChanged(DateTime? dateTimeMaybe) {
            RefreshDateLabel();
        }

        private void RefreshDateLabel() {
            var currentDateTimeMaybe = datePicker.Value.Value;
            if (currentDateTimeMaybe == null) {
                // An empty picker shows the localized "none" text rather than a date.
                dateLabel.Title = UserText.None;
                return;
            }
            dateLabel.Title = DateFilterDateTimeFormatter.ToFilterViewDateString(currentDateTimeMaybe.Value);
        }

        private void CancelButton_clickCallback() {
            OnFinishedPickingValue?.Invoke(null);
        }

        private void DoneButton_clickCallback() {
            // Done reports the picked day with its time cut off by DateTime.Date, which keeps the
            // value's Kind.
            var dateTimeMaybe = datePicker.Value.Value;
            if (dateTimeMaybe.HasValue) {
                dateTimeMaybe = dateTimeMaybe.Value.Date; // Always set time to 00:00:00
            }
            OnFinishedPickingValue?.Invoke(dateTimeMaybe);
        }
        
    }
}
