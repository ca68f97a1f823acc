/*
 * Shows a team member's name and e-mail above the read-only permissions of their right level. Show
 * stores the wrapper before passing its rights descriptor to Load, so the repaint that Load
 * triggers already shows the new user, and each later repaint refreshes both user fields.
 */
using application.logic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>Shows a team member and the permissions of its right level (read only).</summary>
    public sealed class UserRightLevelScreen : RightLevelScreen
    {
        [SerializeField] private Text userNameElement = null;
        [SerializeField] private Text userEMailElement = null;

        /// <summary>
        /// Read by RefreshView, which the base calls on every level change, including the null
        /// level set at the start of Load.
        /// </summary>
        private TeamUserWrapper user;

        protected override ScreensEnum State { get { return ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN; } }

        protected override bool Editable { get { return false; } }

        public void Show(TeamUserWrapper user)
        {
            this.user = user;
            // A null user loads nothing: the title stays on the loading text and both user fields
            // are blank.
            Load(user != null ? user.rights : null);
        }

        protected override void RefreshView()
        {
            base.RefreshView();
            if (userNameElement != null)
                userNameElement.text = user != null && user.user != null ? user.user.FullName : string.Empty;
            if (userEMailElement != null)
                userEMailElement.text = user != null && user.user != null ? user.user.EMail : string.Empty;
        }
    }
}
