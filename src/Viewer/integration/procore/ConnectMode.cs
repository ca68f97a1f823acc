/*
 * Runs the Procore connection flow inside a screen whose blocks it receives. Activate wires the
 * buttons and checks, hides every block, and starts login, and a successful login loads
 * organizations. A single organization goes straight to projects, otherwise the user's pick does,
 * and likewise a single project shows the modules. The connect block appears once a project and a
 * module are chosen, then the attach runs and the success block follows. Only the organizations or
 * projects request is held in currentRequest and cancelled before the next one, while the active
 * flag makes late login and attach answers do nothing after Deactivate.
 */
using System;
using aux;
using System.Collections.Generic;
using amazon.lib;
using integration.procore.subviews;

namespace integration.procore
{
	/// <summary>
	/// Screen mode connecting the project to Procore: sign in, pick the organization, then the
	/// project, choose the modules, connect. Only one list request is in flight at a time.
	/// </summary>
	public class ConnectMode : IProcoreIntegrationScreenMode
	{
		OrganizationsBlock organization;
		ProjectsBlock project;
		ModesBlock modes;
		ConnectBlock connect;
		SuccessBlock success;
		/// <summary>
		/// The attach request is never stored here, so it cannot be cancelled; HandleConnectDone
		/// checks active instead.
		/// </summary>
		ICancelable currentRequest;
		bool active;

		public event Action OnHideNeeded;

		public ConnectMode(OrganizationsBlock organization, ProjectsBlock project, ModesBlock modes, ConnectBlock connect, SuccessBlock success)
		{
			this.organization = organization;
			this.project = project;
			this.modes = modes;
			this.connect = connect;
			this.success = success;
		}

		public string GetTitleFormat()
		{
			return UserText.ConnectProjectToProcore;
		}

		public void Activate()
		{
			active = true;
			organization.comboBox.Interactable = true;
			project.comboBox.Interactable = true;
			connect.connectBtn.onClick.AddListener(HandleActionBtnClick);
			connect.retryBtn.onClick.AddListener(HandleActionBtnClick);
			success.continueBtn.onClick.AddListener(DispatchHideNeeded);
			modes.coordinationIssueCheck.clickCallback += HandleCoordinationIssueCheckClick;
			modes.documentsCheck.clickCallback += HandleDocumentsCheckClick;
			// Both modules start checked on every activation.
			modes.coordinationIssueCheck.SetState(true);
			modes.documentsCheck.SetState(true);
			connect.connectBtnText.text = UserText.GetLocalizedString("Connect");

			organization.SetHidden();
			project.SetHidden();
			modes.SetHidden();
			connect.SetHidden();
			success.SetHidden();

			IntegrationLoginWindow.Instance.LoginToProcore(isLoggedIn =>
			{
				// Deactivated before login answered: nothing is shown.
				if (!active)
					return;
				if (isLoggedIn)
					LoadOrganizations();
				else
					DispatchHideNeeded();
			});
		}

		public void Deactivate()
		{
			active = false;
			CancelRequest();
			connect.connectBtn.onClick.RemoveListener(HandleActionBtnClick);
			connect.retryBtn.onClick.RemoveListener(HandleActionBtnClick);
			success.continueBtn.onClick.RemoveListener(DispatchHideNeeded);
			modes.coordinationIssueCheck.clickCallback -= HandleCoordinationIssueCheckClick;
			modes.documentsCheck.clickCallback -= HandleDocumentsCheckClick;
			organization.comboBox.OnUserSelectedItem -= LoadProjects;
			project.comboBox.OnUserSelectedItem -= HandleProjectSelected;
			// Clears every subscriber, so a handler added before deactivation is never called
			// later.
			OnHideNeeded = null;
		}

		public void ImitateActionBtnClick()
		{
			HandleActionBtnClick();
		}

		void CancelRequest()
		{
			if (currentRequest != null)
			{
				currentRequest.Cancel();
				currentRequest = null;
			}
		}

		void LoadOrganizations()
		{
			CancelRequest();
			// Removed first so a repeated load cannot subscribe LoadProjects twice.
			organization.comboBox.OnUserSelectedItem -= LoadProjects;
			var handler = new CancelableRequestHandler<List<Procore.Company>>(HandleOrganizationsLoaded, () =>
			{
				currentRequest = null;
				organization.errorLabel.text = UserText.FailedProcoreOrganizationLoading;
				organization.SetError();
			});
			currentRequest = handler;
			ProcoreHelper.RequestOrganizations(handler.Callback);
			organization.SetLoading();
		}

