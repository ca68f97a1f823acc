/*
 * Edits one right level of the licence: the name is stored as a pending change when its field is
 * left, and Apply starts the level's ApplyChanges request. Update polls that request each frame;
 * when it completes, Update shows a success or network-error message, asks ProjectTeamManager to
 * reload rights and redraws. While a request is pending, the screen is not editable.
 */
using application.logic;
using project.settings;
using threading;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// Edits a right level of the licence: its name and permission flags; Apply sends the changes (the
    /// licence's levels reload when the server answers), Revert drops them.
    /// </summary>
    public sealed class ManageRightLevelScreen : RightLevelScreen
    {
        [SerializeField] private InputField nameField = null;
        [SerializeField] private Button applyButton = null;
        [SerializeField] private Button revertButton = null;
        [SerializeField] private Text messageElement = null;

        /// <summary>
        /// Non-null from Apply until Update sees the request complete; while it is set, Editable is
        /// false and further Apply clicks are ignored.
        /// </summary>
        private IAsyncProcess applying;

        protected override ScreensEnum State { get { return ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN; } }

        protected override bool Editable { get { return Level != null && Level.Header.IsAssignable && applying == null; } }

        protected override void Awake()
        {
            base.Awake();
            if (nameField != null)
                nameField.onEndEdit.AddListener(name =>
                {
                    // Stores the name only when editing is allowed, so a name typed during a
                    // pending apply is dropped.
                    if (Level != null && Editable)
                        Level.HeaderModifieredName = name;
                });
            if (applyButton != null)
                applyButton.onClick.AddListener(Apply);
            if (revertButton != null)
                revertButton.onClick.AddListener(() => { if (Level != null) Level.Revert(); });
        }

        public void Show(IRightLevelDescriptor level)
        {
            // Clears any message left over from the previously shown level.
            SetMessage(string.Empty);
            Load(level);
        }

        private void Apply()
        {
            // Nothing is sent when the level has no pending changes.
            if (Level == null || !Level.IsChanged || applying != null)
                return;
            SetMessage(string.Empty);
            applying = Level.ApplyChanges();
            RefreshView();
        }

        protected override void Update()
        {
            base.Update();
            if (applying == null || !applying.IsCompleted)
                return;
            var result = applying.Result;
            // Cleared before the RefreshView below so that Editable, and with it the fields and
            // buttons, comes back on.
            applying = null;
            SetMessage(result.IsSucceeded ? aux.UserText.ChangesApplied : aux.NetworkHelper.ToMessage(result.res, result.info));
            var manager = ProjectTeamManager.Instance;
            // Rights are reloaded after failure as well as success.
            if (manager != null)
                manager.requestUpdateRights();
            RefreshView();
        }

        protected override void RefreshView()
        {
            base.RefreshView();
            if (nameField != null)
            {
                // Shows the pending name when there is one, otherwise the saved header name,
                // without raising the field's change events.
                nameField.SetTextWithoutNotify(Level != null ? Level.HeaderModifieredName ?? Level.Header.Name : string.Empty);
                nameField.interactable = Editable;
            }
            // Editable is false when Level is null, so Level.IsChanged is only read on a loaded
            // level.
            if (applyButton != null)
                applyButton.interactable = Editable && Level.IsChanged;
            if (revertButton != null)
                revertButton.interactable = Editable && Level.IsChanged;
        }

        private void SetMessage(string text)
        {
            if (messageElement != null)
                messageElement.text = text;
        }
    }
}
