/*
 * Sorts a copy of the given users, finds the one whose email equals the requested email and passes
 * both to the base list, which filters and returns the pick. The old form Refresh turns team users
 * into selectable data and maps the picked user back to a team user by email.
 */
using System;
using System.Collections.Generic;

namespace info
{
    /// <summary>
    /// Assignee/reporter editor: picks one user of the team. For multi-edit, "none" returns null
    /// (no change).
    /// </summary>
    public class GUIMarkerSelectUser : GUIMarkerSelectFromList<UserSelectableData, GUIMarkerSelectUser.RefreshData>
    {
        public struct RefreshData
        {
            public List<UserSelectableData> users;
            public string selectedEmail;
            public bool canSelectNone;
            public Action<UserSelectableData> OnReturn;
        }

        protected override string GetCaption(UserSelectableData item)
        {
            return item.Caption;
        }

        protected override bool IsSame(UserSelectableData a, UserSelectableData b)
        {
            // Equality by email lets a user built from an email alone highlight the row of the
            // same user.
            return a.Email == b.Email;
        }

        /// <summary>The old form's result: the team user picked (null: none).</summary>
        public event Action<ralveto.Project.TeamUser> onUserPicked;

        /// <summary>Opens the editor in its old form on team users.</summary>
        public void Refresh(List<ralveto.Project.TeamUser> team, ralveto.Project.TeamUser selected)
        {
            // The closure keeps this list; a picked user whose email no team user has is reported
            // as null, the same as none.
            var users = team ?? new List<ralveto.Project.TeamUser>();
            Show(new RefreshData
            {
                users = UserSelectableData.FromTeam(users),
                selectedEmail = selected != null ? selected.EMail : null,
                canSelectNone = true,
                OnReturn = picked =>
                {
                    if (onUserPicked != null)
                        onUserPicked(picked == null ? null : users.Find(u => u.EMail == picked.Email));
                }
            });
        }

        protected override void Show(RefreshData data)
        {
            // Sorting a copy leaves the caller's list in its order.
            var users = data.users != null ? new List<UserSelectableData>(data.users) : new List<UserSelectableData>();
            users.Sort(UserSelectableData.Compare);
            // A null or empty email selects nothing, and so does an email not in the list.
            var selected = string.IsNullOrEmpty(data.selectedEmail) ? null : users.Find(u => u.Email == data.selectedEmail);
            ShowList(users, selected, data.canSelectNone, data.OnReturn);
        }
    }
}
