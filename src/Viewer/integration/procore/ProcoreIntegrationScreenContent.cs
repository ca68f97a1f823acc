/*
 * Drives the screen that links a project to Procore, step by step. Showing it resets all blocks
 * and asks ProcoreLoginWindow to log in. A successful login loads organizations, choosing one
 * loads its projects, and choosing a project enables Connect. Connect attaches the project and
 * shows the success block. A declined login or the Continue button raises OnHideNeeded. Only one
 * organization or project request is tracked at a time: currentRequestHandler is cancelled before
 * each new request and when the screen hides, and cleared in each callback.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using ralveto;
using static amazon.lib.Procore;
using Project = amazon.lib.Procore.Project;
using aux;
using amazon.lib;
using services;

namespace integration.procore
{
    public class ProcoreIntegrationScreenContent : MonoBehaviour, ISelfHidingIntegrationScreenContent
    {
        [SerializeField]
        subviews.OrganizationsBlock organization;
        [SerializeField]
        subviews.ProjectsBlock project;
        [SerializeField]
        subviews.ConnectBlock connect;
        [SerializeField]
        subviews.SuccessBlock success;

        public event Action OnHideNeeded;

        void Start()
        {
            organization.comboBox.SetDefaultButtonText(UserText.SelectOrganization);
            project.comboBox.SetDefaultButtonText(UserText.SelectProject);
            // Skips the reset if SetVisible(true) already ran before Start and set initialized.
            if (!initialized)
                ResetToDefaultState();

            connect.connectBtn.onClick.AddListener(OnConnectBtnClick);
            // Retry runs the same attach path as Connect.
            connect.retryBtn.onClick.AddListener(OnConnectBtnClick);

            success.continueBtn.onClick.AddListener(DispatchHideNeeded);
        }

        public string GetTitleFormat()
        {
            return UserText.ConnectProjectToProcore;
        }

        public void SetVisible(bool value)
        {
            if (value)
            {
                ResetToDefaultState();
                ProcoreLoginWindow.Instance.LoginToProcore(OnLoginAttemptDone);
            }
            else
            {
                // Hiding cancels a pending organization or project request and drops its handle.
                // An attach request is not tracked here.
                if (currentRequestHandler != null)
                {
                    currentRequestHandler.Cancel();
                    currentRequestHandler = null;
                }
            }

            gameObject.SetActive(value);
        }

        #region Get companies
        bool initialized = false;
        ICancelable currentRequestHandler;

        void ResetToDefaultState()
        {
            initialized = true;
            organization.SetHidden();
            project.SetHidden();
            connect.SetHidden();
            success.SetHidden();
        }

        /// <summary>
        /// A failed or cancelled login closes the screen instead of showing empty blocks.
        /// </summary>
        void OnLoginAttemptDone(bool isLoggedIn)
        {
            if (isLoggedIn)
                LoadOrganizations();
            else
                DispatchHideNeeded();
        }

        void LoadOrganizations()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            connect.SetHidden();
            // Removing the handler before reloading keeps it to one subscription. Without this,
            // two loads followed by one selection would run LoadProjects twice.
            organization.comboBox.OnUserSelectedItem -= OnOrganizationSelected;

            var handler = new CancelableRequestHandler<List<Company>>(OnOrganizationLoaded, OnOrganizationLoadError);
            currentRequestHandler = handler;
            ProcoreHelper.RequestOrganizations(handler.Callback);
            organization.SetLoading();
        }

        void OnOrganizationLoaded(List<Company> rawDatas)
        {
            if (rawDatas == null || rawDatas.Count == 0)
            {
                // An empty or null list shows a warning that includes the signed-in user's email
                // instead of a combo box.
                organization.errorLabel.text = string.Format(UserText.NoProcoreOrganizationsWarning, Singleton<AccountController>.Instance.UserEmail);
                organization.SetError();
            }
            else
            {
                var wrappedCompanies = rawDatas.ConvertAll(x => new ProcoreOrganizationWrapper(x));

                organization.comboBox.Refresh(wrappedCompanies);
                organization.SetIdle();

                // With exactly one organization, projects load at once without waiting for a user
                // pick. The handler is then attached for later changes.
                if (wrappedCompanies.Count == 1)
                    OnOrganizationSelected();
                organization.comboBox.OnUserSelectedItem += OnOrganizationSelected;
            }

            currentRequestHandler = null;
        }

        void OnOrganizationLoadError()
        {
            organization.errorLabel.text = UserText.FailedProcoreOrganizationLoading;
            organization.SetError();
            currentRequestHandler = null;
        }

        void OnOrganizationSelected()
        {
            LoadProjects();
        }

        void LoadProjects()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            connect.SetHidden();
            // Same single-subscription guard as for organizations.
            project.comboBox.OnUserSelectedItem -= OnProjectSelected;

            var handler = new CancelableRequestHandler<List<Project>>(OnProjectsLoaded, OnProjectsLoadError);
            currentRequestHandler = handler;
            ProcoreHelper.RequestProjects(organization.comboBox.SelectedItem.organization, handler.Callback);
            project.SetLoading();
        }

        void OnProjectsLoaded(List<Project> rawDatas)
        {
            List<ProcoreProjectWrapper> wrappedProjects;

            if (rawDatas == null || rawDatas.Count == 0)
            {
                project.errorLabel.text = UserText.NoProcoreProjectWarning;
                project.SetError();
                // With no projects, the project combo is refreshed to empty and the organization
                // is deselected, so the user has to pick again.
                wrappedProjects = new List<ProcoreProjectWrapper>();
                organization.comboBox.DeselectItem();
            }
            else
            {
                wrappedProjects = rawDatas.ConvertAll(x => new ProcoreProjectWrapper(x));
                // A single project enables Connect immediately. With several, Connect waits for
                // the user's selection event.
                if (wrappedProjects.Count == 1)
                    OnProjectSelected();
                else
                    project.comboBox.OnUserSelectedItem += OnProjectSelected;
            }

            project.comboBox.Refresh(wrappedProjects);
            project.SetIdle();
            currentRequestHandler = null;
        }

        void OnProjectsLoadError()
        {
            project.errorLabel.text = UserText.FailedProcoreProjectLoading;
            project.SetError();
            currentRequestHandler = null;

            // A project load failure also deselects the organization, so picking it again retries
            // the load.
            organization.comboBox.DeselectItem();
        }

        void OnProjectSelected()
        {
            connect.SetIdle();
        }
        #endregion

        void OnConnectBtnClick()
        {
            // If attaching is not allowed, the click does nothing and the connect block keeps its
            // state.
            if (ProcoreHelper.CanAttachProjectToProcore())
            {
                connect.SetLoading();
                var comp = organization.comboBox.SelectedItem.organization;
                var proj = project.comboBox.SelectedItem.project;
                ProcoreHelper.RequestAttachProject(comp, proj, OnAttachRequestDone);
            }
        }

        void OnAttachRequestDone(ResultInfo info)
        {
            // On success every other block is hidden and only the success block with its Continue
            // button remains. On failure the connect block shows an error and its Retry button.
            if (info.IsOk)
            {
                project.SetHidden();
                organization.SetHidden();
                connect.SetHidden();
                success.SetIdle();
            }
            else
            {
                connect.SetError();
                connect.errorLabel.text = UserText.FailedToAttachProcoreProject;
            }
        }

        void DispatchHideNeeded()
        {
            // The null check covers the case where nothing has subscribed to OnHideNeeded.
            if (OnHideNeeded != null)
                OnHideNeeded();
        }
    }
}
