using System;
using System.Collections.Generic;
using ralveto;

namespace info
{
    /// <summary>
    /// A user offered in a pick list (watchers, assignee, reporter): the email identifies the user,
    /// the caption is the name shown (the email when the name is unknown).
    /// </summary>
    public class UserSelectableData
    {
        public string Email { get; private set; }
        public string Caption { get; private set; }

        public UserSelectableData(string email, string caption)
        {
            Email = email ?? string.Empty;
            Caption = string.IsNullOrEmpty(caption) ? Email : caption;
        }

        public UserSelectableData(Project.TeamUser user) : this(user.EMail, user.FullName) { }

        /// <summary>A user known only by email; the name is resolved from the team.</summary>
        public static UserSelectableData FromEmail(string email)
        {
            return new UserSelectableData(email, MarkersHelper.GetUserName(email));
        }

        public static List<UserSelectableData> FromEmails(IEnumerable<string> emails)
        {
            var result = new List<UserSelectableData>();
            if (emails != null)
                foreach (var email in emails)
                    if (!string.IsNullOrEmpty(email) && !result.Exists(u => u.Email == email))
                        result.Add(FromEmail(email));
            return result;
        }

        public static List<UserSelectableData> FromTeam(IEnumerable<Project.TeamUser> users)
        {
            var result = new List<UserSelectableData>();
            if (users != null)
                foreach (var user in users)
                    if (user != null && !string.IsNullOrEmpty(user.EMail) && !result.Exists(u => u.Email == user.EMail))
                        result.Add(new UserSelectableData(user));
            return result;
        }

        /// <summary>By caption, ignoring case, then by email.</summary>
        public static int Compare(UserSelectableData a, UserSelectableData b)
        {
            int result = string.Compare(a.Caption, b.Caption, StringComparison.OrdinalIgnoreCase);
            return result != 0 ? result : string.Compare(a.Email, b.Email, StringComparison.OrdinalIgnoreCase);
        }
    }
}
