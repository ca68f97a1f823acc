/*
 * Drives the import-project-settings panel: a toggle creates or drops an Options object, which
 * makes the project picker load a project list; picking a source project starts a cancellable
 * rights request, and its response decides which option checkboxes are forbidden, warned or
 * toggleable. Property setters ignore unchanged values and mostly call FireRepaintRequest, which
 * only sets a dirty flag and raises OnWasChanged, so the UI is rewritten in one pass on the next
 * Tick. Initialize must run first, because it wires all button, picker and checkbox callbacks and
 * builds the hotkey list. VisualState, together with OptionsError, is what Repaint reads to decide
 * which holders are shown.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using amazon.lib.vim4;
using application;
using application.logic;
using aux;
using input2;
using licenses;
using loader;
using ui5;
using ui5.json;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using EventType = UnityEngine.EventType;

namespace settings.transfer.import
{
    [Serializable]
    public sealed class ImportSettingsController
    {
        /// <summary>
        /// States the panel moves through; Repaint derives every holder's visibility from the
        /// current value together with OptionsError.
        /// </summary>
        public enum VisualStateEnum
        {
            None = -1,
            ProjectListErrorHasOccured,
            LoadingProjectList,
            ProjectListHasLoaded,
            LoadingOptions,
            OptionsHaveLoaded,
            EditingOptions
        }

        /// <summary>
        /// Raised on every FireRepaintRequest call, that is on each change that needs a repaint,
        /// before the repaint itself happens in Tick.
        /// </summary>
        public event Action OnWasChanged;

        #region fields

        [Header("Common")] [SerializeField] private ButtonToggle5 doesImportProjectSettingsElement;

        [Header("Project list")] [SerializeField]
        private RectTransform projectsComboboxHolder;

        [SerializeField] private ImportSettingsProjectPicker projectsPicker;
        [SerializeField] private RectTransform projectsListIndicatorHolder;
        [SerializeField] private RectTransform messageHolder;
        [SerializeField] private Text messageElement;
        [SerializeField] private Button retryElement;
        [SerializeField] private Button cancelRetryElement;

        [Header("Loading options")] [SerializeField]
        private Button editOptionsElement;

        [SerializeField] private RectTransform optionsIndicatorHolder;
        [SerializeField] private Area5 warningIconElement;

        [Header("Edit options")]
        [SerializeField]
        private Canvas editOptionsHolder;

        [SerializeField] private Text titleElement;
        [SerializeField] private Button okElement;
        [SerializeField] private MultistateCheckbox5 usersPermissionsElement;
        [SerializeField] private Area5 usersPermissionsWarningElement;
        [SerializeField] private MultistateCheckbox5 sharedIssuePresetsElement;
        [SerializeField] private Area5 sharedIssuePresetsWarningElement;
        [SerializeField] private MultistateCheckbox5 issueTagsElement;
        [SerializeField] private Area5 issueTagsWarningElement;
        [SerializeField] private MultistateCheckbox5 stampTemplatesElement;
        [SerializeField] private Area5 stampTemplatesWarningElement;
        [SerializeField] private MultistateCheckbox5 clashSyncSettingsElement;
        [SerializeField] private Area5 clashSyncSettingsWarningElement;
        [SerializeField] private MultistateCheckbox5 dashboardsElement;
        [SerializeField] private Area5 dashboardsWarningElement;
        [SerializeField] private MultistateCheckbox5 reportsElement;
        [SerializeField] private Area5 reportsWarningElement;

        [Header("Warning message")] [SerializeField]
        private Canvas warningHolder;

        [SerializeField] private Text warningElement;
        [SerializeField] private Button closeWarningElement;

        /// <summary>
        /// Starts at None, which Repaint shows with no list indicator, no combobox, no edit button
        /// and the edit canvas disabled, as long as no OptionsError is set.
        /// </summary>
        private VisualStateEnum _visualState = VisualStateEnum.None;
        private Options _options;
        private amazon.lib.TransferSettings.Responce _optionsRights;
        private bool _doesImportProjectSettings;
        private ICancelableLoader<amazon.lib.TransferSettings.Responce> _optionsRightsRequest;
        private string _optionsError;
        private string _optionDescription;

        // Flow
        private bool doesNeedRepaint = false;

        /// <summary>
        /// Set in Initialize; while it is null, FireLoadOptionsRequest finds no license id and
        /// sends no rights request.
        /// </summary>
        private LicensesController licensesController;

        #endregion

        #region Properties

        public VisualStateEnum VisualState
        {
            get { return _visualState; }
            set
            {
                // Assigning the current state again does nothing, so handlers that reassign the
                // same state cause no repaint.
                if (_visualState == value)
                {
                    return;
                }

                _visualState = value;
                FireRepaintRequest();
            }
        }

        public Options Options
        {
            get { return _options; }
            // Replacing the options drops any rights, pending request and error tied to the old
            // source project. The old request is cancelled; the other fields are cleared directly
            // and no repaint is fired for them.
            private set
            {
                if (_options == value)
                {
                    return;
                }

                _options = value;
                
                OptionsRightsRequest = null;
                _optionsRights = null;
                _optionsError = string.Empty;
                
                // A new Options makes the picker reload the list for it without filtering out the
                // current project; null clears the picker and returns the view to None.
                if (_options != null)
                {
                    projectsPicker.SetFilterOutCurrentProject(false);
                    projectsPicker.SetOptions(_options);
                    projectsPicker.LoadProjectList();
                }
                else
                {
                    projectsPicker.Clear();
                    VisualState = VisualStateEnum.None;
                }
            }
        }

        public amazon.lib.TransferSettings.Responce OptionsRights
        {
            get { return _optionsRights; }
            private set
            {
                if (_optionsRights == value)
                {
                    return;
                }

                _optionsRights = value;

                FireRepaintRequest();
            }
        }

        public bool DoesImportProjectSettings
        {
            get { return _doesImportProjectSettings; }
            private set
            {
                if (_doesImportProjectSettings == value)
                {
                    return;
                }

                _doesImportProjectSettings = value;

                // Turning the toggle on always starts from a fresh Options(true); turning it off
                // sets Options to null, which through the Options setter cancels any rights
                // request and clears the picker.
                Options = _doesImportProjectSettings ? new Options(true) : null;

                FireRepaintRequest();
            }
        }

        public ICancelableLoader<amazon.lib.TransferSettings.Responce> OptionsRightsRequest
        {
            get { return _optionsRightsRequest; }
            private set
            {
                if (_optionsRightsRequest == value)
                {
                    return;
                }

                // The previous loader is cancelled before it is replaced, so at most one rights
                // request is held; a non-null loader is started at once with
                // HandleOptionsRightsRequestDone as its callback.
                if (_optionsRightsRequest != null)
                {
                    _optionsRightsRequest.Cancel();
                }

                _optionsRightsRequest = value;

                if (_optionsRightsRequest != null)
                {
                    _optionsRightsRequest.Load(HandleOptionsRightsRequestDone);
                }
            }
        }

        public string OptionsError
        {
            get { return _optionsError; }
            private set
            {
                if (_optionsError == value)
                {
                    return;
                }

                _optionsError = value;

                // A non-empty error forces LoadingOptions and an empty one forces
                // ProjectListHasLoaded; Retry and CancelRetry rely on the pair LoadingOptions plus
                // error to recognise a failed rights load. Example: an error set while in
                // OptionsHaveLoaded moves the state to LoadingOptions.
                VisualState = string.IsNullOrEmpty(_optionsError)
                    ? VisualStateEnum.ProjectListHasLoaded
                    : VisualStateEnum.LoadingOptions;

                FireRepaintRequest();
            }
        }

        public string OptionDescription
        {
            get { return _optionDescription; }
            private set
            {
                if (_optionDescription == value)
                {
                    return;
                }

                _optionDescription = value;

                FireRepaintRequest();
            }
        }

        #endregion

        #region Controller Methods

        /// <summary>
        /// Only marks the view dirty and notifies listeners; nothing on screen changes until Tick
        /// runs.
        /// </summary>
        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;

            if (OnWasChanged != null)
            {
                OnWasChanged();
            }
        }

        /// <summary>
        /// Meant to be called repeatedly; any number of changes since the last call collapse into a
        /// single Repaint.
        /// </summary>
        public void Tick()
        {
            if (doesNeedRepaint == false)
            {
                return;
            }

            Repaint();

            doesNeedRepaint = false;
        }

        /// <summary>
        /// Rewrites every element from the current state each time, so the result does not depend
        /// on what was shown before.
        /// </summary>
        private void Repaint()
        {
            // ImportProjectSettings
            doesImportProjectSettingsElement.SetState(DoesImportProjectSettings);

            // ProjectsCombobox
            projectsListIndicatorHolder.gameObject.SetActive(
                VisualState == VisualStateEnum.LoadingProjectList ||
                VisualState == VisualStateEnum.ProjectListErrorHasOccured);

            // Error message
            var isErrorNotEmpty = VisualState == VisualStateEnum.ProjectListErrorHasOccured || string.IsNullOrEmpty(OptionsError) == false;

            // isErrorNotEmpty covers both a project-list error and a rights error, but the message
            // text, its holder and the cancel button follow only OptionsError; the project-list
            // error text is shown by the picker through its loader view.
            messageElement.text = OptionsError;
            messageHolder.gameObject.SetActive(string.IsNullOrEmpty(OptionsError) == false);

            retryElement.gameObject.SetActive(isErrorNotEmpty);
            cancelRetryElement.gameObject.SetActive(string.IsNullOrEmpty(OptionsError) == false);

            // Example: ProjectListHasLoaded with empty OptionsError shows the combobox;
            // LoadingOptions with an OptionsError hides the combobox and the loading indicator and
            // shows the message, Retry and Cancel.
            var isOkDisplayed = isErrorNotEmpty == false &&
                                    (VisualState == VisualStateEnum.ProjectListHasLoaded ||
                                     VisualState == VisualStateEnum.LoadingOptions ||
                                     VisualState == VisualStateEnum.OptionsHaveLoaded);

            // ProjectsCombobox
            projectsComboboxHolder.gameObject.SetActive(isOkDisplayed);

            // EditOptons
            optionsIndicatorHolder.gameObject.SetActive(
                VisualState == VisualStateEnum.LoadingOptions && isErrorNotEmpty == false);

            // The edit button is visible only once rights have loaded, and is hidden again while
            // the edit canvas is open.
            editOptionsElement.gameObject.SetActive(VisualState == VisualStateEnum.OptionsHaveLoaded);

            // Warning icon
            var doesNeedShowWarning = OptionsRights != null &&
                                      (OptionsRights.GetRights(OptionType.ClashSyncSettings) !=
                                       amazon.lib.TransferSettings.Responce.Right.ALLOWED ||
                                       OptionsRights.GetRights(OptionType.Dashboards) !=
                                       amazon.lib.TransferSettings.Responce.Right.ALLOWED ||
                                       OptionsRights.GetRights(OptionType.Reports) !=
                                       amazon.lib.TransferSettings.Responce.Right.ALLOWED ||
                                       OptionsRights.GetRights(OptionType.SharedIssueFilters) !=
                                       amazon.lib.TransferSettings.Responce.Right.ALLOWED ||
                                       OptionsRights.GetRights(OptionType.StampTemplates) !=
                                       amazon.lib.TransferSettings.Responce.Right.ALLOWED ||
                                       OptionsRights.GetRights(OptionType.Tags) !=
                                       amazon.lib.TransferSettings.Responce.Right.ALLOWED ||
                                       OptionsRights.GetRights(OptionType.UsersAndPermissions) !=
                                       amazon.lib.TransferSettings.Responce.Right.ALLOWED);

            // The icon shows when rights are known and any of the seven option types is not
            // ALLOWED; for example Reports being LIMITED is enough on its own.
            warningIconElement.gameObject.SetActive(doesNeedShowWarning);

            // EditOptionsHolder
            editOptionsHolder.enabled = VisualState == VisualStateEnum.EditingOptions;

            // The title uses the source project stored on Options; without one the placeholder is
            // filled with an empty name.
            var text = UserText.GetLocalizedString("Select what to import from '{0}'");
            var sourceProjectName = Options != null && Options.sourceProject != null
                ? Options.sourceProject.nameStr
                : string.Empty;

            titleElement.text = string.Format(text, sourceProjectName);

            // Checkboxes with warnings
            Repaint(usersPermissionsElement, usersPermissionsWarningElement, OptionType.UsersAndPermissions);
            Repaint(sharedIssuePresetsElement, sharedIssuePresetsWarningElement, OptionType.SharedIssueFilters);
            Repaint(issueTagsElement, issueTagsWarningElement, OptionType.Tags);
            Repaint(stampTemplatesElement, stampTemplatesWarningElement, OptionType.StampTemplates);
            Repaint(clashSyncSettingsElement, clashSyncSettingsWarningElement, OptionType.ClashSyncSettings);
            Repaint(dashboardsElement, dashboardsWarningElement, OptionType.Dashboards);
            Repaint(reportsElement, reportsWarningElement, OptionType.Reports);

            // Warning message
            RepaintWarningBox();
        }

        /// <summary>
        /// Checkbox states: 2 forbidden, 1 checked, 0 unchecked. Before OptionsRights are loaded
        /// only the warning marker is hidden, and Repaint calls this on every pass.
        /// </summary>
        private void Repaint(MultistateCheckbox5 checkboxElement, MonoBehaviour warningElement, OptionType type)
        {
            if (OptionsRights == null)
            {
                warningElement.gameObject.SetActive(false);
                return;
            }

            var rights = OptionsRights.GetRights(type);
            // Worked cases: FORBIDDEN gives 2 whatever Options holds; any other right gives 0 when
            // Options is null or the type is unchecked, else 1.
            checkboxElement.State = rights == amazon.lib.TransferSettings.Responce.Right.FORBIDDEN
                ? 2
                : (Options == null || Options.IsChecked(type) == false
                    ? 0
                    : 1);

            // The marker appears only for ALLOWED_BUT_NOT_ENOUGTH_RIGHTS and LIMITED; FORBIDDEN is
            // shown through checkbox state 2 instead.
            warningElement.gameObject.SetActive(
                rights == amazon.lib.TransferSettings.Responce.Right.ALLOWED_BUT_NOT_ENOUGTH_RIGHTS ||
                rights == amazon.lib.TransferSettings.Responce.Right.LIMITED);
        }

        private void RepaintWarningBox()
        {
            // An empty OptionDescription disables the warning canvas, so clearing the description
            // is how the box is closed.
            warningHolder.enabled = string.IsNullOrEmpty(OptionDescription) == false;
            warningElement.text = OptionDescription;
        }

        /// <summary>
        /// Each call adds another set of listeners to the buttons, picker and checkboxes, so it is
        /// meant to run once before the panel is used.
        /// </summary>
        public void Initialize(LicensesController licensesController)
        {
            this.licensesController = licensesController;

            doesImportProjectSettingsElement.clickCallback += () => { DoesImportProjectSettings = DoesImportProjectSettings == false; };

            // Picker events drive the project-list part of the state machine; selecting a project
            // drops the old rights before new ones are requested.
            projectsPicker.OnLoaded += () => { VisualState = VisualStateEnum.ProjectListHasLoaded; };
            projectsPicker.OnLoadStarted += () => { VisualState = VisualStateEnum.LoadingProjectList; };
            projectsPicker.OnLoadError += () => { VisualState = VisualStateEnum.ProjectListErrorHasOccured; };
            projectsPicker.OnProjectsSelected += () =>
            {
                OptionsRights = null;
                FireLoadOptionsRequest();
            };

            retryElement.onClick.AddListener(Retry);
            cancelRetryElement.onClick.AddListener(CancelRetry);
            editOptionsElement.onClick.AddListener(() => { VisualState = VisualStateEnum.EditingOptions; });
            // Clicking the warning icon opens the same editing view as the edit button; OK returns
            // to OptionsHaveLoaded.
            warningIconElement.onPointerClickWasOccurred += _ => { VisualState = VisualStateEnum.EditingOptions; };
            okElement.onClick.AddListener(() => { VisualState = VisualStateEnum.OptionsHaveLoaded; });
            Subscribe(usersPermissionsElement.Area, usersPermissionsWarningElement, OptionType.UsersAndPermissions);
            Subscribe(sharedIssuePresetsElement.Area, sharedIssuePresetsWarningElement, OptionType.SharedIssueFilters);
            Subscribe(issueTagsElement.Area, issueTagsWarningElement, OptionType.Tags);
            Subscribe(stampTemplatesElement.Area, stampTemplatesWarningElement, OptionType.StampTemplates);
            Subscribe(clashSyncSettingsElement.Area, clashSyncSettingsWarningElement, OptionType.ClashSyncSettings);
            Subscribe(dashboardsElement.Area, dashboardsWarningElement, OptionType.Dashboards);
            Subscribe(reportsElement.Area, reportsWarningElement, OptionType.Reports);

            closeWarningElement.onClick.AddListener(() => { OptionDescription = string.Empty; });

            InitializeHotkeys();
        }

        /// <summary>
        /// Checkbox clicks go through ProccessOptionClick; warning-marker clicks set a
        /// type-specific note, and only Reports and Dashboards have one.
        /// </summary>
        private void Subscribe(Area5 checkboxArea, Area5 warningArea, OptionType type)
        {
            checkboxArea.onPointerClickWasOccurred += _ => { ProccessOptionClick(type); };
            
            Func<OptionType, string> type2warning = _type =>
            {
                switch (_type)
                {
                    case OptionType.Reports:
                        return UserText.SettingsImportReportsLimitedNeedAllRights;
                    case OptionType.Dashboards:
                        return UserText.SettingsImportDashboardsLimitedNeedAllRights;
                    default:
                        // Other types yield an empty text, which leaves the warning box closed.
                        return String.Empty;
                }
            };
            warningArea.onPointerClickWasOccurred += _ =>
            {
                OptionDescription = type2warning(type);
            };
        }

        public void ViewDidAppear()
        {
            // Only the view state is reset here; the model fields keep their values.
            VisualState = VisualStateEnum.None;
        }

        /// <summary>
        /// Writes the backing fields directly, so no setter runs: nothing is cancelled, no repaint
        /// is requested, and _options is left unchanged.
        /// </summary>
        public void ResetModel()
        {
            _doesImportProjectSettings = false;
            _optionsRights = null;
            _optionsRightsRequest = null;
            _optionsError = string.Empty;
            _optionDescription = string.Empty;
        }

        public void ResetView()
        {
            VisualState = VisualStateEnum.None;
        }

        /// <summary>
        /// Clearing the error first moves the state back to ProjectListHasLoaded if an error was
        /// present, and clearing the request cancels a running one. A request is made only when
        /// Options exists and the current license has a non-empty uuid; otherwise the method
        /// returns without a request and without entering LoadingOptions.
        /// </summary>
        private void FireLoadOptionsRequest()
        {
            OptionsError = string.Empty;
            OptionsRightsRequest = null;

            if (Options == null)
            {
                return;
            }

            var licenseUuid = licensesController != null ? licensesController.Model.CurrentLicense.uuid : string.Empty;

            if (string.IsNullOrEmpty(licenseUuid))
            {
                return;
            }

            // Asks for rights on the chosen source project under the current license, wrapped so
            // it can be held as OptionsRightsRequest and cancelled.
            OptionsRightsRequest = new CancelableLoaderWrapper<amazon.lib.TransferSettings.Responce>(
                new ImportSettingsForNewProjectRightsLoader(Options.sourceProject.Reference, licenseUuid));

            VisualState = VisualStateEnum.LoadingOptions;
        }

        /// <summary>
        /// A null response counts as failure: the error text is set, which puts the state into
        /// LoadingOptions with an error, and the rights are not replaced. On success the error is
        /// cleared before the rights are stored and the state becomes OptionsHaveLoaded.
        /// </summary>
        private void HandleOptionsRightsRequestDone(amazon.lib.TransferSettings.Responce responce)
        {
            OptionsRightsRequest = null;

            var doesNeedHandleFail = responce == null;

            OptionsError = doesNeedHandleFail ? UserText.SettingsTransferFailedToLoadRights : string.Empty;

            if (doesNeedHandleFail == false)
            {
                OptionsRights = responce;
                VisualState = VisualStateEnum.OptionsHaveLoaded;
            }
        }

        /// <summary>
        /// Repeats whatever failed: the project list in ProjectListErrorHasOccured, or the rights
        /// request in LoadingOptions with an error; in other states the click does nothing.
        /// </summary>
        private void Retry()
        {
            if (VisualState == VisualStateEnum.ProjectListErrorHasOccured)
            {
                projectsPicker.LoadProjectList();
            }
            else if (VisualState == VisualStateEnum.LoadingOptions && string.IsNullOrEmpty(OptionsError) == false)
            {
                FireLoadOptionsRequest();
            };
        }

        /// <summary>
        /// Dismisses a rights error only; clearing OptionsError returns the state to
        /// ProjectListHasLoaded, so another project can be picked.
        /// </summary>
        private void CancelRetry()
        {
            if (VisualState == VisualStateEnum.LoadingOptions && string.IsNullOrEmpty(OptionsError) == false)
            {
                OptionsError = string.Empty;
            }
        }

        /// <summary>
        /// With Options null the click is ignored. A FORBIDDEN type is not toggled; its explanation
        /// goes to OptionDescription, which opens the warning box. Any other right flips the option
        /// and requests a repaint.
        /// </summary>
        private void ProccessOptionClick(OptionType type)
        {
            if (Options == null)
            {
                return;
            }
            
            // only allowed checkboxes can be clicked.
            if (OptionsRights.GetRights(type) == amazon.lib.TransferSettings.Responce.Right.FORBIDDEN)
            {
                Func<OptionType, string> description = _type =>
                {
                    switch (_type)
                    {
                        case OptionType.Tags:
                            return UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProject;
                        case OptionType.SharedIssueFilters:
                            return UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject;
                        case OptionType.StampTemplates:
                            return UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject;
                        case OptionType.UsersAndPermissions:
                            return UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject;
                        case OptionType.Dashboards:
                            return UserText.SettingsTransferImpossibleNeedAdminRightsOnProject;
                        default:
                            // Reports has no text here, so a forbidden Reports click sets an empty
                            // description and the warning box stays closed.
                            return String.Empty;
                    }
                };
                
                
                OptionDescription = description(type);
            }
            else
            {
                // SetOption changes Options without passing through any setter here, so the
                // repaint has to be requested explicitly.
                Options.SetOption(type, !Options.IsChecked(type));
                FireRepaintRequest();
            }
        }

        #endregion

        #region Hotkeys

        /// <summary>
        /// Filled by InitializeHotkeys during Initialize; null until then.
        /// </summary>
        public List<TriggerData> Hotkeys { get; private set; }

        /// <summary>
        /// Escape is bound to both the warning close button and OK, while Return is bound only to
        /// OK.
        /// </summary>
        private void InitializeHotkeys()
        {
            var keys = new List<TriggerData>();
            keys.Add(TriggerData.Generate(closeWarningElement, new HotKeyConfig(KeyCode.Escape)));
            keys.Add(TriggerData.Generate(okElement, new HotKeyConfig(KeyCode.Return), new HotKeyConfig(KeyCode.Escape)));

            Hotkeys = keys;
        }

        #endregion
    }
}
