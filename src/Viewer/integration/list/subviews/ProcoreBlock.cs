/*
 * Panel for the Procore entry in the integrations list. It switches between a connect container
 * and a connected container based on ProcoreHelper. Connect asks the integration screen to link
 * Procore. Disconnect first asks for confirmation, shows a loading state while the detach request
 * runs, then returns to the integrations list on success or shows an error whose retry button
 * repeats the same disconnect flow. Init wires the buttons and subscribes Refresh to availability
 * changes, so the buttons respond only after it has run.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using aux;
using ui5;

namespace integration.list.subviews
{
	[Serializable]
	public class ProcoreBlock
	{
		[Header("Disabled")]
		[SerializeField] private GameObject disabledContainer;
		[SerializeField] private Button connectButton;
		[SerializeField] private ZText descriptionLabel;

		[Header("Enabled")]
		[SerializeField] private GameObject enabledContainer;
		[SerializeField] private Button disconnectButton;
		[SerializeField] private Button retryDisconnectButton;
		[SerializeField] private ZText organizationTitleLabel;
		[SerializeField] private ZText projectTitleLabel;
		[SerializeField] private GameObject errorBlock;
		[SerializeField] private GameObject loadingBlock;
		[SerializeField] private ZText errorLabel;
		[SerializeField] private RawImageAnimation loadingAnim;

		public void Init()
		{
			ProcoreHelper.OnProcoreProjectActionsAvailabilityChanged += Refresh;
			connectButton.onClick.AddListener(OnConnectBtnClick);
			disconnectButton.onClick.AddListener(OnDisconnectBtnClick);
			retryDisconnectButton.onClick.AddListener(OnDisconnectBtnClick);
		}

		public void Refresh()
		{
			bool isConnected = ProcoreHelper.IsIntegrationActive;
			disabledContainer.SetActive(!isConnected);
			enabledContainer.SetActive(isConnected);
			if (isConnected)
			{
				SetDisconnectable();
				// The button stays visible but is set passive when the project cannot be detached;
				// the connect button below is handled the same way.
				UIHelper.SetPassive(disconnectButton, !ProcoreHelper.CanDetachProjectFromProcore());
				organizationTitleLabel.text = ProcoreHelper.ProcoreOrganizationTitle;
				projectTitleLabel.text = ProcoreHelper.ProcoreProjectTitle;
			}
			else
			{
				UIHelper.SetPassive(connectButton, !ProcoreHelper.CanAttachProjectToProcore());
				descriptionLabel.text = UserText.ProcoreDescription;
			}
		}

		private void OnConnectBtnClick()
		{
			Singleton<IntegrationScreen>.Instance.LinkIntegrations(IntegrationFlags.Procore);
		}
		
		private void OnDisconnectBtnClick()
		{
			Singleton<MessageBoxWindow>.Instance.ShowConfirmation(
				UserText.DisableProcoreIntegrationWarning,
				UserText.DisableProcoreIntegrationButton,
				UserText.Cancel,
				OnDisconnectConfirmAttemptDone);
		}

		private void OnDisconnectConfirmAttemptDone(bool isConfirmed)
		{
			if (isConfirmed)
			{
				// The loading state hides the disconnect button, so it cannot be pressed again
				// while the request runs.
				SetDisconnecting();
				ProcoreHelper.RequestDetachProject(OnDetachProjectRequestDone);
			}
		}

		private void OnDetachProjectRequestDone(ResultInfo info)
		{
			if (info.IsOk)
			{
				Singleton<IntegrationScreen>.Instance.ShowIntegrationsList();
			}
			else
			{
				errorLabel.text = UserText.FailedToDetachProcoreProject;
				SetError();
			}
		}

		/// <summary>
		/// Each of the three state methods sets the disconnect button, the loading block and the
		/// error block together, so only one of button, spinner or error is shown at a time.
		/// </summary>
		private void SetDisconnectable()
		{
			disconnectButton.gameObject.SetActive(true);
			loadingBlock.SetActive(false);
			errorBlock.SetActive(false);
			loadingAnim.Stop();
		}

		private void SetDisconnecting()
		{
			disconnectButton.gameObject.SetActive(false);
			loadingBlock.SetActive(true);
			errorBlock.SetActive(false);
			loadingAnim.Play();
		}

		private void SetError()
		{
			disconnectButton.gameObject.SetActive(false);
			loadingBlock.SetActive(false);
			errorBlock.SetActive(true);
			loadingAnim.Stop();
		}
	}
}
