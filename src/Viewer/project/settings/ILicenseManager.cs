/*
 * Exposes right levels by id and the assignable ones, team users as a list and by string key, and
 * async fetch, create and remove of levels.
 */
using @async;
using System.Collections.Generic;
using static ralveto.Project;

namespace project.settings
{
	public interface ILicenseManager : IChangeable
	{
		IDictionary< int , IRightLevelDescriptor > RightsMap { get; }
		List< IRightLevelDescriptor > AssignableRights { get; }
		List<TeamUser> Users { get; }
		Dictionary< string , TeamUser > UsersMap { get; }
		IAsyncProcess GetRightLevel( IRightLevelDescriptor header );
		IAsyncProcess CreateRightLevel( IRightLevel level );
		/// <summary>
		/// Removal also takes a replacement descriptor alongside the one removed.
		/// </summary>
		IAsyncProcess RemoveRightLevel( IRightLevelDescriptor header , IRightLevelDescriptor replacementLevel );
	}
}
