/*
 * A modal warning box for settings transfer. ShowForOption compares the counts of transferable,
 * restricted and limited target projects in a validation result with the total number of targets,
 * picks a message for the option type and operation, and then enables the canvas.
 * Restricted-for-all and limited-for-all cases use a compact view with one text. The "for some"
 * cases use a full view that also lists the affected projects. Start must run before input reaches
 * Consume, because it builds the trigger list that Consume and Fill read.
 */
using System.Collections.Generic;
using amazon.lib;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer
{
    /// <summary>
    /// A modal notice explaining why an option is restricted or limited for some or all target
    /// projects. While it is registered as an input blocker, Consume swallows all input, and only
    /// Escape or Return (mapped to OK) closes it.
    /// </summary>
    public class TransferSettingsWarningBox : MonoBehaviour, IToggleConsumer, IConsumer
    {
        /// <summary>
        /// Its enabled flag is the box's visible state: ShowForOption sets it to true, Hide sets it
        /// to false, and IsActive reads it.
        /// </summary>
        [SerializeField] Canvas canvas;

        /// <summary>
        /// These blocks are turned on only by ShowFullView; ShowCompactView turns them off again.
        /// </summary>
        [Header("Optional Blocks")]
        [SerializeField] GameObject projectsScrollBlock;
        [SerializeField] GameObject lowerDescriptionBlock;

        [Header("Text Fields")]
        [SerializeField] ZText titleTF;
        /// <summary>
        /// Holds the whole description in the compact view, or only the part before '|' in the full
        /// view.
        /// </summary>
        [SerializeField] ZText upperDescriptionTF;
        [SerializeField] ZText lowerDescriptionTF;
        [SerializeField] ZText projectsTF;

        [Header("Action Buttons")]
        [SerializeField] Button okBtn;

        /// <summary>
        /// Both entries are bound to okBtn, so either hotkey has the same effect as clicking OK,
        /// which hides the box.
        /// </summary>
        List<TriggerData> triggers;

        // Input2 keeps the blocker registered for good; once the canvas is destroyed the box
        // reads as inactive, so it is neither asked further nor given input.
        public bool IsActive => canvas != null && canvas.isActiveAndEnabled;

        void Start()
        {
            triggers = new List<TriggerData>
            {
                TriggerData.Generate(okBtn, new HotKeyConfig(KeyCode.Escape)),
                TriggerData.Generate(okBtn, new HotKeyConfig(KeyCode.Return))
            };

            // Hide only disables the canvas. The blocker stays registered, and IsActive then reads
            // false.
            okBtn.onClick.AddListener(Hide);
            LSingleton<Input2>.Instance.RegisterBlocker(this);
        }

        /// <summary>
        /// The branches are checked in order. For example, with 3 targets, 0 transferable and 3
        /// restricted, the "restricted for all" message is shown. With 3 transferable and 1
        /// limited, the message is "limited for some". Any mix that no branch matches falls back to
        /// the unknown-error text.
        /// </summary>
        public void ShowForOption(int allTargetProjectsCount,
                                  OptionRightsValidationResult optionData,
                                  TransferOperation transferType)
        {
            // With zero targets and empty lists, this first branch still matches, because 0 == 0
            // on both sides, so the restricted-for-all text is shown.
            if (optionData.transferableTargetProjects.Count == 0
                && optionData.restrictedTargetProjects.Count == allTargetProjectsCount)
            {
                ShowTransferRestrictedForAllProjects(optionData, transferType);
            }
            else if (optionData.transferableTargetProjects.Count == allTargetProjectsCount
                     && optionData.limitedTargetProjects.Count == allTargetProjectsCount)
            {
                // Matches when every target is both transferable and limited, for example 3
                // targets with 3 transferable and 3 limited.
                ShowTransferLimitedForAllProjects(optionData, transferType);
            }
            else if (optionData.transferableTargetProjects.Count == allTargetProjectsCount
                     && optionData.limitedTargetProjects.Count > 0)
            {
                // Because the all-limited branch comes first, this branch only gets cases where
                // fewer than all targets are limited, for example 3 transferable and 1 limited out
                // of 3.
                ShowTransferLimitedForSomeProjects(optionData, transferType);
            }
            else if (optionData.transferableTargetProjects.Count > 0 && optionData.restrictedTargetProjects.Count > 0)
            {
                // The counts only need to be above zero, so 4 targets with 1 transferable and 1
                // restricted still match, even though 2 targets are in neither list.
                ShowTransferRestrictedForSomeProjects(optionData, transferType);
            }
            else
            {
                // For example, 2 of 3 targets transferable with no restricted or limited projects
                // matches no branch.
                ShowCompactView(UserText.UnknownError);
            }

            // The canvas is enabled for every branch, including the unknown-error fallback.
            canvas.enabled = true;
        }

        public void Hide()
        {
            canvas.enabled = false;
        }

        void ShowTransferRestrictedForAllProjects(OptionRightsValidationResult optionData,
                                                  TransferOperation transferType)
        {
            // Option types or operations with no text here leave description empty, so the box
            // then shows a blank message.
            string description = string.Empty;

            // Within each option type, Import and Export choose their own text. Any other
            // operation value keeps the empty description.
            switch (optionData.type)
            {
                case OptionType.Tags:
                    if (transferType == TransferOperation.Import)
                    {
                        description = UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProject;
                    }
                    else if (transferType == TransferOperation.Export)
                    {
                        description = UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProjects;
                    }

                    break;
                case OptionType.SharedIssueFilters:
                    if (transferType == TransferOperation.Import)
                    {
                        description = UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject;
                    }
                    else if (transferType == TransferOperation.Export)
                    {
                        description = UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProjects;
                    }

                    break;
                case OptionType.StampTemplates:
                    if (transferType == TransferOperation.Import)
                    {
                        description = UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject;
                    }
                    else if (transferType == TransferOperation.Export)
                    {
                        description = UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProjects;
                    }

                    break;
                case OptionType.UsersAndPermissions:
                    if (transferType == TransferOperation.Import)
                    {
                        description = UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject;
                    }
                    else if (transferType == TransferOperation.Export)
                    {
                        description = UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProjects;
                    }

                    break;
                case OptionType.Dashboards:
                    if (transferType == TransferOperation.Import)
                    {
                        description = UserText.SettingsTransferImpossibleNeedAdminRightsOnProject;
                    }
                    else if (transferType == TransferOperation.Export)
                    {
                        description = UserText.SettingsTransferImpossibleNeedAdminRightsOnProjects;
                    }

                    break;
            }

            ShowCompactView(description);
        }

        void ShowTransferLimitedForAllProjects(OptionRightsValidationResult optionData, TransferOperation transferType)
        {
            string description = string.Empty;

            // Only Dashboards and Reports have limited texts. Every other option type reaches
            // ShowCompactView with an empty string.
            switch (optionData.type)
            {
                case OptionType.Dashboards:
                    if (transferType == TransferOperation.Import)
                    {
                        description = UserText.SettingsImportDashboardsLimitedNeedAllRights;
                    }
                    else if (transferType == TransferOperation.Export)
                    {
                        description = UserText.SettingsExportDashboardsLimitedNeedAllRights;
                    }

                    break;
                case OptionType.Reports:
                    if (transferType == TransferOperation.Import)
                    {
                        description = UserText.SettingsImportReportsLimitedNeedAllRights;
                    }
                    else if (transferType == TransferOperation.Export)
                    {
                        description = UserText.SettingsExportReportsLimitedNeedAllRights;
                    }

                    break;
            }

            ShowCompactView(description);
        }

        /// <summary>
        /// Only export texts are used here, whatever the value of transferType.
        /// </summary>
        void ShowTransferLimitedForSomeProjects(OptionRightsValidationResult optionData, TransferOperation transferType)
        {
            string description = string.Empty;

            switch (optionData.type)
            {
                case OptionType.Dashboards:
                    description = UserText.SettingsExportDashboardsLimitedNeedRightsOnProjects;
                    break;
                case OptionType.Reports:
                    description = UserText.SettingsExportReportsLimitedNeedRightsOnProjects;
                    break;
            }

            // The full view lists the limited projects here, while
            // ShowTransferRestrictedForSomeProjects lists the restricted ones.
            ShowFullView(description, optionData.limitedTargetProjects);
        }

        void ShowTransferRestrictedForSomeProjects(OptionRightsValidationResult optionData, TransferOperation transferType)
        {
            string description = string.Empty;

            // Reports has no case here, although both limited methods handle it, so a restricted
            // Reports option produces an empty description.
            switch (optionData.type)
            {
                case OptionType.Tags:
                    description = UserText.SettingsExportTagsRestrictedNeedRights;
                    break;
                case OptionType.SharedIssueFilters:
                    description = UserText.SettingsExportFiltersRestrictedNeedRights;
                    break;
                case OptionType.StampTemplates:
                    description = UserText.SettingsExportStampsRestrictedNeedRights;
                    break;
                case OptionType.UsersAndPermissions:
                    description = UserText.SettingsExportUsersRestrictedNeedAdminRights;
                    break;
                case OptionType.Dashboards:
                    description = UserText.SettingsExportDashboardsRestrictedNeedAdminRights;
                    break;
            }

            ShowFullView(description, optionData.restrictedTargetProjects);
        }

        void ShowFullView(string description, List<ProjectWrapper> projects)
        {
            // The description may hold a '|' separator. Text before it goes above the project list
            // and text after it goes below; without one, the lower text is empty.
            string[] parts = description.Split('|');
            // Split always returns at least one element. An empty description gives one empty
            // part, so parts[0] always exists.
            upperDescriptionTF.text = parts[0];

            // Only the first two parts are used. For "a|b|c", the upper text is "a", the lower
            // text is "b", and "c" is not shown.
            lowerDescriptionTF.text = parts.Length > 1
                                          ? parts[1]
                                          : string.Empty;
            projectsTF.text = ListUtil.FormStringGeneric(projects, ",\n", null);

            // Both blocks are turned on even when the lower text is empty.
            projectsScrollBlock.SetActive(true);
            lowerDescriptionBlock.SetActive(true);
        }

        void ShowCompactView(string description)
        {
            // The compact view does not clear lowerDescriptionTF or projectsTF, so text from an
            // earlier full view stays there but is hidden with its block.
            upperDescriptionTF.text = description;
            projectsScrollBlock.SetActive(false);
            lowerDescriptionBlock.SetActive(false);
        }

        public void Consume(IReusableData inputData)
        {
            // The trigger pass runs before ConsumeAllData, so Escape and Return can still act
            // before the rest of the input is swallowed.
            Strategy.Consume(inputData, triggers);
            // All remaining input is consumed so nothing behind the modal box reacts while it is
            // shown.
            inputData.ConsumeAllData();
        }

        public void Fill(Input2Log log)
        {
            // The box adds its class name to the log first, and then its trigger entries.
            log.Add(nameof(TransferSettingsWarningBox));
            TriggerData.Fill(log, triggers, true);
        }
    }
}
