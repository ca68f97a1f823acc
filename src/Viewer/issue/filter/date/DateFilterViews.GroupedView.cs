/*
 * Base item view with a numeric days box of up to three digits, whose parsed number is kept in a
 * nullable field for subclasses; the item counts as having valid data only once that field holds a
 * number. Focusing, leaving or editing the box asks for the item to become selected, and the box
 * is interactable only while the item is toggled.
 */
using aux;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;


namespace issue.filter.date {
    public abstract class BaseDaysInputView : BaseItemView {
        
        [SerializeField]
        private Area inputGroup;
        [SerializeField]
        private OnelineField input;

        private const int MAX_INPUT_DIGITS = 3;
        
        protected ushort? value;

        protected override void Awake() {
            base.Awake();
            input.ShouldChangeValue += Input_ShouldChangeValue;
            input.valueChangeCallback += Input_ValueChangeCallback;
            input.focusCallback += (c) => DispatchShouldBecomeSelected();
            input.unFocusCallback += (c) => DispatchShouldBecomeSelected();
            RefreshInputInteractable();
        }

        /// <summary>
        /// Sets the field directly and writes the text through ValueSilent rather than Value.
        /// </summary>
        protected void Refresh(ushort? value) {
            this.value = value;
            if (!value.HasValue) {
                input.ValueSilent = null;
            } else {
                input.ValueSilent = value.Value.ToString();
            }
        }

        public override void Toggle(bool state) {
            base.Toggle(state);
            RefreshInputInteractable();
        }

        private void RefreshInputInteractable() {
            inputGroup.Interactable = IsToggled;
        }

        /// <summary>
        /// A click anywhere on the item moves focus into the box unless it already has it.
        /// </summary>
        protected override void OnClicked() {
            base.OnClicked();
            if (!input.Focused) {
                input.focus();
            }
        }

        private void Input_ValueChangeCallback(TextControl textControl) {
            // An emptied box clears the value, making HasValidData false; text that fails to parse
            // keeps the previous value.
            if (string.IsNullOrEmpty(input.Value)) {
                value = null;
            } else {
                ushort number;
                if (ushort.TryParse(input.Value, out number)) {
                    value = number;
                }
            }
            DispatchShouldBecomeSelected();
        }

        private bool Input_ShouldChangeValue(string before, string after) {
            return after.Length <= MAX_INPUT_DIGITS
                && TypeHelper.ValidateDigits(before, after);
        }

        public override bool HasValidData => value.HasValue;
        
    }
}
