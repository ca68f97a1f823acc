/*
 * Keeps one team manager for the loaded cloud project in a static field. It is built on first
 * access after the loaded project changes and disposed when it is replaced. Each manager owns a
 * LicenseManager for the project's licence and forwards that manager's change event as its own
 * OnWasChanged. The team list and e-mail map are replaced by server answers, and each team
 * operation wraps one request in an AsyncProcessRight and asks for the team again on success.
 * IsChanged, ApplyChanges and Revert only pass through to the licence manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using ralveto;
using threading;
using static ralveto.Project;

namespace project.settings
{
    /// <summary>
    /// The team of the loaded cloud project and the right levels of its licence, as the server lists
    /// them, with the team operations (invite, remove, change level, change owner). There is one for
    /// the loaded project: Instance follows LoadedProject and is null for a local project or none.
    /// </summary>
    public class ProjectTeamManager : IProjectTeamManager
    {
        /// <summary>
        /// The cached manager, compared by reference with the loaded project on each access.
        /// </summary>
        static ProjectTeamManager instance;

        /// <summary>The manager of the loaded cloud project (made on first use after a project change).</summary>
        public static ProjectTeamManager Instance
        {
            get
            {
                var project = LoadedProject.Instance;
                if (instance != null && instance.project == project)
                {
                    // For the same project the cached manager is reused and no request is sent.
                    return instance;
                }
                if (instance != null)
                {
                    // Disposed before it is dropped, so answers still on their way for the old
                    // project no longer change its team or reach its listeners.
                    instance.Dispose();
                    instance = null;
                }
                // A local project, or no project, leaves Instance null, which IsActive and
                // LicenseManagerInstance then report.
                if (project != null && !project.IsLocal)
                {
                    instance = new ProjectTeamManager(project);
                    // A new manager at once asks for the team and for the licence's users and
                    // levels.
                    instance.requestUpdateUsersAndRights();
                }
                return instance;
            }
        }

        /// <summary>
        /// Goes through Instance, so reading it may build or dispose a manager.
        /// </summary>
        public static ILicenseManager LicenseManagerInstance
        {
            get { return Instance != null ? Instance.LicenseManager : null; }
        }

        public static bool IsActive
        {
            get { return Instance != null; }
        }

        readonly Project project;
        readonly ProjectReference reference;
        readonly LicenseManager licenseManager;
        /// <summary>
        /// Set by Dispose and checked by the team answer; the licence manager's own answers do not
        /// see it.
        /// </summary>
        bool disposed;

        ProjectTeamManager(Project project)
        {
            this.project = project;
            reference = project.GetProjectReference();
            // Licence id 0 is used when the project has no Params.
            licenseManager = new LicenseManager(reference, project.Params != null ? project.Params.license_id : 0);
            licenseManager.OnWasChanged += FireWasChanged;
            // Empty until the first team answer.
            Team = new List<TeamUser>();
            TeamMap = new Dictionary<string, TeamUser>();
        }

        public ILicenseManager LicenseManager
        {
            get { return licenseManager; }
        }

        public TeamUser Owner
        {
            // The first user flagged as owner, in server order; null before the first answer or
            // when no user is flagged.
            get { return Team.FirstOrDefault(u => u.IsOwner); }
        }

        public List<TeamUser> Team { get; private set; }
        public Dictionary<string, TeamUser> TeamMap { get; private set; }

        /// <summary>
        /// These are plain delegate properties, not events: assigning one replaces any earlier
        /// handler, and Dispose sets both to null.
        /// </summary>
        public Action<TeamUser> OnTeamUserChanged { get; set; }
        public Action OnTeamChanged { get; set; }

        /// <summary>Asks the server for the team; the answer replaces it and raises OnTeamChanged.</summary>
        public void requestUpdateUsers()
        {
            amazon.lib.RevisionControl.Request_ProjectTeam(reference, (res, r, team) =>
            {
                // An answer for a disposed manager, a failure or an empty team leaves the current
                // team untouched.
                if (disposed || res != Result.SUCCESS || team == null)
                {
                    return;
                }
                Team = team;
                TeamMap = new Dictionary<string, TeamUser>();
                foreach (var user in team)
                {
                    if (!string.IsNullOrEmpty(user.EMail))
                    {
                        // Users with no e-mail are only in Team; a repeated e-mail keeps the last
                        // user.
                        TeamMap[user.EMail] = user;
                    }
                }
                OnTeamChanged?.Invoke();
            });
        }

        /// <summary>The licence's levels (after a level was changed on the server).</summary>
        public void requestUpdateRights()
        {
            // Refreshes levels only; the team and the licence's users are not asked for again.
            licenseManager.RequestRights();
        }

        /// <summary>The team, and the licence's users and levels.</summary>
        public void requestUpdateUsersAndRights()
        {
            requestUpdateUsers();
            licenseManager.RequestUsers();
            licenseManager.RequestRights();
        }

        public IAsyncProcess Invite(IList<string> invitees, IRightLevelDescriptor level)
        {
            var process = new AsyncProcessRight();
            amazon.lib.RevisionControl.Request_ProjectTeamRoleInvite(reference, invitees, level.Id, (res, result) =>
            {
                // The process ends before the team is asked for again, so new invitees appear
                // later through OnTeamChanged.
                process.setResult(res, result);
                if (res.IsOk)
                {
                    requestUpdateUsers();
                }
            });
            return process;
        }

        public IAsyncProcess RemoveInvitee(TeamUser invitee)
        {
            var process = new AsyncProcessRight();
            // Members are sent by their numeric id as a string.
            amazon.lib.RevisionControl.Request_ProjectTeamRoleDelete(reference, invitee.MemberId.ToString(), res =>
            {
                process.setResult(res);
                if (res.IsOk)
                {
                    requestUpdateUsers();
                }
            });
            return process;
        }

        public IAsyncProcess Change(TeamUser user, IRightLevelDescriptor level)
        {
            var process = new AsyncProcessRight();
            amazon.lib.RevisionControl.Request_ProjectTeamRoleEdit(reference, user.MemberId.ToString(), level.Id, res =>
            {
                process.setResult(res);
                if (res.IsOk)
                {
                    // Raised with the user object passed in, before the refresh replaces Team with
                    // new objects.
                    OnTeamUserChanged?.Invoke(user);
                    requestUpdateUsers();
                }
            });
            return process;
        }

        /// <summary>Makes user the owner; the former owner gets level.</summary>
        public IAsyncProcess ChangeOwner(TeamUser user, IRightLevelDescriptor level)
        {
            var process = new AsyncProcessRight();
            // Id 0 is sent when no level is given for the former owner.
            amazon.lib.RevisionControl.Request_ProjectChangeOwner(reference, user.MemberId.ToString(), level != null ? level.Id : 0, res =>
            {
                process.setResult(res);
                if (res.IsOk)
                {
                    // An owner change refreshes the licence's users and levels as well as the
                    // team.
                    requestUpdateUsersAndRights();
                }
            });
            return process;
        }

        #region IChangeable

        public event Action OnWasChanged;

        void FireWasChanged()
        {
            OnWasChanged?.Invoke();
        }

        public bool IsChanged
        {
            // Only pending changes of the licence's levels count; team operations are sent at once
            // and are never pending.
            get { return licenseManager.IsChanged; }
        }

        public IAsyncProcess ApplyChanges()
        {
            return licenseManager.ApplyChanges();
        }

        public void Revert()
        {
            licenseManager.Revert();
        }

        #endregion

        public void Dispose()
        {
            // After this the object still answers reads, but team answers are dropped and the
            // licence manager's changes are no longer forwarded.
            disposed = true;
            licenseManager.OnWasChanged -= FireWasChanged;
            OnTeamChanged = null;
            OnTeamUserChanged = null;
        }
    }
}
