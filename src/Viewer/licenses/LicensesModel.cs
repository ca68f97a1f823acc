using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using vim;

namespace licenses
{
    /// <summary>
    /// The signed-in user's licences and the one chosen for a new project. The choice is valid only
    /// for an unfrozen licence with at least collaborate role (the rule of LicensesHelper).
    /// </summary>
    public class LicensesModel
    {
        List<UserInfo.License> licenses = new List<UserInfo.License>();
        UserInfo requestedFor;

        public event Action OnRequestWasSend;
        public event Action OnModelWasChanges;

        public bool IsRequestInProgress { get; private set; }

        public IList<UserInfo.License> Licenses
        {
            get { return licenses; }
        }

        public UserInfo.License CurrentLicense { get; private set; }

        public bool IsValid
        {
            get { return CurrentLicense != null && IsUsable(CurrentLicense); }
        }

        public static bool IsUsable(UserInfo.License license)
        {
            return license != null && !license.frozen && license.role >= UserInfo.UserRole.UR_COLLABORATOR;
        }

        /// <summary>Asks the server for the user's licences again; the answer refills the model.</summary>
        public void FierRequestToUpdate()
        {
            if (IsRequestInProgress || UserInfo.CurrentUser == null)
            {
                return;
            }
            IsRequestInProgress = true;
            requestedFor = UserInfo.CurrentUser;
            OnRequestWasSend?.Invoke();
            amazon.lib.RevisionControl.UpdateUserLicensesAsync(res =>
            {
                IsRequestInProgress = false;
                // An answer for a user who is no longer signed in is dropped.
                if (requestedFor != UserInfo.CurrentUser)
                {
                    return;
                }
                Refresh();
            });
        }

        /// <summary>Takes the user's current licence list; the choice is kept when still listed, else the first usable one.</summary>
        public void Refresh()
        {
            var user = UserInfo.CurrentUser;
            licenses = user != null ? user.GetLicenses().ToList() : new List<UserInfo.License>();
            var current = CurrentLicense != null ? licenses.FirstOrDefault(x => x.id == CurrentLicense.id) : null;
            CurrentLicense = current ?? licenses.FirstOrDefault(IsUsable) ?? licenses.FirstOrDefault();
            OnModelWasChanges?.Invoke();
        }

        public void Select(UserInfo.License license)
        {
            if (CurrentLicense == license)
            {
                return;
            }
            CurrentLicense = license;
            OnModelWasChanges?.Invoke();
        }

        public void Reset()
        {
            licenses = new List<UserInfo.License>();
            CurrentLicense = null;
            requestedFor = null;
            OnModelWasChanges?.Invoke();
        }
    }
}
