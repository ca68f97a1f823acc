/*
 * A scrollable list with a text filter for picking a team user, with one highlighted selection
 * tracked by e-mail address. RefreshModel sorts the given users, rebuilds the row models and
 * restores the previous selection. A row click selects that row and raises OnUserWasPicked, while
 * OnSelectedUserWasChanged is raised only when the selected e-mail actually differs.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using Button = UnityEngine.UI.Button;

public sealed class FilteredScrollUserPicker : FilteredScroll<PickUserListBuilder, PickUserModel, PickUserView>
{
	public Action<ralveto.Project.TeamUser> OnSelectedUserWasChanged;

	public Action<ralveto.Project.TeamUser> OnUserWasPicked;
	
	private PickUserModel _selectedUser;
	
	public PickUserModel SelectedUser
	{
		get
		{
			return _selectedUser;
		}
		private set
		{
			if (_selectedUser == value)
			{
				return;
			}

			// Selections are compared by e-mail, and no selection counts as an empty string, so
			// moving to a new model of an equal user updates the highlight without raising the
			// event.
			var lastEmail = _selectedUser != null ? _selectedUser.user.EMail : string.Empty;
			if (_selectedUser != null)
			{
				_selectedUser.ToggleSelected(false);
			}
			_selectedUser = value;
			if (_selectedUser != null)
			{
				_selectedUser.ToggleSelected(true);
			}
			var currentEmail = _selectedUser != null ? _selectedUser.user.EMail : string.Empty;
			if (OnSelectedUserWasChanged != null && lastEmail != currentEmail)
			{
				OnSelectedUserWasChanged(_selectedUser != null ? _selectedUser.user : null);
			}
		}
	}

	public void Select(ralveto.Project.TeamUser user)
	{
		// A null user, or an e-mail not found among the rows, clears the selection.
		SelectedUser = user != null ? items.Find(m => m.user.EMail == user.EMail) : null;
    }

	#region Initialization

	public override void Init()
	{
		base.Init();
		var searchRequest = new TeamItemSearchRequest(filterInput, 0);
		ConnectRequest(searchRequest);
	}
	#endregion

	public void ResetModel()
	{
		Release();
		// Clearing here can raise OnSelectedUserWasChanged when a user was selected.
		SelectedUser = null;
		items.Clear();
		filterInput.Clear();
		listBuilder.SetTopOffsetNow(0);
    }

	public void Release()
	{
		listBuilder.Release();
	}

	public void RefreshModel(System.Collections.Generic.List<ralveto.Project.TeamUser> userlist)
	{
		// Kept before the rows are released so the selection can be restored from the new list.
		var currUser = SelectedUser != null ? SelectedUser.user : null;
        
		items.ForEach(it => it.Release());
		items.Clear();

		Comparison<ralveto.Project.TeamUser> comparison = (x, y) =>
			{
				if (x == null && y == null)
				{
					return 0;
				}
				if (x == null)
				{
					return 1;
				}
				if (y == null)
				{
					return -1;
				}
				var sx = aux.TypeHelper.FullNameOrEmail(x);
				var sy = aux.TypeHelper.FullNameOrEmail(y);
				return sx.CompareTo(sy);
			};
		// Sorts the caller's list in place; null entries go last, and the rest are ordered by full
		// name or e-mail.
		userlist.Sort(comparison);

		for (int i = 0; i < userlist.Count; i++)
		{
			var newitem = new PickUserModel(userlist[i]);
			// OnUserWasPicked fires on every click, even on the row that is already selected.
			newitem.Click += () =>
				{
					SelectedUser = newitem;
					if (OnUserWasPicked != null)
					{
						OnUserWasPicked(SelectedUser != null ? SelectedUser.user : null);
					}
				};

			newitem.isFiltered = !filter.PassFilter(newitem);
            items.Add(newitem);

			// Restores the selection by e-mail, so an equal user in a new list object is
			// re-selected.
			if (currUser != null && userlist[i] != null && currUser.EMail == userlist[i].EMail)
			{
				SelectedUser = newitem;
			}
		}
        
        FireRequestToRefresh();
    }
    
    public void FireRequestToRefresh()
    {
        listBuilder.SetDirty();
    }
    
	#region custom subclasses

	private class TeamItemSearchRequest : SearchRequest5<PickUserModel>
	{
		public TeamItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
		{
		}

		public override bool MatchFilter(PickUserModel item)
		{
			if (String.IsNullOrEmpty(StringRequest))
			{
				return true;
			}

			// Users with no first name and no e-mail never match a non-empty search; others match
			// on full name or e-mail, ignoring case.
			if (item.user == null || String.IsNullOrEmpty(item.user.FirstName) && String.IsNullOrEmpty(item.user.EMail))
			{
				return false;
			}

			var srt = StringRequest.ToLower();
			return item.user.FullName.ToLower().Contains(srt) || item.user.EMail.ToLower().Contains(srt);
		}
	}
	#endregion
}
