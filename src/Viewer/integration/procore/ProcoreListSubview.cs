/*
 * An entry in the integrations list that shows the Procore link state. Refresh switches between
 * the disabled view, with a connect button, and the enabled view, with the organization, the
 * project, the enabled modules, and edit and disconnect buttons. The buttons are greyed out
 * according to the attach and detach permission observers. Connect and edit both open the Procore
 * integration screen. Disconnect asks for confirmation with a message chosen by the active
 * modules, then shows loading, sends the detach request, and refreshes or shows the error block.
 * Init must run once before use.
 */
using System;
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui5;

namespace integration.procore
{
	[Serializable]
	public class ProcoreListSubview : IIntegrationListScreenSubview
	{
		[SerializeField] RectTransform _container = null;

		[Header("Disabled")]
		[SerializeField] GameObject disabledContainer = null;
		[SerializeField] Button connectButton = null;
		[SerializeField] ZText descriptionLabel = null;

		[Header("Enabled")]
		[SerializeField] GameObject enabledContainer = null;
		[SerializeField] Button editButton = null;
		[SerializeField] Button disconnectButton = null;
		[SerializeField] Button retryDisconnectButton = null;
		[SerializeField] ZText organizationTitleLabel = null;
		[SerializeField] ZText projectTitleLabel = null;
		[SerializeField] ZText enabledModulesLabel = null;

		[SerializeField] GameObject buttonsBlock = null;
		[SerializeField] GameObject errorBlock = null;
		[SerializeField] GameObject loadingBlock = null;

		[SerializeField] ZText errorLabel = null;
		[SerializeField] RawImageAnimation loadingAnim = null;

		public RectTransform container => _container;

		public bool IsIntegrationActive => GlobalObservers.isProcoreIntegrationActive.Value;
		public string IntegrationSortingLabel => ProcoreHelper.GetZenrovex().nn.ProviderReadable();

		public void Init()
		{
			// These lambda subscriptions are never removed, so calling Init more than once would
			// refresh several times per change.
			GlobalObservers.canAttachProjectToProcore.OnChanged += (can) => Refresh();
			GlobalObservers.canDetachProjectFromProcore.OnChanged += (can) => Refresh();

			connectButton.onClick.AddListener(OnConnectBtnClick);
			// Edit reuses the connect handler; the screen picks its mode from whether the
			// integration is active.
			editButton.onClick.AddListener(OnConnectBtnClick);
			disconnectButton.onClick.AddListener(OnDisconnectBtnClick);
			retryDisconnectButton.onClick.AddListener(OnDisconnectBtnClick);
		}

		public void Refresh()
		{
			disabledContainer.SetActive(!IsIntegrationActive);
			enabledContainer.SetActive(IsIntegrationActive);

			if (IsIntegrationActive)
			{
				// Clears any loading or error state left from an earlier disconnect attempt.
				SetDisconnectable();
				UIHelper.SetPassive(disconnectButton, !GlobalObservers.canDetachProjectFromProcore.Value);
				// Edit is usable only when both detaching and attaching are allowed, the same
				// condition EditMode checks before applying.
				UIHelper.SetPassive(editButton, !GlobalObservers.canDetachProjectFromProcore.Value || !GlobalObservers.canAttachProjectToProcore.Value);
				organizationTitleLabel.text = ProcoreHelper.ProcoreOrganizationTitle;
				projectTitleLabel.text = ProcoreHelper.ProcoreProjectTitle;
				enabledModulesLabel.text = GetEnabledModulesText();
			}
			else
			{
				UIHelper.SetPassive(connectButton, !GlobalObservers.canAttachProjectToProcore.Value);
				descriptionLabel.text = UserText.ProcoreDescription;
			}
		}

		private string GetEnabledModulesText()
		{
			if (ProcoreHelper.IsZENROVEXIntegrationActive &&
				ProcoreHelper.IsRFIIntegrationActive)
			{
				// Example: with both modules active, this gives the RFI module name, a comma, then
				// the ZENROVEX module name, in that order.
				return $"{UserText.ProcoreRFIModule}, {UserText.ProcoreZENROVEXModule}";
			}
			if (ProcoreHelper.IsZENROVEXIntegrationActive)
			{
				return UserText.ProcoreZENROVEXModule;
			}
			if (ProcoreHelper.IsRFIIntegrationActive)
			{
				return UserText.ProcoreRFIModule;
			}
			return UserText.None;
		}

		private void OnConnectBtnClick()
		{
			Singleton<ProcoreIntegrationScreen>.Instance.Show();
		}

		private void OnDisconnectBtnClick()
		{
			string detachMessage = null;
			if (ProcoreHelper.IsZENROVEXIntegrationActive &&
				ProcoreHelper.IsRFIIntegrationActive)
			{
				detachMessage = UserText.DisableProcoreIntegrationFullyWarning;
			}
			else if (ProcoreHelper.IsZENROVEXIntegrationActive)
			{
				detachMessage = UserText.DisableProcoreZENROVEXOnlyWarning;
			}
			else if (ProcoreHelper.IsRFIIntegrationActive)
			{
				detachMessage = UserText.DisableProcoreRFIOnlyWarning;
			}

			// When neither module is active, no confirmation is shown and no detach request is
			// sent.
			if (detachMessage != null)
			{
				MessageBoxPopup.Instance.ShowConfirmation(detachMessage, UserText.Detach, UserText.Cancel, OnDisconnectConfirmAttemptDone);
			}
		}

		private void OnDisconnectConfirmAttemptDone(bool isConfirmed)
		{
			if (isConfirmed)
			{
				SetDisconnecting();
				ProcoreHelper.RequestDetachProject(OnDetachProjectRequestDone);
			}
		}

		/// <summary>
		/// On success, Refresh reads the observers again to pick the view. On failure, the error
		/// block is shown, and the retry button re-enters the confirmation flow.
		/// </summary>
		private void OnDetachProjectRequestDone(ResultInfo info)
		{
			if (info.IsOk)
			{
				Refresh();
			}
			else
			{
				errorLabel.text = UserText.FailedToDetachProcoreProject;
				SetError();
			}
		}

		/// <summary>
		/// The buttons, loading and error blocks are set as mutually exclusive, and the animation
		/// plays only while loading.
		/// </summary>
		private void SetDisconnectable()
		{
			buttonsBlock.SetActive(true);
			loadingBlock.SetActive(false);
			errorBlock.SetActive(false);
			loadingAnim.Stop();
		}

		private void SetDisconnecting()
		{
			buttonsBlock.SetActive(false);
			loadingBlock.SetActive(true);
			errorBlock.SetActive(false);
			loadingAnim.Play();
		}

		private void SetError()
		{
			buttonsBlock.SetActive(false);
			loadingBlock.SetActive(false);
			errorBlock.SetActive(true);
			loadingAnim.Stop();
		}
	}
}
