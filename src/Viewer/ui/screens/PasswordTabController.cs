/*
 * Drives the password tab of the profile screen from its serialized fields. Initialize subscribes
 * Save to the save button, and setting UserInfo repaints the e-mail label and the button's passive
 * state. Save checks the three fields in a fixed order and stops at the first failure with one
 * localized error. It then sends the change and keeps the button passive until the answer arrives.
 * On success it clears the fields and shows a confirmation; otherwise it shows the server's error.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using ui.common;
using ui.text;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// The password tab: the current password, the new one and its repetition. Save checks that the new
    /// password is at least MinLength long, differs from the current one and is typed twice the same,
    /// then sends it (amazon.lib.RevisionControl.RequestUserEdit with the current password) and clears the fields.
    /// The tab is usable once the account's data (UserInfo) is known.
    /// </summary>
    [Serializable]
    public sealed class PasswordTabController
    {
        public const int MinLength = 6;

        [SerializeField] private TextControl currentPasswordField = null;
        [SerializeField] private TextControl newPasswordField = null;
        [SerializeField] private TextControl repeatPasswordField = null;
        [SerializeField] private Element emailLabel = null;
        [SerializeField] private Element saveButton = null;
        [SerializeField] private Element errorLabel = null;
        [SerializeField] private Element infoLabel = null;

        /// <summary>
        /// Null until the owner sets UserInfo; while it is null, Save does nothing and the button
        /// stays passive.
        /// </summary>
        private amazon.lib.RevisionControl.UserDataInfo userInfo;
        /// <summary>
        /// True from sending a request until its callback runs; it blocks a second Save and keeps
        /// the button passive.
        /// </summary>
        private bool sending;

        public amazon.lib.RevisionControl.UserDataInfo UserInfo
        {
            get { return userInfo; }
            set
            {
                userInfo = value;
                Repaint();
            }
        }

        public string ErrorMessage
        {
            get { return errorLabel != null ? errorLabel.Title : string.Empty; }
            set
            {
                if (errorLabel == null)
                    return;
                errorLabel.Title = value ?? string.Empty;
                // A null or empty message hides the label as well as clearing its text.
                errorLabel.setEnabled(!string.IsNullOrEmpty(value));
            }
        }

        /// <summary>
        /// Write-only counterpart of ErrorMessage, used for the success text.
        /// </summary>
        private string InfoMessage
        {
            set
            {
                if (infoLabel == null)
                    return;
                infoLabel.Title = value ?? string.Empty;
                infoLabel.setEnabled(!string.IsNullOrEmpty(value));
            }
        }

        /// <summary>
        /// Call once: each call adds Save to the click callback again.
        /// </summary>
        public void Initialize()
        {
            if (saveButton != null)
                saveButton.clickCallback += Save;
        }

        public void Repaint()
        {
            if (emailLabel != null)
                emailLabel.Title = userInfo != null ? userInfo.email ?? string.Empty : string.Empty;
            // Passive both before the account data is known and while a request is in flight.
            if (saveButton != null)
                saveButton.Passive = userInfo == null || sending;
        }

        private void Save()
        {
            if (userInfo == null || sending)
                return;
            // Messages from a previous attempt are cleared before the new checks run.
            ResetMessage();
            string current = currentPasswordField != null ? currentPasswordField.Value : string.Empty;
            string next = newPasswordField != null ? newPasswordField.Value : string.Empty;
            string repeat = repeatPasswordField != null ? repeatPasswordField.Value : string.Empty;
            if (string.IsNullOrEmpty(current))
            {
                ErrorMessage = aux.UserText.GetLocalizedString("Enter your current password.");
                return;
            }
            // The length counts characters of the untrimmed value, so with MinLength 6 "abc12" (5)
            // is refused while "abc 12" (6) passes this check.
            if (next.Length < MinLength)
            {
                ErrorMessage = string.Format(aux.UserText.GetLocalizedString("The new password must have at least {0} characters."), MinLength);
                return;
            }
            // Checked before the repetition, so a new password equal to the current one is
            // reported as such even if the repeat field differs.
            if (next == current)
            {
                ErrorMessage = aux.UserText.GetLocalizedString("The new password is the same as the current one.");
                return;
            }
            if (next != repeat)
            {
                ErrorMessage = aux.UserText.GetLocalizedString("The passwords do not match.");
                return;
            }
            // Set and repainted before the request, so the button turns passive right away.
            sending = true;
            Repaint();
            var fields = new Dictionary<string, string> { { "oldpassword", current }, { "password", next } };
            amazon.lib.RevisionControl.RequestUserEdit(fields, result =>
            {
                sending = false;
                // On failure the fields keep their values so they can be corrected; the Repaint at
                // the end makes the button active again in both cases.
                if (result.IsOk)
                {
                    Clear();
                    InfoMessage = aux.UserText.GetLocalizedString("The password was changed.");
                }
                else
                    ErrorMessage = aux.NetworkHelper.ToMessage(result.res, result.info);
                Repaint();
            });
        }

        private void Clear()
        {
            if (currentPasswordField != null) currentPasswordField.ValueSilent = string.Empty;
            if (newPasswordField != null) newPasswordField.ValueSilent = string.Empty;
            if (repeatPasswordField != null) repeatPasswordField.ValueSilent = string.Empty;
        }

        public void ResetMessage()
        {
            ErrorMessage = string.Empty;
            InfoMessage = string.Empty;
        }
    }
}
