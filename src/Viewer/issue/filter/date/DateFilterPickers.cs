/*
 * Editor for one date bound that switches between a relative-offset tab and an absolute-date tab
 * with a toggle. DateDataPicker's Value is read from whichever tab the toggle selects, and only
 * relative-tab edits and toggle flips raise OnValueChanged; the absolute tab only asks for a
 * calendar, and its date comes back through Refresh. Both Refresh overloads and Clear set the
 * toggle first and then redraw tab visibility, so the toggle and the visible tab agree after each
 * of these calls.
 */
using System;
using aux;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;


namespace issue.filter.date {

    public class DateDataPicker : MonoBehaviour {

        [SerializeField]
        private Area container;
        [SerializeField]
        private ToggleButton relativeToggle;
        [SerializeField]
        private RelativeDateDataPickerTab relativeTab;
        [SerializeField]
        private AbsoluteDateDataPickerTab absoluteTab;

        public event Action OnOpenCalendarRequested;
        public event Action OnValueChanged;

        /// <summary>
        /// The relative tab yields null while its number box is empty; the absolute tab yields its
        /// stored date.
        /// </summary>
        public IDateData Value => relativeToggle.IsOn
            ? (IDateData) relativeTab.Value
            : absoluteTab.Value;

        private void Awake() {
            relativeTab.OnValueChanged += RelativeTab_OnValueChanged;
            absoluteTab.OnOpenCalendarRequested += AbsoluteTab_OnOpenCalendarRequested;
            relativeToggle.clickCallback += RelativeToggle_clickCallback;
            // Relative mode is the starting mode.
            relativeToggle.On();
            RefreshTabsVisibility();
        }

        /// <summary>
        /// Only stored; it takes effect at the relative tab's next Clear.
        /// </summary>
        public void SetDefaultRelativeIsPositive(bool isRelativePositiveByDefault) {
            relativeTab.SetDefaultPositive(isRelativePositiveByDefault);
        }

        public void Show() {
            container.setEnabled(true);
        }

        public void Hide() {
            container.setEnabled(false);
        }

        public void RefreshFromData(IDateData data) {
            // Hands this picker to the data's ShowIn; the two typed Refresh overloads below match
            // the absolute and derivative data kinds.
            data.ShowIn(this);
        }

        public void Refresh(AbsoluteDateData data) {
            relativeToggle.Off();
            RefreshTabsVisibility();
            absoluteTab.RefreshFromData(data);
        }
        
        public void Refresh(DerivativeDateData data) {
            relativeToggle.On();
            RefreshTabsVisibility();
            relativeTab.RefreshFromData(data);
        }

        /// <summary>
        /// Returns to relative mode, empties the relative value and resets the absolute tab to
        /// today; no change event is raised.
        /// </summary>
        public void Clear() {
            relativeToggle.On();
            RefreshTabsVisibility();
            relativeTab.Clear();
            absoluteTab.Clear();
        }

        private void RelativeToggle_clickCallback() {
            // The click handler flips the toggle itself, then the visible tab follows and
            // listeners are told, since Value now reads the other tab.
            relativeToggle.Toggle();
            RefreshTabsVisibility();
            DispatchValueChanged();
        }

        private void RefreshTabsVisibility() {
            if (relativeToggle.IsOn) {
                relativeTab.Show();
                absoluteTab.Hide();
            } else {
                relativeTab.Hide();
                absoluteTab.Show();
            }
        }

        private void RelativeTab_OnValueChanged() {
            DispatchValueChanged();
        }

        private void AbsoluteTab_OnOpenCalendarRequested() {
            OnOpenCalendarRequested?.Invoke();
        }

        private void DispatchValueChanged() {
            OnValueChanged?.Invoke();
        }

    }


    /// <summary>
    /// Absolute tab: shows one date and asks for the calendar when its area is clicked; Value
    /// changes only through RefreshFromData or Clear.
    /// </summary>
    public class AbsoluteDateDataPickerTab : MonoBehaviour {

        [SerializeField]
        private Area container;
        [SerializeField]
        private Element selectedDateLabel;
        [SerializeField]
        private Area calendarOpenArea;

        public event Action OnOpenCalendarRequested;

        public IDateData Value { get; private set; }

        private void Awake() {
            calendarOpenArea.clickCallback += CalendarOpenArea_clickCallback;
        }

        public void Show() {
            container.setEnabled(true);
        }

        public void Hide() {
            container.setEnabled(false);
        }

        public void RefreshFromData(AbsoluteDateData dateData) {
            // Converted to local time for the label only; the stored data is kept as given.
            var localDateTime = dateData.Value.ToLocalTime();
            selectedDateLabel.Title = DateFilterDateTimeFormatter.ToFilterViewDateString(localDateTime);
            Value = dateData;
        }
        
        public void Clear() {
            // Clear uses today's local date at midnight, so Value is not null after Clear.
            var currentDateTimeDate = DateTime.Today;
            selectedDateLabel.Title = DateFilterDateTimeFormatter.ToFilterViewDateString(currentDateTimeDate);
            Value = new AbsoluteDateData(currentDateTimeDate);
        }

        private void CalendarOpenArea_clickCallback() {
            OnOpenCalendarRequested?.Invoke();
        }

    }


