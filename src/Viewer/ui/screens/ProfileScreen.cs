/*
 * Shows the user profile dialog with profile, password and integrations tabs, and routes errors
 * from Trace to whichever tab is open. Opening it requires authorization: if the revision-control
 * singleton still needs it, the login screen is shown instead. While open, the dialog holds the
 * MODAL_SCREEN feature state and reloads user data for the password tab. It repaints the current
 * tab on tab switches, on connection changes and when its holder is enabled.
 */
using amazon.lib;
using ui.common;
using application.logic;
using aux;
using data;
using fs;
using UnityEngine;
using data.config;

namespace ui.screens
{
    public class ProfileScreen : common.Screen
    {
        [SerializeField]
        private ProfileAnimator animator;

        [SerializeField]
        private Element close;

        [SerializeField]
        private ProfileTabController profileTabController;

        [SerializeField]
        private PasswordTabController passwordTabController;

        [SerializeField]
        private IntegrationsTabController integrationsTabController;
        
        /// <summary>
        /// Showing while authorization is needed opens the login screen and leaves this screen
        /// hidden. Showing otherwise loads user info, refreshes only if the last connection
        /// succeeded, and sets MODAL_SCREEN. Hiding clears all tab messages and reverts the feature
        /// state.
        /// </summary>
        public override bool Minimized
        {
            get => OriginalState;
            set
            {
                if (OriginalState == value)
                    return;

                if (Singleton<RevisionControl>.Instance.NeedAuthorization && !value)
                {
                    Singleton<LoginScreen>.Instance.Minimized = false;
                    return;
                }

                OriginalState = value;

                if (!OriginalState)
                {
                    UpdateUserInfo();
                    if (Web.LastConnected)
                        Refresh();
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MODAL_SCREEN;
                }
                else
                {
                    ResetMessages();
                    Singleton<FeaturesController>.Instance.RevertState();
                }
            }
        }

        /// <summary>
        /// Message boxes and a switch to MODAL_SCREEN keep the screen open. Leaving MODAL_SCREEN
        /// for any other state hides it.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_SCREEN)
                return;
            if (from == ScreensEnum.MODAL_SCREEN && !Minimized)
                Minimized = true;
        }

        protected override void Awake()
        {
            base.Awake();
            // The Trace receivers are attached only while the screen is shown.
            OriginalStateChanged += (minimized) =>
            {
                if (minimized)
                {
                    Trace.ErrorReceiver -= ReceiveError;
                    Trace.WarningReceiver -= ReceiveError;
                    Trace.ConfirmationReceiver -= ReceiveConfirmation;
                    Trace.DecisionReceiver -= ReceiveDecision;
                }
                else
                {
                    Trace.ErrorReceiver += ReceiveError;
                    Trace.WarningReceiver += ReceiveError;
                    Trace.ConfirmationReceiver += ReceiveConfirmation;
                    Trace.DecisionReceiver += ReceiveDecision;
                }
            };
            Holder.enableCallback += (e) => Refresh();
            close.clickCallback += Close;
        }

        protected override void Start()
        {
            base.Start();
            profileTabController.Initialize(Holder);
            passwordTabController.Initialize();
            integrationsTabController.Initialize(Holder);
            animator.OnCurrentTabWasChanged += Refresh;
            Web.OnConnectionChanged += (connected) => Refresh();
        }

        /// <summary>
        /// Errors go to the open tab. On the integrations tab they are dropped.
        /// </summary>
        void ReceiveError(string message, string title)
        {
            if (animator.CurrentTab == ProfileAnimator.Tabs.PROFILE)
                profileTabController.SetProfileError(message);
            else if (animator.CurrentTab == ProfileAnimator.Tabs.PASSWORD)
                passwordTabController.ErrorMessage = message;
        }

        void ReceiveConfirmation(string message, string okTitle, string cancelTitle, System.Action<bool> action)
        {
            Debug.LogError("confirmation is not supported");
        }

        void ReceiveDecision(MessageBoxWindow.UserDecisionEnum decision)
        {
            Debug.LogError("receive decision is not supported");
        }

        /// <summary>
        /// Does nothing while the holder is hidden. Enterprise users whose account is pending
        /// cannot close the dialog. Only the open tab is redrawn.
        /// </summary>
        void Refresh()
        {
            if (!Holder.IsVisible())
                return;

            close.enabled = !vim.HostApp.IsEnterprise || !vim.UserInfo.CurrentUser.pending;

            if (animator.CurrentTab == ProfileAnimator.Tabs.PROFILE)
                profileTabController.Refresh();
            else if (animator.CurrentTab == ProfileAnimator.Tabs.PASSWORD)
                passwordTabController.Repaint();
            else if (animator.CurrentTab == ProfileAnimator.Tabs.INTEGRATIONS)
                integrationsTabController.Repaint();
        }

        void ResetMessages()
        {
            profileTabController.ResetMessage();
            passwordTabController.ResetMessage();
            integrationsTabController.ResetMessage();
        }

        private void Close()
        {
            Minimized = true;
        }

        /// <summary>
        /// The password tab's user info is cleared first. It is then set from the response if the
        /// result is Ok, and left null otherwise.
        /// </summary>
        private void UpdateUserInfo()
        {
            System.Action<Result, amazon.lib.RevisionControl.UserDataInfo>
                action = (result, userInfo) =>
                    {
                        passwordTabController.UserInfo = result == Result.Ok ? userInfo : null;
                    };
            passwordTabController.UserInfo = null;
            amazon.lib.RevisionControl.RequestUserData(action);
        }
    }
}
