/*
 * Drives the two-factor code panel from its model. Assigning Model resets the typed code, the
 * message, the pending-send flag and the resend timer. Tick shows the holder only while a model is
 * set, and it makes the buttons passive while a send is pending. Submit and Resend pass the code
 * or request to the model and ignore answers that arrive after Model has changed. Initialize hooks
 * up the buttons and Enter key, and it takes the success and close actions.
 */
using System;
using amazon.lib;
using aux;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;

namespace tfa
{
    /// <summary>
    /// The code panel of the login screen, shown while Model is set: the user types the code (Enter or
    /// the confirm button sends it), may have it sent again (after ResendDelay seconds) or go back to the
    /// login form. A good code finishes the sign-in and calls the success action; the panel's close
    /// button calls the close action.
    /// </summary>
    [Serializable]
    public sealed class TwoFactorAuthentificationController
    {
        public const float ResendDelay = 30f;

        [SerializeField] private iGUIElement holder = null;
        [SerializeField] private TextControl codeField = null;
        [SerializeField] private Element confirmButton = null;
        [SerializeField] private Element resendButton = null;
        [SerializeField] private Element backButton = null;
        [SerializeField] private Element closeButton = null;
        [SerializeField] private Element messageLabel = null;

        private TwoFactorAuthentificationModel model;
        private Action onSuccess;
        private Action onClose;
        private bool sending;
        private float resendAllowedAt;

        public TwoFactorAuthentificationModel Model
        {
            get { return model; }
            set
            {
                // Assigning the same model again keeps the typed code and the running timer.
                if (model == value)
                    return;
                // Only a change from a model to null wipes that model's password, as the back
                // button and a successful submit do.
                if (model != null && value == null)
                    model.Forget();
                model = value;
                sending = false;
                // The timer starts at each assignment. A model set at 100 s of real time allows a
                // resend from 130 s. realtimeSinceStartup does not depend on Time.timeScale.
                resendAllowedAt = Time.realtimeSinceStartup + ResendDelay;
                if (codeField != null)
                {
                    codeField.ValueSilent = string.Empty;
                    if (model != null)
                        codeField.focus();
                }
                Message = string.Empty;
                Tick();
            }
        }

        private string Message
        {
            set
            {
                if (messageLabel == null)
                    return;
                messageLabel.Title = value ?? string.Empty;
                // The label is hidden while there is no message.
                messageLabel.setEnabled(!string.IsNullOrEmpty(value));
            }
        }

        public void Initialize(Action onSuccess, Action onClose)
        {
            this.onSuccess = onSuccess;
            this.onClose = onClose;
            if (confirmButton != null)
                confirmButton.clickCallback += Submit;
            if (codeField != null)
                codeField.enterKeyCallback += field => Submit();
            if (resendButton != null)
                resendButton.clickCallback += Resend;
            if (backButton != null)
                backButton.clickCallback += () => Model = null;
            if (closeButton != null)
                closeButton.clickCallback += () => { if (this.onClose != null) this.onClose(); };
            Tick();
        }

        /// <summary>Keeps the panel and its buttons in step with the model (called every frame by the login screen).</summary>
        public void Tick()
        {
            // setEnabled is called only when the shown state differs from the wanted one.
            if (holder != null && holder.enabled != (model != null))
                holder.setEnabled(model != null);
            if (model == null)
                return;
            if (confirmButton != null)
                confirmButton.Passive = sending || codeField == null || string.IsNullOrEmpty(codeField.Value.Trim());
            if (resendButton != null)
            {
                // The resend button is hidden for methods that cannot resend. It is passive while
                // a send is pending or the delay has not passed.
                resendButton.enabled = model.CanResend;
                resendButton.Passive = sending || Time.realtimeSinceStartup < resendAllowedAt;
            }
        }

        private void Submit()
        {
            if (model == null || sending || codeField == null || string.IsNullOrEmpty(codeField.Value.Trim()))
                return;
            sending = true;
            Message = string.Empty;
            // The model is captured so that an answer for an earlier model, after back or a new
            // login, leaves the current state alone.
            var current = model;
            current.Submit(codeField.Value, result =>
            {
                if (model != current)
                    return;
                sending = false;
                if (result.IsOk)
                {
                    // Clearing Model first hides the panel and empties the field before onSuccess
                    // runs.
                    Model = null;
                    if (onSuccess != null)
                        onSuccess();
                }
                else
                {
                    // Rejected-code results show one fixed text. Other failures use
                    // NetworkHelper's message. The field is emptied so the user can type the code
                    // again.
                    Message = result.res == Result.WrongPassword || result.res == Result.INCORRECT_AUTH || result.res == Result.InvalidParameters
                        ? UserText.GetLocalizedString("The code is not correct.")
                        : NetworkHelper.ToMessage(result.res, result.info);
                    codeField.ValueSilent = string.Empty;
                }
            });
        }

        private void Resend()
        {
            if (model == null || sending || !model.CanResend || Time.realtimeSinceStartup < resendAllowedAt)
                return;
            // The timer restarts before the request, so clicks within ResendDelay are ignored
            // whatever the answer is.
            resendAllowedAt = Time.realtimeSinceStartup + ResendDelay;
            var current = model;
            current.Resend(result =>
            {
                if (model != current)
                    return;
                // The message shows either a confirmation or the network error. A resend never
                // sets the sending flag.
                Message = result.IsOk ? UserText.GetLocalizedString("A new code was sent.") : NetworkHelper.ToMessage(result.res, result.info);
            });
        }
    }
}
