/*
 * Loads the cloud project list into a combobox and reports progress through events: OnLoadStarted
 * when a load begins, OnLoadError when the list is null or ends up empty, OnLoaded when several
 * projects remain, and OnProjectsSelected when a source project is written to the current Options.
 * SetOptions and SetFilterOutCurrentProject are to be called before LoadProjectList, because the
 * load handler writes into that Options object. At most one project request is held; a new load or
 * Clear cancels the old one.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using loader;
using ui5.dropdown;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using vim4;
using EventType = UnityEngine.EventType;
using input2;

namespace settings.transfer.import
{
    public class ImportSettingsProjectPicker : MonoBehaviour, IToggleConsumer
    {
        #region Events

        /// <summary>
        /// Raised when the loader view's cancel handler is invoked.
        /// </summary>
        public event Action OnUserCanceledLoading;
        public event Action OnLoadStarted;
        public event Action OnLoaded;
        public event Action OnLoadError;
        public event Action OnProjectsSelected;

        #endregion

        [SerializeField] public CanvasGroup canvasGroup;
        [SerializeField] private ProjectSelectionComboBox sourceProjectComboBox;
        [SerializeField] private LoaderView loaderView;
        
        private ICancelable currentRequestHandler;
        private Options currentOptions;
        private  bool filterOutCurrentProject = false;
        
        /// <summary>
        /// Reports itself active exactly while the loader view does.
        /// </summary>
        bool IToggleConsumer.IsActive
        {
            get { return loaderView.IsActive; }
        }

        public void Start()
        {
            sourceProjectComboBox.SetDefaultButtonText(UserText.SettingsTransferSelectProject, true);
            sourceProjectComboBox.OnUserSelectedItem += HandleProjectSelected;

            // The loader view's retry action reloads the list, and its cancel action raises
            // OnUserCanceledLoading.
            loaderView.SetHandlers(LoadProjectList,
                () =>
                {
                    if (OnUserCanceledLoading != null)
                    {
                        OnUserCanceledLoading();
                    }
                });
        }

        public void Consume(IReusableData inputData)
        {
            loaderView.Consume(inputData);
        }
        public void Fill(Input2Log log)
        {
            loaderView.Fill(log);
        }

        public void SetFilterOutCurrentProject(bool value)
        {
            this.filterOutCurrentProject = value;
        }
        
        public void SetOptions(Options options)
        {
            currentOptions = options;
        }

        /// <summary>
        /// A request still running is cancelled first, so only the latest list reaches
        /// HandleProjectsLoaded.
        /// </summary>
        public void LoadProjectList()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            currentRequestHandler = new CloudProjectsLoader(HandleProjectsLoaded);
            loaderView.ShowLoading();

            if (OnLoadStarted != null)
            {
                OnLoadStarted();
            }
        }

        private void HandleProjectsLoaded(List<ProjectWrapper> datas)
        {
            currentRequestHandler = null;

            if (datas == null || datas.Count == 0)
            {
                loaderView.ShowError(UserText.SettingsTransferFailedToLoadProjectList);
                
                if (OnLoadError != null)
                {
                    OnLoadError();
                }
                
                return;
            }

            // When filtering, the project matching the loaded project's cloud UUID becomes the
            // only target project and is removed from the choices. Example: three projects
            // including the current one leave that one as target and two in the list.
            if (filterOutCurrentProject)
            {
                var currentProject =
                    datas.Find(x => x.Uuid == RevisionControl.GetProjectsListItem(LoadedProject.Instance.GetProjectReference()).CloudUUID);
                currentOptions.SetTargetProjects(new List<ProjectWrapper>
                {
                    currentProject
                });
                datas.Remove(currentProject);
            }

            // A list that held only the current project is empty at this point and is reported
            // with its own message.
            if (datas.Count == 0)
            {
                loaderView.ShowError(UserText.SettingsTransferLoadedProjectListIsEmpty);
                
                if (OnLoadError != null)
                {
                    OnLoadError();
                }
                
                return;
            }
            
            sourceProjectComboBox.Refresh(datas);

            // A single remaining project is selected at once, so OnProjectsSelected fires instead
            // of OnLoaded.
            if (datas.Count == 1)
            {
                HandleProjectSelected();
            }
            else
            {
                if (OnLoaded != null)
                {
                    OnLoaded();
                }
            }

            loaderView.ShowSuccess();
        }

        /// <summary>
        /// Writes the combobox's current selection into the Options passed to SetOptions.
        /// </summary>
        private void HandleProjectSelected()
        {
            currentOptions.SetSourceProject(sourceProjectComboBox.SelectedItem);

            if (OnProjectsSelected != null)
            {
                OnProjectsSelected();
            }
        }

        public void DeselectProject()
        {
            sourceProjectComboBox.DeselectItem();
        }

        /// <summary>
        /// Also forgets the Options, so SetOptions has to be called again before the next load.
        /// </summary>
        public void Clear()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            loaderView.ShowSuccess();

            currentOptions = null;
            sourceProjectComboBox.Expanded = false;
        }
    }
}
