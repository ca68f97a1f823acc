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
	/// The team of the loaded cloud project and the licence's rights (LicenseManager). One manager lives
	/// per loaded project: Instance makes it on first use and drops it when the project unloads or
	/// changes. Team edits are sent at once; each answer reloads the team, which raises OnTeamChanged
	/// (members came or left), OnTeamUserChanged (a member's level changed) and OnWasChanged.
	/// </summary>
	public sealed class ProjectTeamManager : IProjectTeamManager
	{
		private static ProjectTeamManager instance;
		private static bool unloadHooked;

		private readonly Project project;
		private readonly ProjectReference reference;
		private readonly LicenseManager licenseManager;
		private List<TeamUser> team;
		private Dictionary<string, TeamUser> teamMap;
		private bool disposed;

		public static ProjectTeamManager Instance
		{
			get
			{
				var project = LoadedProject.Instance;
				if (instance != null && instance.project != project)
					Drop();
				if (project == null || !project.GetProjectReference().IsCloudProject())
					return null;
				if (instance == null)
				{
					if (!unloadHooked)
					{
						LoadedProject.OnProjectDidUnloaded += Drop;
						unloadHooked = true;
					}
					instance = new ProjectTeamManager(project);
					instance.requestUpdateUsersAndRights();
				}
				return instance;
			}
		}

		/// <summary>A manager exists for the loaded project (none is made here).</summary>
		public static bool IsActive
		{
			get { return instance != null && !instance.disposed && instance.project == LoadedProject.Instance; }
		}

		public static ILicenseManager LicenseManagerInstance
		{
			get { return Instance == null ? null : Instance.LicenseManager; }
		}

		private static void Drop()
		{
			if (instance != null)
				instance.Dispose();
			instance = null;
		}

		private ProjectTeamManager(Project project)
		{
			this.project = project;
			reference = project.GetProjectReference();
			licenseManager = new LicenseManager(project);
			licenseManager.OnWasChanged += FireWasChanged;
		}

		public ILicenseManager LicenseManager { get { return licenseManager; } }

		public TeamUser Owner
		{
			get { return team == null ? null : team.Find(u => u.IsOwner); }
		}

		public List<TeamUser> Team { get { return team; } }

		public Dictionary<string, TeamUser> TeamMap { get { return teamMap; } }

		public Action<TeamUser> OnTeamUserChanged { get; set; }
		public Action OnTeamChanged { get; set; }

		#region Requests

		public void requestUpdateUsers()
		{
			if (disposed)
				return;
			amazon.lib.RevisionControl.Request_ProjectTeam(reference, (res, projectReference, users) =>
			{
				if (disposed || res != Result.Ok || users == null)
					return;
				SetTeam(users);
			});
		}

		/// <summary>Reloads the licence's right levels.</summary>
		public void requestUpdateRights()
		{
			if (!disposed)
				licenseManager.UpdateRights();
		}

		/// <summary>Reloads the team and the licence's users and rights.</summary>
		public void requestUpdateUsersAndRights()
		{
			requestUpdateUsers();
			licenseManager.Update();
		}

		public IAsyncProcess Invite(IList<string> invitees, IRightLevelDescriptor level)
		{
			var process = new RequestProcess();
			amazon.lib.RevisionControl.Request_ProjectTeamRoleInvite(reference, invitees, level.Id, (res, result) =>
			{
				process.Finish(res, result);
				requestUpdateUsersAndRights();
			});
			return process;
		}

		public IAsyncProcess RemoveInvitee(TeamUser invitee)
		{
			var process = new RequestProcess();
			amazon.lib.RevisionControl.Request_ProjectTeamRoleDelete(reference, invitee.MemberId.ToString(), res =>
			{
				process.Finish(res);
				requestUpdateUsers();
			});
			return process;
		}

		public IAsyncProcess Change(TeamUser user, IRightLevelDescriptor level)
		{
			var process = new RequestProcess();
			amazon.lib.RevisionControl.Request_ProjectTeamRoleEdit(reference, user.MemberId.ToString(), level.Id, res =>
			{
				process.Finish(res);
				requestUpdateUsers();
			});
			return process;
		}

		/// <summary>The former owner keeps the team with the given level.</summary>
		public IAsyncProcess ChangeOwner(TeamUser user, IRightLevelDescriptor level)
		{
			var process = new RequestProcess();
			amazon.lib.RevisionControl.Request_ProjectChangeOwner(reference, user.MemberId.ToString(), level == null ? 0 : level.Id, res =>
			{
				process.Finish(res);
				requestUpdateUsersAndRights();
			});
			return process;
		}

		#endregion

		/// <summary>
		/// Members are matched by e-mail: a new or missing one changes the team, a kept one whose level
		/// changed is reported alone.
		/// </summary>
		private void SetTeam(List<TeamUser> users)
		{
			var previous = teamMap;
			team = users;
			teamMap = MapByEMail(users);

			bool teamChanged = previous == null || previous.Count != teamMap.Count || teamMap.Keys.Any(k => !previous.ContainsKey(k));
			var changedUsers = previous == null ? new List<TeamUser>()
				: users.FindAll(u => u.EMail != null && previous.ContainsKey(u.EMail) && previous[u.EMail].AccessRoleId != u.AccessRoleId);

			if (teamChanged && OnTeamChanged != null)
				OnTeamChanged();
			if (OnTeamUserChanged != null)
				foreach (var user in changedUsers)
					OnTeamUserChanged(user);
			FireWasChanged();
		}

		internal static Dictionary<string, TeamUser> MapByEMail(List<TeamUser> users)
		{
			var map = new Dictionary<string, TeamUser>(StringComparer.OrdinalIgnoreCase);
			foreach (var user in users)
				if (!string.IsNullOrEmpty(user.EMail))
					map[user.EMail] = user;
			return map;
		}

		#region IChangeable: edits are sent at once, nothing waits to be applied

		public bool IsChanged { get { return false; } }

		public event Action OnWasChanged;

		public IAsyncProcess ApplyChanges()
		{
			return new RequestProcess().Finish(ResultInfo.Ok);
		}

		public void Revert() { }

		private void FireWasChanged()
		{
			if (!disposed && OnWasChanged != null)
				OnWasChanged();
		}

		#endregion

		public void Dispose()
		{
			disposed = true;
			licenseManager.Dispose();
			OnWasChanged = null;
			OnTeamChanged = null;
			OnTeamUserChanged = null;
		}
	}
}
