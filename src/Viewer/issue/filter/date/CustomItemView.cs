/*
 * Row for a custom date comparison. A relation combo box selects one of six relations, and one or
 * two date pickers supply the dates; whenever any of these change, the row rebuilds currentRule.
 * Rules from saved data enter through the Refresh overloads, which fill the pickers and select the
 * relation. User edits go through TryRefreshCurrentRule, which keeps the rule null until the input
 * is complete and then asks for the row to be selected. Opening a calendar records the requesting
 * picker and raises OnCalendarCalled; PassDateFromCalendar later delivers the chosen date to that
 * same picker.
 */
using System;
using System.Diagnostics;
using aux;
using Debug = UnityEngine.Debug;
using iGUI;
using ui.common;
using UnityEngine;

namespace issue.filter.date {
    public class CustomItemView : BaseItemView {
        [Header("Relation picker")]
        [SerializeField]
        private Area relationPickerArea;
        [SerializeField]
        private ExpandableComboBox relationComboBox;
        
        [Header("Date data pickers")]
        [SerializeField]
        private DateDataPicker mainDateDataPicker;
        [SerializeField]
        private Area datePickerSeparator;
        [SerializeField]
        private DateDataPicker secondaryDateDataPicker;
        
        /// <summary>
        /// Rule built from the current inputs, or null while the relation or a needed date is
        /// missing; HasValidData reads this field.
        /// </summary>
        private IDateFilterRule currentRule;
        /// <summary>
        /// Picker that requested the calendar. It is set in CallForCalendar and cleared when
        /// PassDateFromCalendar runs, whether or not a date came back.
        /// </summary>
        private DateDataPicker calendarTarget;
        
        public event Action<DateTime?> OnCalendarCalled;

        public override bool HasValidData => currentRule != null;
        
        protected override void Awake() {
            base.Awake();
            
            relationComboBox.SetNoneSelectedStringProvider(() => {
                return UserText.GetLocalizedString("Select");
            });
            
            relationComboBox.Items.OnSelectedItemWasChanged += _ => HandleSelectedRelationChanged();
            // Opening or closing the relation list also asks for the row to be selected.
            relationComboBox.OnExpandedChanged += _ => DispatchShouldBecomeSelected();
            
            mainDateDataPicker.OnValueChanged += TryRefreshCurrentRule;
            mainDateDataPicker.OnOpenCalendarRequested += () => CallForCalendar(mainDateDataPicker);
            
            secondaryDateDataPicker.OnValueChanged += TryRefreshCurrentRule;
            secondaryDateDataPicker.OnOpenCalendarRequested += () => CallForCalendar(secondaryDateDataPicker);

            // Starts with no relation and runs the change handler once, so the pickers hide and
            // the rule is null. The relation picker is then disabled again, because the change
            // handler always enables it.
            HandleRelationPassedFromData(Relation.NONE);
            HandleSelectedRelationChanged();
            relationPickerArea.enabled = false;
        }

        public void SetUsingDeadlineRuleSet(bool isUsingDeadlineRuleSet) {
            mainDateDataPicker.SetDefaultRelativeIsPositive(isUsingDeadlineRuleSet);
            secondaryDateDataPicker.SetDefaultRelativeIsPositive(isUsingDeadlineRuleSet);
        }

        public override IDateFilterRule TryGetRule() => currentRule;
        
        /// <summary>
        /// A null date leaves the target picker unchanged; in either case the target is forgotten
        /// and the rule is rebuilt.
        /// </summary>
        public void PassDateFromCalendar(DateTime? dateTimeMaybe) {
            if ( dateTimeMaybe.HasValue && calendarTarget != null ) {
                var dateTime = dateTimeMaybe.Value;
                calendarTarget.Refresh(new AbsoluteDateData(dateTime));
            }
            
            calendarTarget = null;
            TryRefreshCurrentRule();
        }

        /// <summary>
        /// Each Refresh overload loads the rule's date into the main picker (both pickers for
        /// Between) before selecting the matching relation in the combo box.
        /// </summary>
        public void Refresh(EqualCustomRule rule) {
            mainDateDataPicker.RefreshFromData(rule.FromDate);
            HandleRelationPassedFromData(Relation.Equal);
        }
        public void Refresh(MoreCustomRule rule) {
            mainDateDataPicker.RefreshFromData(rule.TargetDate);
            HandleRelationPassedFromData(Relation.More);
        }
        public void Refresh(MoreOrEqualCustomRule rule) {
            mainDateDataPicker.RefreshFromData(rule.FromDate);
            HandleRelationPassedFromData(Relation.MoreOrEqual);
        }
        public void Refresh(LessCustomRule rule) {
            mainDateDataPicker.RefreshFromData(rule.ToDate);
            HandleRelationPassedFromData(Relation.Less);
        }
        public void Refresh(LessOrEqualCustomRule rule) {
            mainDateDataPicker.RefreshFromData(rule.TargetDate);
            HandleRelationPassedFromData(Relation.LessOrEqual);
        }
        public void Refresh(BetweenCustomRule rule) {
            mainDateDataPicker.RefreshFromData(rule.Date1);
            secondaryDateDataPicker.RefreshFromData(rule.Date2);
            HandleRelationPassedFromData(Relation.Between);
        }
        /// <summary>
        /// Ends in the same state as after Awake: no relation, empty pickers and a disabled
        /// relation picker.
        /// </summary>
        public void Clear() {
            mainDateDataPicker.Clear();
            secondaryDateDataPicker.Clear();
            HandleRelationPassedFromData(Relation.NONE);
            relationPickerArea.enabled = false;
        }
        
