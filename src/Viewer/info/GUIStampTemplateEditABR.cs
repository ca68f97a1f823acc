/*
 * Keeps the caller's data from Show until the next Show or ClearEditor; every text change runs the
 * text through the validator, writes back the result when it differs, and updates Done's passive
 * state and the error label. Done, from the button or the Enter key, needs a non-empty validated
 * value that the caller's check accepts, and returns the validated text.
 */
using System;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// Abbreviation editor of a stamp template: the typed text passes the caller's validator
    /// (length, characters) before it is shown or returned; Done is refused while the caller's
    /// check (a unique abbreviation) fails.
    /// </summary>
    public class GUIStampTemplateEditABR : GUIMarkerEditBase<GUIStampTemplateEditABR.RefreshData>
    {
        public struct RefreshData
        {
            public string abr;
            public Func<string, string> ValidatorFunc;
            public Func<string, bool> CanApply;
            public Action<string> OnReturn;
        }

        [SerializeField] private iGUITextfield textField;
        [SerializeField] private iGUIElement doneButton;
        [SerializeField] private iGUILabel errorLabel;

        /// <summary>
        /// The callbacks from Awake read this, so they use the validator and handler of the latest
        /// Show; ClearEditor resets it so all its functions are null.
        /// </summary>
        private RefreshData data;

        public string Value { get { return textField != null ? textField.value : string.Empty; } }

        private void Awake()
        {
            if (textField != null)
            {
                textField.valueChangeCallback += e => OnValueChanged();
                // Enter reaches Done directly, so Done checks CanApply itself.
                textField.enterKeyCallback += e => Done();
            }
            Subscribe(doneButton, Done);
        }

        protected override void Show(RefreshData newData)
        {
            data = newData;
            if (textField != null)
                textField.setValue(Validate(data.abr));
            RefreshDone();
        }

        private string Validate(string text)
        {
            // Null text counts as empty; with no validator the text passes unchanged.
            text = text ?? string.Empty;
            return data.ValidatorFunc != null ? data.ValidatorFunc(text) : text;
        }

        private void OnValueChanged()
        {
            string valid = Validate(textField.value);
            // Comparing first means text that is already valid is not written again.
            if (valid != textField.value)
                textField.setValue(valid);
            RefreshDone();
        }

        private bool CanApply()
        {
            string value = Validate(Value);
            return !string.IsNullOrEmpty(value) && (data.CanApply == null || data.CanApply(value));
        }

        private void RefreshDone()
        {
            bool can = CanApply();
            if (doneButton != null)
                doneButton.setPassive(!can);
            // The error shows only when some text is typed but refused; an empty field just leaves
            // Done passive.
            if (errorLabel != null)
                errorLabel.setEnabled(!can && !string.IsNullOrEmpty(Value));
        }

        public void Done()
        {
            // Repeats the check because Enter reaches here even while the button is passive.
            if (!CanApply())
                return;
            if (data.OnReturn != null)
                data.OnReturn(Validate(Value));
        }

        protected override void ClearEditor()
        {
            data = new RefreshData();
            if (textField != null)
                textField.setValue(string.Empty);
        }
    }
}
