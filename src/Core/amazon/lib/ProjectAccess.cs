namespace amazon.lib
{
    /// <summary>
    /// A user's access to a cloud project, as the web API sends it ("accessLevel"): higher allows more.
    /// </summary>
    public enum ProjectAccess
    {
        Unknown = -1,
        NONE = 0,
        NoAccess = NONE,
        Denied = NONE,
        ReadAccess = 10,
        WriteAccess = 50,
        Administrator = 100,
    }

    public static class BelbevikProjectAccessLevel
    {
        public const ProjectAccess WriteAccess = ProjectAccess.WriteAccess;
    }

    public static class UserHelper
    {
        public const ProjectAccess NoAccessValue = ProjectAccess.NoAccess;
        /// <summary>Whether team lists are asked per licence (licenseTeam) instead of per project.</summary>
        public static bool useLic;
    }
}
