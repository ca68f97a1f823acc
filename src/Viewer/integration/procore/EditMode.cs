/*
 * A screen mode for changing which Procore modules are enabled on a project that is already
 * linked. Activate wires the buttons and toggles, fills the organization and project dropdowns
 * with the single current titles and locks them, and snapshots the current module states. The
 * Apply button shows only while the toggles differ from that snapshot. Turning off a module that
 * was enabled needs confirmation, and the confirmed request sends both toggle states. Deactivate
 * removes every listener that Activate added and clears OnHideNeeded, so calls must be paired.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;
using amazon.lib;
using integration.procore.subviews;

namespace integration.procore
{
	public class EditMode : IProcoreIntegrationScreenMode
	{
		OrganizationsBlock organization;
		ProjectsBlock project;
		ModesBlock modes;
		ConnectBlock connect;
		SuccessBlock success;

		/// <summary>
		/// Module states captured at Activate. They are the baseline both for showing Apply and for
		/// telling which modules are being turned off.
		/// </summary>
		bool wasIssuesEnabled;
		bool wasZENROVEXEnabled;

		public event Action OnHideNeeded;
		//--------------------------------------------------------------

		public EditMode(
			OrganizationsBlock organization,
			ProjectsBlock project,
			ModesBlock modes,
			ConnectBlock connect,
			SuccessBlock success
		)
		{
			this.organization = organization;
			this.project = project;
			this.modes = modes;
			this.connect = connect;
			this.success = success;
		}

		public string GetTitleFormat()
		{
			return UserText.EditProjectProcoreModules;
		}

		public void Activate()
		{
			connect.connectBtn.onClick.AddListener(HandleActionBtnClick);
			connect.retryBtn.onClick.AddListener(HandleActionBtnClick);

			success.continueBtn.onClick.AddListener(DispatchHideNeeded);

			modes.coordinationIssueCheck.clickCallback += HandleCoordinationIssueCheckClick;
			modes.documentsCheck.clickCallback += HandleDocumentsCheckClick;
			GlobalObservers.isProcoreIntegrationActive.OnChanged += HandleIntegrationActiveChanged;
			Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshLocale;

			RefreshLocale();
			organization.comboBox.Refresh(new List<OrganizationWrapper>()
			{
				new OrganizationWrapper(ProcoreHelper.ProcoreOrganizationTitle)
			});
			project.comboBox.Refresh(new List<ProjectWrapper>()
			{
				new ProjectWrapper(ProcoreHelper.ProcoreProjectTitle)
			});
			organization.comboBox.Interactable = false;
			project.comboBox.Interactable = false;

			wasIssuesEnabled = ProcoreHelper.IsRFIIntegrationActive;
			wasZENROVEXEnabled = ProcoreHelper.IsZENROVEXIntegrationActive;
			modes.coordinationIssueCheck.SetState(wasIssuesEnabled);
			modes.documentsCheck.SetState(wasZENROVEXEnabled);

			organization.SetIdle();
			project.SetIdle();
			modes.SetIdle();
			connect.SetHidden();
		}

		public void Deactivate()
		{
			connect.connectBtn.onClick.RemoveListener(HandleActionBtnClick);
			connect.retryBtn.onClick.RemoveListener(HandleActionBtnClick);

			success.continueBtn.onClick.RemoveListener(DispatchHideNeeded);

			modes.coordinationIssueCheck.clickCallback -= HandleCoordinationIssueCheckClick;
			modes.documentsCheck.clickCallback -= HandleDocumentsCheckClick;
			GlobalObservers.isProcoreIntegrationActive.OnChanged -= HandleIntegrationActiveChanged;
			Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged -= RefreshLocale;

			// Drops all subscribers, so the screen gets no hide requests from this mode after it
			// switches to another mode.
			OnHideNeeded = null;
		}

		/// <summary>
		/// Lets the screen apply the current toggles as if Apply were clicked, with the same
		/// permission check and confirmation.
		/// </summary>
		public void ImitateActionBtnClick()
		{
			HandleActionBtnClick();
		}

		private void RefreshLocale()
		{
			connect.connectBtnText.text = UserText.Apply;
		}

		private void HandleActionBtnClick()
		{
			// Does nothing unless both detaching and attaching are currently allowed.
			if (!GlobalObservers.canDetachProjectFromProcore.Value ||
				!GlobalObservers.canAttachProjectToProcore.Value)
			{
				return;
			}

			// A flag is true only for a module that was enabled and is now unchecked, so enabling
			// a module never prompts. Example: issues were on and are now off, and documents are
			// unchanged; only analyzeIssues is true, so the RFI warning is shown.
			bool analyzeIssues = wasIssuesEnabled && !modes.coordinationIssueCheck.IsOn;
			bool analyzeZENROVEX = wasZENROVEXEnabled && !modes.documentsCheck.IsOn;
			string disableMessage = null;

			if (analyzeIssues && analyzeZENROVEX)
			{
				disableMessage = UserText.DisableProcoreIntegrationFullyWarning;
			}
			else if (analyzeIssues)
			{
				disableMessage = UserText.DisableProcoreRFICheckWarning;
			}
			else if (analyzeZENROVEX)
			{
				disableMessage = UserText.DisableProcoreZENROVEXCheckWarning;
			}

			// No module is being turned off, so the change is applied without asking.
			if (string.IsNullOrEmpty(disableMessage))
			{
				HandleConfirmDone(true);
				return;
			}

			MessageBoxPopup.Instance.ShowConfirmation(disableMessage, UserText.OK, UserText.Cancel, HandleConfirmDone);
		}

		/// <summary>
		/// A cancelled confirmation changes nothing: the toggles stay as set and Apply stays
		/// visible.
		/// </summary>
		private void HandleConfirmDone(bool isConfirmed)
		{
			if (isConfirmed)
			{
				// Locks the toggles and shows the spinner while the request runs; the request
				// carries the full desired state of both modules, not only the changed ones.
				modes.SetPassive();
				connect.SetLoading();

				ProcoreHelper.RequestChangeIntegrations
				(
					modes.coordinationIssueCheck.IsOn,
					modes.documentsCheck.IsOn,
					HandleEditRequestDone
				);
			}
		}

		/// <summary>
		/// On failure the toggles are unlocked and the error is shown. Retry runs the same apply
		/// path against the unchanged snapshot.
		/// </summary>
		private void HandleEditRequestDone(ResultInfo info)
		{
			if (info.IsOk)
			{
				project.SetHidden();
				organization.SetHidden();
				modes.SetHidden();
				connect.SetHidden();

				DispatchHideNeeded();
			}
			else
			{
				modes.SetIdle();
				connect.SetError();
				connect.errorLabel.text = UserText.FailedToEditProcoreModules;
			}
		}

		private void HandleCoordinationIssueCheckClick()
		{
			// The click callback flips the toggle itself, then re-checks whether Apply should
			// show.
			modes.coordinationIssueCheck.SetState(!modes.coordinationIssueCheck.IsOn);
			RefreshApplyVisibility();
		}

		private void HandleDocumentsCheckClick()
		{
			modes.documentsCheck.SetState(!modes.documentsCheck.IsOn);
			RefreshApplyVisibility();
		}

		/// <summary>
		/// Apply is shown when at least one toggle differs from the snapshot; toggling back to the
		/// original states hides it again.
		/// </summary>
		private void RefreshApplyVisibility()
		{
			if (wasZENROVEXEnabled != modes.documentsCheck.IsOn ||
				wasIssuesEnabled != modes.coordinationIssueCheck.IsOn)
			{
				connect.SetIdle();
			}
			else
			{
				connect.SetHidden();
			}
		}

		/// <summary>
		/// The screen creates this mode only while the integration is active, so any change in that
		/// flag closes the screen.
		/// </summary>
		private void HandleIntegrationActiveChanged(bool value)
		{
			DispatchHideNeeded();
		}

		private void DispatchHideNeeded()
		{
			if (OnHideNeeded != null)
			{
				OnHideNeeded();
			}
		}
	}
}