    /// <summary>
    /// Relative tab: builds a DerivativeDateData from a signed number of up to three digits and a
    /// unit, recomputing Value on each edit, sign flip, unit change or click outside the field.
    /// </summary>
    public class RelativeDateDataPickerTab : MonoBehaviour {

        /// <summary>
        /// Three digits cap input at 999, which fits the ushort parse below.
        /// </summary>
        private const int MAX_INPUT_DIGITS = 3;
        
        [SerializeField]
        private Area container;
        [SerializeField]
        private ToggleButton positiveToggle;
        [SerializeField]
        private OnelineField numberInput;
        [SerializeField]
        private Element unitsButton;
        [SerializeField]
        private Element currentUnitLabel;

        /// <summary>
        /// Sign applied by Clear; while editing, the toggle itself holds the sign.
        /// </summary>
        private bool isPositiveByDefault;
        private DateDataUnits units;

        public event Action OnValueChanged;
        public IDateData Value { get; private set; }

        private void Awake() {
            numberInput.ShouldChangeValue += Input_ShouldChangeValue;
            numberInput.valueChangeCallback += Input_ValueChangeCallback;
            numberInput.OnExternalClick += RefreshValueFromComponents;
            positiveToggle.clickCallback += PositiveToggle_clickCallback;
            unitsButton.clickCallback += UnitsButton_clickCallback;
        }

        public void SetDefaultPositive(bool isRelativePositiveByDefault) {
            isPositiveByDefault = isRelativePositiveByDefault;
        }
        
        public void Show() {
            container.setEnabled(true);
        }

        public void Hide() {
            container.setEnabled(false);
        }

        public void RefreshFromData(DerivativeDateData dateData) {
            // The field shows the magnitude and the toggle carries the sign.
            numberInput.Value = (dateData.TimeOffset >= 0
                ? dateData.TimeOffset
                : - dateData.TimeOffset).ToString();
            // An offset of zero leaves the toggle as it was.
            if (dateData.TimeOffset > 0) {
                positiveToggle.On();
            } else if (dateData.TimeOffset < 0) {
                positiveToggle.Off();
            }
            units = dateData.TimeOffsetUnits;
            RefreshUnitsLabels();
            Value = dateData;
        }

        public void Clear() {
            numberInput.Value = string.Empty;
            if (isPositiveByDefault) {
                positiveToggle.On();
            } else {
                positiveToggle.Off();
            }
            units = DateDataUnits.Days;
            RefreshUnitsLabels();
            // Value becomes null without raising OnValueChanged.
            Value = null;
        }

        private void UnitsButton_clickCallback() {
            // Steps to the next enum value and wraps back to Days after Months.
            var nextUnits = units + 1;
            if (nextUnits > DateDataUnits.Months) {
                nextUnits = DateDataUnits.Days;
            }
            units = nextUnits;
            RefreshUnitsLabels();
            RefreshValueFromComponents();
        }

        private void PositiveToggle_clickCallback() {
            // Like the relative toggle, this click handler flips the toggle itself.
            positiveToggle.Toggle();
            RefreshValueFromComponents();
        }

        private void Input_ValueChangeCallback(ui.text.TextControl textControl) {
            RefreshValueFromComponents();
        }

        /// <summary>
        /// Rejects edits longer than three characters or ones failing the digit check.
        /// </summary>
        private bool Input_ShouldChangeValue(string before, string after) {
            return after.Length <= MAX_INPUT_DIGITS
                && TypeHelper.ValidateDigits(before, after);
        }

        /// <summary>
        /// Empty or unparsable text yields null; otherwise the number is negated when the toggle is
        /// off, e.g. "5" with the toggle off in Weeks gives an offset of -5 weeks.
        /// </summary>
        private void RefreshValueFromComponents() {
            var prevValue = Value;
            var isPositive = positiveToggle.IsOn;
            ushort number;
            if (string.IsNullOrEmpty(numberInput.Value)
                || !ushort.TryParse(numberInput.Value, out number)
            ) {
                Value = null;
            } else {
                Value = new DerivativeDateData(isPositive
                    ? number
                    : -number,
                    units
                );
            }
            
            // Fires only on a real change: null to a value, a value to null, or two values that
            // IsSame rejects; null to null stays silent.
            var didValueChange = (Value == null && prevValue != null)
                || (Value != null && prevValue == null)
                || (Value != null && !Value.IsSame(prevValue));
            if (didValueChange) {
                OnValueChanged?.Invoke();
            }
        }

        private void RefreshUnitsLabels() {
            switch (units) {
                case DateDataUnits.Months:
                    unitsButton.Title = UserText.Months;
                    currentUnitLabel.Title = UserText.CurrentMonth;
                    break;
                case DateDataUnits.Weeks:
                    unitsButton.Title = UserText.Weeks;
                    currentUnitLabel.Title = UserText.CurrentWeek;
                    break;
                case DateDataUnits.Days:
                    unitsButton.Title = UserText.Days;
                    currentUnitLabel.Title = UserText.CurrentDay;
                    break;
                // Any other enum value shows an error title on both labels.
                default:
                    unitsButton.Title = UserText.ErrorTitle;
                    currentUnitLabel.Title = UserText.ErrorTitle;
                    break;
            }
        }

    }
}
