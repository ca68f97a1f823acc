using System;
using System.Collections.Generic;
using ralveto;

namespace info
{
    public partial class GUIMarkerEditWatchers
    {
        /// <summary>The old form's result: the toggled team users.</summary>
        public event Action<List<Project.TeamUser>> onFinish;

        /// <summary>Opens the editor in its old form on team users, the given ones toggled.</summary>
        public void Refresh(List<Project.TeamUser> team, List<Project.TeamUser> watchers)
        {
            var users = team ?? new List<Project.TeamUser>();
            OnDone = picked =>
            {
                if (onFinish != null)
                    onFinish(picked.ConvertAll(u => users.Find(t => t.EMail == u.Email)).FindAll(t => t != null));
            };
            Refresh(UserSelectableData.FromTeam(users), UserSelectableData.FromTeam(watchers ?? new List<Project.TeamUser>()));
        }
    }
}
