using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using ralveto;
using threading;
using static amazon.lib.RevisionControl;
using static ralveto.Project;

namespace project.settings
{
	/// <summary>
	/// The right levels and users of the loaded project's licence. Update reloads both; OnWasChanged
	/// follows each answer. Level edits go to the server and reload the levels when they answer.
	/// </summary>
	public sealed class LicenseManager : ILicenseManager, IDisposable
	{
		private readonly Project project;
		private readonly ProjectReference reference;
		private Dictionary<int, IRightLevelDescriptor> rightsMap;
		private List<TeamUser> users;
		private Dictionary<string, TeamUser> usersMap;
		private bool disposed;

		public LicenseManager(Project project)
		{
			this.project = project;
			reference = project.GetProjectReference();
		}

		private int LicenseId
		{
			get { return project.Params == null ? 0 : project.Params.license_id; }
		}

		public IDictionary<int, IRightLevelDescriptor> RightsMap { get { return rightsMap; } }

		public List<IRightLevelDescriptor> AssignableRights
		{
			get { return rightsMap == null ? null : rightsMap.Values.Where(r => r.IsAssignable).ToList(); }
		}

		public List<TeamUser> Users { get { return users; } }

		public Dictionary<string, TeamUser> UsersMap { get { return usersMap; } }

		public void Update()
		{
			UpdateRights();
			UpdateUsers();
		}

		private void UpdateUsers()
		{
			if (disposed)
				return;
			Request_LicenseTeam(reference, (res, projectReference, list) =>
			{
				if (disposed || res != Result.Ok || list == null)
					return;
				users = list;
				usersMap = ProjectTeamManager.MapByEMail(list);
				FireWasChanged();
			});
		}

		/// <summary>Descriptors of known ids are kept (with their edited names) and get the new header.</summary>
		public void UpdateRights()
		{
			if (disposed || LicenseId == 0)
				return;
			Request_LicenseRoleList(LicenseId, (res, licenseId, headers) =>
			{
				if (disposed || !res.IsOk || headers == null)
					return;
				var map = new Dictionary<int, IRightLevelDescriptor>();
				foreach (var header in headers)
				{
					if (!header.IsValid())
						continue;
					IRightLevelDescriptor known;
					if (rightsMap != null && rightsMap.TryGetValue(header.Id, out known) && known is RightLevelDescriptor)
					{
						((RightLevelDescriptor)known).set(header);
						map[header.Id] = known;
					}
					else
						map[header.Id] = new RightLevelDescriptor(header);
				}
				rightsMap = map;
				FireWasChanged();
			});
		}

		/// <summary>Loads a level's permissions; ResultObject is the IRightLevel.</summary>
		public IAsyncProcess GetRightLevel(IRightLevelDescriptor header)
		{
			var process = new RequestProcess();
			var descriptor = header as RightLevelDescriptor;
			var ed = descriptor != null && descriptor.ed != null ? descriptor.ed : new EdAccessRoleHeader(header.Id, header.Name);
			int licenseId = LicenseId;
			Request_LicenseRole(licenseId, ed, (res, role) =>
			{
				process.Finish(res, res.IsOk && role != null ? new RightLevel(licenseId, header, role) : null);
			});
			return process;
		}

		public IAsyncProcess CreateRightLevel(IRightLevel level)
		{
			var process = new RequestProcess();
			var role = RightLevel.ToRole(level);
			Request_LicenseRoleCreate(LicenseId, role, (res, created) =>
			{
				process.Finish(res, created);
				UpdateRights();
			});
			return process;
		}

		/// <summary>Members of the removed level move to replacementLevel.</summary>
		public IAsyncProcess RemoveRightLevel(IRightLevelDescriptor header, IRightLevelDescriptor replacementLevel)
		{
			var process = new RequestProcess();
			Request_LicenseRoleDelete(LicenseId, header.Id, replacementLevel == null ? 0 : replacementLevel.Id, res =>
			{
				process.Finish(res);
				UpdateRights();
				UpdateUsers();
			});
			return process;
		}

		#region IChangeable: nothing waits to be applied here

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
			OnWasChanged = null;
		}
	}
}
