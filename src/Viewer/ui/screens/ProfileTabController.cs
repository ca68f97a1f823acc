/*
 * Runs the profile tab of the profile screen. Initialize binds the save button and the newsletter
 * toggle, and keeps the holder element whose visibility gates Refresh. Refresh asks the server for
 * the account and, on success, stores it in loaded and fills the fields. Save compares the trimmed
 * fields with loaded and sends only the differences, then on success reloads through Refresh. The
 * sending flag is shared by both paths, so no reload starts while an edit is in flight.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// The profile tab: first and last name, e-mail and the newsletter choice of the logged-in user.
    /// Refresh fills the fields from the account (while nothing is being edited); Save sends the fields
    /// that changed (amazon.lib.RevisionControl.RequestUserEdit) and shows the answer. An empty name or a malformed
    /// e-mail is refused before sending.
    /// </summary>
    [Serializable]
    public sealed class ProfileTabController
    {
        [SerializeField] private TextControl firstNameField = null;
        [SerializeField] private TextControl lastNameField = null;
        [SerializeField] private TextControl emailField = null;
        [SerializeField] private ToggleButton receiveEmailsToggle = null;
        [SerializeField] private Element saveButton = null;
        [SerializeField] private Element errorLabel = null;
        [SerializeField] private Element infoLabel = null;

        private iGUIElement holder;
        private bool sending;
        /// <summary>
        /// The last account data received; Save compares against it and sends every field while it
        /// is null.
        /// </summary>
        private amazon.lib.RevisionControl.UserDataInfo loaded;

        public bool IsVisible { get { return holder != null && holder.IsVisible(); } }

        public void Initialize(iGUIElement holder)
        {
            this.holder = holder;
            if (saveButton != null)
                saveButton.clickCallback += Save;
            if (receiveEmailsToggle != null)
                receiveEmailsToggle.clickCallback += () => receiveEmailsToggle.Toggle();
        }

        /// <summary>Reloads the account's data into the fields.</summary>
        public void Refresh()
        {
            if (!IsVisible || sending)
                return;
            amazon.lib.RevisionControl.RequestUserData((result, info) =>
            {
                // A failed or empty answer is dropped silently, leaving the fields and loaded as
                // they were.
                if (result != Result.Ok || info == null)
                    return;
                loaded = info;
                Show(info);
            });
        }

        private void Show(amazon.lib.RevisionControl.UserDataInfo info)
        {
            if (firstNameField != null) firstNameField.ValueSilent = info.firstname ?? string.Empty;
            if (lastNameField != null) lastNameField.ValueSilent = info.lastname ?? string.Empty;
            if (emailField != null) emailField.ValueSilent = info.email ?? string.Empty;
            if (receiveEmailsToggle != null) receiveEmailsToggle.SetState(info.receiveemails);
        }

        private void Save()
        {
            if (sending)
                return;
            ResetMessage();
            string first = firstNameField != null ? firstNameField.Value.Trim() : string.Empty;
            string last = lastNameField != null ? lastNameField.Value.Trim() : string.Empty;
            string email = emailField != null ? emailField.Value.Trim() : string.Empty;
            // The name is refused only when both parts are empty; one name alone is accepted.
            if (first.Length == 0 && last.Length == 0)
            {
                SetProfileError(aux.UserText.GetLocalizedString("Enter your name."));
                return;
            }
            // Only the first '@' is checked: "a@b" passes, while "@b" (index 0), "a@" (last
            // character) and "ab" (index -1) are refused.
            if (email.IndexOf('@') <= 0 || email.IndexOf('@') == email.Length - 1)
            {
                SetProfileError(aux.UserText.GetLocalizedString("Enter a valid e-mail address."));
                return;
            }
            bool receive = receiveEmailsToggle != null && receiveEmailsToggle.IsOn;
            var fields = new Dictionary<string, string>();
            if (loaded == null || first != loaded.firstname) fields["firstname"] = first;
            if (loaded == null || last != loaded.lastname) fields["lastname"] = last;
            if (loaded == null || email != loaded.email) fields["email"] = email;
            // The newsletter choice is sent as "1" or "0".
            if (loaded == null || receive != loaded.receiveemails) fields["receiveemails"] = receive ? "1" : "0";
            // When nothing changed, Save returns without a request and without any message, since
            // the earlier messages were already cleared above.
            if (fields.Count == 0)
                return;
            sending = true;
            amazon.lib.RevisionControl.RequestUserEdit(fields, result =>
            {
                // Cleared before Refresh is called, because Refresh returns at once while sending
                // is true.
                sending = false;
                if (result.IsOk)
                {
                    SetInfo(aux.UserText.ChangesApplied);
                    Refresh();
                }
                else
                    SetProfileError(aux.NetworkHelper.ToMessage(result.res, result.info));
            });
        }

        /// <summary>
        /// A null or empty message hides the label as well as clearing its text.
        /// </summary>
        public void SetProfileError(string message)
        {
            if (errorLabel != null)
            {
                errorLabel.Title = message ?? string.Empty;
                errorLabel.setEnabled(!string.IsNullOrEmpty(message));
            }
        }

        private void SetInfo(string message)
        {
            if (infoLabel != null)
            {
                infoLabel.Title = message ?? string.Empty;
                infoLabel.setEnabled(!string.IsNullOrEmpty(message));
            }
        }

        public void ResetMessage()
        {
            SetProfileError(string.Empty);
            SetInfo(string.Empty);
        }
    }
}