		void HandleOrganizationsLoaded(List<Procore.Company> companies)
		{
			currentRequest = null;
			if (companies == null || companies.Count == 0)
			{
				organization.errorLabel.text = string.Format(UserText.NoProcoreOrganizationsWarning, amazon.lib.Procore.UserLogin);
				organization.SetError();
				return;
			}
			organization.comboBox.Refresh(companies.ConvertAll(x => new ProcoreOrganizationWrapper(x)));
			organization.SetIdle();
			// With one company the combo box selects its only entry on Refresh, so LoadProjects
			// finds a selection without a user pick.
			if (companies.Count == 1)
				LoadProjects();
			else
				organization.comboBox.OnUserSelectedItem += LoadProjects;
		}

		void LoadProjects()
		{
			CancelRequest();
			modes.SetHidden();
			connect.SetHidden();
			// Unsubscribed for the same reason as LoadProjects above, and it keeps an old list's
			// pick from showing the modules.
			project.comboBox.OnUserSelectedItem -= HandleProjectSelected;
			var selected = organization.comboBox.SelectedItem;
			// With no organization selected, the modules and connect blocks stay hidden.
			if (selected == null)
				return;
			var handler = new CancelableRequestHandler<List<Procore.Project>>(HandleProjectsLoaded, () =>
			{
				currentRequest = null;
				project.errorLabel.text = UserText.FailedProcoreProjectLoading;
				project.SetError();
				organization.comboBox.DeselectItem();
			});
			currentRequest = handler;
			ProcoreHelper.RequestProjects(selected.organization, handler.Callback);
			project.SetLoading();
		}

		void HandleProjectsLoaded(List<Procore.Project> projects)
		{
			currentRequest = null;
			if (projects == null || projects.Count == 0)
			{
				project.errorLabel.text = UserText.NoProcoreProjectWarning;
				project.SetError();
				// The organization is deselected so no pick remains that has no project list.
				organization.comboBox.DeselectItem();
				return;
			}
			project.comboBox.Refresh(projects.ConvertAll(x => new ProcoreProjectWrapper(x)));
			project.SetIdle();
			if (projects.Count == 1)
				HandleProjectSelected();
			else
				project.comboBox.OnUserSelectedItem += HandleProjectSelected;
		}

		void HandleProjectSelected()
		{
			modes.SetIdle();
			RefreshConnectVisibility();
		}

		void HandleCoordinationIssueCheckClick()
		{
			// The check does not flip itself; the handler sets the opposite state.
			modes.coordinationIssueCheck.SetState(!modes.coordinationIssueCheck.IsOn);
			RefreshConnectVisibility();
		}

		void HandleDocumentsCheckClick()
		{
			modes.documentsCheck.SetState(!modes.documentsCheck.IsOn);
			RefreshConnectVisibility();
		}

		/// <summary>Connecting needs a project and at least one module.</summary>
		void RefreshConnectVisibility()
		{
			if (project.comboBox.SelectedItem != null && (modes.coordinationIssueCheck.IsOn || modes.documentsCheck.IsOn))
				connect.SetIdle();
			else
				connect.SetHidden();
		}

		void HandleActionBtnClick()
		{
			var comp = organization.comboBox.SelectedItem;
			var proj = project.comboBox.SelectedItem;
			if (!ProcoreHelper.CanAttachProjectToProcore() || comp == null || proj == null)
				return;
			// The choices are read before the request, so the values sent are those at click time.
			bool issues = modes.coordinationIssueCheck.IsOn;
			bool documents = modes.documentsCheck.IsOn;
			modes.SetPassive();
			connect.SetLoading();
			ProcoreHelper.RequestAttachProject(comp.organization, proj.project, info =>
			{
				// Issues on and documents off, for example, first attaches and then calls
				// RequestChangeIntegrations(true, false). A failed attach skips that second call.
				if (!info.IsOk || (issues && documents))
				{
					HandleConnectDone(info);
					return;
				}
				// The connection starts with both modules; the one left out is turned off.
				ProcoreHelper.RequestChangeIntegrations(issues, documents, HandleConnectDone);
			});
		}

		void HandleConnectDone(ResultInfo info)
		{
			// Deactivated before the answer came: the blocks are left alone.
			if (!active)
				return;
			if (info.IsOk)
			{
				organization.SetHidden();
				project.SetHidden();
				modes.SetHidden();
				connect.SetHidden();
				success.SetIdle();
			}
			else
			{
				// The modules are enabled again so the user can change them and retry.
				modes.SetIdle();
				connect.SetError();
				connect.errorLabel.text = UserText.FailedToAttachProcoreProject;
			}
		}

		void DispatchHideNeeded()
		{
			OnHideNeeded?.Invoke();
		}
	}
}
