/*
 * Hosts a date filter panel that shows one of two child views at a time, a main rule list or a
 * calendar, and forwards their clear and rule-selection events outward. Activate shows the main
 * view and subscribes to both children; Release hides them, unsubscribes and clears the main view.
 * Each Activate must be paired with a Release, otherwise handlers are added twice and each child
 * event is forwarded twice.
 */
using System;
using issue.filter.date;
using UnityEngine;

public class DateFilterView : MonoBehaviour
{
    public event Action OnClearClicked;

    [SerializeField] ui.common.Area container;

    [SerializeField] DateFilterMainView mainView;
    [SerializeField] DateFilterCalendarView calendarView;

    /// <summary>
    /// Kept so the main view can be shown again with the same rule set when the calendar closes.
    /// </summary>
    bool isUsingDeadlineRuleSet;
    
    public event Action<IDateFilterRule> OnUserSelectedRule;

    public void Activate(bool isUsingDeadlineRuleSet)
    {
        this.isUsingDeadlineRuleSet = isUsingDeadlineRuleSet;
        container.setEnabled(true);
        mainView.Show(isUsingDeadlineRuleSet);
        calendarView.Hide();

        mainView.OnClearClicked += MainView_OnClearClicked;
        mainView.OnCalendarCalled += MainView_OnCalendarCalled;
        calendarView.OnFinishedPickingValue += CalendarView_OnFinishedPickingValue;
        mainView.OnRuleSelected += MainView_OnRuleSelected;
    }

    public void Release()
    {
        mainView.Hide();
        calendarView.Hide();
        mainView.OnClearClicked -= MainView_OnClearClicked;
        mainView.OnCalendarCalled -= MainView_OnCalendarCalled;
        calendarView.OnFinishedPickingValue -= CalendarView_OnFinishedPickingValue;
        mainView.OnRuleSelected -= MainView_OnRuleSelected;

        mainView.Clear();

        container.setEnabled(false);
    }

    /// <summary>
    /// A null rule clears the main view's selection instead of being passed on.
    /// </summary>
    public void RefreshSelection(IDateFilterRule selectedRule)
    {
        if (selectedRule == null)
        {
            mainView.Clear();
            return;
        }

        mainView.RefreshSelection(selectedRule);
    }

    private void MainView_OnClearClicked()
    {
        OnClearClicked?.Invoke();
    }
    
    private void MainView_OnRuleSelected(IDateFilterRule rule)
    {
        OnUserSelectedRule?.Invoke(rule);
    }

    /// <summary>
    /// The main view hands over its current date, possibly null, as the calendar's starting value.
    /// </summary>
    private void MainView_OnCalendarCalled(DateTime? dtMaybe)
    {
        mainView.Hide();
        calendarView.Show(dtMaybe);
    }

    /// <summary>
    /// The calendar's result, possibly null, is handed to the main view once it is shown again.
    /// </summary>
    private void CalendarView_OnFinishedPickingValue(DateTime? dtMaybe)
    {
        calendarView.Hide();
        mainView.Show(isUsingDeadlineRuleSet);
        mainView.PassDateFromCalendar(dtMaybe);
    }
}
