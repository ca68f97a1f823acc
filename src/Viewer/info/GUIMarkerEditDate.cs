/*
 * Show (the new form) or Refresh(DateTime) (the old form) stores the return callback and whether
 * "no change" is allowed, then SetDate picks the day and draws its month. Day cells call PickDay,
 * which marks the cell's day and reports it through onReturn at once. The month buttons only
 * redraw the calendar, and the restore button raises onRestore.
 */
using System;
using aux;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// Deadline editor: a month calendar (6 weeks from the Monday on or before the 1st) to pick a
    /// day, "no deadline" (MarkersHelper.NONE_DEADLINE) and, for multi-edit, "no change" (null).
    /// </summary>
    public class GUIMarkerEditDate : GUIMarkerEditBase<GUIMarkerEditDate.RefreshData>
    {
        public struct RefreshData
        {
            public DateTime date;
            public bool canSelectNone;
            public Action<RefNullable<DateTime>> OnReturn;
        }

        public const int DaysShown = 42;

        [SerializeField] private iGUILabel monthLabel;
        [SerializeField] private iGUIElement prevMonthButton;
        [SerializeField] private iGUIElement nextMonthButton;
        [SerializeField] private iGUIElement[] dayButtons = new iGUIElement[DaysShown];
        [SerializeField] private iGUIElement noDeadlineButton;
        [SerializeField] private iGUIElement restoreButton;
        [SerializeField] private Color selectedColor = new Color(0.75f, 0.85f, 1f);
        [SerializeField] private Color otherMonthColor = new Color(0.9f, 0.9f, 0.9f);

        private Action<RefNullable<DateTime>> onReturn;
        private bool canSelectNone;

        /// <summary>The old form's restore (no change) notification.</summary>
        public event Action onRestore;

        /// <summary>The chosen day (local date), or the none deadline.</summary>
        public DateTime SelectedDate { get; private set; }

        /// <summary>The first day of the month shown.</summary>
        public DateTime ShownMonth { get; private set; }

        private void Awake()
        {
            // Moving the month only changes the cells; SelectedDate stays, so it is highlighted
            // again if its month comes back into view.
            Subscribe(prevMonthButton, () => ShowMonth(ShownMonth.AddMonths(-1)));
            Subscribe(nextMonthButton, () => ShowMonth(ShownMonth.AddMonths(1)));
            for (int i = 0; i < dayButtons.Length; i++)
            {
                // Each lambda needs its own copy of the index; capturing i itself would give every
                // cell the final value, dayButtons.Length.
                int index = i;
                Subscribe(dayButtons[i], () => PickDay(index));
            }
            Subscribe(noDeadlineButton, () => Return(new RefNullable<DateTime>(MarkersHelper.NONE_DEADLINE)));
            Subscribe(restoreButton, Restore);
        }

        protected override void Show(RefreshData data)
        {
            onReturn = data.OnReturn;
            canSelectNone = data.canSelectNone;
            if (restoreButton != null)
                restoreButton.setEnabled(canSelectNone || onRestore != null);
            SetDate(data.date);
        }

        /// <summary>The old form's result: whether a date was chosen, and the date.</summary>
        public event Action<bool, DateTime> onFinish;

        /// <summary>Opens the editor in its old form on the given date (restore raises onRestore).</summary>
        public void Refresh(DateTime date)
        {
            // The old form turns the result into a pair: null gives (false, DateTime.MinValue),
            // and any other value gives (true, the date).
            onReturn = value =>
            {
                if (onFinish != null)
                    onFinish(value != null, value != null ? value.Value : DateTime.MinValue);
            };
            canSelectNone = false;
            if (restoreButton != null)
                restoreButton.setEnabled(true);
            SetDate(date);
        }

        private void SetDate(DateTime date)
        {
            // A none deadline is kept as NONE_DEADLINE and opens the calendar on today's month.
            // Other dates lose their time of day, so they compare equal to the midnight dates of
            // the cells.
            bool none = date.IsDeadlineNone();
            SelectedDate = none ? MarkersHelper.NONE_DEADLINE : date.Date;
            ShowMonth(none ? DateTime.Today : SelectedDate);
        }

        protected override void ClearEditor()
        {
            onReturn = null;
            canSelectNone = false;
        }

        /// <summary>The day shown at a cell of the calendar.</summary>
        public DateTime DayAt(int index)
        {
            // This is the Monday-first column of the 1st. For a month starting on a Wednesday
            // (DayOfWeek 3), offset = (3 + 6) % 7 = 2, so cell 0 is the Monday two days before the
            // 1st. For a Sunday start, offset is 6.
            int offset = ((int)ShownMonth.DayOfWeek + 6) % 7;
            return ShownMonth.AddDays(index - offset);
        }

        public void ShowMonth(DateTime month)
        {
            ShownMonth = new DateTime(month.Year, month.Month, 1);
            if (monthLabel != null)
                monthLabel.label.text = ShownMonth.ToString("MMMM yyyy");
            for (int i = 0; i < dayButtons.Length; i++)
            {
                var button = dayButtons[i];
                if (button == null)
                    continue;
                DateTime day = DayAt(i);
                button.label.text = day.Day.ToString();
                // The selected day wins over the month shading, so a selected day from a
                // neighbouring month is still highlighted.
                Color color = day == SelectedDate ? selectedColor : (day.Month == ShownMonth.Month ? Color.white : otherMonthColor);
                button.setBackgroundColor(color);
            }
        }

        public void PickDay(int index)
        {
            SelectedDate = DayAt(index);
            // The shown month is kept even when the cell belongs to a neighbouring month; the
            // redraw only moves the highlight.
            ShowMonth(ShownMonth);
            Return(new RefNullable<DateTime>(SelectedDate));
        }

        /// <summary>No change (multi-edit).</summary>
        public void Restore()
        {
            if (onRestore != null)
                onRestore();
            // A null result, meaning no change, is returned only when the caller allowed it
            // (multi-edit).
            if (canSelectNone)
                Return(null);
        }

        private void Return(RefNullable<DateTime> value)
        {
            if (onReturn != null)
                onReturn(value);
        }
    }
}
