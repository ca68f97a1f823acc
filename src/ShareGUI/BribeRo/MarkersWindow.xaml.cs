/*
 * Runs one WPF window that swaps between many tabs, one at a time: wait, login with proxy and
 * second-factor codes, project and scene choice, export options, scheduled export, progress, lock,
 * merge, and error and retry prompts. Each public show_* method stores the caller's answer
 * callback in its own field, fills that tab's controls and calls showTab, which shows the tab,
 * collapses the previous one and records the tab's close handler. The answer handlers copy the
 * stored callback, null the field and only then invoke it, so a prompt is answered at most once
 * even if the callback opens another tab or closes the window. Closing the window goes through
 * OnWindowClosing and OnClosed into the current tab's close handler, which passes the callback its
 * "closed" value; close() bypasses that veto through forceClose. Replies from host RPC requests
 * and progress updates are moved back onto the UI thread with MainThreadActions or the dispatcher
 * before any control is touched.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Collections.Generic;
using amazon.lib;
using Web = amazon.lib.Web;
using static amazon.lib.Win;
using System.Collections.ObjectModel;
using vim;

using ralveto;
using static ralveto.Utils;
using static DorviLin.RPC;
using Vector3d = vim.Vector3d;
using ProgressAsync = DorviLin.RPC.ProgressAsync;
using vimexp;
using DorviLin;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using LocResources;

namespace BribeRo
{
    public partial class MarkersWindow : Window
    {
        /// <summary>
        /// Set only by close(). While true, OnWindowClosing never vetoes and wait_WindowClosed
        /// drops the pending cancel action instead of running it.
        /// </summary>
        private bool forceClose = false;
        /// <summary>
        /// The tab that showTab made visible last; showTab collapses it when a different tab
        /// replaces it.
        /// </summary>
        private FrameworkElement current_tab = null;
        /// <summary>
        /// Close handler of the current tab, run from OnClosed; each tab passes one that answers
        /// its pending callback with the "window closed" value.
        /// </summary>
        private Action current_close = null;
        /// <summary>
        /// Optional veto for the current tab: OnWindowClosing uses its return value as e.Cancel, so
        /// returning false lets the window close.
        /// </summary>
        private Func<bool> current_closing = null;
        /// <summary>
        /// Action run when the wait tab is cancelled by its button or by closing the window;
        /// cleared before it runs so it fires once.
        /// </summary>
        private Action wait_cancel_answer = null;
        private bool wait_cancel_enable = false;
        /// <summary>
        /// Receives IsLogin() of the user once the login tab ends, either after a successful
        /// sign-in or when the window is closed.
        /// </summary>
        private Action<bool> login_answer = null;
        /// <summary>
        /// Server list read by loginInit; region_list item i (for i &gt;= 1) corresponds to nodes[i
        /// - 1], and item 0 means the auto node.
        /// </summary>
        private ServerNodes login_nodes = null;
        /// <summary>
        /// When true, a successful proxy check closes the window straight away instead of moving on
        /// to the login tab.
        /// </summary>
        private bool onlyProxy = false;
        /// <summary>
        /// Region, key and method returned by the first sign-in step and sent back with the code in
        /// Request2fa; method "google" picks the code-entry tab, any other value picks the email
        /// tab.
        /// </summary>
        private ServerNode l2fa_region = null;
        private string l2fa_key = null;
        private string l2fa_method = null;
        /// <summary>
        /// The delegate scheduled by startWaitResend, kept so a pending one can be removed before
        /// scheduling again; resendAction sets it back to null when it fires.
        /// </summary>
        private Action refResendAction = null;

        /// <summary>
        /// Keys of waitMessages; show_wait picks the status text shown on the wait tab by this id.
        /// </summary>
        public enum WaitMessageId
        {
            RestoreLogin,
            CheckVersion,
            LockProject,
            UpdateProject,
            ConvertProject,
            UpdateViewer,
            LoadMarkers,
            SaveMarkers,
            GetViewes,
            LockingProject,
        }

        /// <summary>
        /// Needs one entry per WaitMessageId: show_wait reads it with the indexer, so an id without
        /// an entry would throw KeyNotFoundException.
        /// </summary>
        private Dictionary<WaitMessageId, string> waitMessages = new Dictionary<WaitMessageId, string>()
        {
            { WaitMessageId.RestoreLogin, LocResources.Resources.Status_LoggingIn },
            { WaitMessageId.CheckVersion, LocResources.Resources.Status_CheckingVersion },
            { WaitMessageId.LockProject, LocResources.Resources.Status_ProjectLocked },
            { WaitMessageId.UpdateProject, LocResources.Resources.Status_GettingChanges },
            { WaitMessageId.ConvertProject, LocResources.Resources.Status_ConvertingProject },
            { WaitMessageId.UpdateViewer, LocResources.Resources.Status_PushingViewer },
            { WaitMessageId.LoadMarkers, LocResources.Resources.Status_GettingIssues },
            { WaitMessageId.SaveMarkers, LocResources.Resources.Status_SavingClashes },
            { WaitMessageId.GetViewes, LocResources.Resources.Status_GetViewes },
            { WaitMessageId.LockingProject, LocResources.Resources.Status_ProjectLocking },
        };

        /// <summary>
        /// Answer of the new-or-existing prompt: true for the "new" radio, false for the other
        /// choice, null on cancel or window close.
        /// </summary>
        private Action<Nullable<bool>> new_or_exist_answer = null;

        /// <summary>
        /// Answer of the new-project tab: filled params with false on OK, null with true on Cancel,
        /// null with false when the window closes.
        /// </summary>
        private Action<RevisionControl.CreateProjectParams, bool> new_answer = null;

        /// <summary>
        /// Answer of the convert prompt as (ok, cancelled): (true, false) on OK, (false, true) on
        /// Cancel, (false, false) on window close.
        /// </summary>
        private Action<bool, bool> convert_answer = null;

        /// <summary>
        /// Answer of the error-renew prompt: true on OK, false on Cancel or window close.
        /// </summary>
        private Action<bool> error_renew_answer = null;

        /// <summary>
        /// Backing collection for scene_list; show_scene clears and refills it each time, so
        /// indexes into it match the order of the cads argument.
        /// </summary>
        private ObservableCollection<UIScene> scene_lst = new ObservableCollection<UIScene>();

        /// <summary>
        /// Lets a license be placed in a list control, which shows the license name through
        /// ToString.
        /// </summary>
        public class UILicense
        {
            public UserInfo.License license;

            public override string ToString()
            {
                return license.name;
            }
        }

        /// <summary>
        /// List entry for one existing scene: ToString shows the model name, with a lock glyph
        /// appended when the entry is not enabled, and falls back to the default text when item is
        /// null.
        /// </summary>
        public class UIScene
        {
            public ralveto.Project.Cad item = null;
            /// <summary>
            /// Backing value for _enabled; show_scene sets it from the edit rights and
            /// file-extension match of the scene.
            /// </summary>
            bool ee = false;

            public override string ToString()
            {
                if (item != null)
                {
                    string model_name = item.GetModelName();
                    if (_enabled)
                    {
                        return model_name;
                    }
                    return model_name + " 🔒";
                }

                return base.ToString();
            }

            public bool _enabled { get { return ee; } set { ee = value; } }
        }

        /// <summary>
        /// Answer of the scene tab as (ok, chosen cad or null for new, relink requested).
        /// </summary>
        private Action<bool, ralveto.Project.Cad, bool> scene_answer = null;

        /// <summary>
        /// Answer of the options tab as (true OK / false Cancel / null closed, params or null,
        /// change requested).
        /// </summary>
        private Action<Nullable<bool>, vim.ExportParams, bool> options_answer = null;
        /// <summary>
        /// Export settings edited by the options tab; options_read_exportParams writes the controls
        /// back into it, and the sheets dialog may replace it with a new object.
        /// </summary>
        private vim.ExportParams exportParams;
        /// <summary>
        /// Views and worksets reported by the host, shared by the options and night tabs; null
        /// until supplied by the caller or fetched when the view drop-down opens.
        /// </summary>
        private vim.ExportNightViewsAndWorksets exportViewsAndWorksets;
        /// <summary>
        /// One-view list made by options_fill_view when only a saved view name is known; used for
        /// index lookups while exportViewsAndWorksets is null.
        /// </summary>
        private vim.ExportNightViewsAndWorksets fakeViews;
        /// <summary>
        /// Host client of the options tab, used for the views and sheets RPC requests.
        /// </summary>
        private DorviLin.AppCadMirrorClient options_appCad = null;

        /// <summary>
        /// Progress source shown by the progress tab; OnUpdate reads this field rather than its
        /// argument, so after a cancel it sets to null and later updates are ignored.
        /// </summary>
        private ProgressAsync progressa = null;
        /// <summary>
        /// progress_offset and progress_scale map the source's 0..1 progress onto part of the bar,
        /// so one long operation can fill a slice of it.
        /// </summary>
        private float progress_offset = 0;
        private float progress_scale = 1;
        /// <summary>
        /// progress_prev_msg and progress_prev hold the last shown message and value; progress_prev
        /// starts at -1 so the first update always passes the change test.
        /// </summary>
        private string progress_prev_msg = null;
        private float progress_prev = -1;
        /// <summary>
        /// Main window handle for taskbar progress and state; looked up lazily the first time it is
        /// needed.
        /// </summary>
        private IntPtr hwnd = IntPtr.Zero;

        /// <summary>
        /// Host client, schedule data and answer of the night tab; night_prevEnabled records
        /// whether the schedule was active before the tab opened.
        /// </summary>
        private DorviLin.AppCadMirrorClient night_appCad = null;
        private vim.ImportLocalLocation night_params = null;
        private bool night_prevEnabled = false;
        private Action<Nullable<bool>, vim.ImportLocalLocation, bool> night_answer = null;

        /// <summary>
        /// Bit of days_of_week above the seven day bits (1 Sunday up to 64 Saturday) that marks the
        /// schedule as active.
        /// </summary>
        public const int night_Active = 128;

        /// <summary>
        /// Answer of the region mismatch prompt: true for unlink, false for OK or window close.
        /// </summary>
        private Action<bool> region_answer = null;

        /// <summary>
        /// State of the lock tab: the answer, the project folder, the lock host id to watch, and
        /// the handler subscribed to lock host events so it can be removed again.
        /// </summary>
        private Action<bool> lock_answer = null;
        private string lock_folder = null;
        private string lockHostId = null;
        private Action<string, string, int> eventOnLockHost = null;

        /// <summary>
        /// Answer of the selection prompt as (ok, selection only).
        /// </summary>
        private Action<bool, bool> selection_answer = null;

        /// <summary>
        /// Answer of the renew prompt: true on OK, false on Cancel or window close.
        /// </summary>
        private Action<bool> renew_answer = null;

        /// <summary>
        /// Answer of the empty-scenes prompt: true on OK, false on Cancel or window close.
        /// </summary>
        private Action<bool> empty_scenes_answer = null;

        /// <summary>
        /// Set by show_error and show_warning; while true, closing the error or warning tab ends
        /// the application.
        /// </summary>
        public bool error_show = false;

        /// <summary>
        /// Answer of the link tab as (change requested, positioning index); link_positioning_value
        /// keeps a positioning set before the tab is shown.
        /// </summary>
        private Action<bool, int> link_answer = null;
        private int link_positioning_value = 0;

        /// <summary>
        /// Answer of the empty-link prompt: true on OK, false on window close.
        /// </summary>
        private Action<bool> emptylink_answer = null;

        /// <summary>
        /// Answer of the save-changes prompt, also used by show_disk_space.
        /// </summary>
        private Action<bool> changes_answer = null;

        /// <summary>
        /// Answer of the merge tab: true on OK, false on Cancel or window close.
        /// </summary>
        private Action<bool> merge_answer = null;

        /// <summary>
        /// Rows of the merge list, one per cad group; cleared whenever the merge tab ends.
        /// </summary>
        private ObservableCollection<UICadModelMergeItem> merge_items = new ObservableCollection<UICadModelMergeItem>();

        /// <summary>
        /// Grid size saved by show_merge before enlarging it, so merge_ok_Click can put back both
        /// the size and the window position.
        /// </summary>
        private double prev_grid_width = 0;
        private double prev_grid_height = 0;

        /// <summary>
        /// Result of the out-of-memory and retry/cancel prompts; values are fixed so callers can
        /// compare them as numbers.
        /// </summary>
        internal enum OutOfMemoryRes
        {
            Cancel = 0,
            Retry = 1,
            NoRenderAppearance = 2,
        };

        /// <summary>
        /// Answer of the out-of-memory tab.
        /// </summary>
        Action<OutOfMemoryRes> out_of_memory_answer = null;

        /// <summary>
        /// Answer of the retry/cancel tab, which reuses OutOfMemoryRes.
        /// </summary>
        Action<OutOfMemoryRes> retrycancel_answer = null;

        /// <summary>
        /// Wires the window's closing veto and subscribes to connection and user changes so the
        /// sing controls stay current.
        /// </summary>
        public MarkersWindow()
        {
            InitializeComponent();

            App.SetWindowIco(this);

            Closing += OnWindowClosing;

            // The connection event goes through OnConnectionChanged, which moves the refresh onto
            // the main thread; the user change event calls updateSignControl directly.
            Web.OnConnectionChanged += OnConnectionChanged;
            UserInfo.OnChange += updateSignControl;
        }

        /// <summary>
        /// Closes without a veto: forceClose makes OnWindowClosing pass the close through, and the
        /// current tab's close handler still runs from OnClosed.
        /// </summary>
        public void close()
        {
            forceClose = true;
            this.Close();
        }

        /// <summary>
        /// Decides whether a user close goes ahead. With no close handler and no veto function it
        /// always cancels, so a window without an active tab cannot be closed by the user; with a
        /// close handler and no veto it closes; with a veto function its return value decides, for
        /// example progress_WindowClosing cancels the work and returns false.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!forceClose)
            {
                if (current_close == null || current_closing != null)
                {
                    e.Cancel = current_closing != null ? current_closing() : true;
                }
            }
        }

        /// <summary>
        /// Runs the current tab's close handler so its pending callback receives the "closed"
        /// answer, but only while App.THIS exists.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (App.THIS != null)
            {
                // The application's reference is cleared before the handler runs, so code reached
                // from the callback finds no window there; options_button_select_Click, for one,
                // checks this reference.
                App.THIS.markersWindow = null;
                if (current_close != null)
                {
                    current_close();
                }
            }
            base.OnClosed(e);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // do nothing
        }

        /// <summary>
        /// Raised outside the UI flow, so the refresh is queued onto the main thread before
        /// controls are touched.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            MainThreadActions.Add(() =>
            {
                updateSignControl();
            });
        }

        /// <summary>
        /// Asks each of sing0 through sing19 to update its properties; called on user changes and,
        /// through the main thread, on connection changes.
        /// </summary>
        public void updateSignControl()
        {
            sing0.updateProperties();
            sing1.updateProperties();
            sing2.updateProperties();
            sing3.updateProperties();
            sing4.updateProperties();
            sing5.updateProperties();
            sing6.updateProperties();
            sing7.updateProperties();
            sing8.updateProperties();

            sing9.updateProperties();
            sing10.updateProperties();

            sing11.updateProperties();
            sing12.updateProperties();
            sing13.updateProperties();
            sing14.updateProperties();
            sing15.updateProperties();
            sing16.updateProperties();
            sing17.updateProperties();
            sing18.updateProperties();
            sing19.updateProperties();
        }

        /// <summary>
        /// Makes tab visible, collapses the previous tab unless it is the same one, and records
        /// on_close and current_closing for the close path. The window is shown only when a
        /// previous tab existed and the window is hidden, so the first call leaves showing the
        /// window to the caller. Passing null as tab clears current_tab and collapses the previous
        /// one.
        /// </summary>
        public void showTab(FrameworkElement tab, Action on_close, Func<bool> current_closing = null)
        {
            FrameworkElement prevTab = current_tab;
            if (tab != null)
            {
                current_tab = tab;
                tab.Visibility = Visibility.Visible;
            }
            else current_tab = null;

            // The previous tab's close handler is replaced without being run, so a prompt left
            // pending on that tab does not get its "closed" answer from here.
            current_close = null;
            if (on_close != null)
            {
                current_close = on_close;
            }
            this.current_closing = current_closing;

            if (prevTab != null)
            {
                if (prevTab != tab)
                    prevTab.Visibility = Visibility.Collapsed;
                if (!IsVisible)
                {
                    Show();
                    ShowInTaskbar = true;
                }
            }
        }

        /// <summary>
        /// Drops the pending answers listed here without calling them, and asks any running
        /// progress to cancel. show_error and show_warning call it before showing their tab.
        /// </summary>
        private void clear()
        {
            wait_cancel_answer = null;
            login_answer = null;

            // showTab
            current_close = null;
            current_closing = null;

            new_or_exist_answer = null;
            new_answer = null;
            convert_answer = null;
            scene_answer = null;
            options_answer = null;
            if (progressa != null)
            {
                // Cancelled before the reference is dropped so the running operation learns of it;
                // OnUpdate then sees null and stops drawing.
                progressa.CancelRequest();
                progressa = null;
            }
            night_answer = null;
            region_answer = null;
            lock_answer = null;
            selection_answer = null;
            renew_answer = null;
            merge_answer = null;
        }

        /// <summary>
        /// Shows the wait tab with a status text from waitMessages. With cancel_enable false the
        /// Cancel button is hidden and closing the window does not run cancel_answer.
        /// </summary>
        public void show_wait(Action cancel_answer, WaitMessageId msgId, bool cancel_enable = true)
        {
            wait_cancel_answer = cancel_answer;
            wait_cancel_enable = cancel_enable;
            wait_msg.Text = waitMessages[msgId];
            if (cancel_enable)
            {
                wait_cancel.Visibility = Visibility.Visible;
            }
            else
            {
                wait_cancel.Visibility = Visibility.Hidden;
            }
            // No veto function is passed, so a user close goes ahead and wait_WindowClosed decides
            // whether the cancel action runs.
            showTab(tab_wait, wait_WindowClosed);
        }

        /// <summary>
        /// On a forced close the cancel action is dropped. On a user close it runs only when
        /// cancelling was enabled; otherwise the window closes and the action is never called.
        /// </summary>
        private void wait_WindowClosed()
        {
            if (forceClose)
            {
                wait_cancel_answer = null;
            }
            else
            {
                if (wait_cancel_answer != null && wait_cancel_enable)
                {
                    Action a = wait_cancel_answer;
                    wait_cancel_answer = null;
                    a();
                }
            }
        }

        /// <summary>
        /// Same once-only rule as the close path: the field is cleared before the action runs, so a
        /// second click or a later close does nothing.
        /// </summary>
        private void wait_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (wait_cancel_answer != null && wait_cancel_enable)
            {
                Action a = wait_cancel_answer;
                wait_cancel_answer = null;
                a();
            }
        }

        /// <summary>
        /// Prepares both the login and the proxy pages from saved settings before the combined tab
        /// is shown.
        /// </summary>
        public void show_login(Action<bool> answer)
        {
            login_answer = answer;
            loginInit();
            proxyInit();
            showTab(tab_login_proxy, login_WindowClosed);
        }

        /// <summary>
        /// Answers with the user's current login state, so the same handler reports success after
        /// sign-in and failure when the window is closed before signing in.
        /// </summary>
        private void login_WindowClosed()
        {
            if (login_answer != null)
            {
                Action<bool> a = login_answer;
                login_answer = null;
                a(App.ShareGUI.usr.IsLogin());
            }
        }

        /// <summary>
        /// Ends the login tab on success by reusing the close handler, which answers true while
        /// IsLogin() holds.
        /// </summary>
        private void login_end()
        {
            login_WindowClosed();
        }

        /// <summary>
        /// Fills the login page from the registry settings of the user and rebuilds the region
        /// list, with the auto entry always at index 0.
        /// </summary>
        private void loginInit()
        {
            Usr u = App.ShareGUI.usr;
            u.readRegistry();
            this.login.Text = u.login;
            this.remember.IsChecked = u.rememberMe;
            // In enterprise mode the account links are hidden and "remember me" is forced on.
            if (HostApp.IsEnterprise)
            {
                login_label.Text = LocResources.Resources.Login;
                forgot_link.Visibility = Visibility.Hidden;
                not_member.Visibility = Visibility.Hidden;
                sign_link.Visibility = Visibility.Hidden;
                remember.IsChecked = true;
                remember.Visibility = Visibility.Visible;
            }
            // Item 0 is auto-detect; each server node follows in list order, which the sign-in
            // handlers rely on when they subtract 1 from the selected index.
            region_list.Items.Clear();
            region_list.Items.Add(LocResources.Resources.AutoDetect);
            region_list.SelectedIndex = 0;

            login_nodes = null;
            // The list may come back null, in which case the combo box holds only the auto entry
            // and sign-in passes a null region.
            Web.GetServersList(ref login_nodes);
            if (login_nodes != null && login_nodes.nodes != null)
            {
                foreach (ServerNode n in login_nodes.nodes)
                {
                    region_list.Items.Add(regionI18N(n.id));
                }
            }
        }

        /// <summary>
        /// Opens the password recovery page in the default browser; does nothing in enterprise
        /// mode.
        /// </summary>
        private void forgot_link_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!HostApp.IsEnterprise)
            {
                Process.Start("http://vendor.example/user/forgot");
            }
        }

        /// <summary>
        /// Opens the registration page in the default browser; does nothing in enterprise mode.
        /// </summary>
        private void sign_link_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!HostApp.IsEnterprise)
            {
                System.Diagnostics.Process.Start("http://www.vendor.example/user/register");
            }
        }

        /// <summary>
        /// Handles every sign-in result: success ends the tab, the authenticator rate-limit result
        /// opens a second-factor tab, and any other result becomes a message on login_error.
        /// </summary>
        private void sing_in_onLogin(ResultInfo resInfo)
        {
            if (resInfo.IsOk)
            {
                login_end();
            }
            else if (resInfo.res == amazon.lib.Result.RES_AMAZON_AUTHENTICATOR_RATE_LIMIT_EXCEEDED)
            {
                // The rate-limit result is the one this window treats as "second factor needed":
                // the login tab is hidden and the tab matching l2fa_method is opened; the email
                // tab also starts the resend delay.
                tab_login.Visibility = Visibility.Collapsed;
                if (l2fa_method == "google")
                {
                    tab_2fa_google.Visibility = Visibility.Visible;
                    tab_2fa_google.IsSelected = true;
                }
                else
                {
                    tab_2fa_email.Visibility = Visibility.Visible;
                    tab_2fa_email.IsSelected = true;
                    startWaitResend();
                }
            }
            else
            {
                // Only the listed codes get their own text; any other code, for example the
                // RES_INCORRECT_PARAMETERS result made for empty fields, lands in the final branch
                // and shows Error_Internal.
                amazon.lib.Result errId = resInfo.res;
                String s = String.Empty;
                SLog.Write("Login error: {0}", resInfo.ToString());
                if (errId == amazon.lib.Result.RES_UNABLE_RESOLVE_HOST || errId == amazon.lib.Result.RES_UNABLE_CONNECT_TO_REMOTE_SERVER)
                {
                    s = LocResources.Resources.Warning_ServerUnreachable;

                    // The proxy hint is added only when a proxy is on, since that is the setting
                    // the user can change here.
                    if (Web.ProxySettings.IsOn)
                    {
                        s += " " + LocResources.Resources.PleaseCheckProxy;
                    }
                }
                else
                if (errId == amazon.lib.Result.RES_INCORRECT_LOGIN || errId == amazon.lib.Result.RES_ERROR_RESPONSE)
                {
                    s = LocResources.Resources.Error_IncorrectLogin;
                }
                else if (errId == amazon.lib.Result.RES_AUTHENTICATION_OUT_OF_DATE)
                {
                    s = LocResources.Resources.InstallNewVersion;
                }
                else if (errId == amazon.lib.Result.RES_ERROR_JSON_PARSE)
                {
                    s = LocResources.Resources.Error_Internal;
                }
                else if (errId == amazon.lib.Result.RES_INCORRECT_USER_STATUS)
                {
                    s = LocResources.Resources.Error_RegistrationNotConfirmed;
                }
                else if (errId == amazon.lib.Result.RES_LICENSE)
                {
                    s = "You don't have a valid Evvirel license";
                }
                else
                {
                    s = LocResources.Resources.Error_Internal;
                }
                login_error.Text = s;
            }
        }

        /// <summary>
        /// Single-step sign-in through RequestLogin, with the same region choice and empty-field
        /// check as sign_in_Click.
        /// </summary>
        private void _sign_in_Click(object sender, RoutedEventArgs e)
        {
            ServerNode reg = null;
            if (login_nodes != null)
            {
                // Index 0 selects the auto node; index n selects nodes[n - 1]. With no server
                // list, reg stays null.
                if (region_list.SelectedIndex == 0)
                {
                    reg = login_nodes.auto;
                }
                else
                {
                    reg = login_nodes.nodes[region_list.SelectedIndex - 1];
                }
            }
            // Empty or whitespace login or password is rejected locally, without a request.
            if (string.IsNullOrWhiteSpace(login.Text) ||
                string.IsNullOrWhiteSpace(password.Password))
            {
                sing_in_onLogin(new ResultInfo(amazon.lib.Result.RES_INCORRECT_PARAMETERS, null, null));
                return;
            }
            // The window stays disabled until the request's callback runs, which prevents a second
            // request while one is pending.
            this.IsEnabled = false;
            App.ShareGUI.usr.RequestLogin(login.Text, password.Password, reg, remember.IsChecked == true, (r, res) =>
            {
                this.IsEnabled = true;
                sing_in_onLogin(res);
            });
        }

        /// <summary>
        /// Fires once after the delay set by startWaitResend: forgets the scheduled delegate and
        /// shows the resend link again.
        /// </summary>
        void resendAction()
        {
            refResendAction = null;
            b2fa_email_resend.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the resend link and schedules resendAction; a previously scheduled one is removed
        /// first so only one delay runs at a time.
        /// </summary>
        void startWaitResend()
        {
            if(refResendAction != null)
            {
                MainThreadActions.Rem(refResendAction);
            }
            b2fa_email_resend.Visibility = Visibility.Hidden;
            refResendAction = resendAction;
            // 60 is the delay argument passed to MainThreadActions.Add before resendAction runs.
            MainThreadActions.Add(60, refResendAction);
        }

        /// <summary>
        /// Two-step sign-in: the region, key and method from the first step are stored even when
        /// the step fails, then the result goes to sing_in_onLogin, which may open a code tab that
        /// uses them.
        /// </summary>
        private void sign_in_Click(object sender, RoutedEventArgs e)
        {
            ServerNode reg = null;
            if (login_nodes != null)
            {
                if (region_list.SelectedIndex == 0)
                {
                    reg = login_nodes.auto;
                }
                else
                {
                    reg = login_nodes.nodes[region_list.SelectedIndex - 1];
                }
            }
            if (string.IsNullOrWhiteSpace(login.Text) ||
                string.IsNullOrWhiteSpace(password.Password))
            {
                sing_in_onLogin(new ResultInfo(amazon.lib.Result.RES_INCORRECT_PARAMETERS, null, null));
                return;
            }
            this.IsEnabled = false;
            App.ShareGUI.usr.RequestLogin2fa(login.Text, password.Password, reg, remember.IsChecked == true, (r, k, m, res) =>
            {
                this.IsEnabled = true;
                l2fa_region = r;
                l2fa_key = k;
                l2fa_method = m;
                sing_in_onLogin(res);
            });
        }

        /// <summary>
        /// Strips every non-digit on each change, so pasted text such as "12 34-56" becomes
        /// "123456"; Next is enabled only at exactly six digits.
        /// </summary>
        private void Box_2fa_google_code_TextChanged(object sender, TextChangedEventArgs e)
        {
            box_2fa_google_code.Text = System.Text.RegularExpressions.Regex.Replace(box_2fa_google_code.Text, "[^0-9]+", "");
            if (box_2fa_google_code.Text.Length == 6)
            {
                b2fa_google_next.IsEnabled = true;
            }
            else
            {
                b2fa_google_next.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns to the login page and clears the password, so the next attempt starts again from
        /// the first step.
        /// </summary>
        private void b2fa_google_back_Click(object sender, RoutedEventArgs e)
        {
            tab_login.Visibility = Visibility.Visible;
            tab_login.IsSelected = true;
            tab_2fa_google.Visibility = Visibility.Collapsed;
            password.Password = string.Empty;
        }

        /// <summary>
        /// Sends the entered code with the stored region, key and method; a failed check shows the
        /// error text and leaves the tab open for another try.
        /// </summary>
        private void b2fa_google_next_Click(object sender, RoutedEventArgs e)
        {
            text_2fa_google_error.Visibility = Visibility.Hidden;
            if (string.IsNullOrEmpty(box_2fa_google_code.Text))
            {
                text_2fa_google_error.Visibility = Visibility.Visible;
            }
            else
            {
                this.IsEnabled = false;
                // The second step uses the login name and the values stored from the first step;
                // the password is not sent again.
                App.ShareGUI.usr.Request2fa(login.Text, l2fa_region, remember.IsChecked == true, l2fa_key, box_2fa_google_code.Text, l2fa_method, (res) =>
                {
                    this.IsEnabled = true;
                    if (res.IsOk)
                    {
                        login_end();
                    }
                    else
                    {
                        SLog.Write("Login 2fa error: {0}", res.ToString());
                        text_2fa_google_error.Visibility = Visibility.Visible;
                    }
                });
            }
        }

        /// <summary>
        /// Asks for a one-time email code using the login and password. On success the new key and
        /// the "email" method replace the stored ones and the email code tab opens with its resend
        /// delay; a failure is only logged.
        /// </summary>
        private void b2fa_google_one_time_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEnabled = false;
            RevisionControl.Request2faOneTime(login.Text, password.Password.ToCharArray(), "email", (key, res) =>
            {
                this.IsEnabled = true;
                if(res.IsOk)
                {
                    l2fa_key = key;
                    l2fa_method = "email";
                    tab_2fa_google.Visibility = Visibility.Collapsed;
                    tab_2fa_email.Visibility = Visibility.Visible;
                    tab_2fa_email.IsSelected = true;
                    startWaitResend();
                }
                else
                {
                    SLog.Write("Login 2fa one time error: {0}", res.ToString());
                }
            });
        }

        /// <summary>
        /// Same digit filter and six-digit rule as the code-app tab.
        /// </summary>
        private void Box_2fa_mail_code_TextChanged(object sender, TextChangedEventArgs e)
        {
            box_2fa_email_code.Text = System.Text.RegularExpressions.Regex.Replace(box_2fa_email_code.Text, "[^0-9]+", "");
            if (box_2fa_email_code.Text.Length == 6)
            {
                b2fa_email_next.IsEnabled = true;
            }
            else
            {
                b2fa_email_next.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns to the login page and clears the password.
        /// </summary>
        private void b2fa_email_back_Click(object sender, RoutedEventArgs e)
        {
            tab_login.Visibility = Visibility.Visible;
            tab_login.IsSelected = true;
            tab_2fa_email.Visibility = Visibility.Collapsed;
            password.Password = string.Empty;
        }

        /// <summary>
        /// Same flow as the code-app Next button, with the email tab's own controls.
        /// </summary>
        private void b2fa_email_next_Click(object sender, RoutedEventArgs e)
        {
            text_2fa_email_error.Visibility = Visibility.Hidden;
            if (string.IsNullOrEmpty(box_2fa_email_code.Text))
            {
                text_2fa_email_error.Visibility = Visibility.Visible;
            }
            else
            {
                this.IsEnabled = false;
                App.ShareGUI.usr.Request2fa(login.Text, l2fa_region, remember.IsChecked == true, l2fa_key, box_2fa_email_code.Text, l2fa_method, (res) =>
                {
                    this.IsEnabled = true;
                    if (res.IsOk)
                    {
                        login_end();
                    }
                    else
                    {
                        SLog.Write("Login 2fa error: {0}", res.ToString());
                        text_2fa_email_error.Visibility = Visibility.Visible;
                    }
                });
            }
        }

        /// <summary>
        /// Asks the server to resend the email code for the stored key; only a successful resend
        /// restarts the delay before the link can be used again.
        /// </summary>
        private void b2fa_email_resend_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEnabled = false;
            RevisionControl.Request2faResend(l2fa_key, (res) =>
            {
                this.IsEnabled = true;
                SLog.Write("Login 2fa resend result: {0}", res.ToString());
                if(res.IsOk)
                {
                    startWaitResend();
                }
            });
        }

        /// <summary>
        /// Opens the link target of the support hyperlink in the default browser.
        /// </summary>
        private void b2fa_email_support_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.ToString());
        }

        /// <summary>
        /// Loads the stored proxy settings into the proxy page; the system-proxy box always starts
        /// unchecked.
        /// </summary>
        private void proxyInit()
        {
            ProxySetting p = Web.ProxySettings;
            UseProxy.IsChecked = p.IsOn;
            UseSystem.IsChecked = false;
            Address.Text = p.host;
            Port.Text = p.port.ToString();
            Username.Text = p.UserName;
            Password.Password = p.Password;
            UpdateEnable();
        }

        /// <summary>
        /// Rejects typed input containing anything other than digits by marking the event handled.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Host and port are editable only with a proxy on and the system proxy off; the
        /// credentials stay editable whenever a proxy is on, including with the system proxy.
        /// </summary>
        private void UpdateEnable()
        {
            bool useProxy = UseProxy.IsChecked == true;
            bool useSystemProxy = UseSystem.IsChecked == true;

            UseSystem.IsEnabled = useProxy;

            Address.IsEnabled = useProxy && !useSystemProxy;
            lAddress.IsEnabled = useProxy && !useSystemProxy;
            Port.IsEnabled = useProxy && !useSystemProxy;
            lPort.IsEnabled = useProxy && !useSystemProxy;

            Username.IsEnabled = useProxy;
            lUsername.IsEnabled = useProxy;
            Password.IsEnabled = useProxy;
            lPassword.IsEnabled = useProxy;
        }

        /// <summary>
        /// Each check box change recomputes which proxy fields are enabled.
        /// </summary>
        private void UseProxy_Checked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseProxy_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseSystem_Checked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseSystem_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        /// <summary>
        /// Applies the proxy page as it stands.
        /// </summary>
        private void proxy_Click(object sender, RoutedEventArgs e)
        {
            proxy_Apply();
        }

        /// <summary>
        /// Turns the proxy off and checks the connection. The outcome is judged from
        /// Web.LastConnected rather than the result code: connected closes the window when
        /// onlyProxy is set or the user is already signed in, otherwise opens the login tab; not
        /// connected shows a warning and stays.
        /// </summary>
        private void noProxyApply()
        {
            this.IsEnabled = false;
            Web.TurnProxyOff((amazon.lib.Result res) =>
            {
                this.IsEnabled = true;
                if (amazon.lib.Web.LastConnected)
                {
                    if (onlyProxy)
                    {
                        this.close();
                        return;
                    }
                    if (App.ShareGUI.usr.IsLogin())
                    {
                        close();
                        return;
                    }
                    tabs.SelectedItem = tab_login;
                }
                else
                {
                    MessageBox.Show(LocResources.Resources.Warning_ServerUnreachable, LocResources.Resources.Warning);
                }
            });
        }

        /// <summary>
        /// Stores the settings first, so they remain in effect even when the check then fails, and
        /// reacts to LastConnected the same way as noProxyApply.
        /// </summary>
        private void proxyApply(ProxySetting set)
        {
            this.IsEnabled = false;
            amazon.lib.Web.ProxySettings = set;
            Web.ApplyChangesAndCheck((amazon.lib.Result res) => {
                this.IsEnabled = true;
                if (amazon.lib.Web.LastConnected)
                {
                    if (onlyProxy)
                    {
                        this.close();
                        return;
                    }
                    if (App.ShareGUI.usr.IsLogin())
                    {
                        close();
                        return;
                    }
                    tabs.SelectedItem = tab_login;
                }
                else
                {
                    MessageBox.Show(LocResources.Resources.Warning_FailedToConnectToCloud, LocResources.Resources.Warning);
                }
            });
        }

        /// <summary>
        /// Builds the settings from the page. When the system proxy is chosen, the host and port
        /// come from the system proxy resolved for the service domain, and no credentials are kept.
        /// </summary>
        private void proxy_Apply()
        {
            ProxySetting set = new ProxySetting()
            {
                IsOn = UseProxy.IsChecked == true,
                host = Address.Text,
                UserName = Username.Text,
                Password = Password.Password,
            };

            // A port that does not parse leaves set.port at 0.
            int.TryParse(Port.Text, out set.port);
            if (set.IsOn)
            {
                if (UseSystem.IsChecked == true)
                {
                    try
                    {
                        // GetProxy returns the same Uri when the system sends that address
                        // directly, so an equal result means "no proxy" and the proxy is turned
                        // off instead.
                        IWebProxy wp = WebRequest.GetSystemWebProxy();
                        Uri ru = new Uri(amazon.lib.Web.EvvirelDomain);
                        Uri gp = wp.GetProxy(ru);
                        if (gp != ru)
                        {
                            set.host = gp.Host;
                            set.port = gp.Port;
                            set.UserName = null;
                            set.Password = null;
                            proxyApply(set);
                        }
                        else
                        {
                            noProxyApply();
                        }
                    }
                    catch (Exception exc)
                    {
                        // Any failure while resolving the system proxy is shown in a message box
                        // and nothing is applied.
                        MessageBox.Show(exc.Message, LocResources.Resources.Error);
                    }
                }
                else
                    proxyApply(set);
            }
            else
                noProxyApply();
        }

        /// <summary>
        /// Opens the new-or-existing prompt with "new" preselected.
        /// </summary>
        public void show_new_or_exist(Action<bool?> answer)
        {
            new_or_exist_answer = answer;
            new_or_exist_new.IsChecked = true;
            showTab(tab_new_or_exist, new_or_exist_WindowClosed);
        }

        /// <summary>
        /// Answers true when "new" is checked and false for the other choice.
        /// </summary>
        private void new_or_exist_ok_Click(object sender, EventArgs e)
        {
            if (new_or_exist_answer != null)
            {
                Action<Nullable<bool>> a = new_or_exist_answer;
                new_or_exist_answer = null;
                if (a != null)
                {
                    if (new_or_exist_new.IsChecked == true)
                    {
                        a(true);
                    }
                    else
                    {
                        a(false);
                    }
                }
            }
        }

        /// <summary>
        /// Cancel answers null, the same as closing the window.
        /// </summary>
        private void new_or_exist_cancel_Click(object sender, EventArgs e)
        {
            if (new_or_exist_answer != null)
            {
                Action<Nullable<bool>> a = new_or_exist_answer;
                new_or_exist_answer = null;
                a(null);
            }
        }

        private void new_or_exist_WindowClosed()
        {
            if (new_or_exist_answer != null)
            {
                Action<Nullable<bool>> a = new_or_exist_answer;
                new_or_exist_answer = null;
                a(null);
            }
        }

        /// <summary>
        /// Keyboard focus is set after showTab, once the tab holding the name box is visible.
        /// </summary>
        public void show_new(string project_name, Action<RevisionControl.CreateProjectParams, bool> answer)
        {
            new_answer = answer;
            new_text_name.Text = project_name;
            new_text_name.Focusable = true;
            showTab(tab_new, new_WindowClosed);
            Keyboard.Focus(new_text_name);
        }

        private void new_WindowClosed()
        {
            if (new_answer != null)
            {
                var a = new_answer;
                new_answer = null;
                a(null, false);
            }
        }

        /// <summary>
        /// With an empty name OK does nothing and the tab stays open; otherwise it answers with a
        /// local (not cloud) project of that name.
        /// </summary>
        private void new_ok_Click(object sender, RoutedEventArgs e)
        {
            if (new_answer != null)
            {
                if (string.IsNullOrEmpty(new_text_name.Text)) return;
                RevisionControl.CreateProjectParams p = new RevisionControl.CreateProjectParams()
                {
                    name = new_text_name.Text,
                    is_cloud = false,
                    shared_location_path = null,
                };
                var a = new_answer;
                new_answer = null;
                a(p, false);
            }
        }

        /// <summary>
        /// Cancel answers (null, true), which lets the caller tell it apart from closing the
        /// window, (null, false).
        /// </summary>
        private void new_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (new_answer != null)
            {
                var a = new_answer;
                new_answer = null;
                a(null, true);
            }
        }

        /// <summary>
        /// Opens the convert prompt; see convert_answer for the three possible answers.
        /// </summary>
        public void show_convert(Action<bool, bool> answer)
        {
            convert_answer = answer;
            showTab(tab_convert, convert_WindowClosed);
        }

        private void convert_cancel_Click(object sender, EventArgs e)
        {
            if (convert_answer != null)
            {
                Action<bool, bool> a = convert_answer;
                convert_answer = null;
                a(false, true);
            }
        }

        private void convert_ok_Click(object sender, EventArgs e)
        {
            if (convert_answer != null)
            {
                Action<bool, bool> a = convert_answer;
                convert_answer = null;
                a(true, false);
            }
        }

        private void convert_WindowClosed()
        {
            if (convert_answer != null)
            {
                Action<bool, bool> a = convert_answer;
                convert_answer = null;
                a(false, false);
            }
        }

        /// <summary>
        /// Shows a message with OK and Cancel; OK answers true, anything else false.
        /// </summary>
        public void show_error_renew(string message, Action<bool> answer)
        {
            error_renew_answer = answer;
            error_renew_info.Text = message;
            showTab(tab_error_renew, error_renew_WindowClosed);
        }

        private void error_renew_ok_Click(object sender, EventArgs e)
        {
            if (error_renew_answer != null)
            {
                Action<bool> a = error_renew_answer;
                error_renew_answer = null;
                a(true);
            }
        }

        private void error_renew_cancel_Click(object sender, EventArgs e)
        {
            if (error_renew_answer != null)
            {
                Action<bool> a = error_renew_answer;
                error_renew_answer = null;
                a(false);
            }
        }

        private void error_renew_WindowClosed()
        {
            if (error_renew_answer != null)
            {
                Action<bool> a = error_renew_answer;
                error_renew_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Fills the scene list and preselects the most similar usable scene. A scene is usable
        /// when the user may edit it, or may change scene visibility and is its author, and its
        /// model file extension is compatible with cad_model_name. The "new" choice is available
        /// only when the project allows creating 3D or 2D content.
        /// </summary>
        public void show_scene(ralveto.Project project, List<ralveto.Project.Cad> cads, AppType cad_app_type, string cad_model_name, Action<bool, ralveto.Project.Cad, bool> answer)
        {
            scene_answer = answer;
            scene_lst.Clear();
            scene_list.ItemsSource = scene_lst;
            int selected_item_index = -1;
            int selected_item_similarity = 0;
            foreach (ralveto.Project.Cad cad in cads)
            {
                // The author check compares email addresses without regard to case.
                bool enable = project.IsEnableEdit(cad);
                if (!enable)
                {
                    enable = project.IsEnable(Marker.OP.MARKER_OP_SCENE_VISIBILITY) && string.Equals(cad.author, UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase);
                }
                if (enable)
                {
                    // Extensions are compatible when both start with ".nw", both with ".pl", both
                    // with ".vw", or they match ignoring case; ".nwd" with ".nwc" passes, and so
                    // does ".ifc" with ".IFC".
                    string enableExtension = System.IO.Path.GetExtension(cad.GetModelName());
                    string cadExtension = System.IO.Path.GetExtension(cad_model_name);
                    enable = (((enableExtension.StartsWith(".nw")) &&
                        (cadExtension.StartsWith(".nw"))) ||
                        ((enableExtension.StartsWith(".pl")) &&
                        (cadExtension.StartsWith(".pl")))
                        || ((enableExtension.StartsWith(".vw")) &&
                        (cadExtension.StartsWith(".vw")))
                        || (String.Compare(enableExtension, cadExtension, StringComparison.InvariantCultureIgnoreCase) == 0));
                }

                UIScene ui_scene = new UIScene()
                {
                    item = cad,
                    _enabled = enable
                };
                // Only usable scenes with a score strictly above the best so far win, so a score
                // of 0 is never preselected and on a tie the first scene stays selected.
                int tmp_r = cad.GetImportCandidateSimilarity(cad_model_name);
                if ((tmp_r > selected_item_similarity) && ui_scene._enabled)
                {
                    selected_item_similarity = tmp_r;
                    selected_item_index = scene_lst.Count;
                }
                scene_lst.Add(ui_scene);
            }
            scene_list.IsEnabled = true;
            scene_new.IsEnabled = true;
            // No preselection: the list is disabled when no scene is usable, and "new" is checked
            // when creating is allowed, otherwise "existing" is checked.
            if (selected_item_index < 0)
            {
                bool anybodys = scene_lst.Any(ui_scene => ui_scene._enabled);
                if (!anybodys)
                {
                    scene_list.IsEnabled = false;
                    scene_exist.IsEnabled = false;
                }
                else
                {
                    scene_list.SelectedIndex = -1;
                    scene_exist.IsEnabled = true;
                }
                if (project.IsEnableCreate3d() || project.IsEnableCreate2d(null))
                {
                    scene_new.IsChecked = true;
                    scene_exist.IsChecked = false;
                }
                else
                {
                    scene_new.IsEnabled = false;
                    scene_new.IsChecked = false;
                    scene_exist.IsChecked = true;
                }
            }
            else
            {
                // A usable match was found: it is selected and "existing" is checked, while "new"
                // stays enabled only if creating is allowed.
                scene_list.SelectedIndex = selected_item_index;
                scene_new.IsChecked = false;
                if (!project.IsEnableCreate3d() && !project.IsEnableCreate2d(null))
                {
                    scene_new.IsEnabled = false;
                }
                scene_exist.IsChecked = true;
                scene_exist.IsEnabled = true;
            }
            // Relink is offered for every host type except the three listed.
            if (cad_app_type != AppType.Navis && cad_app_type != AppType.NavisAgedTimestamp && cad_app_type != AppType.PlantPersonal)
            {
                scene_relink.Visibility = Visibility.Visible;
            }
            else
            {
                scene_relink.Visibility = Visibility.Collapsed;
            }
            showTab(tab_scene, scene_WindowClosed);
        }

        /// <summary>
        /// Returns null when "new" is checked or nothing is selected; otherwise the selected
        /// scene's cad.
        /// </summary>
        private ralveto.Project.Cad scene_selected()
        {
            if (scene_new.IsChecked == true)
            {
                return null;
            }
            UIScene ui_scene = scene_list.SelectedItem as UIScene;
            if (ui_scene != null)
            {
                return ui_scene.item;
            }
            return null;
        }

        /// <summary>
        /// Relink answers (true, null, true) without looking at the selection.
        /// </summary>
        private void scene_relink_Click(object sender, EventArgs e)
        {
            if (scene_answer != null)
            {
                Action<bool, ralveto.Project.Cad, bool> a = scene_answer;
                scene_answer = null;
                a(true, null, true);
            }
        }

        /// <summary>
        /// OK answers with the current choice, where null means a new scene.
        /// </summary>
        private void scene_ok_Click(object sender, EventArgs e)
        {
            if (scene_answer != null)
            {
                Action<bool, ralveto.Project.Cad, bool> a = scene_answer;
                scene_answer = null;
                a(true, scene_selected(), false);
            }
        }

        /// <summary>
        /// Cancel and window close both answer false together with whatever was chosen.
        /// </summary>
        private void scene_cancel_Click(object sender, EventArgs e)
        {
            if (scene_answer != null)
            {
                Action<bool, ralveto.Project.Cad, bool> a = scene_answer;
                scene_answer = null;
                a(false, scene_selected(), false);
            }
        }

        private void scene_WindowClosed()
        {
            if (scene_answer != null)
            {
                Action<bool, ralveto.Project.Cad, bool> a = scene_answer;
                scene_answer = null;
                a(false, scene_selected(), false);
            }
        }

        /// <summary>
        /// Display names in the order Enum.GetValues returns, which is ascending by value;
        /// show_options and options_read_exportParams treat the list index as the units value, so
        /// the values must run 0, 1, 2 and so on.
        /// </summary>
        private IEnumerable<string> UnitsEnum
        {
            get { return Enum.GetValues(typeof(Units)).Cast<Units>().Select(UnitsToString); }
        }

        /// <summary>
        /// Throws for a Units value without a display name, which would break filling the list.
        /// </summary>
        private string UnitsToString(Units units)
        {
            switch (units)
            {
                case Units.CENTIMETERS:
                    return LocResources.Resources.Centimeters;
                case Units.FEET:
                    return LocResources.Resources.Feet;
                case Units.INCHES:
                    return LocResources.Resources.Inches;
                case Units.KILOMETERS:
                    return LocResources.Resources.Kilometers;
                case Units.METERS:
                    return LocResources.Resources.Meters;
                case Units.MICROINCHES:
                    return LocResources.Resources.Microinches;
                case Units.MICROMETERS:
                    return LocResources.Resources.Micrometers;
                case Units.MILES:
                    return LocResources.Resources.Miles;
                case Units.MILLIMETERS:
                    return LocResources.Resources.Millimeters;
                case Units.MILS:
                    return LocResources.Resources.Mils;
                case Units.YARDS:
                    return LocResources.Resources.Yards;
                default:
                    throw new Exception("Unknown units " + units);
            }
        }

        /// <summary>
        /// Display names for PositioningType in value order; the option combos convert between list
        /// index and the enum value by casting, which needs values 0, 1, 2 and so on.
        /// </summary>
        private IEnumerable<string> PositioningEnum
        {
            get { return Enum.GetValues(typeof(PositioningType)).Cast<PositioningType>().Select(PositioningToString); }
        }

        private string PositioningToString(PositioningType pos)
        {
            switch (pos)
            {
                case PositioningType.ORIGIN:
                    return LocResources.Resources.Positioning_Origin;
                case PositioningType.PROJECT_BASE:
                    return LocResources.Resources.Positioning_ProjectBase;
                case PositioningType.SHARED_COORDS:
                    return LocResources.Resources.Positioning_Shared;
                default:
                    throw new Exception("Unknown positioning " + pos);
            }
        }

        /// <summary>
        /// Fills the options tab from exportParams and from what the host type supports. Checks are
        /// cleared when their feature is disabled for this export, and controls for unsupported
        /// features are collapsed. Views come from exportViews, or are fetched later when the
        /// drop-down opens if none were given.
        /// </summary>
        public void show_options(AppCadMirrorClient appCad, string exportTo, vim.ExportParams exportParams, vim.ExportNightViewsAndWorksets exportViews,
            bool enable3d, bool enable2d, bool enableView, bool enablePositioning, Action<Nullable<bool>, vim.ExportParams, bool> answer)
        {
            // Host id derived from the client's configured type; most visibility choices below
            // depend on it.
            var type = AppShareGUIMaster.HostAppId(appCad.config.type);

            options_appCad = appCad;
            options_answer = answer;
            this.exportParams = exportParams;
            exportViewsAndWorksets = exportViews;

            options_project_name.Text = exportTo;
            options_project_name.ToolTip = exportTo;
            options_model3d.IsChecked = enable3d && exportParams.model3d;
            options_model3d.IsEnabled = enable3d;
            bool enable_settings = true;
            // For these three host types the tab reads as an import: title and OK text change, the
            // source file is shown, and 3D is forced on and its box hidden.
            if (type == HostApp.Id.RevitPlugin || type == HostApp.Id.Navis || type == HostApp.Id.Sketchup)
            {
                this.Title = LocResources.Resources.ImportToEvvirel;
                options_title.Content = LocResources.Resources.ImportOptions;
                this.options_ok.Content = LocResources.Resources.Menu_ImportIssue;
                options_import_block.Visibility = Visibility.Visible;
                options_project_name_import.Text = exportTo;
                options_project_name_import.ToolTip = exportTo;
                options_file.Text = appCad.documentActive;
                options_file.ToolTip = appCad.documentActive;
                options_file_group.Visibility = Visibility.Visible;
                enable_settings = true;
                options_model3d.IsChecked = true;
                options_model3d.Visibility = Visibility.Collapsed;
                options_linkedto_group.Visibility = Visibility.Collapsed;
            }
            else
            {
                options_button_change.Visibility = Visibility.Visible;
                options_file_group.Visibility = Visibility.Collapsed;
            }
            // enable_settings is always true here, so these boxes simply mirror exportParams.
            options_render_appearance.IsChecked = enable_settings && exportParams.render_appearance;
            options_overwrite.IsChecked = enable_settings && exportParams.overwrite_materials;
            options_sheets.IsChecked = enable2d && exportParams.sheets;
            options_sheets.IsEnabled = enable2d;
            options_views.IsChecked = enable_settings && enableView && exportParams.views;
            if (!enableView)
            {
                options_views.IsEnabled = false;
            }
            options_rooms.IsChecked = enable_settings && exportParams.rooms;
            options_grids.IsChecked = enable_settings && exportParams.grids;
            options_levels.IsChecked = enable_settings && exportParams.levels;
            options_phases.IsChecked = enable_settings && exportParams.phases;
            options_usedefaultmodelmatrix.IsChecked = enable_settings && exportParams.HasExportFlag(vim.ExportParams.ExportFlags.FLAGS_DEFAULT_MODELMATRIX);
            options_pointcloud.IsChecked = enable_settings && exportParams.point_cloud;
            // Host types that do not support choosing a view for 3D export; for them the view
            // selector is collapsed.
            bool supportsViews = type != HostApp.Id.Rhino
                && type != HostApp.Id.Tekla
                && type != HostApp.Id.SolidWorks
                && type != HostApp.Id.RevitPlugin
                && type != HostApp.Id.Navis
                && type != HostApp.Id.Sketchup;
            if (!supportsViews)
            {
                options_view.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportRenderAppearence(type))
            {
                options_render_appearance.Visibility = Visibility.Visible;
            }
            else
            {
                options_render_appearance.Visibility = Visibility.Collapsed;
            }
            if (type == HostApp.Id.RevitPlugin)
            {
                options_render_appearance.Content = LocResources.Resources.ImportTextures;
            }
            if (HostApp.IsPluginSupportSheets(type))
            {
                options_sheets.Visibility = Visibility.Visible;
                boptions_sheets.Visibility = Visibility.Visible;
            }
            else
            {
                options_sheets.Visibility = Visibility.Collapsed;
                boptions_sheets.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportViewpoints(type))
            {
                options_views.Visibility = Visibility.Visible;
            }
            else
            {
                options_views.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportRooms(type))
            {
                options_rooms.Visibility = Visibility.Visible;
            }
            else
            {
                options_rooms.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportGrids(type))
            {
                options_grids.Visibility = Visibility.Visible;
            }
            else
            {
                options_grids.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportLevels(type))
            {
                options_levels.Visibility = Visibility.Visible;
            }
            else
            {
                options_levels.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportPhases(type))
            {
                options_phases.Visibility = Visibility.Visible;
            }
            else
            {
                options_phases.Visibility = Visibility.Collapsed;
            }
            // The model-matrix option is shown only for the two listed host types.
            options_usedefaultmodelmatrix.Visibility = (type == HostApp.Id.NavisAged || type == HostApp.Id.NiaviworksLite)
                ? Visibility.Visible
                : Visibility.Collapsed;
            options_pointcloud.Visibility = HostApp.IsPluginSupportPointCloud(type)
                ? Visibility.Visible
                : Visibility.Collapsed;
            options_units_group.Visibility = HostApp.IsPluginSupportUnitsSettings(type)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The units combo must be filled before the index is applied; the index is
            // exportParams.units itself.
            options_units.ItemsSource = UnitsEnum;
            options_units.SelectedIndex = exportParams.units;
            options_coord_settings.Visibility = HostApp.IsPluginSupportCoordSettings(type)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Origin and rotation are written in the UI culture, the same culture used to parse
            // them back.
            options_origin_x.Text = exportParams.origin_position.x.ToString(CultureInfo.CurrentUICulture);
            options_origin_y.Text = exportParams.origin_position.y.ToString(CultureInfo.CurrentUICulture);
            options_origin_z.Text = exportParams.origin_position.z.ToString(CultureInfo.CurrentUICulture);
            options_rotation.Text = exportParams.origin_angle.ToString(CultureInfo.CurrentUICulture);
            // "{3D}" is the view name chosen when neither the settings nor the host name a current
            // view.
            options_fill_view(exportParams, exportViews, "{3D}", options_view);
            // With views supported but none available, 3D export cannot be chosen at all.
            if (supportsViews
                && options_view.Items.Count == 0)
            {
                options_model3d.IsChecked = false;
                options_model3d.IsEnabled = false;
            }

            // The positioning combo is set by casting the enum to an index, so the list order has
            // to match the enum values.
            options_positioning.ItemsSource = PositioningEnum;
            options_positioning.SelectedIndex = (int)exportParams.positioning;
            options_block_positioning.Visibility = enablePositioning
                ? Visibility.Visible
                : Visibility.Collapsed;

            showTab(tab_options, options_WindowClosed);
        }

        /// <summary>
        /// Orders views by name using the default culture-sensitive comparison.
        /// </summary>
        private int viewsCompare(ExportWorkset x, ExportWorkset y)
        {
            return String.Compare(x.name, y.name);
        }

        /// <summary>
        /// Refills comboBox with view names and selects one: first exportParams.view, then the
        /// host's current view, then default_view, compared ignoring case. The list is sorted in
        /// place, so combo index i and views[i] stay aligned for later lookups by SelectedIndex.
        /// </summary>
        private void options_fill_view(vim.ExportParams exportParams, vim.ExportNightViewsAndWorksets exportViews, string default_view, ComboBox comboBox)
        {
            comboBox.Items.Clear();
            // Without a view list, a saved view name still gets a one-item list, kept in fakeViews
            // so later reads can turn the selected index back into a name and uuid.
            if (exportViews == null && !String.IsNullOrEmpty(exportParams.view))
            {
                exportViews = new vim.ExportNightViewsAndWorksets()
                {
                    views = new List<ExportWorkset>()
                    {
                        new ExportWorkset() { name = exportParams.view, uuid = exportParams.view_uuid },
                    }
                };
                fakeViews = exportViews;
            }
            if (exportViews != null && exportViews.views != null)
            {
                // Sorting changes the shared list itself, so anything else holding it sees the new
                // order too.
                exportViews.views.Sort(viewsCompare);
                int index = 0;
                int current = -1;
                string current_name = exportParams.view;
                if (string.IsNullOrEmpty(current_name) && exportViews.current_view != null)
                {
                    current_name = exportViews.current_view.name;
                }
                if (string.IsNullOrEmpty(current_name))
                {
                    current_name = default_view;
                }
                foreach (ExportWorkset view in exportViews.views)
                {
                    comboBox.Items.Add(view.name);
                    // The loop does not stop at a match, so if two names differ only by case the
                    // later one is selected.
                    if (string.Compare(view.name, current_name, true) == 0)
                    {
                        current = index;
                    }
                    index++;
                }
                // When nothing matches, the first view is selected if the shared list has any
                // views.
                if (current >= 0)
                {
                    comboBox.SelectedIndex = current;
                }
                else if (exportViewsAndWorksets.views.Count > 0)
                {
                    comboBox.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Loads the host's views lazily when the view drop-down opens, only while none are known
        /// yet.
        /// </summary>
        private void options_view_DropDownOpened(object sender, EventArgs e)
        {
            var cb = sender as ComboBox;
            if (cb == null) return;
            if (exportViewsAndWorksets != null) return;

            if (cb.IsDropDownOpen)
            {
                cb.IsEnabled = false;
                // A wait tab without a cancel button replaces the options tab while the host
                // answers; options_answer stays pending meanwhile.
                show_wait(() => { }, WaitMessageId.GetViewes, false);
                // A failed request or bad data leaves exportViews null; deserialization errors are
                // logged, and the next opening tries again.
                options_appCad.rpc.request("rpcRequestGetViews", null, (res, data) =>
                {
                    vim.ExportNightViewsAndWorksets exportViews = null;
                    if (res == DorviLin.RPC.Result.Ok && data != null)
                    {
                        try
                        {
                            exportViews = vim.ExportNightViewsAndWorksets.Deserialize(data);
                        }
                        catch (System.Exception exc)
                        {
                            DorviLin.SLog.Write(exc.ToString());
                        }

                    }
                    // Back on the main thread the options tab and its close handler are restored,
                    // the list is filled with "3D" as fallback name, and the drop-down is
                    // reopened.
                    MainThreadActions.Add(() =>
                    {
                        cb.IsEnabled = true;
                        showTab(tab_options, options_WindowClosed);
                        exportViewsAndWorksets = exportViews;
                        options_fill_view(exportParams, exportViews, "3D", cb);
                        cb.IsDropDownOpen = true;
                    });
                });
            }
        }

        /// <summary>
        /// Copies every option control back into exportParams. The view is resolved through the
        /// selected index into the real list, or into fakeViews when none was loaded. Origin and
        /// rotation text that does not parse becomes 0.
        /// </summary>
        private void options_read_exportParams()
        {
            exportParams.model3d = options_model3d.IsChecked == true;
            exportParams.render_appearance = options_render_appearance.IsChecked == true;
            exportParams.overwrite_materials = options_overwrite.IsChecked == true;
            exportParams.sheets = options_sheets.IsChecked == true;
            exportParams.views = options_views.IsChecked == true;
            exportParams.rooms = options_rooms.IsChecked == true;
            exportParams.grids = options_grids.IsChecked == true;
            exportParams.levels = options_levels.IsChecked == true;
            exportParams.phases = options_phases.IsChecked == true;
            exportParams.SetExportFlag(vim.ExportParams.ExportFlags.FLAGS_DEFAULT_MODELMATRIX, options_usedefaultmodelmatrix.IsChecked == true);
            exportParams.point_cloud = options_pointcloud.IsChecked == true;
            // View fields are cleared first so that no selection leaves no view.
            exportParams.view = null;
            exportParams.view_uuid = null;
            if (options_view.Items.Count > 0 && options_view.SelectedIndex >= 0)
            {
                ExportNightViewsAndWorksets viewsAndWorksets = exportViewsAndWorksets != null ? exportViewsAndWorksets : fakeViews;
                exportParams.view = viewsAndWorksets.views[options_view.SelectedIndex].name;
                exportParams.view_uuid = viewsAndWorksets.views[options_view.SelectedIndex].uuid;
            }
            // Positioning is rebuilt from the list index; this relies on the list order matching
            // the enum.
            exportParams.positioning = (vim.PositioningType)options_positioning.SelectedIndex;
            exportParams.show_editor = options_show_editor.IsChecked == true;
            exportParams.show_do_import = options_show_do_import.IsChecked == true;

            exportParams.units = options_units.SelectedIndex;
            double ox, oy, oz;
            double.TryParse(options_origin_x.Text, System.Globalization.NumberStyles.Number, CultureInfo.CurrentUICulture, out ox);
            double.TryParse(options_origin_y.Text, System.Globalization.NumberStyles.Number, CultureInfo.CurrentUICulture, out oy);
            double.TryParse(options_origin_z.Text, System.Globalization.NumberStyles.Number, CultureInfo.CurrentUICulture, out oz);
            exportParams.origin_position = new Vector3d() { x = ox, y = oy, z = oz };
            float rotation;
            float.TryParse(options_rotation.Text, System.Globalization.NumberStyles.Number, CultureInfo.CurrentUICulture, out rotation);
            exportParams.origin_angle = rotation;
        }

        /// <summary>
        /// Hides this window while the host shows its sheet selection. Only a reply that is neither
        /// cancelled nor "back" replaces exportParams, and the window is shown again in every case,
        /// including an RPC error.
        /// </summary>
        private void options_button_select_Click(object sender, EventArgs e)
        {
            if (options_answer != null && App.THIS.markersWindow != null)
            {
                // Hidden and removed from the taskbar so the host's sheet dialog is the one the
                // user works with.
                App.THIS.markersWindow.Hide();
                App.THIS.markersWindow.ShowInTaskbar = false;

                ExportSheetsDialog exportSheetsDialog = new ExportSheetsDialog()
                {
                    export_params = exportParams,
                    avatarUrl = Web.CacheDowloadedUrl(UserInfo.CurrentUser.AvatarUrl, false),
                    is_online = Web.LastConnected,
                };
                SLog.Write("RequestExport.Stage: requestExportSheetOptions");
                // The current settings, avatar and online state are sent to the host, which
                // answers with the dialog state.
                options_appCad.rpc.request("rpcRequestSheets", ExportSheetsDialog.SerializeToBytes(exportSheetsDialog), (res, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (res != DorviLin.RPC.Result.Ok)
                        {
                            SLog.Write("RequestExport.Stage: requestExportSheetOptions rpc error cancel");
                        }
                        if (data != null)
                        {
                            ExportSheetsDialog dialog = ExportSheetsDialog.Deserialize(data);
                            vim.ExportParams export_params = dialog.export_params;
                            if (export_params != null && !dialog.is_cancel && !dialog.is_prev)
                            {
                                // The sheets flag follows the result: it is on only when the
                                // returned settings select at least one sheet.
                                export_params.sheets = !AppShareGUIMaster.IsNullOrEmptySheetArray(export_params, options_appCad);
                                exportParams = export_params;
                            }
                        }
                        else
                        {
                            SLog.Write("RequestExport.Stage: requestExportSheetOptions data == null cancel");
                        }

                        if (App.THIS.markersWindow != null)
                        {
                            App.THIS.markersWindow.Show();
                            App.THIS.markersWindow.ShowInTaskbar = true;
                        }

                    });
                });
            }
        }

        /// <summary>
        /// OK reads the controls, refreshes the product info and answers true with the settings.
        /// </summary>
        private void options_button_ok_Click(object sender, EventArgs e)
        {
            if (options_answer != null)
            {
                Action<Nullable<bool>, vim.ExportParams, bool> a = options_answer;
                options_answer = null;
                options_read_exportParams();
                // Product info is refreshed with false here, while the night tab passes true.
                exportParams.updateProductInfo(false);
                a(true, exportParams, false);
            }
        }

        /// <summary>
        /// Cancel still reads the controls, so the caller receives what the user had set; it
        /// answers false.
        /// </summary>
        private void options_button_cancel_Click(object sender, EventArgs e)
        {
            if (options_answer != null)
            {
                Action<Nullable<bool>, vim.ExportParams, bool> a = options_answer;
                options_answer = null;
                options_read_exportParams();
                a(false, exportParams, false);
            }
        }

        /// <summary>
        /// Change asks the caller to pick another target: (true, null, true), without reading the
        /// controls.
        /// </summary>
        private void options_button_change_Click(object sender, EventArgs e)
        {
            if (options_answer != null)
            {
                Action<Nullable<bool>, vim.ExportParams, bool> a = options_answer;
                options_answer = null;
                a(true, null, true);
            }
        }

        /// <summary>
        /// Closing the window reads the controls and answers null.
        /// </summary>
        private void options_WindowClosed()
        {
            if (options_answer != null)
            {
                Action<Nullable<bool>, vim.ExportParams, bool> a = options_answer;
                options_answer = null;
                options_read_exportParams();
                a(null, exportParams, false);
            }
        }

        /// <summary>
        /// Rewrites the origin field in normalized form on losing focus; text that does not parse,
        /// such as "abc", becomes "0".
        /// </summary>
        private void options_origin_lostfocus(object sender, RoutedEventArgs e)
        {
            var textBox = e.Source as TextBox;
            if (textBox == null) return;
            double r = 0;
            // Parsed with the UI culture, the same culture used for output.
            double.TryParse(textBox.Text, System.Globalization.NumberStyles.Number, CultureInfo.CurrentUICulture, out r);
            textBox.Text = r.ToString(CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// May be raised off the UI thread, so all work is posted to the dispatcher. Small changes
        /// are skipped, the value is clamped and mapped through offset and scale, then the bar, the
        /// taskbar button, the message and the percentage are updated.
        /// </summary>
        private void OnUpdate(ProgressAsyncInterface _progressa)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                if (progressa != null)
                {
                    string msg;
                    float progress = progressa.Get(out msg);
                    // Redraws only when the value moved by more than 0.01 or the message changed;
                    // going from 0.305 to 0.31 with the same text is skipped.
                    if (Math.Abs(progress_prev - progress) > 0.01 || progress_prev_msg != msg)
                    {
                        progress_prev_msg = msg;
                        progress_prev = progress;
                        if ((GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.PROGRESS)))
                        {
                            SLog.Write("progress: {0} '{1}'", progress, msg);
                        }
                        // Clamped to 0..1 before mapping; with offset 0.5 and scale 0.5, a
                        // reported 0.4 is shown as 0.7, that is 70%.
                        if (progress < 0) progress = 0;
                        if (progress > 1) progress = 1;
                        progress = progress_offset + progress * progress_scale;
                        progress_progress.Value = (double)progress;
                        if(hwnd == IntPtr.Zero)
                        {
                            hwnd = Process.GetCurrentProcess().MainWindowHandle;
                        }
                        // The taskbar button gets the same value on a 0..100 scale.
                        Helpers.TaskbarProgress.SetValue(hwnd, progress * 100.0f, 100.0);
                        progress_info.Text = msg;
                        // The percentage is truncated, so 0.999 shows 99.
                        int per = (int)(progress * 100);
                        progress_percent.Text = String.Format(LocResources.Resources.Export_Progress, per);
                    }
                }
            }));
        }

        /// <summary>
        /// Shows the progress tab for progressa, or for the previous source when null is passed.
        /// The change test is reset so the first update always draws.
        /// </summary>
        public void show_progress(ProgressAsync progressa)
        {
            progress_prev = -1;
            progress_prev_msg = null;
            if (progressa != null)
                this.progressa = progressa;
            else
                progressa = this.progressa;
            // OnUpdate is added each time the tab is shown; progress_cancel_Click removes it
            // again.
            progressa.update += OnUpdate;
            progress_percent.Visibility = Visibility.Visible;
            progress_canceled.Visibility = Visibility.Collapsed;
            // The veto function cancels running work and then allows the close.
            showTab(tab_progress, progress_WindowClosed, progress_WindowClosing);
        }

        /// <summary>
        /// Sets the slice of the bar used by later updates; it takes effect on the next redraw.
        /// </summary>
        public void set_progress(float offset, float scale)
        {
            progress_offset = offset;
            progress_scale = scale;
        }

        /// <summary>
        /// Requests cancellation, stops listening and forgets the source, then swaps the percentage
        /// for the cancelled text; a second click does nothing.
        /// </summary>
        private void progress_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (progressa != null)
            {
                progressa.CancelRequest();
                progressa.update -= OnUpdate;
                progressa = null;
                progress_percent.Visibility = Visibility.Collapsed;
                progress_canceled.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returning false lets the window close once any running work has been asked to stop.
        /// </summary>
        private bool progress_WindowClosing()
        {
            if (progressa != null)
            {
                progress_cancel_Click(null, null);
            }
            return false;
        }

        /// <summary>
        /// Cancels running work if the window closes without the veto running first.
        /// </summary>
        private void progress_WindowClosed()
        {
            if (progressa != null)
            {
                progress_cancel_Click(null, null);
            }
        }

        /// <summary>
        /// Fills the scheduled-export tab from night_params and its export settings, shown the same
        /// way as the options tab but with days, time, cloud commit and license choices. The grid
        /// is enlarged while the tab is open, and every answer first puts the old height back.
        /// </summary>
        public void show_night(DorviLin.AppCadMirrorClient appCad, string exportTo, vim.ImportLocalLocation night_params, bool isLocal, vim.ExportNightViewsAndWorksets exportNightViewsAndWorksets,
            bool enable3d, bool enable2d, bool enableView, bool enablePositioning, Action<Nullable<bool>, vim.ImportLocalLocation, bool> answer)
        {
            var type = AppShareGUIMaster.HostAppId(appCad.config.type);
            night_appCad = appCad;

            // Remembers the current height so the answer wrapper can restore it.
            var prevHeight = top_grid.Height;
            top_grid.Height = 669;
            // Wraps the caller's answer so the height is restored on OK, Cancel, Change and window
            // close alike.
            night_answer = (Nullable<bool> ok, vim.ImportLocalLocation param, bool relink) =>
            {
                top_grid.Height = prevHeight;
                answer(ok, param, relink);
            };

            // Same host list as in show_options: these types have no view choice, so the view page
            // is collapsed.
            bool supportsViews = type != HostApp.Id.Rhino
                && type != HostApp.Id.Tekla
                && type != HostApp.Id.SolidWorks
                && type != HostApp.Id.RevitPlugin
                && type != HostApp.Id.Navis
                && type != HostApp.Id.Sketchup;
            if (!supportsViews)
            {
                night_page_view.Visibility = Visibility.Collapsed;
            }
            // The workset page is always collapsed here.
            night_page_workset.Visibility = Visibility.Collapsed;

            night_project_name.Text = exportTo;
            night_project_name.ToolTip = exportTo;

            this.night_params = night_params;
            // Records whether the schedule was already active, then marks it active, so a
            // first-time enable can be counted in night_ok_Click.
            night_prevEnabled = (night_params.days_of_week & night_Active) != 0;
            night_params.days_of_week |= night_Active;

            // Shared with options_fill_view and night_get, which read views and worksets from it.
            exportViewsAndWorksets = exportNightViewsAndWorksets;

            vim.ExportParams exportParams = night_params.export_params;

            night_workset_sync.IsChecked = exportParams.night_sync_with_central;
            night_3d.IsChecked = enable3d ? exportParams.model3d : false;
            night_3d.IsEnabled = enable3d;
            bool enable_settings = true;
            night_render.IsChecked = enable_settings ? exportParams.render_appearance : false;
            night_overwrite.IsChecked = enable_settings ? exportParams.overwrite_materials : false;
            night_sheets.IsChecked = enable2d ? exportParams.sheets : false;
            night_sheets.IsEnabled = enable2d;
            night_view.IsChecked = enable_settings ? (enableView ? exportParams.views : false) : false;
            if (!enableView)
            {
                night_view.IsEnabled = false;
            }
            night_rooms.IsChecked = enable_settings ? exportParams.rooms : false;
            night_grids.IsChecked = enable_settings ? exportParams.grids : false;
            night_levels.IsChecked = enable_settings ? exportParams.levels : false;
            night_phases.IsChecked = enable_settings ? exportParams.phases : false;
            night_pointcloud.IsChecked = enable_settings ? exportParams.point_cloud : false;
            night_usedefaultmodelmatrix.IsChecked = enable_settings ? exportParams.HasExportFlag(vim.ExportParams.ExportFlags.FLAGS_DEFAULT_MODELMATRIX) : false;
            night_suppress_popup.IsChecked = exportParams.night_suppress_all_popups;
            if (HostApp.IsPluginSupportRenderAppearence(type))
            {
                night_render.Visibility = Visibility.Visible;
            }
            else
            {
                night_render.Visibility = Visibility.Collapsed;
            }
            if (type == HostApp.Id.RevitPlugin)
            {
                night_render.Content = LocResources.Resources.ImportTextures;
            }
            if (HostApp.IsPluginSupportSheets(type))
            {
                night_sheets.Visibility = Visibility.Visible;
                bnight_sheets.Visibility = Visibility.Visible;
            }
            else
            {
                night_sheets.Visibility = Visibility.Collapsed;
                bnight_sheets.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportViewpoints(type))
            {
                night_view.Visibility = Visibility.Visible;
            }
            else
            {
                night_view.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportRooms(type))
            {
                night_rooms.Visibility = Visibility.Visible;
            }
            else
            {
                night_rooms.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportGrids(type))
            {
                night_grids.Visibility = Visibility.Visible;
            }
            else
            {
                night_grids.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportLevels(type))
            {
                night_levels.Visibility = Visibility.Visible;
            }
            else
            {
                night_levels.Visibility = Visibility.Collapsed;
            }
            if (HostApp.IsPluginSupportPhases(type))
            {
                night_phases.Visibility = Visibility.Visible;
            }
            else
            {
                night_phases.Visibility = Visibility.Collapsed;
            }
            night_pointcloud.Visibility = HostApp.IsPluginSupportPointCloud(type)
                ? Visibility.Visible
                : Visibility.Collapsed;
            night_usedefaultmodelmatrix.Visibility = (type == HostApp.Id.NavisAged || type == HostApp.Id.NiaviworksLite)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The cloud commit choice is hidden for a local project, but its value is still read
            // back by night_get.
            night_cloud.IsChecked = night_params.commit;
            if (isLocal)
            {
                night_cloud.Visibility = Visibility.Collapsed;
            }

            // Day bits: 1 Sunday, 2 Monday, 4 Tuesday, 8 Wednesday, 16 Thursday, 32 Friday, 64
            // Saturday.
            night_mon.IsChecked = ((night_params.days_of_week & 2) != 0);
            night_tue.IsChecked = ((night_params.days_of_week & 4) != 0);
            night_wed.IsChecked = ((night_params.days_of_week & 8) != 0);
            night_thu.IsChecked = ((night_params.days_of_week & 16) != 0);
            night_fri.IsChecked = ((night_params.days_of_week & 32) != 0);
            night_sat.IsChecked = ((night_params.days_of_week & 64) != 0);
            night_sun.IsChecked = ((night_params.days_of_week & 1) != 0);
            // time_of_day is a TimeSpan tick count; only hours and minutes are shown, and minutes
            // without padding, so 22:05 shows "10", "5" and PM.
            TimeSpan time = new TimeSpan(night_params.time_of_day);
            night_m.Text = time.Minutes.ToString();
            int hour = time.Hours;
            // 24-hour to 12-hour: 0 becomes 12 AM, 12 stays 12 PM, 13 becomes 1 PM.
            if (hour < 12)
            {
                night_am.Visibility = Visibility.Visible;
                night_pm.Visibility = Visibility.Collapsed;
            }
            else
            {
                night_am.Visibility = Visibility.Collapsed;
                night_pm.Visibility = Visibility.Visible;
                hour -= 12;
            }
            if (hour == 0)
            {
                hour = 12;
            }
            night_h.Text = hour.ToString();

            // The fallback view name used when the settings and the host name none.
            options_fill_view(exportParams, exportNightViewsAndWorksets, "evvirel scheduler", night_views);
            if (supportsViews
                && night_views.Items.Count == 0)
            {
                night_3d.IsChecked = false;
                night_3d.IsEnabled = false;
            }

            night_positioning.ItemsSource = PositioningEnum;
            night_positioning.SelectedIndex = (int)exportParams.positioning;
            night_positioning.IsEnabled = enablePositioning;

            // The license choice is shown only for the two listed host types.
            night_license.Visibility = (type == HostApp.Id.NavisAged || type == HostApp.Id.NiaviworksLite)
                ? Visibility.Visible
                : Visibility.Collapsed;
            night_license_adlm.IsChecked = exportParams.night_license == ExportParams.LicenseType.ADLM;
            night_license_bim360.IsChecked = exportParams.night_license == ExportParams.LicenseType.BIM360;


            showTab(tab_night, night_WindowClosed);
        }

        /// <summary>
        /// Same host sheet dialog flow as in the options tab, but an accepted result replaces
        /// night_params.export_params.
        /// </summary>
        private void night_button_select_Click(object sender, RoutedEventArgs e)
        {
            if (night_answer != null)
            {
                App.THIS.markersWindow.Hide();
                App.THIS.markersWindow.ShowInTaskbar = false;

                ExportSheetsDialog exportSheetsDialog = new ExportSheetsDialog()
                {
                    export_params = night_params.export_params,
                    avatarUrl = Web.CacheDowloadedUrl(UserInfo.CurrentUser.AvatarUrl, false),
                    is_online = Web.LastConnected,
                };
                SLog.Write("RequestExportNight.Stage: requestExportSheetOptions");
                night_appCad.rpc.request("rpcRequestSheets", ExportSheetsDialog.SerializeToBytes(exportSheetsDialog), (res, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (res != DorviLin.RPC.Result.Ok)
                        {
                            SLog.Write("RequestExportNight.Stage: requestExportSheetOptions rpc error cancel");
                        }
                        if (data != null)
                        {
                            ExportSheetsDialog dialog = ExportSheetsDialog.Deserialize(data);
                            vim.ExportParams export_params = dialog.export_params;
                            if (export_params != null && !dialog.is_cancel && !dialog.is_prev)
                            {
                                export_params.sheets = !AppShareGUIMaster.IsNullOrEmptySheetArray(export_params, night_appCad);
                                night_params.export_params = export_params;
                            }
                        }
                        else
                        {
                            SLog.Write("RequestExportNight.Stage: requestExportSheetOptions data == null cancel");
                        }
                        App.THIS.markersWindow.Show();
                        App.THIS.markersWindow.ShowInTaskbar = true;
                    });
                });
            }
        }

        /// <summary>
        /// Writes the night tab back into night_params. The hour is clamped to 1..12 and turned
        /// into 24-hour form using AM/PM, minutes are clamped to 0..59, and the day bits are set or
        /// cleared one by one while the active bit is left as it is.
        /// </summary>
        private void night_get()
        {
            vim.ExportParams exportParams = night_params.export_params;
            exportParams.night_sync_with_central = true;
            exportParams.model3d = night_3d.IsChecked == true;
            exportParams.render_appearance = night_render.IsChecked == true;
            exportParams.overwrite_materials = night_overwrite.IsChecked == true;
            exportParams.sheets = night_sheets.IsChecked == true;
            exportParams.views = night_view.IsChecked == true;
            exportParams.rooms = night_rooms.IsChecked == true;
            exportParams.grids = night_grids.IsChecked == true;
            exportParams.levels = night_levels.IsChecked == true;
            exportParams.phases = night_phases.IsChecked == true;
            exportParams.point_cloud = night_pointcloud.IsChecked == true;
            exportParams.SetExportFlag(vim.ExportParams.ExportFlags.FLAGS_DEFAULT_MODELMATRIX, night_usedefaultmodelmatrix.IsChecked == true);
            exportParams.night_suppress_all_popups = night_suppress_popup.IsChecked == true;

            night_params.commit = night_cloud.IsChecked == true;
            // Each day check box sets or clears only its own bit, so the active bit 128 survives.
            if (night_mon.IsChecked == true) night_params.days_of_week |= 2; else night_params.days_of_week &= ~2;
            if (night_tue.IsChecked == true) night_params.days_of_week |= 4; else night_params.days_of_week &= ~4;
            if (night_wed.IsChecked == true) night_params.days_of_week |= 8; else night_params.days_of_week &= ~8;
            if (night_thu.IsChecked == true) night_params.days_of_week |= 16; else night_params.days_of_week &= ~16;
            if (night_fri.IsChecked == true) night_params.days_of_week |= 32; else night_params.days_of_week &= ~32;
            if (night_sat.IsChecked == true) night_params.days_of_week |= 64; else night_params.days_of_week &= ~64;
            if (night_sun.IsChecked == true) night_params.days_of_week |= 1; else night_params.days_of_week &= ~1;
            // The reverse of the display rule: "12" with AM gives hour 0, "12" with PM gives 12,
            // "7" with PM gives 19; a hour that does not parse becomes 1.
            int hour = 0;
            int.TryParse(night_h.Text, out hour);
            if (hour < 1) hour = 1;
            if (hour > 12) hour = 12;
            if (hour == 12) hour = 0;
            if (night_pm.Visibility == Visibility.Visible) hour += 12;
            int minute = 0;
            int.TryParse(night_m.Text, out minute);
            if (minute < 0) minute = 0;
            if (minute > 59) minute = 59;
            // Stored back as ticks of a TimeSpan of hours and minutes, the same form show_night
            // reads.
            TimeSpan span = new TimeSpan(hour, minute, 0);
            night_params.time_of_day = span.Ticks;

            // The view resolves through the same index rule as the options tab.
            exportParams.view = null;
            if (night_views.Items.Count > 0 && night_views.SelectedIndex >= 0)
            {
                ExportNightViewsAndWorksets viewsAndWorksets = exportViewsAndWorksets != null ? exportViewsAndWorksets : fakeViews;
                exportParams.view = viewsAndWorksets.views[night_views.SelectedIndex].name;
                exportParams.view_uuid = viewsAndWorksets.views[night_views.SelectedIndex].uuid;
            }
            // With no worksets known the list is cleared; with worksets known and none chosen yet,
            // every open workset is selected by uuid; an existing choice is kept.
            if (exportViewsAndWorksets == null || exportViewsAndWorksets.worksets == null || exportViewsAndWorksets.worksets.Count == 0)
            {
                exportParams.night_worksets = null;
            }
            else if (exportParams.night_worksets == null || exportParams.night_worksets.Count == 0)
            {
                exportParams.night_worksets = new List<ExportWorkset>();
                foreach (ExportWorkset workset in exportViewsAndWorksets.worksets)
                {
                    if (workset.open)
                    {
                        exportParams.night_worksets.Add(new ExportWorkset() { uuid = workset.uuid });
                    }
                }
            }

            // Positioning is written only when 3D export is on; otherwise the old value stays.
            if (exportParams.model3d)
            {
                exportParams.positioning = (PositioningType)night_positioning.SelectedIndex;
            }
            // The second license radio decides; anything else falls back to the first license
            // type.
            exportParams.night_license = night_license_bim360.IsChecked == true ? ExportParams.LicenseType.BIM360 : ExportParams.LicenseType.ADLM;
        }

        /// <summary>
        /// OK counts a statistic only when the schedule was not active before, reads the tab,
        /// refreshes the product info and answers true.
        /// </summary>
        private void night_ok_Click(object sender, RoutedEventArgs e)
        {
            if (night_answer != null)
            {
                Action<Nullable<bool>, vim.ImportLocalLocation, bool> a = night_answer;
                night_answer = null;
                if (!night_prevEnabled)
                {
                    Dictionary<string, string> p = new Dictionary<string, string>();
                    p.Add("initiator", "exporter");
                    Statistic.Add(vim.StatActionType.Statistic_Night, 0.0f, p);
                }
                night_get();
                night_params.export_params.updateProductInfo(true);
                a(true, night_params, false);
            }
        }

        /// <summary>
        /// Cancel still reads the tab and answers false with night_params.
        /// </summary>
        private void night_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (night_answer != null)
            {
                Action<Nullable<bool>, vim.ImportLocalLocation, bool> a = night_answer;
                night_answer = null;
                night_get();
                a(false, night_params, false);
            }
        }

        /// <summary>
        /// Closing the window reads the tab and answers null.
        /// </summary>
        private void night_WindowClosed()
        {
            if (night_answer != null)
            {
                Action<Nullable<bool>, vim.ImportLocalLocation, bool> a = night_answer;
                night_answer = null;
                night_get();
                a(null, night_params, false);
            }
        }

        /// <summary>
        /// Change asks the caller to pick another target: (true, null, true), without reading the
        /// tab.
        /// </summary>
        private void night_button_change_Click(object sender, EventArgs e)
        {
            if (night_answer != null)
            {
                Action<Nullable<bool>, vim.ImportLocalLocation, bool> a = night_answer;
                night_answer = null;
                a(true, null, true);
            }
        }

        /// <summary>
        /// Keeps the hour box within 1..12 while typing. Empty text is allowed so the user can
        /// clear the box; otherwise the text just inserted is removed, so typing "3" after "1"
        /// gives "13", which fails, and the box goes back to "1".
        /// </summary>
        private void night_h_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            int n = -1;
            if (String.IsNullOrWhiteSpace(textBox.Text))
            {
                return;
            }
            bool res = int.TryParse(textBox.Text, out n);
            if (res)
            {
                if (n < 1 || n > 12)
                {
                    res = false;
                }
            }
            if (!res)
            {
                // Only the first change is undone, using its offset and added length.
                var change = e.Changes.ElementAt(0);
                var a = change.AddedLength;
                var o = change.Offset;
                textBox.Text = textBox.Text.Remove(o, a);
            }
        }

        /// <summary>
        /// Empty or invalid hour text becomes "12" when the box loses focus.
        /// </summary>
        private void night_h_LostFocus(object sender, RoutedEventArgs e)
        {
            int n = -1;
            bool res = int.TryParse(night_h.Text, out n);
            if (res)
            {
                if (n < 1 || n > 12)
                {
                    res = false;
                }
            }
            if (!res)
            {
                night_h.Text = "12";
            }
        }

        /// <summary>
        /// Same rule as the hour box, with the 0..59 range.
        /// </summary>
        private void night_m_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            int n = -1;
            if (String.IsNullOrWhiteSpace(textBox.Text))
            {
                return;
            }
            bool res = int.TryParse(textBox.Text, out n);
            if (res)
            {
                if (n < 0 || n > 59)
                {
                    res = false;
                }
            }
            if (!res)
            {
                var change = e.Changes.ElementAt(0);
                var a = change.AddedLength;
                var o = change.Offset;
                textBox.Text = textBox.Text.Remove(o, a);
            }
        }

        /// <summary>
        /// Empty or invalid minute text becomes "0" when the box loses focus.
        /// </summary>
        private void night_m_LostFocus(object sender, RoutedEventArgs e)
        {
            int n = -1;
            bool res = int.TryParse(night_m.Text, out n);
            if (res)
            {
                if (n < 0 || n > 59)
                {
                    res = false;
                }
            }
            if (!res)
            {
                night_m.Text = "0";
            }
        }

        /// <summary>
        /// AM and PM are two labels with one shown at a time; clicking the shown one swaps them,
        /// and night_get reads which is visible.
        /// </summary>
        private void night_am_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            night_am.Visibility = Visibility.Collapsed;
            night_pm.Visibility = Visibility.Visible;
        }

        private void night_pm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            night_am.Visibility = Visibility.Visible;
            night_pm.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the workset picker modally over this window; Topmost is turned off during the
        /// dialog and set to true afterwards.
        /// </summary>
        private void night_select_worksets_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WorksetsWindow win = new WorksetsWindow(night_params.export_params, exportViewsAndWorksets.worksets);

            Topmost = false;
            win.Topmost = true;
            win.ShowDialog();
            Topmost = true;
        }

        /// <summary>
        /// Resource key of a region id, with '-' turned into '_', so "us-east" is looked up as
        /// "us_east"; an id without a resource gives null.
        /// </summary>
        private string regionI18N(string regin_key)
        {
            string r = regin_key.Replace('-', '_');
            return LocResources.Resources.ResourceManager.GetString(r);
        }

        /// <summary>
        /// Explains the mismatch between the project's and the login's regions; Unlink answers
        /// true, OK and window close answer false.
        /// </summary>
        public void show_region(string prjRegion, string loginRegion, Action<bool> answer)
        {
            region_msg1.Text = string.Format(LocResources.Resources.ExportRegionMismatch1, regionI18N(prjRegion), regionI18N(loginRegion));
            region_msg2.Text = string.Format(LocResources.Resources.ExportRegionMismatch2, regionI18N(prjRegion));
            region_answer = answer;
            showTab(tab_region, region_WindowClosed);
        }

        private void region_unlink_Click(object sender, EventArgs e)
        {
            if (region_answer != null)
            {
                Action<bool> a = region_answer;
                region_answer = null;
                a(true);
            }
        }

        private void region_ok_Click(object sender, EventArgs e)
        {
            if (region_answer != null)
            {
                Action<bool> a = region_answer;
                region_answer = null;
                a(false);
            }
        }

        private void region_WindowClosed()
        {
            if (region_answer != null)
            {
                Action<bool> a = region_answer;
                region_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Runs on each lock host event; once this folder is no longer locked by lockHostId it
        /// unsubscribes and, on the main thread, answers the pending lock prompt with true.
        /// </summary>
        private void _eventOnLockHost(string _lockHostId, string folder, int peer_id)
        {
            if (!App.ShareGUI.appShare.IsLockHost(lockHostId, lock_folder))
            {
                App.ShareGUI.appShare.eventOnLockHost -= eventOnLockHost;
                MainThreadActions.Add(() =>
                {
                    if (lock_answer != null)
                    {
                        // отменяем ожидание
                        // перезагружаем проект
                        Action<bool> a = lock_answer;
                        lock_answer = null;
                        a(true);
                    }
                });
            }
        }

        /// <summary>
        /// Watches lock host events for this project's folder and waits; the answer is false when
        /// the user cancels or closes the window.
        /// </summary>
        public void show_lock(ProjectReference projectReference, string lockHostId, Action<bool> answer)
        {
            lock_answer = answer;
            lock_folder = App.ShareGUI.projectFolder(projectReference);
            this.lockHostId = lockHostId;
            eventOnLockHost = _eventOnLockHost;
            App.ShareGUI.appShare.eventOnLockHost += eventOnLockHost;
            showTab(tab_lock, lock_WindowClosed);
        }

        private void lock_cancel_Click(object sender, EventArgs e)
        {
            if (lock_answer != null)
            {
                Action<bool> a = lock_answer;
                lock_answer = null;
                a(false);
            }
        }

        private void lock_WindowClosed()
        {
            if (lock_answer != null)
            {
                Action<bool> a = lock_answer;
                lock_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Select answers (true, true), All answers (true, false), closing the window answers
        /// (false, false).
        /// </summary>
        public void show_selection(Action<bool, bool> answer)
        {
            selection_answer = answer;
            showTab(tab_selection, selection_WindowClosed);
        }

        private void selection_select_Click(object sender, EventArgs e)
        {
            if (selection_answer != null)
            {
                Action<bool, bool> a = selection_answer;
                selection_answer = null;
                a(true, true);
            }
        }

        private void selection_all_Click(object sender, EventArgs e)
        {
            if (selection_answer != null)
            {
                Action<bool, bool> a = selection_answer;
                selection_answer = null;
                a(true, false);
            }
        }

        private void selection_WindowClosed()
        {
            if (selection_answer != null)
            {
                Action<bool, bool> a = selection_answer;
                selection_answer = null;
                a(false, false);
            }
        }

        /// <summary>
        /// Shows a message with OK and Cancel; OK answers true, anything else false.
        /// </summary>
        public void show_renew(string message, Action<bool> answer)
        {
            renew_answer = answer;
            renew_info.Text = message;
            showTab(tab_renew, renew_WindowClosed);
        }

        private void renew_ok_Click(object sender, EventArgs e)
        {
            if (renew_answer != null)
            {
                Action<bool> a = renew_answer;
                renew_answer = null;
                a(true);
            }
        }

        private void renew_cancel_Click(object sender, EventArgs e)
        {
            if (renew_answer != null)
            {
                Action<bool> a = renew_answer;
                renew_answer = null;
                a(false);
            }
        }

        private void renew_WindowClosed()
        {
            if (renew_answer != null)
            {
                Action<bool> a = renew_answer;
                renew_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Shows the message, with the Back button only when enable_back is set; OK answers true,
        /// Cancel and window close answer false.
        /// </summary>
        public void show_empty_scenes(bool enable_back, string message, Action<bool> answer)
        {
            empty_scenes_answer = answer;
            if (enable_back)
                empty_scenes_back.Visibility = Visibility.Visible;
            else
                empty_scenes_back.Visibility = Visibility.Collapsed;
            empty_scenes_info1.Text = message;
            showTab(tab_empty_scenes, empty_scenes_WindowClosed);
        }

        private void empty_scenes_cancel_Click(object sender, EventArgs e)
        {
            if (empty_scenes_answer != null)
            {
                Action<bool> a = empty_scenes_answer;
                empty_scenes_answer = null;
                a(false);
            }
        }

        private void empty_scenes_ok_Click(object sender, EventArgs e)
        {
            if (empty_scenes_answer != null)
            {
                Action<bool> a = empty_scenes_answer;
                empty_scenes_answer = null;
                a(true);
            }
        }

        private void empty_scenes_WindowClosed()
        {
            if (empty_scenes_answer != null)
            {
                Action<bool> a = empty_scenes_answer;
                empty_scenes_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Ends the current flow: pending answers are dropped, the taskbar button turns to error
        /// state, and closing this tab then exits the application.
        /// </summary>
        public void show_error(string message)
        {
            this.clear();
            if(hwnd == IntPtr.Zero)
            {
                hwnd = Process.GetCurrentProcess().MainWindowHandle;
            }
            // The window handle is looked up here if no progress update has already cached it.
            Helpers.TaskbarProgress.SetState(hwnd, Helpers.TaskbarProgress.TaskbarStates.Error);
            error_show = true;
            error_info.Text = message;
            showTab(tab_error, error_WindowClosed);
        }

        /// <summary>
        /// Exits with code -1 while error_show is set, which show_error and show_warning both do.
        /// </summary>
        private void error_WindowClosed()
        {
            if (error_show)
            {
                App.OpAppExit(-1);
            }
        }

        /// <summary>
        /// Opens the log folder; the error tab stays open.
        /// </summary>
        private void error_logs_Click(object sender, RoutedEventArgs e)
        {
            // do action "Evvirel Logs"
            App.ShareGUI.ShowFolderLogFiles();
        }

        private void error_cancel_Click(object sender, RoutedEventArgs e)
        {
            error_WindowClosed();
        }

        /// <summary>
        /// Same end state as show_error but with two texts and no taskbar change; OK and window
        /// close both exit.
        /// </summary>
        public void show_warning(string message1, string message2)
        {
            this.clear();
            error_show = true;
            warning_info1.Text = message1;
            warning_info2.Text = message2;
            showTab(tab_warning, error_WindowClosed);
        }

        private void warning_ok_Click(object sender, EventArgs e)
        {
            error_WindowClosed();
        }

        /// <summary>
        /// Shows the link tab with the default preview and the last positioning given to
        /// link_set_positioning.
        /// </summary>
        public void show_link(string exportTo, bool enablePositioning, Action<bool, int> answer)
        {
            link_answer = answer;
            link_project_name.Text = exportTo;
            link_preview_def.Visibility = Visibility.Visible;
            link_preview.Visibility = Visibility.Collapsed;
            link_block_positioning.Visibility = enablePositioning
                ? Visibility.Visible
                : Visibility.Collapsed;
            link_positioning.ItemsSource = PositioningEnum;
            link_positioning.SelectedIndex = link_positioning_value;

            showTab(tab_link, link_WindowClosed);
        }

        /// <summary>
        /// While the link tab is waiting the combo is updated directly; otherwise the value is kept
        /// for the next show_link.
        /// </summary>
        public void link_set_positioning(int value)
        {
            if (link_answer != null)
            {
                link_positioning.SelectedIndex = value;
                return;
            }
            link_positioning_value = value;
        }

        /// <summary>
        /// A preview is applied only while the link tab is waiting for an answer; otherwise it is
        /// ignored.
        /// </summary>
        public void link_set_preview(BitmapImage bitmapImage)
        {
            if (link_answer != null)
            {
                link_preview.Source = bitmapImage;
                link_preview_def.Visibility = Visibility.Collapsed;
                link_preview.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Change answers (true, 0).
        /// </summary>
        private void link_button_change_Click(object sender, EventArgs e)
        {
            if (link_answer != null)
            {
                Action<bool, int> a = link_answer;
                link_answer = null;
                a(true, 0);
            }
        }

        /// <summary>
        /// OK and window close both answer (false, selected positioning index).
        /// </summary>
        private void link_button_ok_Click(object sender, EventArgs e)
        {
            if (link_answer != null)
            {
                Action<bool, int> a = link_answer;
                link_answer = null;
                a(false, link_positioning.SelectedIndex);
            }
        }

        private void link_WindowClosed()
        {
            if (link_answer != null)
            {
                Action<bool, int> a = link_answer;
                link_answer = null;
                a(false, link_positioning.SelectedIndex);
            }
        }

        /// <summary>
        /// OK answers true, closing the window answers false.
        /// </summary>
        public void show_emptylink(Action<bool> answer)
        {
            emptylink_answer = answer;
            showTab(tab_emptylink, emptylink_WindowClosed);
        }

        private void emptylink_button_ok_Click(object sender, EventArgs e)
        {
            if (emptylink_answer != null)
            {
                Action<bool> a = emptylink_answer;
                emptylink_answer = null;
                a(true);
            }
        }

        private void emptylink_WindowClosed()
        {
            if (emptylink_answer != null)
            {
                Action<bool> a = emptylink_answer;
                emptylink_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Set by the two answer buttons of the changes tab before they answer, so the caller can
        /// tell "save" from "don't save" when both answer true.
        /// </summary>
        public bool isSaveChanges = false;

        public void show_changes(string message, Action<bool> answer)
        {
            changes_answer = answer;
            changes_info.Text = message;
            showTab(tab_changes, changes_WindowClosed);
        }

        /// <summary>
        /// Save answers true with isSaveChanges true.
        /// </summary>
        private void changes_ok_Click(object sender, EventArgs e)
        {
            isSaveChanges = true;
            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(true);
            }
        }

        /// <summary>
        /// Don't save also answers true, with isSaveChanges false.
        /// </summary>
        private void without_saving_Click(object sender, EventArgs e)
        {
            isSaveChanges = false;
            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(true);
            }
        }

        /// <summary>
        /// Cancel and window close answer false and leave isSaveChanges as it was.
        /// </summary>
        private void changes_cancel_Click(object sender, EventArgs e)
        {
            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(false);
            }
        }

        private void changes_WindowClosed()
        {
            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Row i maps a cad group to evvirel scene index-1, and index 0 means "new scene". Each
        /// existing scene can be taken by at most one row.
        /// </summary>
        public void show_merge(List<List<EvvirelSceneItem>> evvirel_scenes, List<CadGroup2EvvirelGroupItem> cad_to_evvirel_map, Action<bool> answer)
        {
            // Choice list shared by all rows: index 0 is "new", index i names scene group i - 1
            // after its first item, so every group must hold at least one item.
            List<string> _scenes = new List<string>();
            _scenes.Add(LocResources.Resources.New);
            _scenes.AddRange(evvirel_scenes.Select((item) => item.First().DisplayName));

            merge_answer = answer;
            merge_items.Clear();
            // The grid grows to 1000 by 600 and the window moves by half the growth to stay
            // centred; growing the width from 500 to 1000 moves Left by 250.
            prev_grid_width = top_grid.Width;
            prev_grid_height = top_grid.Height;
            top_grid.Width = 1000;
            top_grid.Height = 600;
            Left -= (top_grid.Width - prev_grid_width) / 2;
            Top -= (top_grid.Height - prev_grid_height) / 2;

            // Called when a row's choice changes: the row's mapping gets the chosen group, or null
            // for "new". Any other row holding the same existing scene is reset to "new", so each
            // scene is used by one row at most.
            Action<UICadModelMergeItem, int> _eventChanged = (UICadModelMergeItem uiitem, int index) =>
            {
                uiitem.Cad2EvvirelItem.evvirelGroup = (index == 0) ? null : evvirel_scenes[index - 1];

                if (index != 0)
                {
                    UICadModelMergeItem r = merge_items.FirstOrDefault(item => item != uiitem && item.Index == index);
                    if (r != null)
                    {
                        r.Index = 0;
                    }
                }
            };

            foreach (CadGroup2EvvirelGroupItem cad2evvirel in cad_to_evvirel_map)
            {
                // A group not found in evvirel_scenes gives IndexOf -1, so the row starts at 0,
                // "new".
                var i = evvirel_scenes.IndexOf(cad2evvirel.evvirelGroup) + 1;
                UICadModelMergeItem uiItem = new UICadModelMergeItem(cad2evvirel, _scenes, i, _eventChanged);
                merge_items.Add(uiItem);
            }

            merge_listview.ItemsSource = merge_items;

            showTab(tab_merge, merge_WindowClosed);
        }

        /// <summary>
        /// OK clears the rows, reverses the move and restores the grid size recorded in show_merge,
        /// then answers true.
        /// </summary>
        private void merge_ok_Click(object sender, EventArgs e)
        {
            if (merge_answer != null)
            {
                Action<bool> a = merge_answer;
                merge_answer = null;
                merge_items.Clear();
                Left += (top_grid.Width - prev_grid_width) / 2;
                Top += (top_grid.Height - prev_grid_height) / 2;
                top_grid.Width = prev_grid_width;
                top_grid.Height = prev_grid_height;
                a(true);
            }
        }

        /// <summary>
        /// Cancel and window close clear the rows and answer false.
        /// </summary>
        private void merge_cancel_Click(object sender, EventArgs e)
        {
            if (merge_answer != null)
            {
                Action<bool> a = merge_answer;
                merge_answer = null;
                merge_items.Clear();
                a(false);
            }
        }

        private void merge_WindowClosed()
        {
            if (merge_answer != null)
            {
                Action<bool> a = merge_answer;
                merge_answer = null;
                merge_items.Clear();
                a(false);
            }
        }

        /// <summary>
        /// Reuses the changes answer and close handler, so closing the window answers false through
        /// changes_WindowClosed.
        /// </summary>
        public void show_disk_space(string message, Action<bool> answer)
        {
            changes_answer = answer;
            disk_space.Text = message;
            disk_space.TextAlignment = TextAlignment.Justify;
            showTab(tab_disk_space, changes_WindowClosed);
        }

        private void disk_space_WindowClosed()
        {
            if (changes_answer != null)
            {
                Action<bool> a = changes_answer;
                changes_answer = null;
                a(false);
            }
        }

        /// <summary>
        /// Retry answers Retry, the no-render-appearance button answers NoRenderAppearance, and
        /// Cancel or window close answer Cancel.
        /// </summary>
        internal void show_out_of_memory(Action<OutOfMemoryRes> answer)
        {
            out_of_memory_answer = answer;
            showTab(tab_out_of_memory, out_of_memory_WindowClosed);
        }

        private void out_of_memory_WindowClosed()
        {
            if (out_of_memory_answer != null)
            {
                Action<OutOfMemoryRes> a = out_of_memory_answer;
                out_of_memory_answer = null;
                a(OutOfMemoryRes.Cancel);
            }
        }

        private void out_of_memory_retry_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                Action<OutOfMemoryRes> a = out_of_memory_answer;
                out_of_memory_answer = null;
                a(OutOfMemoryRes.Retry);
            }
        }

        private void out_of_memory_norenderapp_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                Action<OutOfMemoryRes> a = out_of_memory_answer;
                out_of_memory_answer = null;
                a(OutOfMemoryRes.NoRenderAppearance);
            }
        }

        private void out_of_memory_cancel_Click(object sender, EventArgs e)
        {
            if (out_of_memory_answer != null)
            {
                Action<OutOfMemoryRes> a = out_of_memory_answer;
                out_of_memory_answer = null;
                a(OutOfMemoryRes.Cancel);
            }
        }

        /// <summary>
        /// Shows the text with Retry and Cancel; a non-empty btnRetryText replaces the Retry label,
        /// and nothing here sets the label back afterwards.
        /// </summary>
        internal void show_retrycancel(string text, Action<OutOfMemoryRes> answer, string btnRetryText = null)
        {
            retrycancel_answer = answer;
            retrycancelLabel.Text = text;
            if(!String.IsNullOrEmpty(btnRetryText))
            {
                retrycancelBtnRetry.Content = btnRetryText;
            }

            showTab(tab_retrycancel, retrycancel_WindowClosed);
        }

        /// <summary>
        /// Closing the window counts as Cancel.
        /// </summary>
        private void retrycancel_WindowClosed()
        {
            if (retrycancel_answer != null)
            {
                Action<OutOfMemoryRes> a = retrycancel_answer;
                retrycancel_answer = null;
                a(OutOfMemoryRes.Cancel);
            }
        }

        private void retrycancel_retry_Click(object sender, EventArgs e)
        {
            if (retrycancel_answer != null)
            {
                Action<OutOfMemoryRes> a = retrycancel_answer;
                retrycancel_answer = null;
                a(OutOfMemoryRes.Retry);
            }
        }

        private void retrycancel_cancel_Click(object sender, EventArgs e)
        {
            if (retrycancel_answer != null)
            {
                Action<OutOfMemoryRes> a = retrycancel_answer;
                retrycancel_answer = null;
                a(OutOfMemoryRes.Cancel);
            }
        }
    }
}
