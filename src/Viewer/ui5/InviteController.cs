using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// The invite field of the sharing screen: e-mail addresses typed or pasted, separated by commas,
    /// semicolons, spaces or line breaks. GetInvitees gives the distinct well-formed addresses (case
    /// ignored); those that are not are marked in the hint line. The invite button is enabled while the
    /// field holds at least one address.
    /// </summary>
    public sealed class InviteController : MonoBehaviour
    {
        [SerializeField] private InputField inputField = null;
        [SerializeField] private Text hintElement = null;
        [SerializeField] private Button inviteButton = null;

        private static readonly Regex emailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        private static readonly char[] separators = { ',', ';', ' ', '\n', '\r', '\t' };

        private bool visible;

        private void Awake()
        {
            if (inputField != null)
                inputField.onValueChanged.AddListener(text => RefreshView());
        }

        private string Text
        {
            get { return inputField != null ? inputField.text ?? string.Empty : string.Empty; }
            set
            {
                if (inputField != null)
                    inputField.text = value;
                RefreshView();
            }
        }

        private static List<string> Split(string text)
        {
            return text.Split(separators, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>The distinct well-formed addresses of the field, in the order typed.</summary>
        public List<string> GetInvitees()
        {
            var result = new List<string>();
            foreach (var address in Split(Text))
                if (emailPattern.IsMatch(address) && !result.Contains(address, StringComparer.OrdinalIgnoreCase))
                    result.Add(address);
            return result;
        }

        /// <summary>Puts addresses back into the field (after the ones already there).</summary>
        public void AddInvitee(List<string> invitees)
        {
            if (invitees == null || invitees.Count == 0)
                return;
            var all = Split(Text);
            foreach (var address in invitees)
                if (!all.Contains(address, StringComparer.OrdinalIgnoreCase))
                    all.Add(address);
            Text = string.Join(", ", all.ToArray());
        }

        public void RemoveAll()
        {
            Text = string.Empty;
        }

        public void RefreshView()
        {
            var wrong = Split(Text).Where(a => !emailPattern.IsMatch(a)).ToList();
            if (hintElement != null)
            {
                hintElement.text = wrong.Count == 0 ? string.Empty
                    : string.Format(aux.UserText.GetLocalizedString("Not an e-mail address: {0}"), string.Join(", ", wrong.ToArray()));
                hintElement.enabled = visible && wrong.Count > 0;
            }
            if (inviteButton != null)
                inviteButton.interactable = GetInvitees().Count > 0;
        }

        public void ViewWillAppear()
        {
            visible = true;
            RefreshView();
        }

        public void ViewDidAppear()
        {
            if (inputField != null)
                inputField.ActivateInputField();
        }

        public void ViewWillDisappear()
        {
            if (inputField != null)
                inputField.DeactivateInputField();
        }

        public void ViewDidDisappear()
        {
            visible = false;
            RefreshView();
        }
    }
}
