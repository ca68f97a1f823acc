/*
 * Drives the login dialog: it collects credentials, runs a single login coroutine against the
 * revision-control singleton, maps failure codes to localized messages and hands two-factor
 * challenges to the tfa controller. While the screen is shown it subscribes to the Trace error,
 * warning and confirmation receivers and shows their text in its own error area. Hiding it
 * unsubscribes them, stops any running login and fires onClose. Showing and hiding also switch the
 * FeaturesController state to and from MODAL_SCREEN. The LoginCoroutine property feeds Refresh,
 * which toggles the progress indicator and the screen blocker, so every start or end of a login
 * goes through that property.
 */
using application.logic;
using async;
using aux;
using IconFonts;
using iGUI;
using System;
using System.Collections;
using tfa;
using UnityEngine;
using vim;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;

namespace ui.screens
{
    public class LoginScreen : common.Screen
    {
        public static LoginScreen Instance { get { return aux.Singleton<LoginScreen>.Instance; } }
        #region Common - Serialized fields

        [Header("Common")]
        [SerializeField]
        private GUIProxySettings proxyContent;

        [SerializeField]
        private iGUIContainer loginContent;

        [SerializeField]
        private TwoFactorAuthentificationController tfaController;

        [Space]
        [SerializeField]
        private common.Area tabHotkeyElement;

        [SerializeField]
        private common.Area screenBlockerElement;

        #endregion Common - Serialized fields

        /// <summary>
        /// Minimized true means the screen is hidden. Showing refreshes the region list before the
        /// state changes. Hiding reverts the feature state only if it is still MODAL_SCREEN, so a
        /// state that another screen set in the meantime is left alone.
        /// </summary>
        public override bool Minimized
        {
            get => OriginalState;
            set
            {
                if (OriginalState == value)
                    return;

                if (!value)
                    regions.Refresh();

                OriginalState = value;
                if (!Minimized)
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MODAL_SCREEN;
                else if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MODAL_SCREEN)
                    Singleton<FeaturesController>.Instance.RevertState();
            }
        }

        #region Toolbar - Serialized fields

        [Header("Tool bar")]
        [SerializeField]
        private common.Animatable progressIndicatorElement;

        [SerializeField]
        private common.Element proxyButton;

        [SerializeField]
        private common.Element demoButton;

        [SerializeField]
        private common.Element quitButon;

        private bool _isBackgroundProcessActive;

        /// <summary>
        /// Acts only on a real transition. While true, the progress indicator's OriginalState is
        /// false and the screen blocker is enabled.
        /// </summary>
        private bool IsBackgroundProcessActive
        {
            get => _isBackgroundProcessActive;
            set
            {
                if (_isBackgroundProcessActive == value)
                    return;
                _isBackgroundProcessActive = value;
                progressIndicatorElement.OriginalState = !_isBackgroundProcessActive;
                screenBlockerElement.setEnabled(_isBackgroundProcessActive);
            }
        }

        #endregion

        #region Log in - Serialized fields

        [Header("Log in")]
        [SerializeField]
        private common.Element forgotPassword;

        [SerializeField]
        private common.Element signUp;

        [Space]
        [SerializeField]
        private ui.text.TextControl login;

        [SerializeField]
        private ui.text.TextControl password;

        [SerializeField]
        private RegionsDropdown regions;

        [SerializeField]
        private LastLoginSaver loginSaver;

        /// <summary>
        /// Holds the pending FocusField coroutine, so a second show animation cannot start another
        /// one before the first has finished.
        /// </summary>
        private System.Collections.IEnumerator focusFieldRoutine;

        #endregion Log in - Serialized fields
        
        #region Errors - Serialized fields

        [Header("Errors")]
        [SerializeField]
        private common.Animatable transparencyAnimation;

        [SerializeField]
        private common.Element errorMessageElement;

        [SerializeField]
        private iGUI.iGUIElement errorButtons;

        [SerializeField]
        private common.Element errorOk;

        [SerializeField]
        private common.Element errorCancel;

        #endregion Errors - Serialized fields

        #region Contact Us - Serialized fields

        [Header("Contact Us")]
        [SerializeField]
        private common.Area contactUsGroup;

        [SerializeField]
        private common.Area contactUsElement;

        #endregion Contact Us - Serialized fields

        /// <summary>
        /// Starts with an empty delegate, so the event always has a subscriber.
        /// CallAgainIfAuthorized adds one-shot handlers to it.
        /// </summary>
        public event System.Action onClose = () => { };

        /// <summary>
        /// Set by ReceiveConfirmation and called with the user's choice by the OK or Cancel error
        /// buttons.
        /// </summary>
        private System.Action<bool> confirmationAction;

