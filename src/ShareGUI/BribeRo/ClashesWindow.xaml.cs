/*
 * Runs a WPF window that lists clash-detection results grouped by test, lets the user filter,
 * check and assign them, and syncs the checked ones with stored issues. A refresh asks
 * App.ShareGUI for a preview of all clashes. tclashes_make turns the result into a flat row list,
 * and tclashes_merge pairs each clash with a loaded issue, either by exact clash guid or by a
 * fuzzy score over the clash items. Filter, check, status and assignee roll-ups are rebuilt by
 * passes over that flat list, often triggered by UIClash setters that call back into the window.
 * Export asks for full data on the clashes that need work, creates or updates issues, closes
 * issues whose clashes are gone, and pushes assignee, status and comment changes back in a third
 * call. Init must run first: it stores the options, the project and the caller's callback, which
 * is answered at most once.
 */
namespace BribeRo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Runtime.CompilerServices;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using System.Windows.Data;
    using System.Threading.Tasks;
    using Statistic = amazon.lib.Statistic;

    /// <summary>
    /// Interaction logic for ClashesWindow.xaml
    /// </summary>
    public partial class ClashesWindow : Window
    {
        /// <summary>
        /// Invoked from OnClosed after the app's window reference has been cleared. Init adds
        /// tclashes_WindowClosed here, and that handler answers the caller with false if export has
        /// not answered yet. While nothing is attached, OnWindowClosing refuses user closes.
        /// </summary>
        public Action OnWindowClosed;
        /// <summary>
        /// Without forceClose, closing is refused unless a closed callback is attached. Init
        /// attaches one, so only an initialised window closes on a user click.
        /// </summary>
        bool forceClose = false;
        /// <summary>
        /// Team used to resolve assignees and to fill the choices in the assignee dialogs. It is
        /// replaced on every OnTeamChanged and searched linearly, by e-mail or by full name,
        /// ignoring case.
        /// </summary>
        public List<ralveto.Project.TeamUser> markersTeam = new List<ralveto.Project.TeamUser>();
        /// <summary>
        /// Synthesised TeamUser for the current user when their e-mail is not in markersTeam.
        /// markersTeamUser builds it lazily and rebuilds it when the current e-mail no longer
        /// matches the cached one.
        /// </summary>
        ralveto.Project.TeamUser markersLocalTeamUser = null;

        /// <summary>
        /// Rows bound to lstUIClashes. Index 0 is the All row, then each Test row is followed
        /// directly by its Clash rows. The roll-ups, the range walks and the check and expand
        /// propagation all find a test's clashes by scanning forward to the next Test row, so that
        /// order must hold after every rebuild.
        /// </summary>
        public ObservableCollection<UIClash> uiclashes = new ObservableCollection<UIClash>();
        /// <summary>
        /// Active filter for assignees and clash properties. clash_lists and clash_or are indexed
        /// by the int value of ClashProp, and the tag and assignee dialogs edit clash_lists and
        /// assigneds in place.
        /// </summary>
        vim.MarkerFilter tclashes_filter = new vim.MarkerFilter();
        /// <summary>
        /// Status filter. An empty statuses list lets every row through.
        /// </summary>
        UIClashStatusFilter tclashes_status_filter = new UIClashStatusFilter();
        /// <summary>
        /// Per ClashProp index, the sorted distinct values found in the listed clashes. Together
        /// with the counts array below, it is allocated by tclashes_reset_props at the start of
        /// each successful refresh and filled by tclashes_addClash, so both are null before the
        /// first refresh.
        /// </summary>
        List<string>[] tclashes_clashPropsLists = null;
        /// <summary>
        /// Per ClashProp index, how many clashes carry each value. Only key presence is read, when
        /// stale filter values are pruned.
        /// </summary>
        Dictionary<string, int>[] tclashes_clashPropsCounts = null;
        /// <summary>
        /// Whether Export may be enabled. tclashesCheckUpdate sets it, and tclashesFilterUpdate
        /// clears it when the list is empty.
        /// </summary>
        bool tclashes_SyncEnabled = false;
        /// <summary>
        /// Project whose scene description stores the status mapping. Init sets it, and only the
        /// mapping dialog handler reads it.
        /// </summary>
        ralveto.Project project = null;
        /// <summary>
        /// Status mapping and import settings for the current run. The control handlers write the
        /// user's choices back into it, and translateStatus reads GetR2N and GetN2R from it.
        /// </summary>
        vim.SyncClashesOptions syncClashesOptions = null;
        /// <summary>
        /// Mapping used by the previous sync, or null. When neither side's status moved, a
        /// difference between its mapping and the current one for the same status pair still counts
        /// as a change.
        /// </summary>
        vim.SyncClashesOptions prevSyncClashesOptions;

        /// <summary>
        /// Re-entrancy guard. The IsChecked setters call back into tclashes_OnCheckChanged, which
        /// returns at once while a propagation or a roll-up is running.
        /// </summary>
        bool tclashes_OnCheckChanged_processing = false;
        /// <summary>
        /// Set while an expansion change is fanned out. The nested IsExpanded setters then only
        /// show or hide their own clashes and do not fan out to the selection again.
        /// </summary>
        bool tclashes_OnExpandChanged_processing = false;
        /// <summary>
        /// True while the assignee dialog is open. It blocks the IsAssignedChecked callbacks that
        /// the dialog's setup and teardown trigger.
        /// </summary>
        bool tclashes_edit = false;

        // Correspondance Threshold
        const float fullGuidCorrespondence = 1f;
        /// <summary>
        /// Score for two clash items whose two authoring ids match as a pair, in either order. The
        /// next constant scores a match on only one id.
        /// </summary>
        const float correspondenceByTwoItems = 0.8f;
        const float correspondenceByOneItem = 0.4f;
        /// <summary>
        /// Added after normalisation when both groups share a non-empty name, so a score can exceed
        /// 1. On its own it gives 0.1, which is below the pairing threshold.
        /// </summary>
        const float addForSameGroupNames = 0.1f;
        /// <summary>
        /// A fuzzy pair is kept only when its score is strictly greater than this. Example: a
        /// one-item group against a four-item group that share one id scores 0.4 / (1 + sqrt 3) ≈
        /// 0.146 and is rejected. The same pair with equal GUIDs scores 1 / 2.732 ≈ 0.366 and is
        /// kept.
        /// </summary>
        const float pairThresholdValue = 0.21f;
        /// <summary>
        /// Limits the GetClashIds diagnostic to one log line per window.
        /// </summary>
        bool encouteredUnexpectedError = false;

        /// <summary>
        /// Caller's callback from Init. It is cleared before it is invoked, so it runs at most
        /// once: with true after an export, or with false when the window closes first.
        /// </summary>
        Action<bool> tclashes_answer;
        /// <summary>
        /// Host client passed to every App.ShareGUI clash operation.
        /// </summary>
        DorviLin.AppCadMirrorClient tclashes_appCad;
        /// <summary>
        /// Mutes the two matching combo handlers while code sets their selection, so no option is
        /// written back and no refresh starts.
        /// </summary>
        bool tclashes_matching_ignore = false;
        /// <summary>
        /// Mutes the preview checkbox handlers while Init sets the box from the options.
        /// </summary>
        bool tclashes_update_preview_ignore = false;
        /// <summary>
        /// Mutes the box-height checkbox handlers while Init sets the box from the options.
        /// </summary>
        bool tclashes_box_height_as_level_ignore = false;
        /// <summary>
        /// Mutes the slider handler. It stays true from the constructor until Init.
        /// </summary>
        bool Tclashes_box_slider_ignore = false;

        /// <summary>
        /// Only the matching handlers are unmuted after InitializeComponent. The slider stays muted
        /// until Init, and syncClashesOptions holds defaults until Init replaces it.
        /// </summary>
        public ClashesWindow()
        {
            Tclashes_box_slider_ignore = true;
            tclashes_matching_ignore = true;
            InitializeComponent();
            tclashes_matching_ignore = false;

            App.SetWindowIco(this);
            Closing += OnWindowClosing;

            // The same handler is removed in OnClosed.
            vim.Marker.api.OnTeamChanged += OnTeamChanged;
            // Fills markersTeam right away, so assignee names resolve before the first team
            // change.
            OnTeamChanged();
            syncClashesOptions = new vim.SyncClashesOptions();
            syncClashesOptions.SetDefault(true);
        }

        /// <summary>
        /// Close that bypasses the refusal in OnWindowClosing, for callers that must close a window
        /// even when Init never ran.
        /// </summary>
        public void close()
        {
            forceClose = true;
            Close();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // A user close is refused until a closed callback exists. Only a window set up by
            // Init, or one closed through close(), goes away.
            if (!forceClose && OnWindowClosed == null)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The app reference is cleared first. Late preview, get and update callbacks compare
        /// App.THIS.clashesWindow with this window, so they then return without touching it. The
        /// closed callback runs next and answers a caller that has not been answered yet.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (App.THIS != null)
            {
                App.THIS.clashesWindow = null;

                if (OnWindowClosed != null)
                {
                    OnWindowClosed();
                }

                vim.Marker.api.OnTeamChanged -= OnTeamChanged;
            }

            base.OnClosed(e);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Under the Navisworks host the window is topmost while it initialises and is released
            // after its first render. It opens in front of the host window without staying above
            // it.
            if (vim.HostApp.id == vim.HostApp.Id.navisworks)
            {
                this.Topmost = false;
            }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Paired with Window_ContentRendered, which clears Topmost again.
            if (vim.HostApp.id == vim.HostApp.Id.navisworks)
            {
                this.Topmost = true;
            }
        }

        /// <summary>
        /// Resolves an e-mail to a team member, ignoring case. If no member matches and the e-mail
        /// is the current user's, a TeamUser built from the user info is returned and cached. Any
        /// other e-mail, and empty input, gives null.
        /// </summary>
        ralveto.Project.TeamUser markersTeamUser(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            foreach (ralveto.Project.TeamUser member in markersTeam)
            {
                if (string.Equals(email, member.EMail, StringComparison.InvariantCultureIgnoreCase))
                {
                    return member;
                }
            }

            // This comparison is ordinal and case-sensitive, unlike the member search above.
            if (string.Equals(email, vim.UserInfo.CurrentUserEMail))
            {
                if (markersLocalTeamUser != null)
                {
                    if (string.Equals(email, markersLocalTeamUser.EMail, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return markersLocalTeamUser;
                    }
                    // The cache belongs to another e-mail, so it is dropped and rebuilt below.
                    markersLocalTeamUser = null;
                }

                if (markersLocalTeamUser == null)
                {
                    vim.SProjectTeamUser user = new vim.SProjectTeamUser();
                    vim.UserInfo info = vim.UserInfo.CurrentUser;
                    user.avatar = info.AvatarUrl;
                    user.firstname = info.FirstName;
                    user.lastname = info.LastName;
                    user.email = info.EMail;
                    // The id stays -1 unless Uuid parses as an integer.
                    user.id = -1;
                    int id;
                    if (int.TryParse(info.Uuid, out id))
                    {
                        user.id = id;
                    }
                    markersLocalTeamUser = new ralveto.Project.TeamUser(user);
                }

                return markersLocalTeamUser;
            }

            return null;
        }
        /// <summary>
        /// Display name for an e-mail: the member's full name when it is not blank. Otherwise it
        /// returns the e-mail itself, which also covers null and unknown input.
        /// </summary>
        public string markersTeamFullName(string email)
        {
            ralveto.Project.TeamUser member = markersTeamUser(email);
            if (member != null && !string.IsNullOrWhiteSpace(member.FullName))
            {
                return member.FullName;
            }

            return email;
        }
        /// <summary>
        /// Avatar address of the member, or an empty string when no member resolves.
        /// </summary>
        public string markersTeamAvatarUrl(string email)
        {
            ralveto.Project.TeamUser member = markersTeamUser(email);
            if (member != null)
            {
                return member.AvatarUrl;
            }

            return "";
        }
        /// <summary>
        /// Reverse lookup that maps assignees stored as full names back to a member. It compares
        /// full names ignoring case, then tries the current user.
        /// </summary>
        public ralveto.Project.TeamUser markersTeamUserByFullName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            foreach (ralveto.Project.TeamUser member in markersTeam)
            {
                if (string.Equals(fullName, member.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return member;
                }
            }

            ralveto.Project.TeamUser me = markersTeamUser(vim.UserInfo.CurrentUserEMail);
            // me can be null when the current user's e-mail is empty, and reading FullName would
            // then throw.
            if (string.Equals(fullName, me.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                return me;
            }

            return null;
        }

        /// <summary>
        /// GetTeam hands back a list through the out parameter, and markersTeam is replaced by it.
        /// Clear empties the previous list object first.
        /// </summary>
        private void OnTeamChanged()
        {
            markersTeam.Clear();
            vim.Marker.api.GetTeam(out markersTeam);
        }

        /// <summary>
        /// True when any checked, filtered clash row is unpaired or flagged IsRequiredSync. A list
        /// holding only the All row, or nothing, returns false.
        /// </summary>
        private bool markersChanged()
        {
            if (uiclashes.Count > 1)
            {
                foreach (var uic in uiclashes)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.Clash && uic.IsChecked == true && uic.IsFiltered)
                    {
                        if (uic.loadedGUID == Guid.Empty)
                        {
                            // new marker
                            return true;
                        }
                        else if (uic.IsRequiredSync)
                        {
                            // marker changed
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Closes the filter panel through its own click handler if it is open, resets every
        /// filter, then empties the list.
        /// </summary>
        private void tclashes_reset()
        {
            if (tclashes_Filter.IsSelected)
            {
                tclashes_Filter_Click(null, null);
            }
            tclashes_filters_reset();
            uiclashes.Clear();
        }

        /// <summary>
        /// After a project loads, the toolbar is re-enabled and the window starts from an empty,
        /// unfiltered list. The close counterpart below disables the toolbar instead.
        /// </summary>
        private void tclashes_OnProjectAfterLoad()
        {
            tclashes_ButtonEnableAll(true);
            tclashes_reset();
        }

        private void tclashes_OnProjectBeforeClose()
        {
            tclashes_ButtonEnableAll(false);
            tclashes_reset();
        }

        /// <summary>
        /// Refreshing the default view re-runs tclashes_VisibilityFilter on every row. Before the
        /// list is bound there is nothing to refresh.
        /// </summary>
        private void tclashes_VisibilityFilterUpdate()
        {
            if (lstUIClashes != null && lstUIClashes.ItemsSource != null)
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(lstUIClashes.ItemsSource);
                
                if (view != null)
                {
                    view.Refresh();
                }
            }
        }

        /// <summary>
        /// View filter: a row is shown only when IsVisible, which tclashesFilterUpdate and the
        /// expand handler maintain. Anything that is not a UIClash is hidden.
        /// </summary>
        private bool tclashes_VisibilityFilter(object item)
        {
            UIClash uic = item as UIClash;
            if (uic == null)
            {
                return false;
            }
            
            return uic.IsVisible;
        }

        /// <summary>
        /// The list is flat: index 0 is the All row, each Test row is followed by its clashes.
        /// Every pass here relies on that order. First pass: filter flags and counts. Second pass:
        /// visibility, which needs the final counts. A test with no filtered clash is hidden.
        /// </summary>
        private void tclashesFilterUpdate()
        {
            // tclashes_Export is null until InitializeComponent has created it, so handlers that
            // fire earlier do nothing here.
            if (tclashes_Export == null)
            {
                return;
            }

            // An empty list cannot be exported, so the Export button is disabled and nothing else
            // is touched.
            if (uiclashes.Count == 0)
            {
                tclashes_SyncEnabled = false;
                tclashes_Export.IsEnabled = tclashes_SyncEnabled;
                return;
            }

            UIClash all = uiclashes[0];
            all.clashesFiltered = 0;
            UIClash test = null;
            // Import filter: null accepts every clash, true accepts only paired ones (loadedGUID
            // set), and false only unpaired ones.
            bool? imported = null;
            if (tclashes_filter_imported.IsChecked == true)
            {
                imported = true;
            }
            else if (tclashes_filter_unimported.IsChecked == true)
            {
                imported = false;
            }
            // The text filter matches test names only, as a case-insensitive substring. Clash rows
            // are never matched by text.
            string text = tclashes_TextFilter.Text;

            // A clash passes when the import, status, assignee and property filters all pass. It
            // is counted only when its test also passed the name filter. A test whose name fails
            // therefore ends with zero counted clashes and is hidden in the second pass.
            Action<UIClash> updateTest = (UIClash cur) =>
            {
                cur.IsFiltered = ((!imported.HasValue) ||
                    ((imported.HasValue && imported.Value == true) ? (cur.loadedGUID != Guid.Empty) : (cur.loadedGUID == Guid.Empty)))
                    && tclashes_status_filter.IsFiltered(cur) && tclashes_filter.IsAssignedFiltered(cur.Assigned) && tclashes_filter.IsClashFiltered(cur.m);
                if (cur.IsFiltered && test.IsFiltered)
                {
                    test.clashesFiltered++;
                    all.clashesFiltered++;
                }
            };

            // The first pass starts after the All row. test always refers to the most recent Test
            // row above cur.
            for (int index = 1; index < uiclashes.Count; ++index)
            {
                UIClash cur = uiclashes[index];

                if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    test = cur;
                    cur.clashesFiltered = 0;
                    if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(cur.Name))
                    {
                        if (cur.Name.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) < 0)
                        {
                            cur.IsFiltered = false;
                        }
                        else
                        {
                            cur.IsFiltered = true;
                        }
                    }
                    else
                    {
                        cur.IsFiltered = true;
                    }
                }
                else
                {
                    updateTest(cur);
                }
            }

            // A clash is shown only when it passes, its test is shown and its test is expanded.
            Action<UIClash> updateVisibility = (UIClash cur) =>
            {
                cur.IsVisible = cur.IsFiltered && test.IsVisible && test.IsExpanded.Value;
            };

            for (int index = 1; index < uiclashes.Count; ++index)
            {
                UIClash cur = uiclashes[index];

                if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    // Example: a test with five clashes, none of which passes, gets
                    // clashesFiltered 0. It is hidden along with all of them, even when its name
                    // matched the text.
                    if (cur.clashesFiltered == 0)
                    {
                        cur.IsFiltered = false;
                        cur.IsVisible = false;
                    }
                    else
                    {
                        // Clashes is computed from plain fields that raise no notification, so the
                        // label is refreshed by hand.
                        cur.IsVisible = cur.IsFiltered && all.IsExpanded.Value;
                        cur.NotifyPropertyChanged("Clashes");
                    }
                    test = cur;
                }
                else
                {
                    updateVisibility(cur);
                }
            }

            // all.clashesFiltered was summed in the first pass over every counted clash of every
            // test.
            all.NotifyPropertyChanged("Clashes");

            // The roll-ups read IsFiltered, so they run after both passes. The view refresh comes
            // last so it sees the final IsVisible values.
            tclashesCheckUpdate();
            tclashesStatusUpdate();
            tclashesAssignedUpdate();
            tclashes_VisibilityFilterUpdate();
        }

        bool tclashes_is_selected(UIClash uic)
        {
            if (lstUIClashes.SelectedItem == uic)
            {
                return true;
            }

            return lstUIClashes.SelectedItems.Contains(uic);
        }

        /// <summary>
        /// Derives the check state of tests and All from their enabled, filtered clashes: true or
        /// false when uniform, null when mixed. A test with no enabled clash (all paired) reads
        /// checked and disabled. The guard flag stops the IsChecked setters from re-entering
        /// through tclashes_OnCheckChanged.
        /// </summary>
        private void tclashesCheckUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }
            // A roll-up that is already running, or a propagation from tclashes_OnCheckChanged,
            // makes this call a no-op.
            if (tclashes_OnCheckChanged_processing)
            {
                return;
            }
            tclashes_OnCheckChanged_processing = true;
            UIClash all = uiclashes[0];
            bool all_inited = false;
            bool all_import = false; // any imported in all
            bool all_enabled = false;
            bool? all_check = null;
            UIClash test = null;
            bool test_inited = false;
            bool? test_check = null;
            bool test_import = false; // any imported in test

            // Folds one clash into the current test. Only filtered clashes with an enabled box
            // count, which for clash rows here means unpaired ones. The first one sets test_check,
            // a later one that differs turns it null, and any checked one sets test_import.
            // Example: an unpaired checked clash, an unpaired unchecked one and a paired one give
            // test_check null and test_import true.
            Action<UIClash> updateAll = (UIClash cur) =>
            {
                if (cur.IsFiltered && cur.IsCheckedEnabled)
                {
                    if (test_inited)
                    {
                        if (test_check != cur.IsChecked)
                        {
                            test_check = null;
                        }
                    }
                    else
                    {
                        test_check = cur.IsChecked;
                        test_inited = true;
                    }

                    if (cur.IsChecked == true)
                    {
                        test_import = true;
                    }
                }
            };

            // Finishes the previous test, unless it is filtered out or this is the first Test row,
            // then starts collecting for cur. The final call with null finishes the last test.
            Action<UIClash> setTestCheckUpdateAll = (UIClash cur) =>
            {
                if (test != null && test.IsFiltered)
                {
                    if (!test_inited)
                    {
                        test_check = true;
                        test.IsCheckedEnabled = false;
                    }
                    else
                    {
                        test.IsCheckedEnabled = true;

                        // update global check state from test check state
                        if (all_inited)
                        {
                            if (all_check != test_check)
                            {
                                all_check = null;
                            }
                        }
                        else
                        {
                            all_check = test_check;
                            all_inited = true;
                        }

                        // Extended snapshot required if any import in all
                        if (test_import)
                        {
                            all_import = true;
                        }

                        // All stays enabled when at least one filtered test has an enabled clash.
                        all_enabled = true;
                    }


                    // This setter calls tclashes_OnCheckChanged, which returns at once because the
                    // guard flag is set.
                    test.IsChecked = test_check;
                }

                // start new
                test = cur;
                test_inited = false;
                test_check = null;
                test_import = false;
            };

            for (int index = 1; index < uiclashes.Count; ++index)
            {
                UIClash cur = uiclashes[index];

                if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    // if any clash in test is checked, then test is checked
                    // if all clashes in test are checked, then test is checked, otherwise - default
                    setTestCheckUpdateAll(cur);
                }
                else
                {
                    updateAll(cur);
                }
            }

            // last one
            setTestCheckUpdateAll(null);

            // If no filtered test had enabled clashes, all_check stays null, so All shows the
            // mixed state and is disabled.
            all.IsChecked = all_check;
            all.IsCheckedEnabled = all_enabled;
            // Sync is enabled when any test has a checked new clash, or when a checked, filtered
            // clash is new or needs sync.
            tclashes_SyncEnabled = all_import || markersChanged();
            tclashes_Export.IsEnabled = tclashes_SyncEnabled;

            tclashes_OnCheckChanged_processing = false;
        }

        /// <summary>
        /// Handles a user toggle on a row. The new state goes down to the row's filtered
        /// descendants. When the row is part of a multi-selection, it also goes to the other
        /// selected filtered rows and their descendants. The roll-ups are recomputed once
        /// afterwards.
        /// </summary>
        private void tclashes_OnCheckChanged(UIClash uic)
        {
            if (tclashes_OnCheckChanged_processing)
            {
                return;
            }
            // Rows no longer in the list, such as rows from a collection that has since been
            // replaced, are ignored.
            int indx = uiclashes.IndexOf(uic);
            if (indx < 0)
            {
                return;
            }

            tclashes_OnCheckChanged_processing = true;
            // A mixed (null) state is applied as unchecked.
            bool ischeck = uic.IsChecked.HasValue ? uic.IsChecked.Value : false;
            tclashes_OnCheckChanged_process(uic, ischeck);
            if (this.tclashes_is_selected(uic))
            {
                if (lstUIClashes.SelectedItems.Count > 1)
                {
                    foreach (object it in lstUIClashes.SelectedItems)
                    {
                        UIClash selected = it as UIClash;
                        if (selected != uic && selected.IsFiltered)
                        {
                            tclashes_OnCheckChanged_process(selected, ischeck);
                        }
                    }
                }
            }

            // The guard is cleared before the roll-up, which would otherwise return at once.
            tclashes_OnCheckChanged_processing = false;
            tclashesCheckUpdate();
        }

        /// <summary>
        /// All propagates to each filtered test, a Test to its filtered clashes up to the next Test
        /// row, and a Clash just sets its own box. On a paired clash the setter changes only the
        /// backing field, since its getter always reads true.
        /// </summary>
        void tclashes_OnCheckChanged_process(UIClash uic, bool check)
        {
            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                for (int in_indx = 0; in_indx < uiclashes.Count; ++in_indx)
                {
                    UIClash cur = uiclashes[in_indx];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Test && cur.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(cur, check);
                    }
                }
                return;
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {
                uic.IsChecked = check;
                for (int in_indx = uiclashes.IndexOf(uic) + 1; in_indx < uiclashes.Count; ++in_indx)
                {
                    UIClash cur = uiclashes[in_indx];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        break;
                    }
                    if (cur.ItemType == UIClash.ItemTypeEnum.Clash && cur.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(cur, check);
                    }
                }
                return;
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
            {
                uic.IsChecked = check;
            }
        }

        /// <summary>
        /// Expanding All shows or hides the filtered tests and collapses each of them, and their
        /// setters then hide their clashes. Expanding a test shows or hides its filtered clashes.
        /// When that test is part of a multi-selection, the other selected filtered tests are
        /// expanded or collapsed the same way.
        /// </summary>
        private void tclashes_OnExpandChanged(UIClash uic)
        {
            int indx = uiclashes.IndexOf(uic);
            if (indx < 0)
            {
                return;
            }
 
            bool isexpand = uic.IsExpanded.Value;
            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                // The flag stops the nested test callbacks from fanning out to the selection.
                tclashes_OnExpandChanged_processing = true;
                for (int in_indx = 0; in_indx < uiclashes.Count; ++in_indx)
                {
                    UIClash cur = uiclashes[in_indx];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Test && cur.IsFiltered)
                    {
                        // Setting a test's IsExpanded to false re-enters this method for that test
                        // and hides its clashes. A test that was already collapsed raises nothing,
                        // and its clashes keep their state.
                        cur.IsVisible = isexpand;
                        cur.IsExpanded = false;
                    }
                }
                tclashes_OnExpandChanged_processing = false;
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {
                for (int in_indx = indx + 1; in_indx < uiclashes.Count; ++in_indx)
                {
                    UIClash cur = uiclashes[in_indx];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        break;
                    }
                    if (cur.IsFiltered)
                    {
                        cur.IsVisible = isexpand;
                    }
                }
                if (tclashes_is_selected(uic) && !tclashes_OnExpandChanged_processing)
                {
                    if (lstUIClashes.SelectedItems.Count > 1)
                    {
                        tclashes_OnExpandChanged_processing = true;
                        foreach (object it in lstUIClashes.SelectedItems)
                        {
                            UIClash selected = it as UIClash;
                            if (selected.ItemType == UIClash.ItemTypeEnum.Test && selected.IsFiltered)
                            {
                                selected.IsExpanded = isexpand;
                            }
                        }
                        tclashes_OnExpandChanged_processing = false;
                    }
                }
            }

            // The view is refreshed once at the end, after all IsVisible changes.
            tclashes_VisibilityFilterUpdate();
        }

        /// <summary>
        /// An empty list disables every toolbar button. Export also needs tclashes_SyncEnabled.
        /// </summary>
        public void tclashes_ButtonEnableAll(bool enable)
        {
            tclashes_search.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_import_xml.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_Export.IsEnabled = tclashes_SyncEnabled & enable && uiclashes.Count > 0;
            tclashes_Filter.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_Mapping.IsEnabled = enable && uiclashes.Count > 0;
        }

        /// <summary>
        /// Opens or closes an edit panel over the list. While it is open the toolbar is disabled
        /// and the list is dimmed. If its tab is selected, the filter panel is hidden while editing
        /// and shown again on close.
        /// </summary>
        void tclashes_ed_begin_end(FrameworkElement panel, bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowPanel(panel, begin, completedEvent);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            if (tclashes_Filter.IsSelected)
            {
                AnimationHelper.ShowPanel(tclashes_page_filter_clashes, !begin, null);
            }
        }

        /// <summary>
        /// Collects a row and its filtered descendants into set. Rows already in the set, or
        /// filtered out, are skipped. A selection holding a test and one of its clashes therefore
        /// adds that clash once.
        /// </summary>
        void tclashes_add_checked(HashSet<UIClash> set, UIClash uic)
        {
            if (set.Contains(uic) || uic.IsFiltered == false)
            {
                return;
            }
            int indx = uiclashes.IndexOf(uic);
            if (indx < 0)
            {
                return;
            }

            set.Add(uic);
            // All visits every row after it. Each Test it reaches walks its own clashes, and the
            // set check skips those clashes when the outer loop reaches them again.
            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                for (int in_indx = 1; in_indx < uiclashes.Count; ++in_indx)
                {
                    UIClash cur = uiclashes[in_indx];
                    tclashes_add_checked(set, cur);
                }
                return;
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {
                for (int in_indx = indx + 1; in_indx < uiclashes.Count; ++in_indx)
                {
                    UIClash cur = uiclashes[in_indx];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        break;
                    }
                    tclashes_add_checked(set, cur);
                }
            }
        }

        /// <summary>
        /// A test's status is shared by all its filtered clashes, or "mult" when they differ. All
        /// is derived from the tests the same way.
        /// </summary>
        private void tclashesStatusUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }

            UIClash all = uiclashes[0];
            bool all_inited = false;
            vim.Marker.Clash.NavisworksClashStatus all_status = vim.Marker.Clash.NavisworksClashStatus.mult;
            UIClash test = null;
            bool test_inited = false;
            vim.Marker.Clash.NavisworksClashStatus test_status = vim.Marker.Clash.NavisworksClashStatus.mult;

            // Folds one filtered clash into the current test. The first one sets test_status, and
            // any later one that differs turns it into mult.
            Action<UIClash> updateTest = (UIClash cur) =>
            {
                if (cur.IsFiltered)
                {
                    if (test_inited)
                    {
                        if (test_status != cur.Status)
                        {
                            test_status = vim.Marker.Clash.NavisworksClashStatus.mult;
                        }
                    }
                    else
                    {
                        test_status = cur.Status;
                        test_inited = true;
                    }
                }
            };

            // Writes the collected status on the previous filtered test and folds that status into
            // All. Tests that are filtered out keep their old status and do not affect All.
            Action<UIClash> updateTestAll = (UIClash cur) =>
            {
                if (test != null && test.IsFiltered)
                {
                    test.Status = test_status;
                    if (all_inited)
                    {
                        if (all_status != test_status)
                        {
                            all_status = vim.Marker.Clash.NavisworksClashStatus.mult;
                        }
                    }
                    else
                    {
                        all_status = test_status;
                        all_inited = true;
                    }
                }

                // start new
                test = cur;
                test_inited = false;
                test_status = vim.Marker.Clash.NavisworksClashStatus.mult;
            };

            for (int index = 1; index < uiclashes.Count; ++index)
            {
                UIClash cur = uiclashes[index];

                if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    updateTestAll(cur);
                }
                else
                {
                    updateTest(cur);
                }
            }

            // last one
            updateTestAll(null);

            // All keeps mult when no test is filtered in, or when the tests differ. Example: two
            // tests at Active give Active, while Active and New give mult.
            all.Status = all_status;
        }

        /// <summary>
        /// Rolls assignees up like the status roll-up, with a three-state marker per level: false
        /// means nothing seen yet, true means one shared value, and null means mixed.
        /// </summary>
        private void tclashesAssignedUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }

            UIClash all = uiclashes[0];

            bool? all_inited = false;
            string all_assigned = null;
            UIClash test = null;
            bool? test_inited = false;
            string test_assigned = null;

            Action<UIClash> updateTest = (UIClash cur) =>
            {
                if (cur.IsFiltered)
                {
                    string assigned = cur.Assigned;
                    // Once a test is mixed (null), later clashes are not compared.
                    if (test_inited.HasValue)
                    {
                        if (test_inited == true)
                        {
                            if (!string.Equals(assigned, test_assigned))
                            {
                                test_inited = null;
                            }
                        }
                        else
                        {
                            test_inited = true;
                            test_assigned = assigned;
                        }
                    }
                }
            };

            Action<UIClash> updateTestAll = (UIClash cur) =>
            {
                if (test != null && test.IsFiltered)
                {
                    if (test_inited == true)
                    {
                        // When a test has one assignee across its filtered clashes, that is shown.
                        // A test with mixed assignees, or none at all (test_inited stays false),
                        // shows Multiple and makes All Multiple too.
                        test.AssignedMultiple = false;
                        test.Assigned = test_assigned;
                        if (all_inited.HasValue)
                        {
                            if (all_inited == true)
                            {
                                if (!string.Equals(all_assigned, test_assigned))
                                {
                                    all_inited = null;
                                }
                            }
                            else
                            {
                                all_inited = true;
                                all_assigned = test_assigned;
                            }
                        }
                    }
                    else
                    {
                        test.AssignedMultiple = true;
                        test.Assigned = null;
                        all_inited = null;
                    }
                }

                // start new
                test = cur;
                test_inited = false;
                test_assigned = null;
            };

            for (int index = 1; index < uiclashes.Count; ++index)
            {
                UIClash cur = uiclashes[index];

                if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    updateTestAll(cur);
                }
                else
                {
                    updateTest(cur);
                }
            }

            // last one
            updateTestAll(null);

            // Example: two tests both assigned A give All A. Tests assigned A and B, any test
            // showing Multiple, or a list with no filtered test all give Multiple.
            if (all_inited == true)
            {
                all.AssignedMultiple = false;
                all.Assigned = all_assigned;
            }
            else
            {
                all.AssignedMultiple = true;
                all.Assigned = null;
            }
        }

        /// <summary>
        /// Ticking a row's assignee box opens the assignee dialog for that row, its filtered
        /// descendants and, if the row is selected, the whole selection. Unticking does nothing
        /// here; the boxes are cleared again when the dialog answers.
        /// </summary>
        private void tclashes_OnAssignedCheckChanged(UIClash uic)
        {
            if (tclashes_edit)
            {
                return;
            }

            if (uic.IsAssignedChecked.Value)
            {
                tclashes_edit = true;

                if (markersTeam.Count == 0)
                {
                    // tclashes_edit is still true, so the callback from this untick returns at
                    // once.
                    uic.IsAssignedChecked = false;
                    tclashes_edit = false;
                    return;
                }

                // The dialog offers every team e-mail.
                List<string> lst = new List<string>(markersTeam.Count);
                foreach (var member in markersTeam)
                {
                    lst.Add(member.EMail);
                }

                HashSet<UIClash> setChecked = new HashSet<UIClash>();
                // The target set starts from the ticked row and its filtered descendants.
                tclashes_add_checked(setChecked, uic);
                if (tclashes_is_selected(uic))
                {
                    foreach (object it in lstUIClashes.SelectedItems)
                    {
                        UIClash selected = it as UIClash;
                        tclashes_add_checked(setChecked, selected);
                    }
                }

                HashSet<string> setAssigned = new HashSet<string>();
                foreach (UIClash cur in setChecked)
                {
                    // Ticks every target while the dialog is open. The callbacks return at once
                    // because tclashes_edit is set.
                    cur.IsAssignedChecked = true;
                    // Collects distinct single assignees. Rows showing Multiple or no assignee add
                    // nothing.
                    if (!cur.AssignedMultiple && !string.IsNullOrEmpty(cur.Assigned) && !setAssigned.Contains(cur.Assigned))
                    {
                        setAssigned.Add(cur.Assigned);
                    }
                }

                List<string> selected_assigned = new List<string>();
                foreach (string mail in setAssigned)
                {
                    selected_assigned.Add(mail);
                }
                // With more than one distinct current assignee there is no preselection. The
                // result is applied only when exactly one address is chosen, and only to clash
                // rows.
                if (selected_assigned.Count > 1)
                {
                    selected_assigned.Clear();
                }

                var dlg = tclashes_page_edit_watchers;
                // selected_assigned is handed to the dialog and read again in the callback, so the
                // result is whatever the dialog leaves in that list.
                dlg.Init(lst, selected_assigned, true, (bool res) =>
                {
                    // Closing the panel first re-enables the toolbar and the list.
                    tclashes_ed_begin_end(dlg, false);

                    foreach (UIClash cur in setChecked)
                    {
                        cur.IsAssignedChecked = false;
                    }

                    if (res)
                    {
                        if (selected_assigned.Count == 1)
                        {
                            foreach (UIClash cur in setChecked)
                            {
                                if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                                {
                                    cur.Assigned = selected_assigned[0];
                                }
                            }
                            // Reruns filtering and every roll-up. Tests and All then show the new
                            // assignee, and Export follows the IsRequiredSync flag that the
                            // Assigned setter raised.
                            tclashesFilterUpdate();
                        }
                    }

                    // Cleared only when the dialog answers, so new ticks are ignored while it is
                    // open.
                    tclashes_edit = false;

                }, true);
                tclashes_ed_begin_end(dlg, true);
            }
        }

        /// <summary>
        /// Count label text: the number of entries, or an empty string when there are none so the
        /// label shows nothing.
        /// </summary>
        string listCounts2String(List<string> lst)
        {
            int count = lst.Count;
            if (count > 0)
            {
                return count.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Runs after a refresh for one property. It trims the filter to values still present,
        /// hides the property's filter row when no clash has a value for it, and updates the count
        /// label.
        /// </summary>
        void tclashes_OnClashPropChanged(vim.Marker.ClashProp prop)
        {
            Dictionary<string, int> props = tclashes_GetClashPropsCounts(prop);
            // The live filter list is edited in place.
            List<string> filters = tclashes_filter.clash_lists[(int)prop];
            {
                int filtersCount = filters.Count;
                for (int index = 0; index < filtersCount; ++index)
                {
                    string filter = filters[index];
                    if (!props.ContainsKey(filter))
                    {
                        // Stale filter values that no longer occur in any clash are dropped, so
                        // hidden values cannot keep filtering rows out.
                        filters.RemoveAt(index);
                        --index;
                        --filtersCount;
                    }
                }
            }
            // Rows for properties with no values are collapsed.
            Visibility visibility = tclashes_GetClashProps(prop).Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            switch (prop)
            {
                case vim.Marker.ClashProp.discipline:
                    tclashes_filter_border_clashes_discipline.Visibility = visibility;
                    tclashes_filter_clashes_discipline_count.Text = listCounts2String(filters);
                    break;
                case vim.Marker.ClashProp.category:
                    tclashes_filter_border_clashes_category.Visibility = visibility;
                    tclashes_filter_clashes_category_count.Text = listCounts2String(filters);
                    break;
                case vim.Marker.ClashProp.level:
                    tclashes_filter_border_clashes_level.Visibility = visibility;
                    tclashes_filter_clashes_level_count.Text = listCounts2String(filters);
                    break;
                case vim.Marker.ClashProp.src:
                    tclashes_filter_border_clashes_src.Visibility = visibility;
                    tclashes_filter_clashes_src_count.Text = listCounts2String(filters);
                    break;
                case vim.Marker.ClashProp.test:
                    tclashes_filter_border_clashes_test.Visibility = visibility;
                    tclashes_filter_clashes_test_count.Text = listCounts2String(filters);
                    break;
                case vim.Marker.ClashProp.gridx:
                    tclashes_filter_border_clashes_gridx.Visibility = visibility;
                    tclashes_filter_clashes_gridx_count.Text = listCounts2String(filters);
                    break;
                case vim.Marker.ClashProp.gridy:
                    tclashes_filter_border_clashes_gridy.Visibility = visibility;
                    tclashes_filter_clashes_gridy_count.Text = listCounts2String(filters);
                    break;
            }
        }

        /// <summary>
        /// Distinct values for a property. An out-of-range index yields a new empty list, so
        /// changes made to that list are not kept.
        /// </summary>
        List<string> tclashes_GetClashProps(vim.Marker.ClashProp prop)
        {
            int ind = (int)prop;
            if (ind < 0 || ind >= vim.Marker.Clash.numClashProps)
            {
                return new List<string>();
            }
            return tclashes_clashPropsLists[ind];
        }

        /// <summary>
        /// Value counts for a property, or a new empty dictionary for an out-of-range index.
        /// </summary>
        Dictionary<string, int> tclashes_GetClashPropsCounts(vim.Marker.ClashProp prop)
        {
            int ind = (int)prop;
            if (ind < 0 || ind >= vim.Marker.Clash.numClashProps)
            {
                return new Dictionary<string, int>();
            }
            return tclashes_clashPropsCounts[ind];
        }

        /// <summary>
        /// Adds one clash's property values to the per-property statistics. New values are
        /// appended, and the list is re-sorted once per property so the filter dialogs see it in
        /// order. Example: values B then A on one clash append both and sort once to A, B, while a
        /// value seen before only bumps its count.
        /// </summary>
        void tclashes_addClash(vim.Marker m)
        {
            for (int iprop = 0; iprop < vim.Marker.Clash.numClashProps; ++iprop)
            {
                List<string> clashProp = m.getClashPropList((vim.Marker.ClashProp)iprop);
                if (clashProp != null && clashProp.Count > 0)
                {
                    bool added = false;
                    Dictionary<string, int> propsCount = tclashes_clashPropsCounts[iprop];
                    for (int i = 0; i < clashProp.Count; ++i)
                    {
                        string propStr = clashProp[i];
                        if (propsCount.ContainsKey(propStr))
                        {
                            propsCount[propStr] = propsCount[propStr] + 1;
                        }
                        else
                        {
                            propsCount.Add(propStr, 1);
                            tclashes_clashPropsLists[iprop].Add(propStr);
                            added = true;
                        }
                    }
                    if (added)
                    {
                        tclashes_clashPropsLists[iprop].Sort();
                    }
                }
            }

        }

        /// <summary>
        /// Restores the default filter: every status and assignee allowed, empty property lists,
        /// and the OR flags set below. The count labels are blanked and the all import option is
        /// checked again.
        /// </summary>
        private void tclashes_filters_reset()
        {
            if (tclashes_filter == null)
            {
                return;
            }
            tclashes_filter.clashes = (vim.MarkerFilter.Clashes.Only);
            for (int iprop = 0; iprop < vim.Marker.Clash.numClashProps; ++iprop)
            {
                tclashes_filter.clash_lists[iprop].Clear();
                tclashes_filter.clash_or[iprop] = false;
            }
            tclashes_status_filter.statuses.Clear();
            tclashes_filter.assigneds.Clear();
            // These props default to OR matching; discipline and category keep AND.
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.test] = true;
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.src] = true;
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.level] = true;
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.gridx] = true;
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.gridy] = true;

            tclashes_filter_clashes_status_count.Text = "";
            tclashes_filter_clashes_assigned_count.Text = "";
            tclashes_filter_clashes_discipline_count.Text = "";
            tclashes_filter_clashes_category_count.Text = "";
            tclashes_filter_clashes_level_count.Text = "";
            tclashes_filter_clashes_src_count.Text = "";
            tclashes_filter_clashes_test_count.Text = "";
            tclashes_filter_clashes_gridx_count.Text = "";
            tclashes_filter_clashes_gridy_count.Text = "";
            // When the all option is already checked, assigning true again raises no Checked
            // event, so filtering is run directly.
            if (tclashes_filter_all.IsChecked == true)
            {
                tclashesFilterUpdate();
            }
            else
            {
                tclashes_filter_all.IsChecked = true;
            }
        }

        /// <summary>
        /// Every keystroke reruns the whole filter, including every roll-up.
        /// </summary>
        private void tclashes_TextFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            tclashesFilterUpdate();
        }

        private void tclashes_TextFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises TextChanged when it held text, and that reruns the filter.
            tclashes_TextFilter.Text = null;
        }

        /// <summary>
        /// Opens or closes a tag dialog. The filter panel is hidden while it is open and the list
        /// is dimmed.
        /// </summary>
        void tclashes_filter_begin_end(FrameworkElement panel, bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            AnimationHelper.ShowPanel(tclashes_page_filter_clashes, !begin, null);
            AnimationHelper.ShowPanel(panel, begin, completedEvent);
        }

        private void tclashes_filter_imported_Checked(object sender, RoutedEventArgs e)
        {
            tclashesFilterUpdate();
        }

        /// <summary>
        /// Opens the tag dialog for one property. It gets a copy of the known values and the live
        /// filter list, which it edits in place. Nothing opens when no clash has a value for the
        /// property.
        /// </summary>
        private void tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp prop)
        {
            List<string> propsList = tclashes_GetClashProps(prop);
            if (propsList.Count > 0)
            {
                List<string> _lst = new List<string>(propsList);
                // The inverse of the OR flag goes in, and the callback stores the inverse of the
                // returned cross value, so the dialog works in AND terms.
                bool? has_min_max = !tclashes_filter.clash_or[(int)prop];
                List<string> lst = tclashes_filter.clash_lists[(int)prop];
                var dlg = tclashes_page_filter_tags;
                dlg.Init(_lst, lst, has_min_max, false,  (bool res, bool? cross) =>
                {
                    tclashes_filter_begin_end(dlg, false);
                    if (res)
                    {
                        switch (prop)
                        {
                            case vim.Marker.ClashProp.discipline:
                                tclashes_filter_clashes_discipline_count.Text = listCounts2String(lst);
                                break;
                            case vim.Marker.ClashProp.category:
                                tclashes_filter_clashes_category_count.Text = listCounts2String(lst);
                                break;
                            case vim.Marker.ClashProp.level:
                                tclashes_filter_clashes_level_count.Text = listCounts2String(lst);
                                break;
                            case vim.Marker.ClashProp.src:
                                tclashes_filter_clashes_src_count.Text = listCounts2String(lst);
                                break;
                            case vim.Marker.ClashProp.test:
                                tclashes_filter_clashes_test_count.Text = listCounts2String(lst);
                                break;
                            case vim.Marker.ClashProp.gridx:
                                tclashes_filter_clashes_gridx_count.Text = listCounts2String(lst);
                                break;
                            case vim.Marker.ClashProp.gridy:
                                tclashes_filter_clashes_gridy_count.Text = listCounts2String(lst);
                                break;
                        }
                        // True cross means AND, so the OR flag is its inverse.
                        tclashes_filter.clash_or[(int)prop] = !cross.Value;
                        tclashesFilterUpdate();
                    }
                }, true);
                tclashes_filter_begin_end(dlg, true);
            }
        }
        /// <summary>
        /// Offers the five standard statuses by localised name. No AND/OR choice is passed to the
        /// dialog.
        /// </summary>
        private void tclashes_filter_clashes_status_Click(object sender, RoutedEventArgs e)
        {
            List<string> _lst = new List<string>(5);
            _lst.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.New));
            _lst.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.Active));
            _lst.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.Reviewed));
            _lst.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.Approved));
            _lst.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.Resolved));

            List<string> lst = new List<string>();

            // The current selection is shown through the same localised names.
            foreach (int statInt in tclashes_status_filter.statuses)
            {
                lst.Add(UIClash.StatusStr((vim.Marker.Clash.NavisworksClashStatus)statInt));
            }

            var dlg = tclashes_page_filter_tags;
            dlg.Init(_lst, lst, null, false, (bool res, bool? cross) =>
            {
                tclashes_filter_begin_end(dlg, false);
                if (res)
                {
                    tclashes_status_filter.statuses.Clear();
                    // Names are mapped back by casting 0 to 4 to the status enum, so this expects
                    // the five statuses at those values. statuses ends up in ascending order.
                    for (int ind = 0; ind < 5; ++ind)
                    {
                        if (lst.Contains(UIClash.StatusStr((vim.Marker.Clash.NavisworksClashStatus)ind)))
                            tclashes_status_filter.statuses.Add(ind);
                    }
                    if (tclashes_status_filter.statuses.Count > 0)
                    {
                        tclashes_filter_clashes_status_count.Text = tclashes_status_filter.statuses.Count.ToString();
                    }
                    else
                    {
                        tclashes_filter_clashes_status_count.Text = "";
                    }

                    tclashesFilterUpdate();
                }
            }, false);
            tclashes_filter_begin_end(dlg, true);
        }

        /// <summary>
        /// Offers team e-mails plus any other assignee found on clash rows, so the filter can
        /// select assignees outside the team. The dialog edits tclashes_filter.assigneds in place.
        /// Nothing opens when the team is empty.
        /// </summary>
        private void tclashes_filter_clashes_assigned_Click(object sender, RoutedEventArgs e)
        {
            if (markersTeam.Count == 0)
            {
                return;
            }

            List<string> lst = new List<string>(markersTeam.Count);
            HashSet<string> hs_lst = new HashSet<string>();
            foreach (var member in markersTeam)
            {
                lst.Add(member.EMail);
                // The set stops a clash assignee that repeats a team e-mail from being listed
                // twice.
                if (!hs_lst.Contains(member.EMail))
                {
                    hs_lst.Add(member.EMail);
                }
            }
            foreach (UIClash cur in uiclashes)
            {
                if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    string ass = cur.Assigned;
                    if (!hs_lst.Contains(ass))
                    {
                        hs_lst.Add(ass);
                        lst.Add(ass);
                    }
                }
            }

            var dlg = tclashes_page_edit_watchers;
            dlg.Init(lst, this.tclashes_filter.assigneds, false, (bool res) =>
            {
                tclashes_filter_begin_end(dlg, false);
                if (res)
                {
                    tclashes_filter_clashes_assigned_count.Text = listCounts2String(tclashes_filter.assigneds);
                    tclashesFilterUpdate();
                }
            }, true);
            tclashes_filter_begin_end(dlg, true);
        }

        private void tclashes_filter_clashes_discipline_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.discipline);
        }

        private void tclashes_filter_clashes_category_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.category);
        }

        private void tclashes_filter_clashes_level_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.level);
        }

        private void tclashes_filter_clashes_src_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.src);
        }

        private void tclashes_filter_clashes_test_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.test);
        }
        private void tclashes_filter_clashes_gridx_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.gridx);
        }

        private void tclashes_filter_clashes_gridy_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.gridy);
        }

        private void tclashes_filter_clashes_clear_all_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filters_reset();
        }

        /// <summary>
        /// Toggles the filter panel. An empty list can close the panel but not open it.
        /// </summary>
        private void tclashes_Filter_Click(object sender, RoutedEventArgs e)
        {
            if (uiclashes.Count > 0 || tclashes_Filter.IsSelected)
            {
                tclashes_Filter.IsSelected = !tclashes_Filter.IsSelected;
                AnimationHelper.ShowPanel(tclashes_page_filter_clashes, tclashes_Filter.IsSelected, null);
            }
        }

        /// <summary>
        /// Opens the mapping dialog, which edits syncClashesOptions in place. saveOptions holds the
        /// values from before the dialog, for the comparison below.
        /// </summary>
        private void tclashes_Mapping_Click(object sender, RoutedEventArgs e)
        {
            if (uiclashes.Count > 0)
            {
                vim.SyncClashesOptions saveOptions = new vim.SyncClashesOptions();
                saveOptions.Set(syncClashesOptions, false);

                SyncClashesOptions dlg = new SyncClashesOptions(syncClashesOptions);
                dlg.ShowDialog();

                // When the mapping changed, it is saved into the project scene description,
                // keeping other advanced settings. A null is stored when everything equals the
                // defaults. Then the list is reloaded so that the sync flags use the new mapping.
                if (!vim.SyncClashesOptions.IsEquals(saveOptions, syncClashesOptions, false))
                {
                    ralveto.Project.SceneDesc sceneDesc = project.Prj4_GetSceneDesc();
                    vim.SyncClashesOptions emptySyncClashesOptions = new vim.SyncClashesOptions();
                    emptySyncClashesOptions.SetDefault(true);
                    // With a stored description, the stored advanced settings are kept and the
                    // window's mapping is laid over them.
                    if (sceneDesc != null)
                    {
                        vim.SyncClashesOptions optionsInProject = new vim.SyncClashesOptions();
                        optionsInProject.SetDefault(true);
                        if (sceneDesc.Data.sync_clashes_options != null)
                        {
                            optionsInProject.SetAndvaced(sceneDesc.Data.sync_clashes_options);
                        }
                        optionsInProject.Set(syncClashesOptions, false);
                        // Options that equal the defaults are stored as null.
                        if (vim.SyncClashesOptions.IsEquals(optionsInProject, emptySyncClashesOptions, true))
                        {
                            optionsInProject = null;
                        }
                        // The description is written only when the stored value actually changes.
                        if (!vim.SyncClashesOptions.IsEquals(sceneDesc.Data.sync_clashes_options, optionsInProject, true))
                        {
                            sceneDesc.Data.sync_clashes_options = optionsInProject;
                            project.Prj4_UpdateSceneDesc(sceneDesc.Data);
                        }
                    }
                    else
                    {
                        // Without a stored description, one is created only when the mapping
                        // differs from the defaults.
                        vim.SyncClashesOptions optionsInProject = new vim.SyncClashesOptions();
                        optionsInProject.Set(syncClashesOptions, false);
                        optionsInProject.SetDefaultAdvanced();

                        if (!vim.SyncClashesOptions.IsEquals(optionsInProject, emptySyncClashesOptions, true))
                        {
                            vim.SceneDescContent sceneDescContent = new vim.SceneDescContent();
                            sceneDescContent.apply_project_location = true;
                            sceneDescContent.sync_clashes_options = optionsInProject;
                            project.Prj4_UpdateSceneDesc(sceneDescContent);
                        }
                    }

                    // Reloads the list so that IsRequiredSync reflects the new mapping.
                    tclashes_Refresh_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Fresh per-property statistics for a new refresh. This must run before tclashes_make,
        /// which counts into them.
        /// </summary>
        void tclashes_reset_props()
        {
            tclashes_clashPropsLists = new List<string>[vim.Marker.Clash.numClashProps];
            tclashes_clashPropsCounts = new Dictionary<string, int>[vim.Marker.Clash.numClashProps];
            for (int iprop = 0; iprop < vim.Marker.Clash.numClashProps; ++iprop)
            {
                tclashes_clashPropsLists[iprop] = new List<string>();
                tclashes_clashPropsCounts[iprop] = new Dictionary<string, int>();
            }
        }

        /// <summary>
        /// Filters are pruned to the new values before filtering runs, so stale values cannot hide
        /// rows during the update.
        /// </summary>
        void tclashes_end_Refresh()
        {
            for (int iprop = 0; iprop < vim.Marker.Clash.numClashProps; ++iprop)
            {
                this.tclashes_OnClashPropChanged((vim.Marker.ClashProp)iprop);
            }
            this.tclashesFilterUpdate();
        }

        /// <summary>
        /// Converts stored markers into vim.Marker objects for listing. Each optional part is
        /// converted only when present and stays null otherwise.
        /// </summary>
        List<vim.Marker> tclashes_make_markers(List<vim.SMarker> smarkers)
        {
            List<vim.Marker> lst = new List<vim.Marker>();
            foreach (var m in smarkers)
            {
                // Only markers with a clash guid and a test guid are usable. The reporter is
                // forced to the current user before the conversion.
                if (m.clash != null && !string.IsNullOrEmpty(m.clash.guid) && !string.IsNullOrEmpty(m.clash.test_guid))
                {
                    m.reporter = vim.UserInfo.CurrentUserEMail;
#pragma warning disable CS0612 // Type or member is obsolete
                    vim.Marker.CameraTransform camera = null;
                    if (m.camera != null)
                    {
                        // Camera, section cuts and sheet go through the converting constructors,
                        // using the marker's version.
                        camera = new vim.Marker.CameraTransform(true, err: null, version:m.version, sCameraTransform: m.camera);
                    }
                    vim.Marker.Snapshot snapshot = null;
                    if (m.snapshot != null)
                    {
                        snapshot = new vim.Marker.Snapshot(m.snapshot);
                    }
#pragma warning restore CS0612 // Type or member is obsolete
                    List<vim.Marker.Selection> selections = null;
                    if (m.selections != null)
                    {
                        selections = new List<vim.Marker.Selection>();
                        foreach (vim.SMarker.Selection sel in m.selections)
                        {
                            selections.Add(new vim.Marker.Selection(sel));
                        }
                    }
#pragma warning disable CS0612 // Type or member is obsolete
                    List<vim.Marker.Plane> sectioncuts = null;
                    if (m.sectioncuts != null)
                    {
                        sectioncuts = new List<vim.Marker.Plane>();
                        foreach (vim.SMarker.Plane sect in m.sectioncuts)
                        {
                            sectioncuts.Add(new vim.Marker.Plane(true, err: null, version:m.version, sPlane: sect));
                        }
                    }
                    vim.Marker.Sheet sheet = null;
                    if (m.sheet != null)
                    {
                        sheet = new vim.Marker.Sheet(true, err: null, version:m.version, sSheet: m.sheet);
                    }
#pragma warning restore CS0612 // Type or member is obsolete
                    vim.Marker.Clash clash = null;
                    if (m.clash != null)
                    {
                        clash = new vim.Marker.Clash(m.clash);
                    }
                    // Binding, lines and markups are not carried over.
                    vim.Marker mm = new vim.Marker(m.GUID, m.reporter, binding: null,
                            camera: camera, snapshot: snapshot, selections: selections, sectioncuts: sectioncuts,
                            sheet: sheet, lines: null, markups: null)
                    {
                        clash = clash,
                        Assigned = m.assigned,
                        Title = m.title,
                        Status = (vim.Marker.StatusEnum)m.status,
                        Priority = (vim.Marker.PriorityEnum)m.priority,
                    };
                    if (m.tags != null && m.tags.Count > 0)
                    {
                        mm.Tags = m.tags;
                    }
                    // Assignees stored as full names are mapped back to the team e-mail where a
                    // member matches.
                    if (!String.IsNullOrEmpty(mm.Assigned))
                    {
                        ralveto.Project.TeamUser user = markersTeamUser(mm.Assigned);
                        if (user == null)
                        {
                            user = markersTeamUserByFullName(mm.Assigned);
                            if (user != null)
                            {
                                mm.Assigned = user.EMail;
                            }
                        }
                    }
                    // data keeps the source SMarker. Rows later read the Navisworks status and the
                    // comments from it.
                    mm.data = m;
                    lst.Add(mm);
                }
            }
            return lst;
        }

        /// <summary>
        /// Builds the flat row list: All, then the tests sorted by name, each followed by its
        /// clashes. Markers without both a clash guid and a test guid produce no row. An empty
        /// result means nothing usable came back.
        /// </summary>
        List<UIClash> tclashes_make(List<vim.SMarker> smarkers)
        {
            List<UIClash> the_uiclashes = new List<UIClash>();
            List<vim.Marker> lst = tclashes_make_markers(smarkers);
            if (lst.Count == 0)
            {
                return the_uiclashes;
            }
            Dictionary<string, vim.ClashTest> mapClashTests = new Dictionary<string, vim.ClashTest>();
            Dictionary<string, List<vim.Marker>> mapClashMarkers = new Dictionary<string, List<vim.Marker>>();
            foreach (var m in lst)
            {
                string test_guid = m.clash.test_guid;
                if (!string.IsNullOrEmpty(test_guid))
                {
                    if (!mapClashTests.ContainsKey(test_guid))
                    {
                        // The first marker seen for a test guid names the test.
                        mapClashTests.Add(test_guid, new vim.ClashTest() { name = m.clash.Test, guid = test_guid });
                    }
                    if (mapClashMarkers.ContainsKey(test_guid))
                    {
                        mapClashMarkers[test_guid].Add(m);
                    }
                    else
                    {
                        List<vim.Marker> tmp = new List<vim.Marker>();
                        tmp.Add(m);
                        mapClashMarkers.Add(test_guid, tmp);
                    }
                }
            }

            List<vim.ClashTest> tests_list = new List<vim.ClashTest>();
            foreach (var oo in mapClashTests)
            {
                tests_list.Add(oo.Value);
            }
            // Tests are sorted with the current culture's string compare.
            tests_list.Sort((vim.ClashTest x, vim.ClashTest y) =>
            {
                return string.Compare(x.name, y.name);
            });
            // All starts collapsed here. tclashes_merge sets its expansion before the list is
            // shown.
            the_uiclashes.Add(new UIClash()
            {
                ItemType = UIClash.ItemTypeEnum.All,
                IsFiltered = true,
                IsChecked = false,
                IsExpanded = false,
                IsVisible = true,
                IsAssignedChecked = false,
                Name = "All Tests",
            });

            int aLL = 0;
            List<UIClash> clashes = new List<UIClash>();
            foreach (var t in tests_list)
            {
                var tt = t;
                List<vim.Marker> clas = mapClashMarkers[t.guid];
                if (clas.Count == 0)
                {
                    continue;
                }

                the_uiclashes.Add(new UIClash()
                {
                    ItemType = UIClash.ItemTypeEnum.Test,
                    IsFiltered = true,
                    IsChecked = false,
                    IsExpanded = false,
                    IsVisible = false,
                    IsAssignedChecked = false,
                    Name = tt.name,
                    guid = tt.guid,
                    clashesAll = clas.Count,
                });
                aLL += clas.Count;

                foreach (vim.Marker cl in clas)
                {
                    // Feeds the filter statistics while the rows are built.
                    tclashes_addClash(cl);
                    // The initializer writes the assigned field, not Assigned, so a new row is not
                    // flagged IsRequiredSync and raises no notification. Its status comes from the
                    // source SMarker kept in data.
                    var uiclash = new UIClash()
                    {
                        ItemType = UIClash.ItemTypeEnum.Clash,
                        IsFiltered = true,
                        IsChecked = false,
                        IsVisible = false,
                        IsAssignedChecked = false,
                        Name = cl.clash.Name,
                        guid = cl.clash.guid,
                        m = cl,
                        Status = (vim.Marker.Clash.NavisworksClashStatus)((cl.data as vim.SMarker).clash.navisworks_status),
                        assigned = cl.Assigned,
                    };
                    clashes.Add(uiclash);
                }

                // "ClashN" names sort numerically, so Clash2 comes before Clash10. Any other name
                // sorts by string compare.
                clashes.Sort((UIClash x, UIClash y) =>
                {
                    if (!string.IsNullOrEmpty(x.Name) && !string.IsNullOrEmpty(y.Name) &&
                        x.Name.StartsWith("Clash", StringComparison.InvariantCultureIgnoreCase) &&
                        y.Name.StartsWith("Clash", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int num_x, num_y;
                        int index = "Clash".Length;
                        if (int.TryParse(x.Name.Substring(index), out num_x) &&
                            int.TryParse(y.Name.Substring(index), out num_y))
                        {
                            return num_x - num_y;
                        }
                    }
                    return string.Compare(x.Name, y.Name);
                });
                foreach (var uic in clashes)
                {
                    the_uiclashes.Add(uic);
                }
                // The list is reused for the next test.
                clashes.Clear();
            }
            // All's total is the sum over every test.
            the_uiclashes[0].clashesAll = aLL;
            return the_uiclashes;
        }

        /// <summary>
        /// Gets new_uiclashes ready to replace uiclashes. It carries user state over from the old
        /// rows, pairs clashes with loaded issues by exact clash guid, then optionally by fuzzy
        /// matching within matched tests, and finally auto-assigns unpaired clashes. Marker.data on
        /// a loaded issue marks it as claimed and points back at its row. The tests list from the
        /// preview is used only to pair tests for fuzzy matching.
        /// </summary>
        void tclashes_merge(List<vim.ClashTest> tests, List<UIClash> new_uiclashes)
        {
            List<vim.Marker> all_markers;
            Dictionary<string, vim.Marker> allPairsMap = new Dictionary<string, vim.Marker>();
            // The loaded issues are the pairing candidates.
            vim.Marker.api.GetAllLoaded(out all_markers);
            // data is reset on every loaded issue; null marks an issue as not yet paired during
            // this merge.
            foreach (var m in all_markers)
            {
                m.data = null;
                // Only the first issue per clash guid can be paired by guid.
                if (m.clash != null && !string.IsNullOrEmpty(m.clash.guid) && !allPairsMap.ContainsKey(m.clash.guid))
                {
                    allPairsMap.Add(m.clash.guid, m);
                }
            }

            // Old rows are keyed by clash guid and by test guid. They are taken from uiclashes
            // before the list is replaced, and the first row per key wins.
            Dictionary<string, UIClash> oldClashes = new Dictionary<string, UIClash>();
            Dictionary<string, UIClash> oldTests = new Dictionary<string, UIClash>();
            foreach (var cur in uiclashes)
            {
                if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    if (!oldClashes.ContainsKey(cur.m.clash.guid))
                    {
                        oldClashes.Add(cur.m.clash.guid, cur);
                    }
                }
                else if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    if (!oldTests.ContainsKey(cur.guid))
                    {
                        oldTests.Add(cur.guid, cur);
                    }
                }
            }

            // Decides whether an already-paired clash needs a sync pass. A difference in the clash
            // data itself is enough. Otherwise the status is run through translateStatus, and a
            // sync is needed only when the mapping would move either side away from its current
            // status.
            Action<UIClash, vim.Marker> computeRequestSync = (UIClash new_uiclash, vim.Marker pair) =>
            {
                // A difference in the clash data alone already needs a sync.
                new_uiclash.IsRequiredSync = !vim.Marker.Clash.IsEquals(new_uiclash.m.clash, pair.clash, true);
                if (!new_uiclash.IsRequiredSync)
                {
                    vim.Marker.Clash clash = new_uiclash.m.clash;
                    // A status outside the five mapped ones skips the status check.
                    vim.SyncClashesOptions.StatusNEnum navis_status_enum = statusN2NEnum(clash.navisworks_status);
                    if (navis_status_enum != vim.SyncClashesOptions.StatusNEnum.NUM)
                    {
                        // Here isEvvirelChanged holds whether the Navisworks status differs from
                        // the one stored on the issue. isEvvirel_AfterSync holds whether the
                        // issue's status was edited after the last sync. The call below passes
                        // isEvvirel_AfterSync as the tracker-changed argument and isEvvirelChanged
                        // as the Navisworks-changed one.
                        bool isEvvirelChanged = pair.clash.navisworks_status != clash.navisworks_status;
                        bool isEvvirel_AfterSync = pair.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Status);
                        vim.SyncClashesOptions.StatusREnum evvirel_status_enum = statusR2REnum(pair.Status);
                        // A mapping change since the previous sync counts as a change on each
                        // side, even when neither status itself moved. So editing the mapping is
                        // enough to flag pairs whose outcome it alters.
                        if (prevSyncClashesOptions != null && !isEvvirelChanged && !isEvvirel_AfterSync)
                        {
                            // check if settings are changed
                            isEvvirelChanged = prevSyncClashesOptions.GetN2R(evvirel_status_enum, navis_status_enum) != syncClashesOptions.GetN2R(evvirel_status_enum, navis_status_enum);
                            isEvvirel_AfterSync = prevSyncClashesOptions.GetR2N(evvirel_status_enum, navis_status_enum) != syncClashesOptions.GetR2N(evvirel_status_enum, navis_status_enum);
                        }
                        // Copies are translated, so the originals stay available for the
                        // comparison.
                        vim.SyncClashesOptions.StatusNEnum gotNavis = navis_status_enum;
                        vim.SyncClashesOptions.StatusREnum gotevvirel_status_enum = evvirel_status_enum;
                        translateStatus(isEvvirel_AfterSync, isEvvirelChanged, ref gotevvirel_status_enum,
                            ref gotNavis);
                        // Without the change_status right, the tracker side is pinned to its
                        // current status, so only a Navisworks-side change can still flag the
                        // pair.
                        if (!vim.Marker.api.IsEnable(pair, vim.Marker.OP.change_status))
                        {
                            gotevvirel_status_enum = evvirel_status_enum;
                        }
                        // A sync is flagged when the outcome moves the issue to a real status
                        // other than its current one, or moves Navisworks the same way. Ignore and
                        // NUM mean no target.
                        if ((gotevvirel_status_enum != vim.SyncClashesOptions.StatusREnum.Ignore && gotevvirel_status_enum != evvirel_status_enum)
                            || (gotNavis != vim.SyncClashesOptions.StatusNEnum.NUM && gotNavis != navis_status_enum))
                        {
                            new_uiclash.IsRequiredSync = true;
                        }
                    }
                }
            };

            int allMarkersCount = all_markers.Count;

            int newCount = new_uiclashes.Count;
            // First pass: carry over user state (assignee, pairing, check, expansion) from the
            // list being replaced, keyed by clash guid and test guid. A refresh then keeps the
            // user's edits.
            for (int index = 1; index < newCount; ++index)
            {
                UIClash cur = new_uiclashes[index];
                if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    vim.Marker.Clash new_clash = cur.m.clash;
                    UIClash found;
                    if (oldClashes.TryGetValue(new_clash.guid, out found))
                    {
                        // Assigned goes through its setter and flags the row when it differs from
                        // the new data. For paired rows the flag is recomputed just below.
                        cur.Assigned = found.Assigned;
                        cur.loadedGUID = found.loadedGUID;
                        cur.IsChecked = found.IsChecked;
                        if (cur.loadedGUID != Guid.Empty)
                        {
                            // A pairing whose issue is no longer loaded keeps its loadedGUID, but
                            // the issue is not claimed.
                            vim.Marker m = vim.Marker.api.GetLoaded(cur.loadedGUID);
                            if (m != null)
                            {
                                // Claims the issue, so the guid and fuzzy passes skip it.
                                m.data = cur;
                                // A pair carried over from the previous list needs a sync if its
                                // assignee differs from the loaded issue. This applies only when
                                // the issue allows required_sync.
                                cur.IsRequiredSync = vim.Marker.api.IsEnable(m, vim.Marker.OP.required_sync)
                                    && !string.Equals(cur.Assigned, m.Assigned);
                                if (!cur.IsRequiredSync)
                                {
                                    computeRequestSync(cur, m);
                                }
                            }
                        }
                    }
                }
                else if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    UIClash found;
                    if (oldTests.TryGetValue(cur.guid, out found))
                    {
                        // Keeps the expansion and check state of tests that survive the refresh.
                        cur.IsExpanded = found.IsExpanded;
                        cur.IsChecked = found.IsChecked;
                    }
                }
            }

            // The pairing is recorded on both sides. pair.data is what later passes test with
            // "pair.data == null" to skip issues that are already taken. Setting Assigned also
            // raises IsRequiredSync through the UIClash setter, before computeRequestSync
            // recomputes it.
            Action<UIClash, vim.Marker> setPair = (UIClash new_uiclash, vim.Marker pair) =>
            {
                new_uiclash.loadedGUID = pair.GUID;
                pair.data = new_uiclash;
                new_uiclash.Assigned = pair.Assigned;
                computeRequestSync(new_uiclash, pair);
            };

            // Second pass: an exact clash-guid match to a stored issue, unless that issue was
            // already claimed in the first pass.
            for (int index = 1; index < newCount; ++index)
            {
                UIClash cur = new_uiclashes[index];
                if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    vim.Marker.Clash new_clash = cur.m.clash;
                    vim.Marker pair;
                    // This guid pass runs even when fuzzy matching is off.
                    if (allPairsMap.TryGetValue(new_clash.guid, out pair) && pair.data == null)
                    {
                        setPair(cur, pair);
                    }
                }
            }

            // Fuzzy pairing for one matched test pair. Candidates are still-unpaired new clashes
            // with items and still-unclaimed stored issues with items. The two lists are scored
            // into a matrix and assigned greedily by GetMaxIndexes. A pair is accepted only above
            // pairThresholdValue (0.21).
            Action<MatchTests> matchingTestTask = (MatchTests tt) =>
            {
                int matched = 0;
                int rejected = 0;
                // sm holds indices into new_uiclashes, and oo holds indices into all_markers.
                List<int> sm = new List<int>();
                List<int> oo = new List<int>();
                for (int index = 1; index < newCount; ++index)
                {
                    UIClash cur = new_uiclashes[index];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                    {
                        vim.Marker.Clash new_clash = cur.m.clash;
                        // Only clashes of this test that are still unpaired and have items are
                        // candidates.
                        if (string.Equals(new_clash.test_guid, tt.new_test.guid) && cur.loadedGUID == Guid.Empty && new_clash.Items.Count > 0)
                        {
                            sm.Add(index);
                        }
                    }
                }
                for (int oindex = 0; oindex < allMarkersCount; ++oindex)
                {
                    vim.Marker pair = all_markers[oindex];
                    // Only unclaimed issues of the matched stored test that have items are
                    // candidates.
                    if (pair.clash != null && pair.data == null && string.Equals(tt.old_test.guid, pair.clash.test_guid) && pair.clash.Items.Count > 0)
                    {
                        oo.Add(oindex);
                    }
                }

                if (sm.Count > 0 && oo.Count > 0)
                {
                    var AB = sm;
                    var BA = oo;
                    bool swapped = false;
                    // The matrix is laid out with the smaller side as rows. GetMaxIndexes picks at
                    // most one column per row, so having the shorter side as rows lets every row
                    // compete for a column.
                    if (AB.Count > BA.Count)
                    {
                        var tmp = BA;
                        BA = AB;
                        AB = tmp;
                        swapped = true;
                    }

                    // Marks issues that an earlier clash already matched fully.
                    bool[] bMarked = new bool[oo.Count];
                    float[,] correspondenceMatrix = new float[AB.Count, BA.Count];

                    // Loops run in sm/oo order and write transposed when swapped, so the matrix is
                    // always [smaller, larger]. When an issue fully matches a clash (more than
                    // half its items equal by GUID), it is marked and not scored against later
                    // clashes.
                    for (int indAB = 0; indAB < sm.Count; ++indAB)
                    {
                        vim.Marker mrkAB = new_uiclashes[sm[indAB]].m;
                        for (int indBA = 0; indBA < oo.Count; ++indBA)
                        {
                            if (!bMarked[indBA])
                            {
                                bool isFullMatch;
                                vim.Marker mrkBA = all_markers[oo[indBA]];
                                // The called method orders the two groups by size itself, so the
                                // argument order does not decide its inner layout.
                                float correspond = GetGroupsRelationValue(mrkAB, mrkBA, out isFullMatch);

                                if (!swapped)
                                {
                                    correspondenceMatrix[indAB, indBA] = correspond;
                                }
                                else
                                {
                                    correspondenceMatrix[indBA, indAB] = correspond;
                                }

                                if (isFullMatch)
                                {
                                    bMarked[indBA] = true;
                                    break;
                                }
                            }

                        }
                    }

                    amazon.lib.Log.Write("correspondence matrix for test " + tt.new_test.name +
                        " " + AB.Count + "x" + BA.Count + ", swapped: " + swapped);
                    // With the default minValue of 0, a pair scoring 0 is never proposed. The
                    // returned indices follow the matrix layout, which is why they are mapped back
                    // below.
                    foreach (ValueWithIndex vwi in GetMaxIndexes(correspondenceMatrix))
                    {
                        float value = vwi.value;
                        // The indices are mapped back through the swap: the row index refers to oo
                        // when swapped, and to sm otherwise.
                        UIClash cur = new_uiclashes[sm[!swapped ? vwi.aIndex : vwi.bIndex]];
                        vim.Marker mrkBA = all_markers[oo[!swapped ? vwi.bIndex : vwi.aIndex]];
                        if (value > pairThresholdValue)
                        {
                            ++matched;
                            setPair(cur, mrkBA);
                        }
                        else
                        {
                            ++rejected;
                        }
                    }
                    amazon.lib.Log.Write("pairs for test " + tt.new_test.name + " found: " + matched + " rejected: " + rejected);
                }
            };

            // Fuzzy matching runs only in "Advanced search of clash groups" mode. With "Match by
            // GUID only" the exact-guid pass above is the only pairing.
            if (tclashes_matching.SelectedIndex == 0)
            {
                // Stored tests found among the unclaimed issues, indexed by guid and by name.
                Dictionary<string, MatchTests> uuidClashTestsMap = new Dictionary<string, MatchTests>();
                Dictionary<string, MatchTests> nameClashTestsMap = new Dictionary<string, MatchTests>();
                // Stored tests are indexed by guid and by name, built only from issues not yet
                // paired and having items. When a name repeats, the first issue seen sets the old
                // test guid kept for that name.
                for (int oindex = 0; oindex < allMarkersCount; ++oindex)
                {
                    vim.Marker pair = all_markers[oindex];
                    if (pair.clash != null && pair.data == null && pair.clash.Items.Count > 0)
                    {
                        if (!uuidClashTestsMap.ContainsKey(pair.clash.test_guid))
                        {
                            uuidClashTestsMap.Add(pair.clash.test_guid, new MatchTests()
                            {
                                old_test = new vim.ClashTest() { name = pair.clash.Test, guid = pair.clash.test_guid }
                            });
                        }
                        if (!nameClashTestsMap.ContainsKey(pair.clash.Test))
                        {
                            nameClashTestsMap.Add(pair.clash.Test, new MatchTests()
                            {
                                old_test = new vim.ClashTest() { name = pair.clash.Test, guid = pair.clash.test_guid }
                            });
                        }
                    }
                }

                List<MatchTests> tmp_tests = new List<MatchTests>(tests.Count);

                bool isNameMatch = tclashes_matching_tests.SelectedIndex == 1;
                // Each new test pairs with a stored test by guid. Name matching is a fallback only
                // when "by GUID or name" is selected.
                foreach (vim.ClashTest o in tests) {
                    MatchTests found;
                    // A guid match wins. The name map is consulted only when the guid lookup
                    // fails.
                    if (uuidClashTestsMap.TryGetValue(o.guid, out found))
                    {
                        found.new_test = o;
                        tmp_tests.Add(found);
                    }
                    else
                    {
                        MatchTests founda;
                        if (isNameMatch && nameClashTestsMap.TryGetValue(o.name, out founda))
                        {
                            founda.new_test = o;
                            tmp_tests.Add(founda);
                        }
                    }
                }

                // Tests are matched in parallel, and each task writes to its own test's clashes
                // and issues. Task.WaitAll blocks the UI thread until every test is done.
                Task[] TX = new Task[tmp_tests.Count];
                for (int tindex = 0; tindex < tmp_tests.Count; ++tindex)
                {
                    // Each task gets its MatchTests as the state argument.
                    TX[tindex] = Task.Factory.StartNew((object oTT) =>
                    {
                        matchingTestTask(oTT as MatchTests);
                    }, tmp_tests[tindex]);
                }
                // Waiting also keeps the auto-assign pass below from running before every pair is
                // set.
                Task.WaitAll(TX);
            }

            // autoAssign
            for (int index = 1; index < newCount; ++index)
            {
                UIClash cur = new_uiclashes[index];
                if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    // Unpaired clashes with no assignee get the current user's e-mail through the
                    // setter, which flags them for sync.
                    if (cur.loadedGUID == Guid.Empty && string.IsNullOrWhiteSpace(cur.Assigned))
                    {
                        cur.Assigned = vim.UserInfo.CurrentUserEMail;
                    }
                }
            }
            // The All expansion survives a refresh. A first load, with no old rows, opens it.
            if (uiclashes.Count > 0)
            {
                new_uiclashes[0].IsExpanded = uiclashes[0].IsExpanded;
            }
            else
            {
                new_uiclashes[0].IsExpanded = true;
            }
        }

        /// <summary>
        /// Score for how far two clash groups are the same group. The smaller group becomes a
        /// (rows) so that every item of it can find a partner. Item scores are 1 for equal GUIDs,
        /// 0.8 for both ids matching and 0.4 for one id matching. Their best one-to-one sum is
        /// normalised by min + sqrt(|difference|), and 0.1 is added for equal group names. Example:
        /// 3 vs 4 items that all pair by GUID give 3 / (3 + 1) = 0.75.
        /// </summary>
        float GetGroupsRelationValue(vim.Marker aMrk, vim.Marker bMrk, out bool moreThenHalfClahesAreTheSame)
        {
            // Counts rows of the first group that have a GUID hit, for the full-match test.
            int clahSimilarity = 0;
            // Putting the smaller group first lets each of its items find a partner column.
            if (aMrk.clash.Items.Count > bMrk.clash.Items.Count)
            {
                var tempMk = bMrk;
                bMrk = aMrk;
                aMrk = tempMk;
            }

            var aClash = aMrk.clash;
            var bClash = bMrk.clash;

            var aItems = aClash.Items;
            var bItems = bClash.Items;

            // Rows are the items of the smaller group, and columns are the items of the larger
            // one.
            float[,] subMatrix = new float[aItems.Count, bItems.Count];

            for (int i = 0; i < aItems.Count; i++)
            {
                for (int j = 0; j < bItems.Count; j++)
                {
                    float value = GetSubClashRelationValue(aMrk, i, bMrk, j);
                    subMatrix[i, j] = value;
                    // A GUID hit is final for this row, so the rest of the row is left at 0 and
                    // the hit is counted toward the "more than half" test.
                    if (value == 1)
                    {
                        clahSimilarity++;
                        //FullGuidCorrespondence
                        break;
                    }
                }
            }

            float correspondence = 0;

            // Passing 1 as the cut-out ends a row scan at a GUID hit, which matches the break
            // above.
            foreach (ValueWithIndex vwi in GetMaxIndexes(subMatrix, 0, fullGuidCorrespondence))
            {
                correspondence += vwi.value;
            }

            // нормируем значения
            if (correspondence != 0)
            {
                // The denominator is at least 1 whenever a score was found. Example: 2 items
                // against 5, both matching by GUID, give 2 / (2 + sqrt 3) ≈ 0.536.
                correspondence /= (System.Math.Min(aClash.Items.Count, bClash.Items.Count) + (float)System.Math.Sqrt(System.Math.Abs(bClash.Items.Count - aClash.Items.Count)));
            }

            // добавляем значениче для одинаковых имен групп
            if (!string.IsNullOrEmpty(aClash.Group) && string.Equals(aClash.Group, bClash.Group))
            {
                // The bonus applies even to a score of zero.
                correspondence += addForSameGroupNames;
            }

            // The larger group's size decides what counts as half.
            int clahCount = System.Math.Max(aClash.Items.Count, bClash.Items.Count);
            // Integer division: with 5 items at most, more than 2 GUID hits are needed.
            moreThenHalfClahesAreTheSame = clahSimilarity > clahCount / 2;

            return correspondence;
        }

        /// <summary>
        /// Scores one item pair: 1 for equal non-empty GUIDs, otherwise the authoring-id scores,
        /// otherwise 0.
        /// </summary>
        float GetSubClashRelationValue(vim.Marker aMrk, int aIndx, vim.Marker bMrk, int bIndx)
        {
            var aMrkItem = aMrk.clash.Items[aIndx];
            var bMrkItem = bMrk.clash.Items[bIndx];

            // Если GUID'ы равны, то независимо от того, были ли равны AuthoringToolId, значения равны
            if (!string.IsNullOrEmpty(aMrkItem.Guid) && !string.IsNullOrEmpty(bMrkItem.Guid) && aMrkItem.Guid == bMrkItem.Guid)
            {
                return fullGuidCorrespondence;
            }

            // Информацию об authoringIds берем из старого формата, если этой информации нет в clash объекте.
            string aId0, aId1;
            GetClashIds(aMrk, aIndx, out aId0, out aId1);
            string bId0, bId1;
            GetClashIds(bMrk, bIndx, out bId0, out bId1);

            // Without both first ids, only a GUID match can score.
            if (aId0 != null && bId0 != null)
            {
                // Если AuthoringToolId'ы совпадают
                if ((aId0 == bId0 && aId1 == bId1) || (aId0 == bId1 && aId1 == bId0))
                {
                    return correspondenceByTwoItems;
                }

                // Если только один из AuthoringToolId'ов совпадает
                if (aId0 == bId0 || aId0 == bId1 || aId1 == bId0 || aId1 == bId1)
                {
                    return correspondenceByOneItem;
                }
            }

            return 0;
        }

        /// <summary>
        /// From ClashDetectiveV1 on, the ids come from the clash item. Older data keeps them as two
        /// consecutive selections per item, so item i uses selections 2i and 2i+1. When those are
        /// absent the ids are null, and only a GUID match can score.
        /// </summary>
        void GetClashIds(vim.Marker aMrk, int aIndx, out string id0, out string id1)
        {
            if (aMrk.clash.version >= vim.Marker.Clash.Version.ClashDetectiveV1)
            {
                vim.Marker.ClashItem aMrkItem = aMrk.clash.Items[aIndx];
                id0 = aMrkItem.AuthoringToolId0;
                id1 = aMrkItem.AuthoringToolId1;
                return;
            }

            // Example: item 1 reads selections 2 and 3.
            int aTwoIndx = 2 * aIndx;

            if (aMrk.Selections != null && aTwoIndx + 1 < aMrk.Selections.Count)
            {
                id0 = aMrk.Selections[aTwoIndx].AuthoringToolId;
                id1 = aMrk.Selections[aTwoIndx + 1].AuthoringToolId;
                return;
            }
            else
            {
                // This is logged once per window instance, so it does not flood the log for every
                // item pair.
                if (!encouteredUnexpectedError)
                {
                    encouteredUnexpectedError = true;
                    amazon.lib.Log.Write("Exception GetClashIds: Selections is wrong, setting ids to null");
                }
            }

            id0 = null;
            id1 = null;
        }

        /// <summary>
        /// Greedy one-to-one assignment. Each row proposes its best still-free column above
        /// minValue; a value of cutOutValue or more ends the row scan early. The overall highest
        /// proposal is taken first. When its column has already been taken, every row whose
        /// proposal is taken re-proposes, and the list is sorted again. Results are yielded lazily,
        /// so the caller must enumerate fully before reading bHasPair-dependent state. Rows that
        /// have no free column above minValue get no result.
        /// </summary>
        IEnumerable<ValueWithIndex> GetMaxIndexes(float[,] AxB, float minValue = 0, float cutOutValue = float.MaxValue)
        {
            List<ValueWithIndex> maxValues = new List<ValueWithIndex>(AxB.GetLength(0));

            // Columns already given to a row.
            bool[] bHasPair = new bool[AxB.GetLength(1)];

            Func<int, int> GetIndexOfMaxValueInRow = (int aIndx) =>
            {
                int maxInd = -1;
                // Starting at minValue means only strictly greater values qualify. A result of -1
                // means no free column.
                float maxValue = minValue;
                int bLen = AxB.GetLength(1);
                for (int bIndx = 0; bIndx < bLen; ++bIndx)
                {
                    if (!bHasPair[bIndx])
                    {
                        var tempValue = AxB[aIndx, bIndx];
                        if (tempValue > maxValue)
                        {
                            maxValue = tempValue;
                            maxInd = bIndx;
                        }
                        // Reaching the cut-out stops the scan, even if a later column holds a
                        // higher value.
                        if (tempValue >= cutOutValue)
                        {
                            break;
                        }
                    }
                }
                return maxInd;
            };

            int aLen = AxB.GetLength(0);
            for (int aIndx = 0; aIndx < aLen; ++aIndx)
            {
                int bIndx = GetIndexOfMaxValueInRow(aIndx);
                if (bIndx >= 0)
                {
                    maxValues.Add(new ValueWithIndex(AxB[aIndx, bIndx], aIndx, bIndx));
                }
            }

            // Sorted ascending, so the last entry is the best proposal.
            Comparison<ValueWithIndex> comparer = (ValueWithIndex x, ValueWithIndex y) => x.value.CompareTo(y.value);
            maxValues.Sort(comparer);

            float correspondence = 0;

            // cyclic resort
            while (maxValues.Count > 0)
            {
                int count = maxValues.Count;
                int lastIndex = count - 1;
                var tempValue = maxValues[lastIndex];

                // The best proposal's column was taken by an earlier pick, so every proposal aimed
                // at a taken column is redone.
                if (bHasPair[tempValue.bIndex])
                {
                    // Walking backwards lets RemoveAt drop an entry without skipping entries not
                    // yet visited.
                    for (int index = count - 1; index >= 0; --index)
                    {
                        var tempToCheck = maxValues[index];

                        if (bHasPair[tempToCheck.bIndex])
                        {
                            // ValueWithIndex is a class, so this updates the entry in the list.
                            tempToCheck.bIndex = GetIndexOfMaxValueInRow(tempToCheck.aIndex);
                            if (tempToCheck.bIndex >= 0)
                            {
                                tempToCheck.value = AxB[tempToCheck.aIndex, tempToCheck.bIndex];
                            }
                            else
                            {
                                maxValues.RemoveAt(index);
                            }
                        }
                    }

                    maxValues.Sort(comparer);
                    continue;
                }

                // Example: rows [0.9, 0.5] and [0.8, 0.1] both propose column 0. The 0.9 proposal
                // takes it, then row 1 re-proposes column 1 at 0.1 and takes that.
                correspondence += tempValue.value;
                bHasPair[tempValue.bIndex] = true;
                maxValues.RemoveAt(lastIndex);

                yield return tempValue;
            }
        }

        /// <summary>
        /// Dims the list and the filter panel and disables the toolbar while a host request runs.
        /// </summary>
        void tclashes_get_begin_end(bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            AnimationHelper.ShowDisable(tclashess_page_filter_clashes_dis, begin);
        }

        private void tclashes_Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A usage statistic is recorded for each refresh.
            Statistic.AddStat(Statistic.ActionType.clash_sync);
            tclashes_get_begin_end(true);
            // The preview returns the tests and, in stored form, the markers for all clashes.
            App.ShareGUI.OpClashesGetPreview(tclashes_appCad, (bool res, List<vim.ClashTest> testTolerance, List<vim.SMarker> smarkers) =>
            {
                // Callbacks can arrive after this window was closed or replaced, and must then
                // leave the new window alone.
                if (App.THIS.clashesWindow != this)
                {
                    return;
                }

                if (res)
                {
                    // The statistics are reset before tclashes_make counts into them.
                    tclashes_reset_props();
                    if (smarkers.Count > 0)
                    {
                        List<UIClash> new_uiclashes = tclashes_make(smarkers);
                        if (new_uiclashes.Count > 0)
                        {
                            // tclashes_merge must run before uiclashes is cleared, because it
                            // reads the old rows to carry their state over.
                            tclashes_merge(testTolerance, new_uiclashes);
                        }
                        // ItemsSource is detached while the collection is rebuilt, then reattached
                        // with the filter. This prevents the view from refreshing for every Add.
                        lstUIClashes.ItemsSource = null;
                        uiclashes.Clear();
                        foreach (UIClash uic in new_uiclashes)
                        {
                            uiclashes.Add(uic);
                        }
                    }
                    else
                    {
                        // An empty preview clears the list. Binding and filter are set again
                        // below, as in the other branch.
                        uiclashes.Clear();
                    }
                    // The filter update inside does nothing to the view while ItemsSource is null.
                    // The reassignment below builds the view afresh.
                    tclashes_end_Refresh();
                    lstUIClashes.ItemsSource = uiclashes;
                    // The default view is recreated when ItemsSource is reassigned, so the filter
                    // has to be set again after every assignment.
                    CollectionViewSource.GetDefaultView(lstUIClashes.ItemsSource).Filter = tclashes_VisibilityFilter;
                }

                // On failure the old list stays, and only the controls come back.
                tclashes_get_begin_end(false);
            });
        }

        /// <summary>
        /// The snapshot files are read into memory and deleted. If either image is missing, empty,
        /// or the original is over 64 MiB, the marker's snapshot is cleared, so callers must check
        /// m.snapshot afterwards. On success the Links are reset, because the data now lives in the
        /// streams.
        /// </summary>
        void tclashes_prepareSnapshot(vim.Marker m, out byte[] data_small, out byte[] data_original)
        {
            data_small = null;
            data_original = null;
            bool failed = false;
            if (m.snapshot == null)
            {
                return;
            }

            // Both image files are read and deleted straight after reading, even if they turn out
            // to be empty.
            string path = m.snapshot.Links.Small;
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    byte[] data = File.ReadAllBytes(path);
                    data_small = data;
                    // The stream wraps the same bytes that are returned through data_small.
                    m.snapshot.Data_small = new MemoryStream(data);
                    File.Delete(path);
                    if (data.Length == 0)
                    {
                        amazon.lib.Log.Write("tclashes_prepareSnapshot small: {0} Lenght == 0", path);
                        failed = true;
                    }
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write("tclashes_prepareSnapshot small: {0} Exception: {1}", path, ex.ToString());
                    failed = true;
                }
            }
            else
            {
                amazon.lib.Log.Write("tclashes_prepareSnapshot small: path == null");
            }

            path = m.snapshot.Links.Original;
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    byte[] data = File.ReadAllBytes(path);
                    data_original = data;
                    m.snapshot.Data_original = new MemoryStream(data);
                    File.Delete(path);
                    if (data.Length == 0)
                    {
                        amazon.lib.Log.Write("tclashes_prepareSnapshot origin: {0} Lenght == 0", path);
                        failed = true;
                    }
                    // 64 MiB is 67,108,864 bytes.
                    int maxLength = 64 * 1024 * 1024;
                    if (data.Length > maxLength)
                    {
                        amazon.lib.Log.Write("tclashes_prepareSnapshot origin: {0} Lenght {1} > {2}", path, data.Length, maxLength);
                        failed = true;
                    }
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write("tclashes_prepareSnapshot origin: {0} Exception: {1}", path, ex.ToString());
                    failed = true;
                }
            }
            else
            {
                amazon.lib.Log.Write("tclashes_prepareSnapshot origin: path == null");
            }

            // If either image is missing, the whole snapshot fails.
            if (failed || data_small == null || data_original == null)
            {
                m.setSnapshot(null, DateTime.MinValue);
                return;
            }

            m.snapshot.Links = new vim.Marker.Snapshot.LinksStruct();
        }

        /// <summary>
        /// Removes the temporary image files, ignoring errors, and clears the snapshot so nothing
        /// later uploads it.
        /// </summary>
        void tclashes_deleteSnapshotFiles(vim.Marker m)
        {
            if (m.snapshot == null)
            {
                return;
            }

            string path = m.snapshot.Links.Small;
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
            path = m.snapshot.Links.Original;
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
            m.setSnapshot(null, DateTime.MinValue);
        }

        /// <summary>
        /// Maps a clash status to the mapping enum. Anything else, such as mult, gives NUM.
        /// </summary>
        vim.SyncClashesOptions.StatusNEnum statusN2NEnum(vim.Marker.Clash.NavisworksClashStatus navis)
        {
            vim.SyncClashesOptions.StatusNEnum res = vim.SyncClashesOptions.StatusNEnum.NUM;
            switch (navis)
            {
                case vim.Marker.Clash.NavisworksClashStatus.New:
                    res = vim.SyncClashesOptions.StatusNEnum.New;
                    break;
                case vim.Marker.Clash.NavisworksClashStatus.Active:
                    res = vim.SyncClashesOptions.StatusNEnum.Active;
                    break;
                case vim.Marker.Clash.NavisworksClashStatus.Reviewed:
                    res = vim.SyncClashesOptions.StatusNEnum.Reviewed;
                    break;
                case vim.Marker.Clash.NavisworksClashStatus.Approved:
                    res = vim.SyncClashesOptions.StatusNEnum.Approved;
                    break;
                case vim.Marker.Clash.NavisworksClashStatus.Resolved:
                    res = vim.SyncClashesOptions.StatusNEnum.Resolved;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Inverse of statusN2NEnum. NUM falls back to New.
        /// </summary>
        vim.Marker.Clash.NavisworksClashStatus statusNEnum2N(vim.SyncClashesOptions.StatusNEnum nenum)
        {
            vim.Marker.Clash.NavisworksClashStatus res = vim.Marker.Clash.NavisworksClashStatus.New;
            switch (nenum)
            {
                case vim.SyncClashesOptions.StatusNEnum.New:
                    res = vim.Marker.Clash.NavisworksClashStatus.New;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.Active:
                    res = vim.Marker.Clash.NavisworksClashStatus.Active;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.Approved:
                    res = vim.Marker.Clash.NavisworksClashStatus.Approved;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.Resolved:
                    res = vim.Marker.Clash.NavisworksClashStatus.Resolved;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.Reviewed:
                    res = vim.Marker.Clash.NavisworksClashStatus.Reviewed;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Maps an issue status to the mapping enum. Any other status gives Ignore.
        /// </summary>
        vim.SyncClashesOptions.StatusREnum statusR2REnum(vim.Marker.StatusEnum evvirel)
        {
            vim.SyncClashesOptions.StatusREnum res = vim.SyncClashesOptions.StatusREnum.Ignore;
            switch (evvirel)
            {
                case vim.Marker.StatusEnum.Open:
                    res = vim.SyncClashesOptions.StatusREnum.Open;
                    break;
                case vim.Marker.StatusEnum.InProgress:
                    res = vim.SyncClashesOptions.StatusREnum.InProgress;
                    break;
                case vim.Marker.StatusEnum.Solved:
                    res = vim.SyncClashesOptions.StatusREnum.Solved;
                    break;
                case vim.Marker.StatusEnum.Closed:
                    res = vim.SyncClashesOptions.StatusREnum.Closed;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Inverse of statusR2REnum. Ignore and NUM fall back to Open.
        /// </summary>
        vim.Marker.StatusEnum statusREnum2R(vim.SyncClashesOptions.StatusREnum statusR)
        {
            vim.Marker.StatusEnum res = vim.Marker.StatusEnum.Open;
            switch (statusR)
            {
                case vim.SyncClashesOptions.StatusREnum.Open:
                    res = vim.Marker.StatusEnum.Open;
                    break;
                case vim.SyncClashesOptions.StatusREnum.InProgress:
                    res = vim.Marker.StatusEnum.InProgress;
                    break;
                case vim.SyncClashesOptions.StatusREnum.Solved:
                    res = vim.Marker.StatusEnum.Solved;
                    break;
                case vim.SyncClashesOptions.StatusREnum.Closed:
                    res = vim.Marker.StatusEnum.Closed;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Comments are matched by exact text only. addR holds Navisworks comments whose text the
        /// tracker lacks, and addN holds tracker text comments absent in Navisworks. Non-text
        /// tracker comments are ignored. Both lists stay null, not empty, when there is nothing to
        /// add.
        /// </summary>
        void commentsMerge(List<vim.SMarker.Comment> cN, List<vim.Marker.Comment> cR, out List<vim.SMarker.Comment> addN, out List<vim.SMarker.Comment> addR)
        {
            addN = null;
            addR = null;
            Dictionary<string, vim.SMarker.Comment> textsN = new Dictionary<string, vim.SMarker.Comment>();
            Dictionary<string, vim.Marker.TextComment> textsR = new Dictionary<string, vim.Marker.TextComment>();
            if (cN != null)
            {
                foreach (vim.SMarker.Comment comment in cN)
                {
                    // Only the first comment per text is indexed.
                    if (!textsN.ContainsKey(comment.text))
                    {
                        textsN.Add(comment.text, comment);
                    }
                }
            }
            if (cR != null)
            {
                foreach (vim.Marker.Comment comment in cR)
                {
                    vim.Marker.TextComment textComment = comment as vim.Marker.TextComment;
                    if (textComment != null && !textsR.ContainsKey(textComment.Text))
                    {
                        textsR.Add(textComment.Text, textComment);
                    }
                }
            }
            if (cN != null)
            {
                foreach (vim.SMarker.Comment comment in cN)
                {
                    // Each duplicate in cN goes into addR separately, since the loop runs over cN
                    // rather than the index.
                    if (!textsR.ContainsKey(comment.text))
                    {
                        if (addR == null)
                        {
                            addR = new List<vim.SMarker.Comment>();
                        }
                        addR.Add(comment);
                    }
                }
            }
            if (cR != null)
            {
                foreach (vim.Marker.Comment comment in cR)
                {
                    vim.Marker.TextComment textComment = comment as vim.Marker.TextComment;
                    if (textComment != null && !textsN.ContainsKey(textComment.Text))
                    {
                        if (addN == null)
                        {
                            addN = new List<vim.SMarker.Comment>();
                        }
                        // create converts a tracker comment to the stored form.
                        addN.Add(comment.create());
                    }
                }
            }
        }

        /// <summary>
        /// Phase one picks the checked, filtered clashes that need work and requests full data for
        /// them. Each is requested once, by guid, and a snapshot is asked for only when a preview
        /// update applies. The "required" checks mirror computeRequestSync, extended with assignee
        /// and comment differences.
        /// </summary>
        private void tclashes_Export_Click(object sender, RoutedEventArgs e)
        {
            List<vim.SMarker> requested = new List<vim.SMarker>();
            Dictionary<string, UIClash> _clashesMap = new Dictionary<string, UIClash>();
            // Tests in scope for closing issues whose clashes are gone: the tests of checked
            // clashes, plus tests that are checked or mixed.
            Dictionary<string, string> processTestsMap = new Dictionary<string, string>();
            HashSet<string> processClashesHashSet = new HashSet<string>();

            foreach (UIClash cur in uiclashes)
            {
                if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    // Every listed clash guid is recorded, checked or not. The close pass uses
                    // this set to tell clashes that vanished from clashes that are only unchecked.
                    if (!processClashesHashSet.Contains(cur.guid))
                    {
                        processClashesHashSet.Add(cur.guid);
                    }

                    // Paired clashes always read as checked, so every filtered paired clash is
                    // examined here.
                    if (cur.IsChecked == true && cur.IsFiltered)
                    {
                        if (!processTestsMap.ContainsKey(cur.m.clash.test_guid))
                        {
                            processTestsMap.Add(cur.m.clash.test_guid, cur.m.clash.Test);
                        }

                        vim.SyncClashesOptions.StatusNEnum navis_status_enum = statusN2NEnum(cur.m.clash.navisworks_status);
                        if (navis_status_enum != vim.SyncClashesOptions.StatusNEnum.NUM)
                        {
                            // For a paired clash the preview follows the checkbox. A new clash
                            // that will create an issue always asks for one.
                            bool updatePreview = tclashes_update_preview.IsChecked == true;
                            bool required = false;
                            if (cur.loadedGUID == Guid.Empty)
                            {
                                vim.SyncClashesOptions.StatusREnum evvirel_status_enum = vim.SyncClashesOptions.StatusREnum.Ignore;
                                // A new clash is treated as changed only on the Navisworks side.
                                // If the mapping yields Ignore for its status, no issue is
                                // created, so the clash is not requested.
                                translateStatus(false, true, ref evvirel_status_enum, ref navis_status_enum);
                                if (evvirel_status_enum != vim.SyncClashesOptions.StatusREnum.Ignore)
                                {
                                    required = true;
                                    updatePreview = true;
                                }
                            }
                            else
                            {
                                // If the paired issue is no longer loaded, the clash is not
                                // requested.
                                vim.Marker pair = vim.Marker.api.GetLoaded(cur.loadedGUID);
                                if (pair != null)
                                {
                                    required = !vim.Marker.Clash.IsEquals(cur.m.clash, pair.clash, true);
                                    // The log is written only when no sync turns out to be
                                    // required.
                                    LogSync log = new LogSync();
                                    if (!required)
                                    {
                                        bool isNavisChanged = pair.clash.navisworks_status != cur.m.clash.navisworks_status;
                                        bool isEvvirelChanged = pair.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Status);
                                        vim.SyncClashesOptions.StatusREnum evvirel_status_enum = statusR2REnum(pair.Status);
                                        // As in computeRequestSync, a mapping change counts when
                                        // neither status moved.
                                        if (prevSyncClashesOptions != null && !isNavisChanged && !isEvvirelChanged)
                                        {
                                            // check if settings are changed
                                            isNavisChanged = prevSyncClashesOptions.GetN2R(evvirel_status_enum, navis_status_enum) != syncClashesOptions.GetN2R(evvirel_status_enum, navis_status_enum);
                                            isEvvirelChanged = prevSyncClashesOptions.GetR2N(evvirel_status_enum, navis_status_enum) != syncClashesOptions.GetR2N(evvirel_status_enum, navis_status_enum);
                                        }
                                        vim.SyncClashesOptions.StatusNEnum gotNavis = navis_status_enum;
                                        vim.SyncClashesOptions.StatusREnum gotEvvirel = evvirel_status_enum;
                                        translateStatus(isEvvirelChanged, isNavisChanged, ref gotEvvirel, ref gotNavis);
                                        if (!vim.Marker.api.IsEnable(pair, vim.Marker.OP.change_status))
                                        {
                                            gotEvvirel = evvirel_status_enum;
                                            log.noRightStatus = true;
                                        }
                                        if ((gotEvvirel != vim.SyncClashesOptions.StatusREnum.Ignore && gotEvvirel != evvirel_status_enum)
                                            || (gotNavis != vim.SyncClashesOptions.StatusNEnum.NUM && gotNavis != navis_status_enum))
                                        {
                                            required = true;
                                        }
                                        else
                                        {
                                            log.nStatusChanged = isNavisChanged;
                                            log.nStatusPrev = navis_status_enum;
                                            log.nStatusNew = gotNavis;
                                            log.rStatusChanged = isEvvirelChanged;
                                            log.rStatusPrev = evvirel_status_enum;
                                            log.rStatusNew = gotEvvirel;
                                        }
                                    }

                                    if (!required)
                                    {
                                        // With no change, both sides report the issue's assignee.
                                        log.nAssPrev = log.nAssNew = log.rAssPrev = log.rAssNew = pair.Assigned;
                                        // With the required_sync right, a sync is needed when the
                                        // window's assignee differs from the issue's, or when a
                                        // non-empty Navisworks assignee differs from it.
                                        if (vim.Marker.api.IsEnable(pair, vim.Marker.OP.required_sync))
                                        {
                                            if (!string.Equals(pair.Assigned, cur.Assigned))
                                            {
                                                required = true;
                                            }
                                            else if (!string.IsNullOrWhiteSpace(cur.m.clash.assigned) && !string.Equals(pair.Assigned, cur.m.clash.assigned))
                                            {
                                                required = true;
                                            }
                                        }
                                        else
                                        {
                                            // Without the required_sync right, the assignee is
                                            // only logged.
                                            log.nAssChanged = !string.Equals(pair.Assigned, cur.m.clash.assigned);
                                            log.nAssNew = cur.m.clash.assigned;
                                            log.noRightAss = true;
                                        }
                                    }

                                    if (!required)
                                    {
                                        List<vim.SMarker.Comment> addN, addR;
                                        // New comments on either side need a sync.
                                        commentsMerge((cur.m.data as vim.SMarker).comments, pair.Comments, out addN, out addR);
                                        if (addN != null || addR != null)
                                        {
                                            required = true;
                                        }
                                    }

                                    // When a preview is wanted, it is requested only if the issue
                                    // can take a markup.
                                    if (required & updatePreview)
                                    {
                                        updatePreview = pair.IsTryAddMarkupForUpdateClashes();
                                    }

                                    if (!required)
                                    {
                                        log.LogWrite("SyncIgnore0", pair);
                                    }
                                }
                            }

                            // Each clash guid is requested once. The request carries only the guid
                            // and, when a preview is wanted, an empty snapshot.
                            if (required && !_clashesMap.ContainsKey(cur.m.clash.guid))
                            {
                                requested.Add(new vim.SMarker()
                                {
                                    clash = new vim.SMarker.Clash() { guid = cur.m.clash.guid },
                                    snapshot = updatePreview ? new vim.SMarker.Snapshot() : null
                                });
                                _clashesMap.Add(cur.m.clash.guid, cur);
                            }
                        }
                    }
                }
                else if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    // Tests that are checked or partly checked (IsChecked not false) are also in
                    // scope for closing issues whose clashes are gone.
                    if (cur.IsChecked != false && cur.IsFiltered && !processTestsMap.ContainsKey(cur.guid))
                    {
                        processTestsMap.Add(cur.guid, cur.Name);
                    }
                }
            }

            Statistic.AddStat(Statistic.ActionType.clash_import);

            // Answers the caller with true, once, and removes the close handler so a later close
            // does not answer again.
            Action answer = () =>
            {
                if (tclashes_answer != null)
                {
                    OnWindowClosed -= tclashes_WindowClosed;
                    Action<bool> onAnswer = tclashes_answer;
                    tclashes_answer = null;
                    onAnswer(true);
                }
            };

            // With nothing to request, the caller is answered right away and the panel stays
            // disabled.
            if (requested.Count == 0)
            {
                tclashes_get_begin_end(true);
                answer();
                return;
            }

            foreach (var test in processTestsMap)
            {
                amazon.lib.Log.Write("SyncFirst Test: '" + test.Value + "' guid: " + test.Key);
            }

            // The import options are read from the controls at click time.
            bool importXml = tclashes_import_xml.IsChecked == true;
            bool boxHeightAsLevel = tclashes_box_height_as_level.IsChecked == true;
            int boxScale = (int)tclashes_box_slider.Value;
            tclashes_get_begin_end(true);
            App.ShareGUI.OpClashesGet(tclashes_appCad, requested, importXml, boxHeightAsLevel, boxScale, (bool res, List<vim.ClashTest> testTolerance, List<vim.SMarker> smarkers) =>
            {
                if (App.THIS.clashesWindow != this)
                {
                    return;
                }

                // Phase two: each returned clash is applied to its pairing. New clashes create
                // issues; paired clashes update title, assignee, status, comments and geometry
                // within the issue's rights. Changes for Navisworks go into updateSmarkers.
                if (res && smarkers.Count > 0)
                {
                    // The full data is rebuilt into rows, and only clash rows whose guid was
                    // requested are applied.
                    List<UIClash> got = tclashes_make(smarkers);
                    if (got.Count > 0)
                    {
                        List<vim.SMarker> updateSmarkers = new List<vim.SMarker>();
                        Dictionary<string, vim.ClashTest> repeatTests = new Dictionary<string, vim.ClashTest>();
                        foreach (UIClash got_clash in got)
                        {
                            if (got_clash.ItemType != UIClash.ItemTypeEnum.Clash)
                            {
                                continue;
                            }

                            UIClash cur;
                            if (!_clashesMap.TryGetValue(got_clash.m.clash.guid, out cur))
                            {
                                continue;
                            }

                            // The guid is removed so that a duplicate in the response is not
                            // applied twice.
                            _clashesMap.Remove(got_clash.m.clash.guid);
                            // The row now carries the full marker data.
                            cur.m = got_clash.m;
                            vim.SyncClashesOptions.StatusNEnum navis_status_enum = statusN2NEnum(cur.m.clash.navisworks_status);
                            if (navis_status_enum == vim.SyncClashesOptions.StatusNEnum.NUM)
                            {
                                continue;
                            }
                            vim.SyncClashesOptions.StatusNEnum gotNavis = navis_status_enum;

                            if (cur.loadedGUID == Guid.Empty)
                            {
                                vim.SyncClashesOptions.StatusREnum evvirel_status_enum = vim.SyncClashesOptions.StatusREnum.Ignore;
                                // For a new clash only the Navisworks side changed, so the mapping
                                // yields the issue status. Ignore skips creating the issue.
                                translateStatus(false, true, ref evvirel_status_enum, ref navis_status_enum);
                                if (evvirel_status_enum == vim.SyncClashesOptions.StatusREnum.Ignore)
                                {
                                    continue;
                                }

                                LogSync log = new LogSync();
                                log.nAssPrev = cur.m.clash.assigned;
                                log.rAssPrev = log.rAssNew = cur.Assigned;
                                // A new issue always starts Open with the window's assignee. The
                                // mapped status is applied after the add as a separate change.
                                cur.m.Assigned = cur.Assigned;
                                cur.m.Status = vim.Marker.StatusEnum.Open;
                                // When the Navisworks assignee differs from the window's, it is
                                // set to match and queued for Navisworks.
                                if (!string.Equals(cur.m.clash.assigned, cur.m.Assigned))
                                {
                                    cur.m.clash.assigned = cur.m.Assigned;
                                    updateSmarkers.Add(new vim.SMarker()
                                    {
                                        clash = new vim.SMarker.Clash()
                                        {
                                            guid = cur.m.clash.guid,
                                            assigned = cur.m.clash.assigned,
                                            navisworks_status = (int)cur.m.clash.navisworks_status
                                        }
                                    });
                                }
                                log.nAssNew = cur.m.clash.assigned;

                                byte[] data_small, data_original;
                                tclashes_prepareSnapshot(cur.m, out data_small, out data_original);
                                // With a valid snapshot the issue is created together with a
                                // markup comment. Otherwise it is created without one.
                                if (cur.m.snapshot != null)
                                {
                                    addMarker(cur.m, data_small, data_original);
                                    log.updateScreenshot = true;
                                }
                                else
                                {
                                    vim.Marker.api.Add(cur.m, vim.SMarkerOperation.Src.ClashImport);
                                }

                                vim.SMarker smarker = cur.m.data as vim.SMarker;
                                // Comments are copied onto the new issue, with the current user as
                                // author when none is set.
                                if (smarker.comments != null && smarker.comments.Count > 0)
                                {
                                    List<vim.Marker.Comment> comments = new List<vim.Marker.Comment>(smarker.comments.Count);
                                    foreach (vim.SMarker.Comment comment in smarker.comments)
                                    {
                                        if (string.IsNullOrEmpty(comment.author))
                                        {
                                            comment.author = vim.UserInfo.CurrentUserEMail;
                                        }
                                        comments.Add(new vim.Marker.TextComment(comment.author, comment.text));
                                    }
                                    vim.Marker.api.AddComments(cur.m, comments, vim.SMarkerOperation.Src.ClashImport, true);
                                }

                                // The mapped status is applied as a separate change once the issue
                                // exists.
                                vim.Marker.StatusEnum status = statusREnum2R(evvirel_status_enum);
                                if (cur.m.Status != status)
                                {
                                    cur.m.Status = status;
                                    vim.Marker.api.Change(cur.m, vim.SMarkerOperation.Src.ClashImport);
                                }
                                log.nStatusPrev = log.nStatusNew = navis_status_enum;
                                log.rStatusPrev = log.rStatusNew = evvirel_status_enum;
                                log.LogNewWrite("SyncNew", cur.m);
                            }
                            else
                            {
                                vim.Marker pair = vim.Marker.api.GetLoaded(cur.loadedGUID);
                                if (pair != null)
                                {
                                    LogSync log = new LogSync();
                                    // This geometry comparison passes false as the third IsEquals
                                    // argument, unlike the checks in phase one.
                                    bool clashChanged = !vim.Marker.Clash.IsEquals(cur.m.clash, pair.clash, false);
                                    bool changed = false;
                                    // Without the change_clash right, the geometry is not
                                    // replaced. The pair is still saved as changed, and the
                                    // else-if branch then stores cur.m.clash on it.
                                    if (clashChanged && !vim.Marker.api.IsEnable(pair, vim.Marker.OP.ChangeClash))
                                    {
                                        clashChanged = false;
                                        changed = true;
                                    }
                                    // The title is taken over when the issue allows title changes.
                                    if (!string.Equals(pair.Title, cur.m.Title) && vim.Marker.api.IsEnable(pair, vim.Marker.OP.ChangeTitle))
                                    {
                                        log.oldName = pair.Title;
                                        log.newName = cur.m.Title;
                                        pair.Title = cur.m.Title;
                                        changed = true;
                                    }

                                    log.nAssPrev = cur.m.clash.assigned;
                                    log.rAssPrev = pair.Assigned;
                                    // With the required_sync right, a window assignee that differs
                                    // from the issue's is written to it. When they agree, a
                                    // Navisworks change may be taken over as below. Without the
                                    // right, the assignee is only logged.
                                    if (vim.Marker.api.IsEnable(pair, vim.Marker.OP.required_sync))
                                    {
                                        if (!string.Equals(pair.Assigned, cur.Assigned))
                                        {
                                            pair.Assigned = cur.Assigned;
                                            changed = true;
                                            log.rAssChanged = true;
                                            log.rAssNew = pair.Assigned;
                                            // The Navisworks assignee is compared only when the
                                            // stored clash data is ClashDetectiveV2 or later.
                                            if (pair.clash.version >= vim.Marker.Clash.Version.ClashDetectiveV2)
                                            {
                                                log.nAssChanged = !string.Equals(cur.m.clash.assigned, pair.clash.assigned);
                                            }
                                            log.nAssNew = pair.Assigned;
                                        }
                                        else
                                        {
                                            bool isNavisAssChanged = false;
                                            if (pair.clash.version >= vim.Marker.Clash.Version.ClashDetectiveV2)
                                            {
                                                isNavisAssChanged = !string.Equals(cur.m.clash.assigned, pair.clash.assigned);
                                            }
                                            bool isEvvirelAssChanged = pair.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Assigned);
                                            // A Navisworks assignee is taken over only when the
                                            // tracker assignee was not edited since the last sync,
                                            // so tracker edits win.
                                            if (!isEvvirelAssChanged)
                                            {
                                                if (isNavisAssChanged && !string.IsNullOrWhiteSpace(cur.m.clash.assigned))
                                                {
                                                    pair.Assigned = cur.m.clash.assigned;
                                                    changed = true;
                                                }
                                            }
                                            log.rAssChanged = isEvvirelAssChanged;
                                            log.rAssNew = pair.Assigned;
                                            log.nAssChanged = isNavisAssChanged;
                                            log.nAssNew = pair.Assigned;
                                        }
                                    }
                                    else
                                    {
                                        if (pair.clash.version >= vim.Marker.Clash.Version.ClashDetectiveV2)
                                        {
                                            log.nAssChanged = !string.Equals(cur.m.clash.assigned, pair.clash.assigned);
                                        }
                                        log.rAssChanged = pair.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Assigned);
                                        log.nAssNew = log.nAssPrev;
                                        log.rAssNew = log.rAssPrev;
                                        log.noRightAss = true;
                                    }

                                    // A Navisworks status change alone marks the issue as changed,
                                    // so the new clash data is stored.
                                    bool isNavisChanged = pair.clash.navisworks_status != cur.m.clash.navisworks_status;
                                    if (isNavisChanged)
                                    {
                                        changed = true;
                                    }
                                    bool isEvvirelChanged = pair.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Status);
                                    vim.SyncClashesOptions.StatusREnum evvirel_status_enum = statusR2REnum(pair.Status);
                                    if (prevSyncClashesOptions != null && !isNavisChanged && !isEvvirelChanged)
                                    {
                                        // check if settings are changed
                                        isNavisChanged = prevSyncClashesOptions.GetN2R(evvirel_status_enum, navis_status_enum) != syncClashesOptions.GetN2R(evvirel_status_enum, navis_status_enum);
                                        isEvvirelChanged = prevSyncClashesOptions.GetR2N(evvirel_status_enum, navis_status_enum) != syncClashesOptions.GetR2N(evvirel_status_enum, navis_status_enum);
                                    }
                                    vim.SyncClashesOptions.StatusREnum gotEvvirel = evvirel_status_enum;
                                    // Without change_status neither status moves, and only the log
                                    // records the refusal.
                                    if (!vim.Marker.api.IsEnable(pair, vim.Marker.OP.change_status))
                                    {
                                        log.noRightStatus = true;
                                    }
                                    else
                                    {
                                        // translateStatus decides which side's status moves.
                                        translateStatus(isEvvirelChanged, isNavisChanged, ref gotEvvirel, ref gotNavis);
                                        // Moving an issue to Closed needs the separate close
                                        // right. Without it both sides keep their current status.
                                        if (gotEvvirel != vim.SyncClashesOptions.StatusREnum.Ignore && gotEvvirel != evvirel_status_enum
                                            && statusREnum2R(gotEvvirel) == vim.Marker.StatusEnum.Closed && !vim.Marker.api.IsEnable(pair, vim.Marker.OP.CloseIssue))
                                        {
                                            gotEvvirel = evvirel_status_enum;
                                            gotNavis = navis_status_enum;
                                            log.noRightStatus = true;
                                        }
                                        else
                                        {
                                            if (gotEvvirel != vim.SyncClashesOptions.StatusREnum.Ignore && gotEvvirel != evvirel_status_enum)
                                            {
                                                pair.Status = statusREnum2R(gotEvvirel);
                                                changed = true;
                                            }
                                            if (gotNavis != vim.SyncClashesOptions.StatusNEnum.NUM && gotNavis != navis_status_enum)
                                            {
                                                cur.m.clash.navisworks_status = statusNEnum2N(gotNavis);
                                                changed = true;
                                            }
                                        }
                                    }
                                    log.nStatusChanged = isNavisChanged;
                                    log.nStatusPrev = navis_status_enum;
                                    log.nStatusNew = gotNavis;
                                    log.rStatusChanged = isEvvirelChanged;
                                    log.rStatusPrev = evvirel_status_enum;
                                    log.rStatusNew = gotEvvirel;

                                    List<vim.SMarker.Comment> addN, addR;
                                    commentsMerge((cur.m.data as vim.SMarker).comments, pair.Comments, out addN, out addR);
                                    // Navisworks comments missing on the issue are added to it.
                                    // Empty texts are skipped, and author and reporter default to
                                    // the current user.
                                    if (addR != null)
                                    {
                                        List<vim.Marker.Comment> comments = new List<vim.Marker.Comment>(addR.Count);
                                        foreach (vim.SMarker.Comment comment in addR)
                                        {
                                            if (!string.IsNullOrEmpty(comment.text))
                                            {
                                                if (string.IsNullOrEmpty(comment.author))
                                                {
                                                    comment.author = vim.UserInfo.CurrentUserEMail;
                                                }
                                                if (string.IsNullOrEmpty(comment.reporter))
                                                {
                                                    comment.reporter = vim.UserInfo.CurrentUserEMail;
                                                }
                                                // from copies the stored comment's fields onto the
                                                // new one.
                                                var textComment = new vim.Marker.TextComment(comment.text);
                                                textComment.from(comment);
                                                comments.Add(textComment);
                                            }
                                        }
                                        if (comments.Count > 0)
                                        {
                                            vim.Marker.api.AddComments(pair, comments, vim.SMarkerOperation.Src.ClashImport, true);
                                        }
                                    }

                                    bool navisStatusChanged = gotNavis != vim.SyncClashesOptions.StatusNEnum.NUM && gotNavis != navis_status_enum;
                                    // Navisworks is updated when its assignee differs from the
                                    // issue's, when its status moved, or when the issue has
                                    // comments it lacks. Its assignee is set to the issue's.
                                    if (!string.Equals(cur.m.clash.assigned, pair.Assigned) || navisStatusChanged || addN != null)
                                    {
                                        cur.m.clash.assigned = pair.Assigned;
                                        vim.SMarker update = new vim.SMarker()
                                        {
                                            clash = new vim.SMarker.Clash()
                                            {
                                                guid = cur.m.clash.guid,
                                                assigned = cur.m.clash.assigned,
                                                navisworks_status = (int)cur.m.clash.navisworks_status
                                            }
                                        };
                                        update.comments = addN;
                                        updateSmarkers.Add(update);
                                        if (navisStatusChanged)
                                        {
                                            // A status change that leaves Reviewed or Approved for
                                            // anything but the other of the two marks the test for
                                            // a second run, when test_repeat is set.
                                            if ((navis_status_enum == vim.SyncClashesOptions.StatusNEnum.Reviewed && gotNavis != vim.SyncClashesOptions.StatusNEnum.Approved)
                                                || (navis_status_enum == vim.SyncClashesOptions.StatusNEnum.Approved && gotNavis != vim.SyncClashesOptions.StatusNEnum.Reviewed))
                                            {
                                                if (!repeatTests.ContainsKey(cur.m.clash.test_guid))
                                                {
                                                    vim.ClashTest test = new vim.ClashTest() { guid = cur.m.clash.test_guid, name = cur.m.clash.Name };
                                                    repeatTests.Add(test.guid, test);
                                                }
                                            }
                                        }
                                    }

                                    // There are exactly three outcomes: geometry replaced, other
                                    // fields saved, or nothing saved.
                                    bool ignored = false;
                                    if (clashChanged)
                                    {
                                        // A new preview is attached only when the issue can take a
                                        // markup and the preview box is checked.
                                        bool updatePreview = pair.IsTryAddMarkupForUpdateClashes();
                                        if (updatePreview)
                                        {
                                            if (tclashes_update_preview.IsChecked != true)
                                            {
                                                updatePreview = false;
                                            }
                                        }
                                        // Geometry, selections, camera and section cuts are
                                        // replaced from the new data.
                                        pair.clash = cur.m.clash;
                                        pair.Selections = cur.m.Selections;
                                        pair.Set(null, cur.m.Camera, cur.m.Sectioncuts, null, false);
                                        if (updatePreview)
                                        {
                                            byte[] data_small, data_original;
                                            tclashes_prepareSnapshot(cur.m, out data_small, out data_original);
                                            if (cur.m.snapshot != null)
                                            {
                                                log.updateScreenshot = true;
                                                vim.Marker.api.ChangeSnapshot(pair, cur.m.snapshot.Data_original, cur.m.snapshot.Data_small, cur.m.snapshot.sub_markups_type, vim.SMarkerOperation.Src.ClashImport);
                                                addMarkup(pair, data_small, data_original);
                                            }
                                            else
                                            {
                                                vim.Marker.api.Change(pair, vim.SMarkerOperation.Src.ClashImport);
                                            }
                                        }
                                        else
                                        {
                                            vim.Marker.api.Change(pair, vim.SMarkerOperation.Src.ClashImport);
                                            // With no preview, the temporary images are discarded.
                                            tclashes_deleteSnapshotFiles(cur.m);
                                        }
                                    }
                                    else if (changed)
                                    {
                                        pair.clash = cur.m.clash;
                                        vim.Marker.api.Change(pair, vim.SMarkerOperation.Src.ClashImport);
                                        tclashes_deleteSnapshotFiles(cur.m);
                                    }
                                    else
                                    {
                                        ignored = true;
                                        tclashes_deleteSnapshotFiles(cur.m);
                                    }
                                    log.LogWrite(ignored ? "SyncIgnore" : "SyncFirst", pair);
                                }
                            }
                            // The source SMarker is released once the clash is applied.
                            cur.m.data = null;
                        }

                        // Open issues from the processed tests whose clash guid is no longer in
                        // the list are closed, if the close right allows it.
                        if (!syncClashesOptions.not_close_missing)
                        {
                            List<vim.Marker> loadedMarkers;
                            vim.Marker.api.GetAllLoaded(out loadedMarkers);
                            foreach (vim.Marker loaded in loadedMarkers)
                            {
                                // Only issues not already closed are affected, and only when their
                                // test was in scope and their clash guid was missing from the
                                // whole list, checked or not.
                                if (loaded.clash != null && loaded.Status != vim.Marker.StatusEnum.Closed
                                    && processTestsMap.ContainsKey(loaded.clash.test_guid) && !processClashesHashSet.Contains(loaded.clash.guid))
                                {
                                    LogSync log = new LogSync();
                                    log.rStatusPrev = statusR2REnum(loaded.Status);
                                    if (vim.Marker.api.IsEnable(loaded, vim.Marker.OP.CloseIssue))
                                    {
                                        loaded.Status = vim.Marker.StatusEnum.Closed;
                                        log.rStatusNew = statusR2REnum(loaded.Status);
                                        vim.Marker.api.Change(loaded, vim.SMarkerOperation.Src.ClashImport);
                                    }
                                    else
                                    {
                                        log.rStatusNew = log.rStatusPrev;
                                        log.noRightStatus = true;
                                    }
                                    log.LogCloseWrite("SyncClose", loaded);
                                }
                            }
                        }

                        if (updateSmarkers.Count > 0)
                        {
                            List<vim.ClashTest> updateTests = new List<vim.ClashTest>();
                            // The collected tests are passed along only when test_repeat is set.
                            if (syncClashesOptions.test_repeat && repeatTests.Count > 0)
                            {
                                foreach (var repeat in repeatTests)
                                {
                                    updateTests.Add(repeat.Value);
                                    vim.ClashTest test = repeat.Value;
                                    amazon.lib.Log.Write("SyncSecond Test: '" + test.name + "' guid: " + test.guid);
                                }
                            }

                            // Phase three: assignee, status and comment changes are pushed back to
                            // Navisworks. When tests were re-run, statuses reported back are
                            // mapped to the tracker again as Navisworks-side changes; otherwise
                            // the returned clash data is only stored.
                            App.ShareGUI.OpClashesUpdate(tclashes_appCad, updateSmarkers, updateTests, (bool _res, List<vim.ClashTest> updatedTests, List<vim.SMarker> updatedSmarkers) =>
                            {
                                if (App.THIS.clashesWindow != this)
                                {
                                    return;
                                }

                                if (_res && updatedSmarkers != null && updatedSmarkers.Count > 0)
                                {
                                    // Pairs are looked up again by clash guid, because the update
                                    // returns markers in stored form.
                                    Dictionary<string, vim.Marker> pairsMap = new Dictionary<string, vim.Marker>();
                                    List<vim.Marker> allLoaded;
                                    vim.Marker.api.GetAllLoaded(out allLoaded);
                                    // The data back-references are cleared here, because the
                                    // earlier pairing state is no longer needed.
                                    foreach (vim.Marker loaded in allLoaded)
                                    {
                                        loaded.data = null;
                                        if (loaded.clash != null && !string.IsNullOrEmpty(loaded.clash.guid) && !pairsMap.ContainsKey(loaded.clash.guid))
                                        {
                                            pairsMap.Add(loaded.clash.guid, loaded);
                                        }
                                    }

                                    // Only clashes whose returned status differs from the stored
                                    // one are mapped. The rest are just logged.
                                    if (updateTests.Count > 0)
                                    {
                                        foreach (vim.SMarker updated in updatedSmarkers)
                                        {
                                            vim.Marker pair;
                                            if (!pairsMap.TryGetValue(updated.clash.guid, out pair))
                                            {
                                                continue;
                                            }

                                            LogSync log = new LogSync();
                                            log.nAssPrev = log.nAssNew = updated.clash.assigned;
                                            log.rAssPrev = log.rAssNew = pair.Assigned;
                                            if ((int)pair.clash.navisworks_status != updated.clash.navisworks_status)
                                            {
                                                vim.SyncClashesOptions.StatusNEnum navis_status_enum = statusN2NEnum((vim.Marker.Clash.NavisworksClashStatus)updated.clash.navisworks_status);
                                                if (navis_status_enum != vim.SyncClashesOptions.StatusNEnum.NUM)
                                                {
                                                    vim.SyncClashesOptions.StatusNEnum gotNavis = navis_status_enum;
                                                    vim.SyncClashesOptions.StatusREnum evvirel_status_enum = statusR2REnum(pair.Status);
                                                    vim.SyncClashesOptions.StatusREnum gotEvvirel = evvirel_status_enum;
                                                    if (!vim.Marker.api.IsEnable(pair, vim.Marker.OP.change_status))
                                                    {
                                                        log.noRightStatus = true;
                                                    }
                                                    else
                                                    {
                                                        translateStatus(false, true, ref gotEvvirel, ref gotNavis);
                                                        if (gotEvvirel != vim.SyncClashesOptions.StatusREnum.Ignore && gotEvvirel != evvirel_status_enum
                                                            && statusREnum2R(gotEvvirel) == vim.Marker.StatusEnum.Closed && !vim.Marker.api.IsEnable(pair, vim.Marker.OP.CloseIssue))
                                                        {
                                                            gotEvvirel = evvirel_status_enum;
                                                            gotNavis = navis_status_enum;
                                                            log.noRightStatus = true;
                                                        }
                                                        else
                                                        {
                                                            if (gotEvvirel != vim.SyncClashesOptions.StatusREnum.Ignore && gotEvvirel != evvirel_status_enum)
                                                            {
                                                                pair.Status = statusREnum2R(gotEvvirel);
                                                            }
                                                            // The returned clash data is stored on the issue
                                                            // together with the status.
                                                            pair.clash = new vim.Marker.Clash(updated.clash);
                                                            vim.Marker.api.Change(pair, vim.SMarkerOperation.Src.ClashImport);
                                                        }
                                                    }
                                                    log.nStatusChanged = true;
                                                    log.nStatusPrev = statusN2NEnum(pair.clash.navisworks_status);
                                                    log.nStatusNew = gotNavis;
                                                    log.rStatusPrev = evvirel_status_enum;
                                                    log.rStatusNew = gotEvvirel;
                                                    log.LogWrite("SyncSecond1", pair);
                                                }
                                            }
                                            else
                                            {
                                                log.nStatusPrev = statusN2NEnum(pair.clash.navisworks_status);
                                                log.nStatusNew = statusN2NEnum((vim.Marker.Clash.NavisworksClashStatus)updated.clash.navisworks_status);
                                                log.rStatusPrev = log.rStatusNew = statusR2REnum(pair.Status);
                                                log.LogWrite("SyncSecond2", pair);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The issue is saved only when the returned clash data
                                        // differs, so unchanged pairs cause no write.
                                        foreach (vim.SMarker updated in updatedSmarkers)
                                        {
                                            vim.Marker pair;
                                            if (pairsMap.TryGetValue(updated.clash.guid, out pair))
                                            {
                                                vim.Marker.Clash clash = new vim.Marker.Clash(updated.clash);
                                                if (!vim.Marker.Clash.IsEquals(pair.clash, clash, true))
                                                {
                                                    pair.clash = clash;
                                                    vim.Marker.api.Change(pair, vim.SMarkerOperation.Src.ClashImport);
                                                }
                                                LogSync log = new LogSync();
                                                log.nAssPrev = clash.assigned;
                                                log.rAssPrev = pair.Assigned;
                                                log.nStatusPrev = statusN2NEnum(clash.navisworks_status);
                                                log.rStatusPrev = statusR2REnum(pair.Status);
                                                log.LogUpdateWrite("SyncUpdate", pair);
                                            }
                                        }
                                    }
                                }

                                // answer() runs only after the update call returns. The outer
                                // return keeps the final log and re-enable from running twice.
                                answer();
                                amazon.lib.Log.Write("");
                                tclashes_get_begin_end(false);
                            });
                            return;
                        }

                        // With nothing to push back to Navisworks, the caller is answered now.
                        answer();
                    }
                }

                // On failure or an empty response, the caller is not answered here, and the
                // controls come back.
                amazon.lib.Log.Write("");
                tclashes_get_begin_end(false);
            });
        }

        /// <summary>
        /// Conflict rules. If only the tracker changed, its status maps to Navisworks. If only
        /// Navisworks changed, its status maps to the tracker. If both changed, a Navisworks
        /// Reviewed or Approved wins. Failing that, a tracker status mapping to Reviewed or
        /// Approved wins. Otherwise Navisworks wins.
        /// </summary>
        void translateStatus(bool isEvvirelChanged, bool isNavisChanged, ref vim.SyncClashesOptions.StatusREnum evvirelStatus, ref vim.SyncClashesOptions.StatusNEnum navisStatus)
        {
            // When neither side changed, both statuses stay.
            if (!isEvvirelChanged && !isNavisChanged)
            {
                return;
            }

            if (isEvvirelChanged)
            {
                if (!isNavisChanged)
                {
                    // When only the issue changed, its status maps onto Navisworks.
                    navisStatus = syncClashesOptions.GetR2N(evvirelStatus, navisStatus);
                    return;
                }

                // both changed
                if (navisStatus == vim.SyncClashesOptions.StatusNEnum.Reviewed || navisStatus == vim.SyncClashesOptions.StatusNEnum.Approved)
                {
                    evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
                    return;
                }

                // Example: both sides changed, Navisworks is Active, and the issue status maps to
                // Reviewed. Navisworks then takes GetR2N of the issue status against Reviewed, and
                // the issue keeps its status. Had it mapped to Resolved instead, the issue would
                // take GetN2R against Active.
                vim.SyncClashesOptions.StatusNEnum fromEvvirel = syncClashesOptions.GetR2N(evvirelStatus, navisStatus);
                if (fromEvvirel == vim.SyncClashesOptions.StatusNEnum.Reviewed || fromEvvirel == vim.SyncClashesOptions.StatusNEnum.Approved)
                {
                    navisStatus = syncClashesOptions.GetR2N(evvirelStatus, fromEvvirel);
                    return;
                }

                evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
                return;
            }

            // When only Navisworks changed, its status maps onto the issue.
            evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
        }

        /// <summary>
        /// Builds the snapshot markup comment from the in-memory images. size is the original
        /// image's length, or 0 when there is none.
        /// </summary>
        vim.Marker.MarkupsComment newMarkup(vim.Marker m, byte[] data_small, byte[] data_original)
        {
            string filename = string.Empty;
            int sub_markups_type = 0;
            if (m.snapshot != null)
            {
                filename = m.snapshot.Filename;
                sub_markups_type = m.snapshot.sub_markups_type;
            }

            long size = 0;
            MemoryStream original = null;
            MemoryStream small = null;
            if (data_original != null)
            {
                size = data_original.Length;
                original = new MemoryStream(data_original);
            }
            if (data_small != null)
            {
                small = new MemoryStream(data_small);
            }

            // The mime type is taken by fixed index from vim.Marker.BaseAttachmentComment.Mime.
            string mime = vim.Marker.BaseAttachmentComment.Mime[1];
            return new vim.Marker.MarkupsComment(vim.UserInfo.CurrentUserEMail, new List<vim.Marker.Markup>(), mime, size, "snapshot", original, small, filename, sub_markups_type);
        }

        /// <summary>
        /// Creates a new issue with the snapshot markup in one call.
        /// </summary>
        void addMarker(vim.Marker m, byte[] data_small, byte[] data_original)
        {
            vim.Marker.MarkupsComment markup = newMarkup(m, data_small, data_original);
            vim.Marker.api.Add(m, markup, vim.SMarkerOperation.Src.ClashImport);
        }

        /// <summary>
        /// Attaches the snapshot markup to an existing issue as a comment.
        /// </summary>
        void addMarkup(vim.Marker m, byte[] data_small, byte[] data_original)
        {
            List<vim.Marker.Comment> comments = new List<vim.Marker.Comment>(1);
            comments.Add(newMarkup(m, data_small, data_original));
            vim.Marker.api.AddComments(m, comments, vim.SMarkerOperation.Src.ClashImport, true);
        }

        private void tclashes_AutoAssign_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Must run after construction and before use. It stores the caller's context and
        /// subscribes the close handler that answers false. It then sets the controls from the
        /// options with their handlers muted and starts the first refresh.
        /// </summary>
        public void Init(DorviLin.AppCadMirrorClient appCad, ralveto.Project project, vim.SyncClashesOptions syncClashesOptions, vim.SyncClashesOptions prevSyncClashesOptions, Action<bool> answer)
        {
            tclashes_answer = answer;
            tclashes_appCad = appCad;
            this.project = project;
            this.syncClashesOptions = syncClashesOptions;
            this.prevSyncClashesOptions = prevSyncClashesOptions;
            OnWindowClosed += tclashes_WindowClosed;
            // The reset runs before the controls are set, so the first refresh starts from an
            // empty list and All opens expanded.
            tclashes_reset();

            tclashes_matching_ignore = true;
            tclashes_matching.SelectedIndex = 0;
            tclashes_matching_tests.SelectedIndex = 0;
            if (syncClashesOptions != null)
            {
                // Index 0 is advanced group search and 1 is GUID only. For tests, 1 is GUID or
                // name.
                tclashes_matching.SelectedIndex = syncClashesOptions.AndvacedSearchClashGroups ? 0 : 1;
                tclashes_matching_tests.SelectedIndex = syncClashesOptions.MatchTestsByGUIDorName ? 1 : 0;
            }
            // Test matching only matters with advanced search.
            tclashes_matching_tests.IsEnabled = tclashes_matching.SelectedIndex == 0;
            tclashes_matching_ignore = false;

            tclashes_update_preview_ignore = true;
            tclashes_update_preview.IsChecked = true;
            if (syncClashesOptions != null)
            {
                tclashes_update_preview.IsChecked = syncClashesOptions.UpdateClashPreview;
            }
            tclashes_update_preview_ignore = false;

            tclashes_box_height_as_level_ignore = true;
            tclashes_box_height_as_level.IsChecked = true;
            if (syncClashesOptions != null)
            {
                tclashes_box_height_as_level.IsChecked = syncClashesOptions.ClashBoxHeightAsLevel;
            }
            tclashes_box_height_as_level_ignore = false;

            // Unlike the other controls, the slider is unmuted before its value is set. The
            // assignment below therefore runs Tclashes_box_slider_ValueChanged, which fills the
            // size label and stores the scale in the options whenever the value changes.
            Tclashes_box_slider_ignore = false;
            bool scaleSet = false;
            if (syncClashesOptions != null)
            {
                // The value is clamped to the slider's 100–400 range before assignment.
                // Out-of-range values are never written back.
                int scale = syncClashesOptions.ClashBoxScale;
                if (scale < 100)
                {
                    scale = 100;
                }
                if (scale > 400)
                {
                    scale = 400;
                }
                tclashes_box_slider.Value = scale;
                scaleSet = true;
            }
            if (!scaleSet)
            {
                // Without options, the slider defaults to its maximum.
                tclashes_box_slider.Value = 400;
            }

            tclashes_Refresh_Click(null, null);
            sing0.updateProperties();
        }

        /// <summary>
        /// Closes only when Init has attached the closed callback. OnClosed then answers the caller
        /// with false.
        /// </summary>
        private void tclashes_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Answers the caller with false, unless export has already answered.
        /// </summary>
        void tclashes_WindowClosed()
        {
            if (tclashes_answer != null)
            {
                OnWindowClosed -= tclashes_WindowClosed;
                Action<bool> onAnswer = tclashes_answer;
                tclashes_answer = null;
                onAnswer(false);
            }
        }

        /// <summary>
        /// Changing the matching mode clears the list first, so the refresh pairs everything anew
        /// with no state carried over.
        /// </summary>
        private void tclashes_matching_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tclashes_matching_ignore)
            {
                return;
            }
            if (syncClashesOptions != null)
            {
                syncClashesOptions.AndvacedSearchClashGroups = tclashes_matching.SelectedIndex == 0;
            }
            tclashes_matching_tests.IsEnabled = tclashes_matching.SelectedIndex == 0;
            uiclashes.Clear();
            tclashes_Refresh_Click(null, null);
        }

        private void tclashes_matching_tests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tclashes_matching_ignore)
            {
                return;
            }
            if (syncClashesOptions != null)
            {
                syncClashesOptions.MatchTestsByGUIDorName = tclashes_matching_tests.SelectedIndex == 1;
            }
            uiclashes.Clear();
            tclashes_Refresh_Click(null, null);
        }

        /// <summary>
        /// Keeps the preview choice in the options.
        /// </summary>
        private void tclashes_update_preview_Checked(object sender, RoutedEventArgs e)
        {
            if (tclashes_update_preview_ignore)
            {
                return;
            }
            if (syncClashesOptions != null)
            {
                syncClashesOptions.UpdateClashPreview = true;
            }
        }

        private void tclashes_update_preview_Unchecked(object sender, RoutedEventArgs e)
        {
            if (tclashes_update_preview_ignore)
            {
                return;
            }
            if (syncClashesOptions != null)
            {
                syncClashesOptions.UpdateClashPreview = false;
            }
        }

        /// <summary>
        /// Keeps the box-height choice in the options.
        /// </summary>
        private void tclashes_box_height_as_level_Checked(object sender, RoutedEventArgs e)
        {
            if (tclashes_box_height_as_level_ignore)
            {
                return;
            }
            if (syncClashesOptions != null)
            {
                syncClashesOptions.ClashBoxHeightAsLevel = true;
            }
        }

        private void tclashes_box_height_as_level_Unchecked(object sender, RoutedEventArgs e)
        {
            if (tclashes_box_height_as_level_ignore)
            {
                return;
            }
            if (syncClashesOptions != null)
            {
                syncClashesOptions.ClashBoxHeightAsLevel = false;
            }
        }

        /// <summary>
        /// Shows the scale next to the slider and keeps it in the options.
        /// </summary>
        private void Tclashes_box_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Tclashes_box_slider_ignore)
            {
                return;
            }
            int scale = (int)e.NewValue;
            tclashs_box_size.Content = string.Format("{0}", scale);
            if (syncClashesOptions != null)
            {
                syncClashesOptions.ClashBoxScale = scale;
            }
        }

        /// <summary>
        /// Status filter over the int values of NavisworksClashStatus. An empty list lets every row
        /// pass.
        /// </summary>
        public class UIClashStatusFilter
        {
            public bool IsFiltered(UIClash uic)
            {
                if (statuses.Count == 0)
                {
                    return true;
                }

                vim.Marker.Clash.NavisworksClashStatus check = uic.Status;
                foreach (int st in statuses)
                {
                    if (st == (int)check)
                    {
                        return true;
                    }
                }
                return false;
            }
            public List<int> statuses = new List<int>();
        }

        /// <summary>
        /// One row's proposal for a column. It is a class, so GetMaxIndexes can update entries in
        /// place.
        /// </summary>
        class ValueWithIndex
        {
            public float value;
            public int aIndex;
            public int bIndex;
            public ValueWithIndex(float value, int aIndex, int bIndex)
            {
                this.value = value;
                this.aIndex = aIndex;
                this.bIndex = bIndex;
            }
        }

        /// <summary>
        /// Row model for the All, Test and Clash rows. The IsChecked, IsExpanded and
        /// IsAssignedChecked setters call back into the window, which recomputes the roll-ups and
        /// visibility.
        /// </summary>
        public class UIClash : INotifyPropertyChanged
        {
            /// <summary>
            /// The clash's marker. It is null on All and Test rows.
            /// </summary>
            public vim.Marker m;
            /// <summary>
            /// Resolved through App.THIS on every access, so rows call into the current window and
            /// stop calling back once it has closed.
            /// </summary>
            public ClashesWindow wnd
            {
                get { return App.THIS.clashesWindow; }
            }

            public enum ItemTypeEnum
            {
                All, Test, Clash
            }
            public ItemTypeEnum ItemType { get; set; }
            /// <summary>
            /// Plain property without notification. The view reacts through IsVisible.
            /// </summary>
            public bool IsFiltered { get; set; }
            /// <summary>
            /// Raised by the Assigned setter and recomputed during merge. markersChanged reads it.
            /// </summary>
            public bool IsRequiredSync { get; set; }
            bool? isChecked = false;
            public bool? IsChecked
            {
                get
                {
                    // A paired clash always reads as checked: once linked, it is synced every
                    // time. IsCheckedEnabled stays false for it unless set.
                    if (loadedGUID != Guid.Empty)
                    {
                        return (bool?)true;
                    }
                    else
                    {
                        return isChecked;
                    }
                }
                set
                {
                    // The backing field is compared, not the getter, so a paired clash still
                    // records and reports a change.
                    if (isChecked != value)
                    {
                        isChecked = value;
                        NotifyPropertyChanged("IsChecked");
                        if (wnd != null)
                        {
                            wnd.tclashes_OnCheckChanged(this);
                        }
                    }
                }
            }
            bool isCheckedEnabled = false;
            public bool IsCheckedEnabled
            {
                get
                {
                    // An unpaired clash is always enabled. Other rows use the stored flag.
                    if (ItemType == ItemTypeEnum.Clash)
                    {
                        if (loadedGUID == Guid.Empty)
                        {
                            return true;
                        }
                    }
                    return isCheckedEnabled;
                }
                set
                {
                    if (isCheckedEnabled != value)
                    {
                        isCheckedEnabled = value;
                        NotifyPropertyChanged("IsCheckedEnabled");
                    }
                }
            }
            bool? isExpanded = false;
            public bool? IsExpanded
            {
                get
                {
                    return isExpanded;
                }
                set
                {
                    if (isExpanded != value)
                    {
                        isExpanded = value;
                        NotifyPropertyChanged("IsExpanded");
                        if (wnd != null)
                        {
                            wnd.tclashes_OnExpandChanged(this);
                        }
                    }
                }
            }
            bool isVisible = false;
            public bool IsVisible
            {
                get
                {
                    return isVisible;
                }
                set
                {
                    if (isVisible != value)
                    {
                        isVisible = value;
                        NotifyPropertyChanged("IsVisible");
                    }
                }
            }

            public string Name { get; set; }
            public string guid { get; set; }
            /// <summary>
            /// GUID of the paired issue. Empty means unpaired.
            /// </summary>
            public Guid loadedGUID = Guid.Empty;

            /// <summary>
            /// Clash counts: the total and the number passing the filter, kept on Test and All
            /// rows.
            /// </summary>
            public int clashesAll = 0;
            public int clashesFiltered = 0;
            public string Clashes {
            get {
                // When the two counts differ, shows filtered of total through the ClashOfClashes
                // resource. Otherwise it shows only the total.
                if (clashesAll != clashesFiltered)
                {
                    return string.Format(LocResources.Resources.ClashOfClashes, clashesFiltered, clashesAll);
                }
                else
                {
                    return string.Format("{0}", clashesAll);
                }}
            }

            bool? isAssignedChecked = false;
            public bool? IsAssignedChecked
            {
                get
                {
                    return isAssignedChecked;
                }
                set
                {
                    if (isAssignedChecked != value)
                    {
                        isAssignedChecked = value;
                        NotifyPropertyChanged("IsAssignedChecked");
                        if (wnd != null)
                        {
                            wnd.tclashes_OnAssignedCheckChanged(this);
                        }
                    }
                }
            }

            /// <summary>
            /// Setting this field directly, as tclashes_make does, skips the sync flag and the
            /// notifications.
            /// </summary>
            public string assigned = null;

            public string Assigned
            {
                get
                {
                    return assigned;
                }
                set
                {
                    // Any real change marks the row for sync, including programmatic ones made
                    // during merge. Callers that must not flag a row have to recompute
                    // IsRequiredSync afterwards.
                    if (string.Equals(this.Assigned, value))
                    {
                        return;
                    }
                    this.assigned = value;
                    this.IsRequiredSync = true;
                    NotifyPropertyChanged("Assigned");
                    NotifyPropertyChanged("AssignedFullName");
                }
            }

            bool assigned_multiple = false;
            public bool AssignedMultiple
            {
                get
                {
                    return assigned_multiple;
                }
                set
                {
                    if (assigned_multiple != value)
                    {
                        assigned_multiple = value;
                        NotifyPropertyChanged("AssignedMultiple");
                        NotifyPropertyChanged("AssignedFullName");
                    }
                }
            }

            /// <summary>
            /// Multiple takes precedence over any assignee. No assignee shows a single space, and a
            /// row without a window shows nothing.
            /// </summary>
            public string AssignedFullName
            {
                get
                {
                    if (AssignedMultiple)
                    {
                        return LocResources.Resources.Multiple;
                    }
                    if (string.IsNullOrEmpty(Assigned))
                    {
                        return " ";
                    }
                    if (wnd == null)
                    {
                        return "";
                    }
                    
                    return wnd.markersTeamFullName(Assigned);
                }
            }

            /// <summary>
            /// Starts as mult, which Test and All rows keep until a roll-up sets them.
            /// </summary>
            vim.Marker.Clash.NavisworksClashStatus status = vim.Marker.Clash.NavisworksClashStatus.mult;
            public vim.Marker.Clash.NavisworksClashStatus Status
            {
                get
                {
                    return status;
                }
                set
                {
                    if (status != value)
                    {
                        status = value;
                        NotifyPropertyChanged("Status");
                        NotifyPropertyChanged("StatusName");
                    }
                }
            }

            /// <summary>
            /// Localised name. Any status outside the five shows as Multiple.
            /// </summary>
            public static string StatusStr(vim.Marker.Clash.NavisworksClashStatus st)
            {
                switch (st)
                {
                    case vim.Marker.Clash.NavisworksClashStatus.New:
                        return LocResources.Resources.New;

                    case vim.Marker.Clash.NavisworksClashStatus.Active:
                        return LocResources.Resources.Active;

                    case vim.Marker.Clash.NavisworksClashStatus.Approved:
                        return LocResources.Resources.Approved;

                    case vim.Marker.Clash.NavisworksClashStatus.Resolved:
                        return LocResources.Resources.Resolved;

                    case vim.Marker.Clash.NavisworksClashStatus.Reviewed:
                        return LocResources.Resources.Reviewed;
                }
                return LocResources.Resources.Multiple;
            }

            public string StatusName {
                get { return StatusStr(status); }
            }

            #region INotifyPropertyChanged
            // https://msdn.microsoft.com/en-us/library/system.componentmodel.inotifypropertychanged.aspx
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name when none is given.
            /// </summary>
            public void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion
        }

        /// <summary>
        /// Collects one sync decision for the log. Fields starting with r describe the issue side
        /// and those starting with n the Navisworks side, as the Log methods print them.
        /// </summary>
        private struct LogSync
        {
            public bool rStatusChanged;
            public vim.SyncClashesOptions.StatusREnum rStatusPrev;
            public vim.SyncClashesOptions.StatusREnum rStatusNew;
            public bool nStatusChanged;
            public vim.SyncClashesOptions.StatusNEnum nStatusPrev;
            public vim.SyncClashesOptions.StatusNEnum nStatusNew;
            public bool noRightStatus;

            public bool rAssChanged;
            public string rAssPrev;
            public string rAssNew;
            public bool nAssChanged;
            public string nAssPrev;
            public string nAssNew;
            public bool noRightAss;

            public bool updateScreenshot;

            public string oldName;
            public string newName;

            /// <summary>
            /// Upper-case issue status names for the log.
            /// </summary>
            string Upper(vim.SyncClashesOptions.StatusREnum st)
            {
                switch (st)
                {
                    case vim.SyncClashesOptions.StatusREnum.Closed: return "CLOSED";
                    case vim.SyncClashesOptions.StatusREnum.Ignore: return "IGNORE";
                    case vim.SyncClashesOptions.StatusREnum.InProgress: return "IN PROGRESS";
                    case vim.SyncClashesOptions.StatusREnum.NUM: return "NUM";
                    case vim.SyncClashesOptions.StatusREnum.Open: return "OPEN";
                    case vim.SyncClashesOptions.StatusREnum.Solved: return "SOLVED";
                }
                return "UNKNOWN";
            }
            /// <summary>
            /// Issues without a server id show as local.
            /// </summary>
            string id(vim.Marker m)
            {
                if (m.Id == 0)
                {
                    return  "ID-LOCAL";
                }
                return  "ID-" + m.Id.ToString();
            }

            string nChanged()
            {
                if (nStatusChanged)
                {
                    if (nAssChanged)
                    {
                        return "status, assignee changed";
                    }
                    return "status changed";
                }
                else if (nAssChanged)
                {
                    return "assignee changed";
                }
                return "not changed";
            }
            string rChanged()
            {
                if (rStatusChanged)
                {
                    if (rAssChanged)
                    {
                        return "status, assignee changed";
                    }
                    return "status changed";
                }
                else if (rAssChanged)
                {
                    return "assignee changed";
                }
                return "not changed";
            }
            /// <summary>
            /// Says which sides' statuses moved. When neither did, it tells a rights refusal apart
            /// from an outcome that already satisfied the mapping.
            /// </summary>
            string statusDecision()
            {
                if (rStatusPrev != rStatusNew)
                {
                    if (nStatusPrev != nStatusNew)
                    {
                        return string.Format("Evvirel -> {0}, Navisvorks -> {1}", Upper(rStatusNew), nStatusNew);
                    }
                    else
                    {
                        return "Evvirel -> " + Upper(rStatusNew);
                    }
                }
                else if (nStatusPrev != nStatusNew)
                {               
                    return string.Format("Navisvorks -> {0}", nStatusNew);
                }
                if (noRightStatus)
                {
                    return "not changed (no rights)";
                }
                return "not changed (satisfy mapping)";
            }
            /// <summary>
            /// The same decision text, for assignees.
            /// </summary>
            string assDecision()
            {
                if (rAssPrev != rAssNew)
                {
                    if (nAssPrev != nAssNew)
                    {
                        return "Evvirel -> " + rAssNew + ", Navisvorks -> " + nAssNew;
                    }
                    else
                    {
                        return "Evvirel -> " + rAssNew;
                    }
                }
                else if (nAssPrev != nAssNew)
                {
                    return "Navisvorks -> " + nAssNew;
                }
                if (noRightAss)
                {
                    return "not changed (no rights)";
                }
                return "not changed";
            }
            string nameDecision()
            {
                if (string.Equals(oldName, newName))
                {
                    return "not changed";
                }
                return oldName + " -> " + newName;
            }
            /// <summary>
            /// Log line for a newly created issue.
            /// </summary>
            public void LogNewWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write(string.Format("{0} '{1}: {2}': {3} [{4}] <-> (new issue) '{5}' | ", step, m.clash.Test, m.clash.Name, nStatusPrev, nAssPrev, m.Title)
                + "status: Evvirel -> " + Upper(rStatusNew) + ",  assignee: Evvirel -> " + rAssNew + ", Navisworks -> " + nAssNew
                + ", screenshot: " + (updateScreenshot ? "new" : "none")
                    );
            }
            /// <summary>
            /// Log line for a paired clash: the Navisworks side, then the issue side, then the
            /// decisions.
            /// </summary>
            public void LogWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write(string.Format("{0} '{1}: {2}': {3} [{4}] ({5}) <-> ", step, m.clash.Test, m.clash.Name, nStatusPrev, nAssPrev, nChanged())
                + id(m) + " '" + m.Title + "': " + Upper(rStatusPrev) + " [" + rAssPrev + "] (" + rChanged() + ")"
                + " | "
                + "status: " + statusDecision() + ",  assignee: " + assDecision() + ", screenshot: " + (updateScreenshot ? "updated" : "not updated") + ", name: " + nameDecision()
                );
            }
            /// <summary>
            /// Log line for an issue closed because its clash is gone.
            /// </summary>
            public void LogCloseWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write(step + " (not found) <-> "
                + id(m) + " '" + m.clash.Test + ": " + m.Title + "': " + Upper(rStatusPrev) + " [" + rAssPrev + "] (" + rChanged() + ")"
                + " | "
                + "status: " + statusDecision() + ",  assignee: " + assDecision() + ", screenshot: " + (updateScreenshot ? "updated" : "not updated") + ", name: " + nameDecision()
                );
            }
            /// <summary>
            /// Short log line for clash data stored after the Navisworks update.
            /// </summary>
            public void LogUpdateWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write(string.Format("{0} '{1}: {2}': {3} [{4}] <-> ", step, m.clash.Test, m.clash.Name, nStatusPrev, nAssPrev)
                + id(m) + " '" + m.Title + "': " + Upper(rStatusPrev) + " [" + rAssPrev + "]" );
            }
        }
        /// <summary>
        /// A new test from the preview paired with a stored test found among the issues. new_test
        /// is filled in during test matching.
        /// </summary>
        class MatchTests
        {
            public vim.ClashTest new_test;
            public vim.ClashTest old_test;
        }
    }
}
