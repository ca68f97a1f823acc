/*
 * Keeps Emails, the set of marker assignee addresses that are not in the project team, and raises
 * OnEmailsChanged after every update. The constructor subscribes to project load and unload,
 * marker additions and team changes. A full load rebuilds from the current team and all markers,
 * later events adjust the sets incrementally, and an unload that is not an app quit empties both.
 * Addresses from markers and from team users both pass through AccountController.ValidateEmail, so
 * they are compared in the same form.
 */
namespace services {
    using aux;
    using System.Collections.Generic;
    using UnityEngine;
    using ralveto;

    // отслеживает нет ли в маркерах email'ов не из принадлежащих команде проекта.
    public class MissingAssigneeTracker {
        public event System.Action OnEmailsChanged;


        /// <summary>
        /// Addresses of the current team, kept apart so that later marker additions can be checked
        /// against them.
        /// </summary>
        HashSet<string> teamEmails;


        public HashSet<string> Emails { get; private set; }


        public MissingAssigneeTracker() {
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;

            Singleton<Markers2>.Instance.OnMarkersAdded += HandleMarkersAdded;
            Singleton<AccountController>.Instance.TeamChanged += HandleTeamChanged;

            Emails = new HashSet<string>();
            teamEmails = new HashSet<string>();
        }

        private void Initialize() {
            var accountCtrl = Singleton<AccountController>.Instance;

            var users = accountCtrl.Users;

            RefreshDataFromTeam(users);

            var markers = Singleton<Markers2>.Instance.markers;

            AddDataFromMarkers(markers);


            OnEmailsChanged?.Invoke();
        }


        /// <summary>
        /// Only adds: no address is removed here, and markers with a null or empty assignee are
        /// skipped.
        /// </summary>
        private void AddDataFromMarkers(List<MarkerComponent> markers) {
            foreach (var marker in markers) {
                var email = marker.data.Assigned;

                if (string.IsNullOrEmpty(email)) {
                    continue;
                }

                email = AccountController.ValidateEmail(email);

                if (teamEmails.Contains(email) == false) {
                    Emails.Add(email);
                }
            }
        }

        private void RefreshDataFromTeam(List<ralveto.Project.TeamUser> users) {
            // Former members go back into Emails before the new list is subtracted, so an address
            // dropped from the team stays in Emails from then on, even if no marker holds it.
            Emails.UnionWith(teamEmails);
            teamEmails.Clear();

            foreach (var user in users) {
                var email = AccountController.ValidateEmail(user.EMail);
                Emails.Remove(email);

                teamEmails.Add(email);
            }
        }





        private void HandleProjectFullyLoaded(ralveto.Project project, bool willLoad3d) {
            Initialize();
        }

        private void HandleProjectUnloading(ralveto.Project project, bool isOnAppQuit) {
            // On app quit the sets are left as they are and no change event fires.
            if (isOnAppQuit == false) {
                Clear();
            }
        }

        private void HandleTeamChanged(List<ralveto.Project.TeamUser> users) {
            RefreshDataFromTeam(users);

            OnEmailsChanged?.Invoke();
        }

        private void HandleMarkersAdded(List<MarkerComponent> markers) {
            AddDataFromMarkers(markers);

            OnEmailsChanged?.Invoke();
        }

        private void Clear() {
            Emails.Clear();
            teamEmails.Clear();

            OnEmailsChanged?.Invoke();
        }
    }
}