        private UnityEngine.Coroutine _loginCoroutine;

        #region Unity messages

        /// <summary>
        /// Runs on every change of LoginCoroutine and each time the screen is shown.
        /// </summary>
        private void Refresh()
        {
            IsBackgroundProcessActive = LoginCoroutine != null;
        }

        protected override void Awake()
        {
            base.Awake();

            quitButon.enabled = true;
            quitButon.clickCallback += CloseScreen;

            // The demo button is enabled only outside the Windows player and editor, while Start
            // enables the contact-us group only on them.
            demoButton.enabled = Application.platform != RuntimePlatform.WindowsEditor && Application.platform != RuntimePlatform.WindowsPlayer;
            demoButton.clickCallback += () =>
            {
                Singleton<ProjectOpener>.Instance.LoadDefaultProject();
            };

            forgotPassword.clickCallback += () => UnityHelpers.OpenURL("http://evvirel.com/user/forgot");

            // The signUp button starts a login with the typed credentials and showMsg true. It is
            // blocked while a login runs.
            signUp.clickCallback += Login;

            password.enterKeyCallback += (element) => Login();

            contactUsElement.clickCallback += () => UnityHelpers.OpenURL($"https://evvirel.com/demo-request");

            // While the confirmation buttons are visible the login button is disabled, so a choice
            // has to be made first.
            errorButtons.enableCallback += (e) => signUp.setEnabled(false);
            errorButtons.disableCallback += (e) => signUp.setEnabled(true);

            // Once the error area has faded out fully, the confirmation buttons are hidden as
            // well.
            transparencyAnimation.AnimationFinished += (invisible) =>
            {
                if (invisible)
                    errorButtons.setEnabled(false);
            };

            screenBlockerElement.clickCallback += () => { };
            errorOk.clickCallback += () => UserDecisionHandler(true);
            errorCancel.clickCallback += () => UserDecisionHandler(false);

            // Fires on each show or hide. When hiding, a running login is stopped here, and
            // LoginCoroutine and the signUp block are reset directly rather than by the
            // coroutine's own finish action.
            OriginalStateChanged += (minimizing) =>
            {   
                if (minimizing)
                    onClose?.Invoke();

                if (minimizing)
                {
                    Trace.ErrorReceiver -= ReceiveError;
                    Trace.WarningReceiver -= ReceiveError;
                    Trace.ConfirmationReceiver -= ReceiveConfirmation;
                    Trace.DecisionReceiver -= ReceiveDecision;
                    if (LoginCoroutine != null)
                    {
                        StopCoroutine(LoginCoroutine);
                        LoginCoroutine = null;
                        signUp.Blocked = false;
                    }

                    tfaController.Model = null;
                }
                else
                {
                    ErrorMessage = string.Empty;
                    Trace.ErrorReceiver += ReceiveError;
                    Trace.WarningReceiver += ReceiveError;
                    Trace.ConfirmationReceiver += ReceiveConfirmation;
                    Trace.DecisionReceiver += ReceiveDecision;
                    Refresh();
                }
            };


            // The proxy settings replace the login content until they finish. Then the regions are
            // reloaded, because the proxy may change what can be reached, and any old error is
            // cleared.
            proxyButton.clickCallback += () =>
            {
                loginContent.enabled = false;
                proxyContent.Show();
            };

            proxyContent.finish += () =>
            {
                regions.Refresh();
                proxyContent.Hide();
                loginContent.enabled = true;
                ErrorMessage = string.Empty;
            };

            // After a show animation, focus moves to a field after a delay. Hide animations are
            // ignored, and so is a show while a focus routine is still pending.
            AnimationFinished += (minimized) =>
            {
                if (minimized || focusFieldRoutine != null)
                    return;
                focusFieldRoutine = FocusField();
                StartCoroutine(focusFieldRoutine);
            };

            login.keyPressedCallback += KeyPressedHandler;
            password.keyPressedCallback += KeyPressedHandler;
            tabHotkeyElement.clickCallbackWithDetails += KeyPressedHandler;
        }

        /// <summary>
        /// Tab cycles focus from login to password, then to the expanded region dropdown, then back
        /// to login. Events already marked Used or Ignore, and any other key, are skipped. From the
        /// dropdown, or with no field focused, it collapses the dropdown and focuses login.
        /// </summary>
        private void KeyPressedHandler(ui.common.EventWrapper wrapper)
        {
            if (wrapper.Type == EventType.Used || wrapper.Type == EventType.Ignore || wrapper.KeyCode != KeyCode.Tab)
                return;

            if (login.Focused)
            {
                password.focus();
                return;
            }
            if (password.Focused)
            {
                password.unFocus();
                regions.Expanded = true;
                return;
            }

            regions.Expanded = false;
            login.focus();
        }

