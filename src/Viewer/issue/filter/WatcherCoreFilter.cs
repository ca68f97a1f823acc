/*
 * Matches markers whose watchers fit the selected addresses. AND needs every selected address to
 * be a watcher, OR needs any, and NOT needs none. An empty selection lets every marker through.
 */
using System.Linq;
using vim;

namespace issue.filter
{
	public class WatcherCoreFilter : BaseUsersCoreFilter
	{
		public WatcherCoreFilter() : base( false ) {}

		public override bool MatchFilter( Marker data )
		{
			if( selectedMails.Any() )
			{
				var issueWatchers = MarkersHelper.notNullWatchers( data );
				// A mode outside these three falls through to false.
				if( filterMode == IssueFilterMode.AND )
				{
					if( selectedMails.All( w => issueWatchers.Exists( w2 => w2 == w ) ) )
						return true;
				}
				else if( filterMode == IssueFilterMode.OR )
				{
					if( issueWatchers.Exists( w => selectedMails.Contains( w ) ) )
						return true;
				}
				else if( filterMode == IssueFilterMode.NOT )
				{
					if( selectedMails.All( w => !issueWatchers.Exists( w2 => w2 == w ) ) )
						return true;
				}
				return false;
			}
			return true;
		}
	}
}
