using vim;

namespace amazon.lib.v2
{
    public static partial class RevisionControl
    {
        /// <summary>The signed-in user (false when nobody is).</summary>
        public static bool GetSelfUserInfo(out UserInfo user)
        {
            user = UserInfo.CurrentUser;
            return user != null;
        }
    }
}
