/*
 * Day-count row for "in N days from now". Its extra include-now toggle becomes part of the rule
 * and can be clicked only while the row is toggled on.
 */
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;
using ui.common;

namespace issue.filter.date {
    [UsedImplicitly]
    public class InNDaysFromNowItemView : BaseDaysInputView {
        [SerializeField]
        private ToggleButton includeNowToggle;
        
        protected override void Awake() {
            base.Awake();
            
            includeNowToggle.clickCallback += IncludeNowToggle_clickCallback;
            
            RefreshToggleInteractable();
        }

        /// <summary>
        /// A null rule, or one whose IncludeNow is false, switches the toggle off.
        /// </summary>
        public void Refresh(InNDaysFromNowRule rule) {
            Refresh( (ushort?)rule?.DaysOffset );

            if ( rule is { IncludeNow: true } ) {
                includeNowToggle.On();
                return;
            }
            includeNowToggle.Off();
        }

        public override void Toggle(bool state) {
            base.Toggle( state );
            RefreshToggleInteractable();
        }
        
        /// <summary>
        /// Without a day value there is no rule; otherwise the current include-now state is
        /// captured into the rule.
        /// </summary>
        public override IDateFilterRule TryGetRule() {
            if ( value.HasValue )
                return new InNDaysFromNowRule( value.Value, includeNowToggle.IsOn );
            return null;
        }
        
        /// <summary>
        /// Flips the toggle explicitly and then asks for the row to be selected, so the tab
        /// publishes a rule with the new include-now state.
        /// </summary>
        private void IncludeNowToggle_clickCallback() {
            includeNowToggle.Toggle();
            DispatchShouldBecomeSelected();
        }

        private void RefreshToggleInteractable() {
            includeNowToggle.Interactable = IsToggled;
        }
    }
}
