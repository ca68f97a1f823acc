/*
 * Main date filter panel: shows either the deadline tab or the created/closed tab, a from/to
 * summary of the selected rule and a clear button, and re-raises the active tab's rule selections
 * and calendar requests. Show and Hide must alternate, since Show subscribes to whichever tab it
 * activates and Hide unsubscribes from the last one. Calendar results come back in through
 * PassDateFromCalendar.
 */
using System;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using UserText = aux.UserText;


namespace issue.filter.date {

    public class DateFilterMainView : MonoBehaviour {

        [SerializeField]
        private Area container;
        [SerializeField]
        private Element clearButton;
        [SerializeField]
        private iGUIPanel fromToHeaderPanel;
        [SerializeField]
        private DateDataView fromDateView;
        [SerializeField]
        private DateDataView toDateView;
        [SerializeField]
        private DeadlineDateFilterTabView deadlineTabView;
        [SerializeField]
        private CreatedClosedDateFilterTabView createdClosedTabView;
        
        private IDateFilterMainViewTab activeTab;

        public event Action OnClearClicked;
        public event Action<IDateFilterRule> OnRuleSelected;
        public event Action<DateTime?> OnCalendarCalled;

        private void Awake() {
            // Starts with everything hidden; Show reveals one tab.
            fromToHeaderPanel.enabled = false;
            deadlineTabView.Hide();
            createdClosedTabView.Hide();
            clearButton.clickCallback += ClearButton_clickCallback;
        }

        public void Show(bool isUsingDeadlineRuleSet) {
            container.setEnabled(true);
            // The flag decides which tab becomes active and so receives rule display and calendar
            // dates.
            if (isUsingDeadlineRuleSet) {
                deadlineTabView.Show();
                activeTab = deadlineTabView;
            } else {
                createdClosedTabView.Show();
                activeTab = createdClosedTabView;
            }
            activeTab.OnRuleSelected += ActiveTab_OnRuleSelected;
            activeTab.OnCalendarCalled += ActiveTab_OnCalendarCalled;
        }

        public void Hide() {
            activeTab.OnRuleSelected -= ActiveTab_OnRuleSelected;
            activeTab.OnCalendarCalled -= ActiveTab_OnCalendarCalled;
            activeTab.Hide();
            container.setEnabled(false);
        }

        public void RefreshSelection(IDateFilterRule selectedRule) {
            // The from/to summary appears only when the rule has at least one bound, so NotSetRule
            // hides it.
            fromToHeaderPanel.enabled = selectedRule != null
                && (selectedRule.FromDate != null || selectedRule.ToDate != null);
            fromDateView.Refresh(selectedRule?.FromDate);
            toDateView.Refresh(selectedRule?.ToDate);
            // A null rule leaves the tab's own state as it is; otherwise the rule shows itself in
            // the active tab, which Show must already have set.
            if (selectedRule != null) {
                selectedRule.ShowIn(activeTab);
            }
        }

        public void Clear() {
            fromToHeaderPanel.enabled = false;
            fromDateView.Refresh(null);
            toDateView.Refresh(null);
            // Both tabs are cleared, not only the active one.
            deadlineTabView.Clear();
            createdClosedTabView.Clear();
        }

        public void PassDateFromCalendar(DateTime? dateTimeMaybe) {
            // Before the first Show there is no active tab and the date is dropped.
            if (activeTab != null) {
                activeTab.PassDateFromCalendar(dateTimeMaybe);
            }
        }

        private void ActiveTab_OnRuleSelected(IDateFilterRule rule) {
            OnRuleSelected?.Invoke(rule);
        }

        private void ActiveTab_OnCalendarCalled(DateTime? dateTimeMaybe) {
            OnCalendarCalled?.Invoke(dateTimeMaybe);
        }

        private void ClearButton_clickCallback() {
            OnClearClicked?.Invoke();
        }

    }
}
