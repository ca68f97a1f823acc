using System;
using UnityEngine;

/// <summary>The colours of a date picker: header, days of the shown month, other days, today, the picked day.</summary>
[CreateAssetMenu]
public class DatePickerColorScheme : ScriptableObject
{
    public Color headerText = Color.black;
    public Color dayText = Color.black;
    public Color otherMonthDayText = Color.gray;
    public Color todayText = new Color(0.11f, 0.52f, 0.93f);
    public Color selectedDayText = Color.white;
    public Color selectedDayBackground = new Color(0.11f, 0.52f, 0.93f);
    public Color dayBackground = Color.clear;
}

/// <summary>
/// A month calendar: six weeks of day buttons (from Monday) around the shown month, arrows to the
/// months before and after, and a clear button. Value is the picked day (null: none).
/// </summary>
public class DatePicker : MonoBehaviour, IDatePickerColorSchemeConsumer
{
    public const int DaysShown = 42;

    [SerializeField] ui.common.Element monthLabel;
    [SerializeField] ui.common.Element previousMonthButton;
    [SerializeField] ui.common.Element nextMonthButton;
    [SerializeField] ui.common.Element clearButton;
    /// <summary>DaysShown buttons, week by week.</summary>
    [SerializeField] ui.common.ToggleButton[] dayButtons;

    public readonly EventedProperty<DateTime?> Value = new EventedProperty<DateTime?>();

    /// <summary>The first day of the month shown.</summary>
    public DateTime ShownMonth { get; private set; }

    DatePickerColorScheme scheme;

    void Awake()
    {
        ShownMonth = FirstOfMonth(DateTime.Today);
        if (previousMonthButton != null)
            previousMonthButton.clickCallback += () => ShowMonth(ShownMonth.AddMonths(-1));
        if (nextMonthButton != null)
            nextMonthButton.clickCallback += () => ShowMonth(ShownMonth.AddMonths(1));
        if (clearButton != null)
            clearButton.clickCallback += () => { Value.Value = null; Refresh(); };
        if (dayButtons != null)
        {
            for (int i = 0; i < dayButtons.Length; i++)
            {
                int index = i;
                dayButtons[i].clickCallback += () => Pick(GetDay(index));
            }
        }
    }

    public void ApplyColorScheme(DatePickerColorScheme scheme)
    {
        this.scheme = scheme;
        Refresh();
    }

    /// <summary>Shows the month of the date (this month without one) with the date picked.</summary>
    public void Show(DateTime? date)
    {
        Value.Value = date.HasValue ? date.Value.Date : (DateTime?)null;
        ShowMonth(FirstOfMonth(date ?? DateTime.Today));
    }

    public void ShowMonth(DateTime month)
    {
        ShownMonth = FirstOfMonth(month);
        Refresh();
    }

    public void Pick(DateTime day)
    {
        Value.Value = day.Date;
        if (day.Month != ShownMonth.Month || day.Year != ShownMonth.Year)
            ShownMonth = FirstOfMonth(day);
        Refresh();
    }

    /// <summary>The day the button at index shows: the grid starts on the Monday on or before the 1st.</summary>
    public DateTime GetDay(int index)
    {
        int offset = ((int)ShownMonth.DayOfWeek + 6) % 7;
        return ShownMonth.AddDays(index - offset);
    }

    static DateTime FirstOfMonth(DateTime date)
    {
        return new DateTime(date.Year, date.Month, 1);
    }

    void Refresh()
    {
        if (monthLabel != null)
        {
            monthLabel.Title = ShownMonth.ToString("MMMM yyyy");
            if (scheme != null)
                monthLabel.LabelColor = scheme.headerText;
        }
        if (dayButtons == null)
            return;
        var picked = Value.Value;
        for (int i = 0; i < dayButtons.Length; i++)
        {
            var day = GetDay(i);
            var button = dayButtons[i];
            bool isPicked = picked.HasValue && picked.Value == day;
            button.Title = day.Day.ToString();
            button.SetState(isPicked);
            if (scheme == null)
                continue;
            button.LabelColor = isPicked ? scheme.selectedDayText
                : day == DateTime.Today ? scheme.todayText
                : day.Month == ShownMonth.Month ? scheme.dayText : scheme.otherMonthDayText;
            button.backgroundColor = isPicked ? scheme.selectedDayBackground : scheme.dayBackground;
        }
    }
}
