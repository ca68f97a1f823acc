/*
 * Unity component that lets the user choose which option types to transfer from a source project
 * to target projects, and shows per-option availability from the targets' rights. Start builds the
 * validator, maps seven pickers by OptionType and hooks their callbacks plus the optional radio
 * blocks and select-all toggle, so it must run before SetOptions or Refresh. SetOptions installs
 * an Options object. LoadRights fetches rights for every target asynchronously and applies each
 * response to its target. Each change ends in Refresh, which reruns the validator and recomputes
 * every control from its results. LoadRights and Clear write to the context, so Init must come
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using input2;
using loader;
using ui5;
using UnityEngine;
using UnityEngine.Events;

namespace settings.transfer
{
    public class OptionsPicker : MonoBehaviour, IToggleConsumer, IConsumer
    {
        [Header("Core")] [SerializeField] public CanvasGroup canvasGroup;
        [SerializeField] LoaderView loaderView;
        [SerializeField] OptionPicker issueTagsPicker;
        [SerializeField] OptionPicker clashSyncPicker;
        [SerializeField] OptionPicker reportsPicker;
        [SerializeField] OptionPicker presetsPicker;
        [SerializeField] OptionPicker stampsPicker;
        [SerializeField] OptionPicker dashboardsPicker;
        [SerializeField] OptionPicker usersPicker;

        [Header("Optional")] [SerializeField] TextButtonToggle5 selectAllToggleBtn;
        [SerializeField] RadioBlock generalConflictResolutionPicker;
        [SerializeField] RadioBlock roleConflictResolutionPicker;
        [SerializeField] RadioBlock nonExistingUserResolutionPicker;

        public event Action OnSelectionStateChanged;
        public event Action OnUserCanceledLoadingRights;

        /// <summary>
        /// The toggle consumer counts as active exactly when the loader view does.
        /// </summary>
        bool IToggleConsumer.IsActive => loaderView.IsActive;

        /// <summary>
        /// Built in Start; its keys are the option types that Refresh repaints.
        /// </summary>
        Dictionary<OptionType, OptionPicker> pickersByType;

        OptionRightsValidator rightsValidator;

        TransferOperation transferOp;

        TransferSettingsScreenContext context;

        Options options;

        /// <summary>
        /// Non-null only while a rights request is outstanding, which IsReadyForTransfer treats as
        /// not ready.
        /// </summary>
        ICancelableLoader<List<TransferSettings.Responce>> rightsLoader;

        void Start()
        {
            rightsValidator = new OptionRightsValidator();
            pickersByType = new Dictionary<OptionType, OptionPicker>();
            pickersByType[OptionType.Tags] = issueTagsPicker;
            pickersByType[OptionType.ClashSyncSettings] = clashSyncPicker;
            pickersByType[OptionType.Reports] = reportsPicker;
            pickersByType[OptionType.SharedIssueFilters] = presetsPicker;
            pickersByType[OptionType.StampTemplates] = stampsPicker;
            pickersByType[OptionType.Dashboards] = dashboardsPicker;
            pickersByType[OptionType.UsersAndPermissions] = usersPicker;

            // Each radio block is optional; a null radioGroup skips the hookup here, and the
            // matching refresh method checks the same field.
            if (generalConflictResolutionPicker.radioGroup != null)
            {
                generalConflictResolutionPicker.radioGroup.OnSelectedItemWasChanged +=
                    HandleGeneralConflictResolutionChanged;
            }

            if (roleConflictResolutionPicker.radioGroup != null)
            {
                roleConflictResolutionPicker.radioGroup.OnSelectedItemWasChanged +=
                    HandleUserRoleConflictResolutionChanged;
            }

            if (nonExistingUserResolutionPicker.radioGroup != null)
            {
                nonExistingUserResolutionPicker.radioGroup.OnSelectedItemWasChanged +=
                    HandleUserNotExistsResolutionChanged;
            }

            if (selectAllToggleBtn != null)
            {
                selectAllToggleBtn.clickCallback += HandleSelectAllBtnClick;
            }

            foreach (KeyValuePair<OptionType, OptionPicker> pair in pickersByType)
            {
                // Each closure captures the type from its own pair, so a click on a picker is
                // routed to that picker's OptionType.
                OptionType type = pair.Key;
                OptionPicker picker = pair.Value;
                picker.clickCallback += () => { HandleToggleClickedForOption(type); };
                picker.OnBlockedClicked += () => { HandleBlockedClickedForOption(type); };
                picker.OnWarningClicked += () => { HandleWarningClickedForOption(type); };
            }

            // LoadRights is given to the loader view so the view can start a new load, and the
            // cancel handler hides the view and informs listeners.
            loaderView.SetHandlers(LoadRights, HandleUserCanceledLoadingRights, null);
        }

        public void Init(TransferSettingsScreenContext context)
        {
            this.context = context;
        }

        public void FireRepaintRequest()
        {
            generalConflictResolutionPicker.radioGroup?.FireRepaintRequest();
            roleConflictResolutionPicker.radioGroup?.FireRepaintRequest();
            nonExistingUserResolutionPicker.radioGroup?.FireRepaintRequest();
        }

        public void SetOptions(Options options, TransferOperation operation)
        {
            // Earlier options are cleared first, which cancels a pending rights load and hides the
            // loader and warning box before the new set is installed.
            if (this.options != null)
            {
                Clear();
            }

            transferOp = operation;
            this.options = options;
            Refresh();
        }

        public void LoadRights()
        {
            // Any pending request is canceled and dropped, so only the latest request is tracked
            // in rightsLoader.
            if (rightsLoader != null)
            {
                rightsLoader.Cancel();
                rightsLoader = null;
            }

            loaderView.ShowLoading();
            context.IN.isRightsLoadMessageVisible.Value = true;
            // The request carries the source project's reference and the UUID of every target
            // project; results arrive in HandleRightsLoaded.
            rightsLoader = new CancelableLoaderWrapper<List<TransferSettings.Responce>>
                (new OptionRightsLoader(options.sourceProject.Reference,
                                        options.targetProjects.ConvertAll(x => x.Uuid)));
            rightsLoader.Load(HandleRightsLoaded);
        }

        void HandleUserCanceledLoadingRights()
        {
            loaderView.Hide();
            OnUserCanceledLoadingRights?.Invoke();
        }

        void HandleRightsLoaded(List<TransferSettings.Responce> datas)
        {
            // Reset before the checks, so a load that fails also stops counting as in progress.
            rightsLoader = null;

            // A null or empty response shows an error, keeps the rights message flag set and
            // leaves the targets' existing rights untouched.
            if (datas == null || datas.Count == 0)
            {
                loaderView.ShowError(UserText.SettingsTransferFailedToLoadRights, true, null);
                return;
            }

            context.IN.isRightsLoadMessageVisible.Value = false;

            ApplyRightsData(datas);
            loaderView.Hide();

            // Listeners are notified only when at least one option is already checked.
            if (options.AnyChecked())
            {
                OnSelectionStateChanged?.Invoke();
            }
        }

        public void ApplyRightsData(List<TransferSettings.Responce> datas)
        {
            if (datas == null || datas.Count == 0)
            {
                // With no data, every target's rights are reset to null, so the validator sees
                // none of them.
                foreach (ProjectWrapper target in options.targetProjects)
                {
                    target.Rights = null;
                }
            }
            else
            {
                Dictionary<string, TransferSettings.Responce> rightsDataByUuid =
                    ListUtil.ConvertToDict(datas,
                                           x => x.UUID,
                                           x => x);

                foreach (ProjectWrapper target in options.targetProjects)
                {
                    // A target whose UUID is absent from the response keeps its previous Rights;
                    // with targets A and B and a response for A only, B is unchanged.
                    if (rightsDataByUuid.TryGetValue(target.Uuid, out TransferSettings.Responce data))
                    {
                        target.Rights = data;
                    }
                }
            }

            Refresh();
        }

        /// <summary>
        /// Ready needs a source, at least one target, no pending load and a checked option with a
        /// transferable target. For example, checked Reports with zero transferable targets plus
        /// unchecked Tags with three gives false.
        /// </summary>
        public bool IsReadyForTransfer()
        {
            if (options.sourceProject == null)
            {
                return false;
            }

            if (options.targetProjects.Count == 0)
            {
                return false;
            }

            if (rightsLoader != null)
            {
                return false;
            }

            foreach (KeyValuePair<OptionType, OptionRightsValidationResult> pair in rightsValidator.results)
            {
                OptionType type = pair.Key;
                OptionRightsValidationResult result = pair.Value;

                if (options.IsChecked(type) && result.transferableTargetProjects.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        void HandleToggleClickedForOption(OptionType type)
        {
            // The new value is the opposite of what the picker shows, not of the stored option,
            // and Refresh then repaints from the stored option.
            bool isActive = !pickersByType[type].IsOn;
            options.SetOption(type, isActive);
            Refresh();

            OnSelectionStateChanged?.Invoke();
        }

        void HandleGeneralConflictResolutionChanged()
        {
            // Item 0 means replace existing values; any other item sets the flag false, and the
            // refresh writes 0 or 1 back.
            options.replaceExistingValuesInGeneralConflicts = generalConflictResolutionPicker.radioGroup.SelectedItemId ==
                                                              0;
            RefreshGeneralConflictResolutionPicker();
            OnSelectionStateChanged?.Invoke();
        }

        void HandleUserRoleConflictResolutionChanged()
        {
            // Item 1 means set the new role on conflict; the refresh method uses the same mapping
            // in reverse.
            options.setNewUserRoleOnConflict = roleConflictResolutionPicker.radioGroup.SelectedItemId == 1;
            RefreshUserRoleConflictResolutionPicker();
            OnSelectionStateChanged?.Invoke();
        }

        void HandleUserNotExistsResolutionChanged()
        {
            options.removeNonExistingUser = nonExistingUserResolutionPicker.radioGroup.SelectedItemId == 1;
            RefreshNonExistingUserResolutionPicker();
            OnSelectionStateChanged?.Invoke();
        }

        /// <summary>
        /// Warning and blocked clicks both open the warning box with this option's validation
        /// result, the target count and the current operation.
        /// </summary>
        void HandleWarningClickedForOption(OptionType type)
        {
            OptionRightsValidationResult optionData = rightsValidator.results[type];
            Singleton<TransferSettingsWarningBox>.Instance.ShowForOption(options.targetProjects.Count,
                                                                         optionData,
                                                                         transferOp);
        }

        void HandleBlockedClickedForOption(OptionType type)
        {
            OptionRightsValidationResult optionData = rightsValidator.results[type];
            Singleton<TransferSettingsWarningBox>.Instance.ShowForOption(options.targetProjects.Count,
                                                                         optionData,
                                                                         transferOp);
        }

        void HandleSelectAllBtnClick()
        {
            // Acts as a toggle: when every available option is checked, all are cleared.
            // Otherwise, exactly the types with a transferable target are checked and the rest are
            // unchecked.
            if (CheckAllAvailableOptionsSelected())
            {
                options.DeselectAll();
            }
            else
            {
                foreach (KeyValuePair<OptionType, OptionRightsValidationResult> pair in rightsValidator.results)
                {
                    OptionType type = pair.Key;
                    bool isActive = pair.Value.transferableTargetProjects.Count > 0;
                    options.SetOption(type, isActive);
                }
            }

            Refresh();

            OnSelectionStateChanged?.Invoke();
        }

        public void Refresh()
        {
            // Validation must come before the repaints, since pickers and the select-all state
            // read rightsValidator.results.
            rightsValidator.ValidateOptions(options);

            foreach (OptionType type in pickersByType.Keys)
            {
                RefreshPicker(type);
            }

            RefreshGeneralConflictResolutionPicker();
            RefreshUserRoleConflictResolutionPicker();
            RefreshNonExistingUserResolutionPicker();
            RefreshSelectAllBtn();
        }

        void RefreshPicker(OptionType type)
        {
            OptionPicker picker = pickersByType[type];

            bool active = options.IsChecked(type);
            OptionRightsValidationResult optionData = rightsValidator.results[type];

            // Pickers stay enabled until both a source and targets are chosen; after that, only
            // options with a transferable target remain enabled.
            picker.SetInteractable(optionData.transferableTargetProjects.Count > 0
                                   || options.targetProjects.Count == 0
                                   || options.sourceProject == null);
            // A warning shows only when some targets can receive the option and some are limited
            // or restricted. For example, three targets with two transferable and one restricted
            // turn it on.
            picker.SetWarning(options.sourceProject != null
                              && optionData.transferableTargetProjects.Count > 0
                              && (optionData.limitedTargetProjects.Count > 0
                                  || optionData.restrictedTargetProjects.Count > 0));
            picker.SetState(active);
        }

        void RefreshGeneralConflictResolutionPicker()
        {
            if (generalConflictResolutionPicker.radioGroup != null)
            {
                generalConflictResolutionPicker.radioGroup.SelectedItemId =
                    (uint)(options.replaceExistingValuesInGeneralConflicts ? 0 : 1);

                // Enabled while the setup is incomplete, or when any of the four option types that
                // use general conflict resolution is checked.
                generalConflictResolutionPicker.canvasGroup.interactable =
                    options.sourceProject == null
                    || options.targetProjects.Count == 0
                    || options.IsChecked(OptionType.SharedIssueFilters)
                    || options.IsChecked(OptionType.Reports)
                    || options.IsChecked(OptionType.StampTemplates)
                    || options.IsChecked(OptionType.Dashboards);
            }
        }

        void RefreshUserRoleConflictResolutionPicker()
        {
            if (roleConflictResolutionPicker.radioGroup != null)
            {
                roleConflictResolutionPicker.radioGroup.SelectedItemId =
                    (uint)(options.setNewUserRoleOnConflict ? 1 : 0);

                // Role conflict handling matters only for the users and permissions option, so
                // only that option enables it once setup is complete.
                roleConflictResolutionPicker.canvasGroup.interactable =
                    options.sourceProject == null
                    || options.targetProjects.Count == 0
                    || options.IsChecked(OptionType.UsersAndPermissions);
            }
        }

        void RefreshNonExistingUserResolutionPicker()
        {
            if (nonExistingUserResolutionPicker.radioGroup != null)
            {
                nonExistingUserResolutionPicker.radioGroup.SelectedItemId =
                    (uint)(options.removeNonExistingUser ? 1 : 0);

                nonExistingUserResolutionPicker.canvasGroup.interactable =
                    options.sourceProject == null
                    || options.targetProjects.Count == 0
                    || options.IsChecked(OptionType.UsersAndPermissions);
            }
        }

        void RefreshSelectAllBtn()
        {
            if (selectAllToggleBtn != null)
            {
                // Shown as on only when setup is complete and every available option is checked.
                selectAllToggleBtn.SetState(options.targetProjects.Count != 0
                                            && options.sourceProject != null
                                            && CheckAllAvailableOptionsSelected());
            }
        }

        bool CheckAllAvailableOptionsSelected()
        {
            // Compares counts rather than types. For example, three types with transferable
            // targets and three checked options gives true. With nothing available and nothing
            // checked, 0 equals 0, so a select-all click deselects.
            return options.CheckedOptionCount == rightsValidator.results.Count(x => x.Value.transferableTargetProjects.Count > 0);
        }

        public void Clear()
        {
            // Hides the warning box, cancels a pending load, hides the loader and resets the
            // message flag before dropping the options.
            Singleton<TransferSettingsWarningBox>.Instance.Hide();

            if (rightsLoader != null)
            {
                rightsLoader.Cancel();
                rightsLoader = null;
            }

            loaderView.Hide();
            context.IN.isRightsLoadMessageVisible.Value = false;
            // With options null, Refresh and the click handlers need a fresh SetOptions before
            // they run again.
            options = null;
        }

        /// <summary>
        /// Input is passed straight to the loader view, which owns the interactive state here.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            loaderView.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            loaderView.Fill(log);
        }

        /// <summary>
        /// Pairs a radio group with the canvas group that enables it; a block whose radioGroup is
        /// null is skipped everywhere.
        /// </summary>
        [Serializable]
        class RadioBlock
        {
            [SerializeField] public RadioGroup5 radioGroup;
            [SerializeField] public CanvasGroup canvasGroup;
        }
    }
}
