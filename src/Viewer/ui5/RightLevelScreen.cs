/*
 * Loads one right level of the licence in the background and mirrors it into a title, a
 * users/projects line and a set of permission toggles. Load clears the current level, asks the
 * licence manager for the level and switches FeaturesController to the subclass's State. Update
 * polls that request each frame and passes the result to SetLevel, which moves the OnWasChanged
 * subscription to the new level and repaints. Toggles are read and written by reflection on
 * IRightLevel properties named by each entry's flag. A refreshing guard keeps repaint-driven
 * toggle changes from being written back.
 */
using System;
using System.Reflection;
using application.logic;
using project.settings;
using threading;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// Base of the screens that show one right level of the licence: Show loads the level's permissions
    /// (LicenseManager.GetRightLevel) and opens the screen's state; each permission toggle is bound by
    /// the name of its IRightLevel flag (edit_3d, create_issue, ...). Leaving the state minimizes it.
    /// </summary>
    public abstract class RightLevelScreen : Screen5
    {
        /// <summary>
        /// flag must be the name of a bool IRightLevel property; if IRightLevel also has a property
        /// named "is_enable_" plus the flag, that property decides whether the toggle can be used.
        /// </summary>
        [Serializable]
        public sealed class PermissionToggle
        {
            public string flag;
            public Toggle toggle;
        }

        [SerializeField] protected Text titleElement;
        [SerializeField] protected Text statsElement;
        /// <summary>
        /// An empty array by default, so Awake and RefreshView can loop over it when nothing is
        /// assigned in the inspector.
        /// </summary>
        [SerializeField] protected PermissionToggle[] permissions = new PermissionToggle[0];
        [SerializeField] protected Button closeButton;

        /// <summary>
        /// Set only between Load and the Update that sees the request completed, or until ResetView
        /// drops it.
        /// </summary>
        private IAsyncProcess loading;
        /// <summary>
        /// Kept for AsLevel, which needs the requested descriptor to build a RightLevel from a
        /// server role.
        /// </summary>
        private IRightLevelDescriptor loadingHeader;
        /// <summary>
        /// True while RefreshView sets toggle.isOn; setting isOn raises onValueChanged, and
        /// HandleToggle ignores calls made while this is set.
        /// </summary>
        private bool refreshing;

        protected IRightLevel Level { get; private set; }

        protected abstract ScreensEnum State { get; }

        /// <summary>The toggles can change the level (the info screen only shows it).</summary>
        protected abstract bool Editable { get; }

        protected override void Awake()
        {
            base.Awake();
            foreach (var p in permissions)
            {
                // A copy per iteration, so each listener holds its own entry rather than a shared
                // loop variable.
                var permission = p;
                if (permission.toggle != null)
                    permission.toggle.onValueChanged.AddListener(on => HandleToggle(permission, on));
            }
            if (closeButton != null)
                closeButton.onClick.AddListener(Close);
        }

        protected void Load(IRightLevelDescriptor level)
        {
            // Clearing first shows the loading title and unchecked, disabled toggles while the
            // request runs, and unsubscribes from the previous level.
            SetLevel(null);
            var manager = ProjectTeamManager.LicenseManagerInstance;
            loadingHeader = level;
            // With no descriptor or no manager, nothing is requested and the screen stays on the
            // loading text.
            loading = level != null && manager != null ? manager.GetRightLevel(level) : null;
            // Assigned only when different, so showing the screen again while it is open does not
            // set the same state twice.
            if (FeaturesController.Instance.CurrentState != State)
                FeaturesController.Instance.CurrentState = State;
        }

        protected virtual void Update()
        {
            // Result and ResultObject are read only once the request reports it is completed.
            if (loading == null || !loading.IsCompleted)
                return;
            // loading is cleared before SetLevel, so each completed request is handled once; a
            // result that is not IsOk leaves the screen with no level.
            var done = loading;
            loading = null;
            SetLevel(done.Result.IsOk ? AsLevel(done.ResultObject) : null);
        }

        /// <summary>The loaded level: the manager gives it as an IRightLevel or as the server's EdAccessRole.</summary>
        private IRightLevel AsLevel(object loaded)
        {
            // A loaded IRightLevel is used as is; a server role is wrapped with the loaded
            // project's license_id and the requested descriptor, and anything else gives null.
            var level = loaded as IRightLevel;
            if (level != null)
                return level;
            var role = loaded as amazon.lib.RevisionControl.EdAccessRole;
            var project = LoadedProject.Instance;
            if (role == null || loadingHeader == null || project == null || project.Params == null)
                return null;
            return new RightLevel(project.Params.license_id, loadingHeader, role);
        }

        private void SetLevel(IRightLevel level)
        {
            // The old level is unsubscribed first, so its later changes no longer repaint this
            // screen; RefreshView still runs when the new level is null.
            if (Level != null)
                Level.OnWasChanged -= RefreshView;
            Level = level;
            if (Level != null)
                Level.OnWasChanged += RefreshView;
            RefreshView();
        }

        protected virtual void RefreshView()
        {
            refreshing = true;
            // The finally clears the guard even if a setter throws; otherwise every later toggle
            // click would be ignored.
            try
            {
                if (titleElement != null)
                    titleElement.text = Level != null ? Level.Header.Name : aux.UserText.Loading;
                if (statsElement != null)
                    statsElement.text = Level != null
                        ? string.Format(aux.UserText.GetLocalizedString("Users: {0}, projects: {1}"), Level.NumberOfAssignedUsers, Level.NumberOfAffectedProjects)
                        : string.Empty;
                foreach (var p in permissions)
                {
                    if (p.toggle == null)
                        continue;
                    // For example, flag "edit_3d" with edit_3d true and no is_enable_edit_3d
                    // property gives a checked toggle that is interactable when Editable.
                    p.toggle.isOn = Level != null && Flag(p.flag);
                    p.toggle.interactable = Editable && Level != null && Enabled(p.flag);
                }
            }
            finally
            {
                refreshing = false;
            }
        }

        private void HandleToggle(PermissionToggle permission, bool on)
        {
            // Ignores calls made by RefreshView, calls on read-only screens and clicks before a
            // level has loaded.
            if (refreshing || !Editable || Level == null)
                return;
            var property = typeof(IRightLevel).GetProperty(permission.flag);
            // An unknown name or a read-only property changes nothing.
            if (property != null && property.CanWrite)
                property.SetValue(Level, on, null);
        }

        private bool Flag(string flag)
        {
            // A null flag becomes an empty name that matches no property, so it reads as false;
            // non-bool properties also read as false.
            var property = typeof(IRightLevel).GetProperty(flag ?? string.Empty);
            return property != null && property.PropertyType == typeof(bool) && (bool)property.GetValue(Level, null);
        }

        private bool Enabled(string flag)
        {
            var property = typeof(IRightLevel).GetProperty("is_enable_" + flag);
            // Without an enable property, the permission counts as enabled.
            return property == null || (bool)property.GetValue(Level, null);
        }

        protected void Close()
        {
            // Reverts only while this screen's state is current, so Close does not undo a state
            // set by another screen.
            if (FeaturesController.Instance.CurrentState == State)
                FeaturesController.Instance.RevertState();
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Modal and message boxes open over the screen without minimizing it.
            if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
                return;
            IsMinimized = to != State;
        }

        protected override void ResetView()
        {
            // Dropping the request first means a late answer is never applied after the reset.
            loading = null;
            SetLevel(null);
        }
    }
}
