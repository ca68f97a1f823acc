/*
 * Connects the project menu entries to their actions and keeps their state in step with the loaded
 * project, the login, editor availability and permissions. Initialize runs once: it decides which
 * entries are enabled for this platform and build, and it attaches click handlers. Most handlers
 * switch the FeaturesController screen or open ProjectHelper dialogs. Refresh re-reads global
 * state on every call and sets only Interactable, so the setEnabled choices made in Initialize
 * stay in place.
 */
using application.logic;
using amazon.lib;
using ui.common;
using System;
using UnityEngine;
using ui.screens;
using static vim.Marker;
using ralveto;
using config;

#pragma warning disable CS0168
[Serializable]
public sealed class ProjectMenuController
{
    [SerializeField]
    private ui.common.ExpandableComboBox projectMenuComboBox;
    [SerializeField]
    private ui.common.Element projectMenuNewProject;
    [SerializeField]
    private ui.common.Element projectMenuOpenProject;
    [SerializeField]
    private ui.common.Element projectMenuImportSettings;
    [SerializeField]
    private ui.common.Element projectMenuExportSettings;
    [SerializeField]
    private ui.common.Element projectMenuImportElement;
    [SerializeField]
    private ui.common.Element projectMenuRevisions;
    [SerializeField]
    private ui.common.Element projectMenuCloseElement;
    [SerializeField]
    private Element projectMenuSaveAsElement;
    [SerializeField]
    private Element projectMenuExportIFCElement;
    [SerializeField]
    private Element projectMenuExportToExeElement;
    [SerializeField]
    private Element projectMenuExportToAppElement;
    [SerializeField]
    private Element downloadForFieldElement;

    /// <summary>
    /// Mirrors the import entry's interactability so a hotkey can follow the same rule. Only
    /// Refresh updates it.
    /// </summary>
    public bool IsImportHotkeyInteractable { get; private set; }

    public void Refresh()
    {
        var projectIsSelected = LoadedProject.Instance != null;
        // False while project change operations are disabled. It gates import and the settings
        // import and export entries.
        bool isEnable = !LoadedProject.AllChangeOperationsDisabled();
        bool isLoggedIn = vim.UserInfo.CurrentUser != null;
        bool isEditorAvalible = RevisionControl.IsEditorAvalable();
        // A textual string comparison, not a numeric one: "v4.10" passes and "v3.90" fails. With
        // no project selected, the && skips the call.
        bool isProjectVersionCorrectForSaveAs = projectIsSelected && string.Compare(
               LoadedProject.Instance.Params.version, "v4.00") >= 0;

        // A project counts as revisionable when it is remote, or when it is local but still keeps
        // the revision it was detached from.
        bool isRevisionableProject = projectIsSelected && (!LoadedProject.Instance.IsLocal ||
            !string.IsNullOrEmpty(LoadedProject.Instance.Params.revisionBeforeDetaching));

        bool import3dEnabled = projectIsSelected && GlobalObservers.isEnableImport3d;
        // The NEW_SME_DATA permission gates Save As, IFC export and export to exe.
        bool hasPermit1633 = projectIsSelected && LoadedProject.Instance.IsEnable(OP.NEW_SME_DATA);

        bool isEnableImport = projectIsSelected && isEnable && isEditorAvalible && import3dEnabled;

        projectMenuImportElement.Interactable = isEnableImport;
        IsImportHotkeyInteractable = isEnableImport;

        projectMenuSaveAsElement.Interactable = projectIsSelected && isProjectVersionCorrectForSaveAs && hasPermit1633;

        projectMenuExportIFCElement.Interactable = projectIsSelected && GlobalObservers.isExistsCads && hasPermit1633;
        projectMenuRevisions.Interactable = isLoggedIn && isRevisionableProject;
        projectMenuCloseElement.Interactable = projectIsSelected;
        projectMenuExportToExeElement.Interactable = isLoggedIn && hasPermit1633 && isProjectVersionCorrectForSaveAs && isEditorAvalible;
        projectMenuExportToAppElement.Interactable = false;
        projectMenuImportSettings.Interactable = isLoggedIn && isRevisionableProject && isEnable;
        projectMenuExportSettings.Interactable = isLoggedIn && isRevisionableProject && isEnable;
        downloadForFieldElement.Interactable = isRevisionableProject;
    }

    public void Initialize()
    {
        // In forced VR mode the New Project entry is turned off, and nothing here turns it back
        // on.
        if (VRManager.VRForced)
        {
            projectMenuNewProject.setEnabled(false);
        }

        var isEditorAvalible = RevisionControl.IsEditorAvalable();

        this.projectMenuImportElement.setEnabled(isEditorAvalible);
        // IFC export is offered only in a Windows player or the Windows editor, in a build that is
        // not binary consolidated, and only when the editor is available.
        var isImportExportIFCElementEnabled =
            (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            && !StartupSettings.IsBinaryConsolidated && isEditorAvalible;
        projectMenuExportIFCElement.setEnabled(isImportExportIFCElementEnabled);
        this.projectMenuExportToExeElement.setEnabled(isEditorAvalible);
        this.projectMenuExportToAppElement.setEnabled(isEditorAvalible);

        projectMenuNewProject.clickCallback += () => 
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
        projectMenuOpenProject.clickCallback += () => 
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
        projectMenuImportSettings.clickCallback += () =>
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;
        projectMenuExportSettings.clickCallback += () =>
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN;
        projectMenuImportElement.clickCallback += Import;
        projectMenuRevisions.clickCallback += () => aux.Singleton<ProjectRevisionsScreen>.Instance.Show();
        projectMenuCloseElement.clickCallback += this.CloseOpenedProject;
        projectMenuSaveAsElement.clickCallback += aux.ProjectHelper.ShowSaveAsDialog;
        projectMenuExportIFCElement.clickCallback += aux.ProjectHelper.ShowExportToIFCDialog;
        projectMenuExportToExeElement.clickCallback += aux.ProjectHelper.ShowExportToExeDialog;
        projectMenuExportToAppElement.clickCallback += aux.ProjectHelper.ShowExportToAppDialog;
        // The null check is kept even though Refresh already makes this entry non-interactable
        // when no project is loaded.
        downloadForFieldElement.clickCallback += () =>
        {
            if (LoadedProject.Instance == null)
                return;

            var projectRef = LoadedProject.Instance.GetProjectReference();
            var title = LoadedProject.Instance.Title;
            aux.ProjectHelper.LoadFullCache(projectRef, title);
        };


        bool isBinaryConsolidated = StartupSettings.IsBinaryConsolidated;
        // The toggle stays enabled only if it was already enabled and the build is not binary
        // consolidated.
        this.projectMenuComboBox.ToggleButon.setEnabled(!isBinaryConsolidated && this.projectMenuComboBox.ToggleButon.enabled);
    }

    private void CloseOpenedProject()
    {
        if (LoadedProject.Instance == null)
        {
            return;
        }
        // Clearing the project and returning to the gallery happen in the callback, so they run
        // only after SaveProjectChanges calls onComplete.
        System.Action onComplete = () =>
        {
            LoadedProject.Instance = null;
            aux.Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
        };

        ProjectOpener.Instance.SaveProjectChanges(onComplete);
    }

    public void Import()
    {
        aux.ProjectHelper.ShowImportNewSourceDialog();
    }
}
