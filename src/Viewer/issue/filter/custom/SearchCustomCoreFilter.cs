/*
 * Matches markers against a lowercased search string: with no search string every marker passes,
 * otherwise a marker passes when the text occurs in its assignee, the user name resolved for that
 * assignee, its id or its title. SetSearchString returns true only when the stored string actually
 * changed.
 */
using aux;
using services;
using vim;

namespace issue.filter.custom
{
	public class SearchCustomCoreFilter : ICoreFilter
	{
		public bool IsActive => !string.IsNullOrEmpty(SearchString);

		public string SearchString { get; private set; }

		public bool SetSearchString(string str)
		{
			// The first call returns true even with null or empty input, because SearchString
			// starts as null and is then set to the empty string.
			var newSearchString = string.IsNullOrEmpty( str ) ? string.Empty : str.ToLower();
			if ( SearchString != newSearchString )
			{
				SearchString = newSearchString;
				return true;
			}

			return false;
		}

		public bool MatchFilter(Marker marker)
		{
			if (!IsActive)
				return true;
			
			if ( !string.IsNullOrEmpty( marker.Assigned ) )
			{
				if ( marker.Assigned.ToLower().Contains( SearchString ) ) return true;
				if ( Singleton<AccountController>.Instance.TryResolveUserName( marker.Assigned ).ToLower().Contains( SearchString ) ) return true;
			}

			if ( marker.Id.ToString().Contains( SearchString ) ) return true;
			if ( MarkersHelper.notNullTitle( marker ).ToLower().Contains( SearchString ) ) return true;
			return false;
		}
	}
}
