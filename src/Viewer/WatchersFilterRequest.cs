/*
 * Filter over collaboration user rows: editor users are always hidden and everyone else passes
 * when there is no query. Otherwise a user passes when the first or last name contains the query,
 * ignoring case.
 */
using collaboration;
using System;
using System.Linq;
using aux;
using amazon.lib;
using Daltalia.Localization;

public class WatchersFilterRequest : SearchRequest<CollaborationUserElement2>
{
	public override bool MatchFilter(CollaborationUserElement2 item)
	{
		amazon.lib.Notifier.NetworkUser user = item.person;

		if (Singleton<CollaborationManager>.Instance.IsEditorUser(user))
			return false;

		if (!IsActive)
			return true;

		// A row without a user passes whenever a query is active.
		if (user == null)
			return true;
		// The non-short-circuit | evaluates both name checks.
		return user.FirstName.ToLower().Contains(StringRequest.ToLower()) | user.LastName.ToLower().Contains(StringRequest.ToLower());
	}

	public WatchersFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }
}
