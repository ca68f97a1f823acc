/*
 * Edits a single title string. Refresh stores a validator and a return callback, shows the
 * validated title and focuses the field. Every edit passes through the validator and is written
 * back, and the return button or the Enter key sends the validated text to the callback. It
 * reports itself as never active for toggle input and ignores consumed input.
 */
using input2;

using iGUI;

using System;

using ui.common;
using ui.text;

using UnityEngine;

namespace info
{
    [RequireComponent ( typeof ( iGUIElement ) )]
    public class GUIMarkerEditTitle: MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, input2.IConsumer, IRefreshableBy<GUIMarkerEditTitle.RefreshData>, IClearable
    {
        [SerializeField] private iGUIElement container;
        [SerializeField] private Element returnButton;
        [SerializeField] private MultilineField textField;

        public event Action<string> OnReturn;
        private event Func<string, string> ValidatorFunc;

        public struct RefreshData
        {
            public string title;
            public Action<string> OnReturn;
            public Func<string, string> ValidatorFunc;
        }

        private void Awake()
        {
            returnButton.clickCallback += OnReturnClicked;
            textField.valueChangeCallback += OnValueChanged;
            // Pressing Enter behaves the same as clicking the return button.
            textField.enterKeyCallback += delegate { OnReturnClicked(); };
        }

        bool IToggleConsumer.IsActive
        {
            get { return false; }
        }

        void IConsumer.Consume(IReusableData inputData) { }
        void IConsumer.Fill ( Input2Log log ) { }

        public bool IsOpen()
        {
            return container.enabled;
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            ValidatorFunc = data.ValidatorFunc;
            OnReturn = data.OnReturn;
            textField.ValueSilent = ValidateInputText(data.title);
            FocusOnText();
        }

        /// <summary>
        /// The validator's result replaces the typed text through ValueSilent, so the field always
        /// shows the validated form.
        /// </summary>
        private void OnValueChanged(TextControl a)
        {
            a.ValueSilent = ValidateInputText(a.Value);
        }
        private string ValidateInputText(string text)
        {
            if(ValidatorFunc != null)
            {
                text = ValidatorFunc(text);
            }

            return text;
        }

        /// <summary>
        /// The validator is dropped before the text is reset, so the previous validator is not
        /// applied to the empty value.
        /// </summary>
        void IClearable.Clear()
        {
            OnReturn = null;
            ValidatorFunc = null;
            textField.Value = string.Empty;
        }
        private void FocusOnText()
        {
            textField.focus();
        }

        public void ToggleVisible(bool visible)
        {
            container.enabled = visible;
        }

        /// <summary>
        /// The text is validated once more at return, so the callback gets the same form the field
        /// enforces.
        /// </summary>
        private void OnReturnClicked()
        {
            if (OnReturn != null)
            {
                OnReturn(ValidateInputText(textField.Value));
            }
        }
    }
}
