/*
 * Project team access: owner, members as a list and by string key, license manager, change
 * callbacks, and async invite, remove, rights change and owner transfer; disposable.
 */
using System.Collections.Generic;
using static ralveto.Project;
using @async;
using System;

namespace project.settings
{
	public interface IProjectTeamManager : IChangeable, IDisposable
	{
		ILicenseManager LicenseManager { get; }
		TeamUser Owner { get; }
		List<TeamUser> Team { get; }
		Dictionary< string , TeamUser > TeamMap { get; }

		/// <summary>
		/// These are settable delegate properties, not events, so callers can assign them outright;
		/// use += to keep earlier handlers.
		/// </summary>
		Action< TeamUser > OnTeamUserChanged { get; set; }
		Action OnTeamChanged { get; set; }

		IAsyncProcess Invite( IList<string> invitees , IRightLevelDescriptor level );
		IAsyncProcess RemoveInvitee( TeamUser invitee );
		IAsyncProcess Change( TeamUser user , IRightLevelDescriptor level );
		IAsyncProcess ChangeOwner( TeamUser user , IRightLevelDescriptor level );
	}
}