        protected override void Start()
        {
            base.Start();
            // The action handed to the tfa controller minimizes this screen, and its second
            // argument, CloseScreen, quits the application.
            System.Action showScreen = () =>
            {
                Minimized = true;
            };
            tfaController.Initialize(showScreen, CloseScreen);

            var isWindowsBuild = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
            contactUsGroup.enabled = isWindowsBuild;
        }

        private void CloseScreen()
        {
            Application.Quit();
        }

        /// <summary>
        /// While the screen is shown, the login fields are disabled and the password title is
        /// blanked whenever a two-factor model exists or the proxy panel is visible. The tfa
        /// controller is ticked every frame.
        /// </summary>
        private void Update()
        {
            if (Minimized)
                return;

            var tfaHasBeenShown = tfaController.Model != null || proxyContent.IsVisible;
            loginContent.enabled = !tfaHasBeenShown;
            if (tfaHasBeenShown)
                password.Title = string.Empty;

            tfaController.Tick();
        }

        /// <summary>
        /// With a remembered login the password field gets focus; with an empty login the login
        /// field gets it. Clearing focusFieldRoutine at the end lets the next show start a new
        /// routine.
        /// </summary>
        private IEnumerator FocusField()
        {
            yield return new WaitForSeconds(0.5f);
            if (string.IsNullOrEmpty(login.Value))
                login.focus();
            else
                password.focus();

            focusFieldRoutine = null;
        }

        #endregion Unity messages

        /// <summary>
        /// Shows the screen and calls onAuthorized once, when the screen is next hidden, but only
        /// if no authorization is needed by then. The handler removes itself from onClose first, so
        /// a later hide does not call it again.
        /// </summary>
        public void CallAgainIfAuthorized(Action onAuthorized)
        {
            System.Action act = () => { };
            act += () =>
            {
                onClose -= act;
                if (!Singleton<RevisionControl>.Instance.NeedAuthorization)
                    onAuthorized?.Invoke();
            };

            onClose += act;
            Minimized = false;
        }

        /// <summary>
        /// Entry point for logins started by other code. It passes showMsg false, so LoginImpl's
        /// finish action clears any error text that the attempt produced.
        /// </summary>
        public void Login(string slogin, string spass)
        {
            Login(slogin, spass, false);
        }

        private void Login()
        {
            Login(login.Value, password.Value, true);
        }

        /// <summary>
        /// Setting this property is what makes Refresh update the progress indicator and the
        /// blocker when a login starts or ends.
        /// </summary>
        private UnityEngine.Coroutine LoginCoroutine
        {
            get => _loginCoroutine;
            set
            {
                if (_loginCoroutine == value)
                    return;
                _loginCoroutine = value;
                Refresh();
            }
        }

        /// <summary>
        /// Ignores the request while a login is already running, so repeated clicks or Enter
        /// presses start only one coroutine.
        /// </summary>
        private void Login(string slogin, string spass, bool showMsg = true)
        {
            if (LoginCoroutine != null)
                return;

            LoginCoroutine = StartCoroutine(LoginImpl(slogin, spass, showMsg));
        }

