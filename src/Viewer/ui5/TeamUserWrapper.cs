using project.settings;

namespace ui5
{
    /// <summary>A team member as the sharing list shows it: the user, its right level and whether the level can be changed here.</summary>
    public sealed class TeamUserWrapper
    {
        public ralveto.Project.TeamUser user;
        public IRightLevelDescriptor rights;
        public bool canEditRights;
    }
}