        /// <summary>
        /// Asks for the row to be selected first, then remembers the picker so the calendar's
        /// answer goes back to it. A picker with no value sends null.
        /// </summary>
        private void CallForCalendar(DateDataPicker picker) {
            DispatchShouldBecomeSelected();
            calendarTarget = picker;
            OnCalendarCalled?.Invoke(picker.Value?.Value);
        }
        
        /// <summary>
        /// Enables the relation picker on every relation change, including the one run from Awake.
        /// </summary>
        private void HandleSelectedRelationChanged() {
            RefreshDateDataPickersVisibility();
            TryRefreshCurrentRule();
            relationPickerArea.enabled = true;
        }
        
        /// <summary>
        /// The combo box item id is the enum value, so NONE selects id -1.
        /// </summary>
        private void HandleRelationPassedFromData(Relation relation) {
            relationComboBox.Items.SelectedItemId = (int)relation;
            relationComboBox.FireRefreshRequest();
        }

        /// <summary>
        /// The rule stays null while no relation is chosen, the main date is empty, or Between
        /// lacks its second date; for example, Between with only the first date gives null. The row
        /// asks to be selected even when the rule ends up null.
        /// </summary>
        private void TryRefreshCurrentRule() {
            var currentRelation = GetCurrentRelation();
            if ( (currentRelation == Relation.NONE) ||
                 (mainDateDataPicker.Value == null) ||
                 (currentRelation == Relation.Between && secondaryDateDataPicker.Value == null) ) {
                currentRule = null;
            } else {
                switch ( currentRelation ) {
                    case Relation.Equal:
                        currentRule = new EqualCustomRule( mainDateDataPicker.Value );
                        break;
                    case Relation.More:
                        currentRule = new MoreCustomRule( mainDateDataPicker.Value );
                        break;
                    case Relation.MoreOrEqual:
                        currentRule = new MoreOrEqualCustomRule( mainDateDataPicker.Value );
                        break;
                    case Relation.Less:
                        currentRule = new LessCustomRule( mainDateDataPicker.Value );
                        break;
                    case Relation.LessOrEqual:
                        currentRule = new LessOrEqualCustomRule( mainDateDataPicker.Value );
                        break;
                    case Relation.Between:
                        currentRule = new BetweenCustomRule( mainDateDataPicker.Value, secondaryDateDataPicker.Value );
                        break;
                    default:
                        currentRule = null;
                        break;
                }
            }
            
            DispatchShouldBecomeSelected();
        }

        /// <summary>
        /// Any id above Between falls back to Equal; for example, id 7 gives Equal, while -1 stays
        /// NONE.
        /// </summary>
        private Relation GetCurrentRelation() {
            var currentRelationRaw = (Relation)(int)relationComboBox.Items.SelectedItemId;
            if ( (int)currentRelationRaw > (int)Relation.Between )
                currentRelationRaw = Relation.Equal;
            return currentRelationRaw;
        }

        /// <summary>
        /// Pickers hide when no relation is set or the row is off. Between shows both pickers and
        /// the separator; every other relation shows only the main picker.
        /// </summary>
        private void RefreshDateDataPickersVisibility() {
            var currentRelationRaw = GetCurrentRelation();
            
            if ( currentRelationRaw == Relation.NONE || !IsToggled ) {
                mainDateDataPicker.Hide();
                datePickerSeparator.setEnabled( false );
                secondaryDateDataPicker.Hide();
                return;
            } 
            
            if ( currentRelationRaw == Relation.Between ) {
                mainDateDataPicker.Show();
                datePickerSeparator.setEnabled( true );
                secondaryDateDataPicker.Show();
                return;
            }
            
            mainDateDataPicker.Show();
            datePickerSeparator.setEnabled( false );
            secondaryDateDataPicker.Hide();
        }

        /// <summary>
        /// Turning the row on or off also enables or disables the relation picker and recomputes
        /// picker visibility, which depends on IsToggled.
        /// </summary>
        public override void Toggle(bool state) {
            base.Toggle( state );
            
            relationPickerArea.enabled = state;
            RefreshDateDataPickersVisibility();
        }

        /// <summary>
        /// Values match the combo box item ids, with NONE as -1 for no selection.
        /// </summary>
        private enum Relation {
            NONE = -1,
            Equal = 0,
            More = 1,
            MoreOrEqual = 2,
            Less = 3,
            LessOrEqual = 4,
            Between = 5,
        }
    }
}