        /// <summary>
        /// The finish action runs when the using block ends: after success, after a failed result,
        /// or after the early break on empty input. It clears LoginCoroutine and unblocks signUp.
        /// With showMsg false it also wipes the message that Trace.Error set just before.
        /// </summary>
        private IEnumerator LoginImpl(string slogin, string spass, bool showMsg)
        {
            ErrorMessage = string.Empty;
            System.Action onFinish = () =>
            {
                LoginCoroutine = null;
                if (!showMsg)
                    ErrorMessage = string.Empty;
                signUp.Blocked = false;
            };
            signUp.Blocked = true;
            using (new ActionDisposer(onFinish))
            {
                // Waits one frame before reading the inputs.
                yield return 0f;

                // An empty login or password ends the routine without a request, and the finish
                // action still unblocks the button.
                if (string.IsNullOrEmpty(slogin) || string.IsNullOrEmpty(spass))
                    yield break;

                slogin = slogin.Trim();
                var login_for = regions.GetRegion();
                
                IAsyncProcess process = Singleton<RevisionControl>.Instance.LoginAsync(slogin, spass, login_for);
                // Polls once per frame until the async login completes.
                while (!process.IsCompleted)
                    yield return process.Result;

                // The region reported after the call replaces the requested one, and this is the
                // region a two-factor model receives.
                login_for = Singleton<RevisionControl>.Instance.Region;

                // Any non-negative result other than TwoFactorRequested counts as success. The
                // password is cleared, the screen hides, pending enterprise users get the profile
                // screen, and the last user is saved.
                if (process.Result.res >= 0 && process.Result.res != amazon.lib.Result.TwoFactorRequested)
                {
                    password.Value = string.Empty;
                    Minimized = true;
                    
                    if (HostApp.IsEnterprise && vim.UserInfo.CurrentUser.pending)
                        Singleton<ProfileScreen>.Instance.Minimized = false;
                    
                    if (loginSaver != null)
                    {
                        loginSaver.SaveLastUser(slogin, vim.UserInfo.CurrentUserEMail);
                        PlayerPrefs.Save();
                    }
                }
                else
                {
                    var error = string.Empty;
                    
                    // A connection failure gives a server-down text in Production mode and, in
                    // other modes, a wrong-server text that includes the configured URL. A proxy
                    // hint is added when a proxy is on.
                    if (process.Result.res == amazon.lib.Result.UrlError || process.Result.res == amazon.lib.Result.BadHostName)
                    {
                        error = config.StartupSettings.ServerMode == settings.ServerModeEnum.Production ? UserText.EvvirelServerIsDown : string.Format(UserText.WrongCloudServer, Singleton<SettingsService>.Instance.CurrentSettings.ServerUrl);
                        if (amazon.lib.Web.ProxySettings.IsOn)
                            error += " \n\n" + UserText.proxyError;
                    }
                    else if (process.Result.res == amazon.lib.Result.WrongPassword || process.Result.res == amazon.lib.Result.UserNotFound)
                        error = UserText.InvalidLoginOrPassword;
                    else if (process.Result.res == amazon.lib.Result.InvalidVersion)
                        error = UserText.wrongVersion;
                    else if (process.Result.res == amazon.lib.Result.InternalError)
                        error = UserText.InternalError;
                    else if (process.Result.res == amazon.lib.Result.NotConfirmed)
                        error = UserText.confirmRegistration;
                    else if (process.Result.res == amazon.lib.Result.LicenseExpired)
                        error = UserText.LicenseExpired;
                    else if (process.Result.res == amazon.lib.Result.TwoFactorRequired)
                    {
                        // For TwoFactorRequired the result object is cast to a string pair. Its
                        // key and value, together with the trimmed login and the password as a
                        // char array, build the model. A null model means the account's second
                        // factor is not supported.
                        System.Collections.Generic.KeyValuePair<string, string> tuple = (System.Collections.Generic.KeyValuePair<string, string>)process.ResultObject;
                        TwoFactorAuthentificationModel model = TwoFactorAuthentificationModel.Create(tuple.Key, tuple.Value, slogin, spass.ToCharArray(), login_for, true);
                        if (model == null)
                            error = UserText.GetLocalizedString("Your account's second factor of authenticaton is not supported by this Evvirel version. Please update Evvirel or disable two-factor authentication for your account on Evvirel website.");
                        else
                            tfaController.Model = model;
                    }

                    // Codes not matched above leave error empty, so nothing is reported.
                    if (!string.IsNullOrEmpty(error))
                        Trace.Error(error);
                }
            }
        }

        /// <summary>
        /// Message boxes and modal boxes leave the screen as it is. Any other change away from
        /// MODAL_SCREEN hides it.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            if (from == ScreensEnum.MODAL_SCREEN)
                Minimized = true;
        }

        #region Errors - Logic

        /// <summary>
        /// The error area is faded by transparencyAnimation. An empty message sets its
        /// OriginalState to true, and any text sets it to false.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                if (_errorMessage == value)
                    return;
                _errorMessage = value;
                errorMessageElement.Title = _errorMessage;
                transparencyAnimation.OriginalState = string.IsNullOrEmpty(_errorMessage);
            }
        }

        private string _errorMessage;

        /// <summary>
        /// Plain errors and warnings hide the confirmation buttons before showing the text.
        /// </summary>
        void ReceiveError(string message, string title)
        {
            errorButtons.setEnabled(false);
            ErrorMessage = message;
        }

        /// <summary>
        /// Shows the message with OK and Cancel buttons titled by the caller, and keeps the action
        /// for UserDecisionHandler.
        /// </summary>
        void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Action<bool> action)
        {
            errorButtons.setEnabled(true);
            ErrorMessage = message;
            errorOk.Title = okTitle;
            errorCancel.Title = cancelTitle;
            confirmationAction = action;
        }

        void ReceiveDecision(MessageBoxWindow.UserDecisionEnum decision)
        {
            Debug.LogError("receive decision is not supported");
        }

        /// <summary>
        /// Clears the message first, so an error that the action reports through Trace stays
        /// visible.
        /// </summary>
        void UserDecisionHandler(bool decision)
        {
            ErrorMessage = string.Empty;
            confirmationAction?.Invoke(decision);
        }

        #endregion Errors - Logic
    }
}
