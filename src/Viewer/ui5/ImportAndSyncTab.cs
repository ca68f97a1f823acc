/*
 * Tab that combines the associated-file list, the importer settings panel, the cloud sync settings
 * and the scheduler panel. On appearing, it binds the shared common schedule model and that
 * model's sync model. The property setters pass these models to the child controllers and move the
 * tab's refresh request onto the current model. Awake wires the child events and Start initializes
 * the children, while Refresh redraws them only while the tab is visible. ResetModel unbinds
 * everything.
 */
using ImportAndSync;
using UnityEngine;
using UnityEngine.UI;
using ralveto;

namespace ui5
{
   public class ImportAndSyncTab : TabScreen
   {
      #region SerializeField
      [SerializeField] private ImporterAssociatedFileFilteredScrollViewController associatedFilesContainer;
      [SerializeField] private ImporterSettingsPanel importerSettingsPanel;
      [SerializeField] private CloudSyncSettingsViewController syncSettingsController;
      [SerializeField] private SyncSchedulerPanelViewController syncSchedulerViewController;
      [SerializeField] private Button importNewFileButton;
      #endregion

      #region Data
      private ISyncModel _syncModel;
      private ICommonScheduleModel _commonScheduleModel;

      private ISyncModel SyncModel
      {
         get { return _syncModel; }
         set
         {
            if (_syncModel == value)
            {
               return;
            }
            _syncModel = value;
            // The tab does not subscribe to the sync model itself; the settings controller
            // subscribes its own Refresh.
            syncSettingsController.Model = _syncModel;
         }
      }

      private ICommonScheduleModel CommonScheduleModel
      {
         get { return _commonScheduleModel; }
         set
         {
            if (_commonScheduleModel == value)
            {
               return;
            }
            if (_commonScheduleModel != null)
            {
               // The tab-level refresh request moves from the old model to the new one, so only
               // the bound model triggers it.
               _commonScheduleModel.OnModelWasChanged -= FireReqestToRefresh;
            }
            _commonScheduleModel = value;
            if (_commonScheduleModel != null)
            {
               _commonScheduleModel.OnModelWasChanged += FireReqestToRefresh;
            }

            syncSchedulerViewController.Model = _commonScheduleModel;
         }
      }
      #endregion

      #region TabScreen

      protected override void Awake()
      {
         base.Awake();
         associatedFilesContainer.OnChangeImporterSettings += source => importerSettingsPanel.Show(source);
         // Removing an association goes through the common schedule model; its change event then
         // leads to a Refresh that rebuilds the list.
         associatedFilesContainer.OnRemoveAssociation += file => CommonScheduleModel.RemoveSource(file);
         importNewFileButton.onClick.AddListener(aux.ProjectHelper.ShowImportNewSourceDialog);
      }

      protected override void Start()
      {
         base.Start();
         associatedFilesContainer.Init();
         syncSettingsController.Init();
         syncSchedulerViewController.Init();
         // Processes started by Apply are shown with the localized title built in
         // ApplyChangesProcess.
         syncSchedulerViewController.OnBackgroundProcessWasStarted += ApplyChangesProcess;
      }

      protected override void Refresh()
      {
         // Hidden tabs skip the work; ViewDidAppear requests a refresh once the tab is visible.
         if (!IsVisible)
         {
            return;
         }
         Project project = LoadedProject.Instance;
         importNewFileButton.interactable = project != null && project.IsEnableImport3d();
         associatedFilesContainer.Refresh(CommonScheduleModel.Models);
         syncSchedulerViewController.Refresh();
         syncSettingsController.Refresh();
      }

      protected override void ApplyChangesProcess(threading.IAsyncProcess context)
      {
         Project project = LoadedProject.Instance;
         // With no loaded project, the progress title uses an empty project name.
         string projectTitle = project != null ? project.Title : string.Empty;
         string title = string.Format(aux.UserText.GetLocalizedString("Applying scene changes to project \"{0}\""), projectTitle);
         ApplyChangesProcess(context, title);
      }

      public override void ViewWillAppear()
      {
         base.ViewWillAppear();
         // The models are bound before the view appears, so the refresh requested in ViewDidAppear
         // already sees them.
         CommonScheduleModel = CommonScheduleModelImpl.Instance;
         SyncModel = CommonScheduleModelImpl.Instance.SyncModel;
      }

      public override void ViewDidAppear()
      {
         base.ViewDidAppear();
         associatedFilesContainer.IsActive = true;
         FireReqestToRefresh();
      }

      public override void ViewWillDisappear()
      {
         base.ViewWillDisappear();
         associatedFilesContainer.IsActive = false;
      }

      public override void ViewDidDisappear()
      {
         base.ViewDidDisappear();
      }

      public override void ResetModel()
      {
         base.ResetModel();
         // Closing the settings panel and setting both models to null removes the tab's and the
         // child controllers' change subscriptions.
         importerSettingsPanel.Close();
         SyncModel = null;
         CommonScheduleModel = null;
      }
      #endregion

   }
}
