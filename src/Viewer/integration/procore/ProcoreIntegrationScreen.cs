/*
 * A screen that hosts the Procore connect and edit UI through one current mode object. Entering or
 * exiting swaps the mode in UpdateMode: deactivate the old one, create a new one from the
 * visibility and the integration flag, activate it, then refresh the title. Visibility follows
 * feature-state changes in ProcessStateChanging. Closes by the user, through cancel, Escape or a
 * mode's hide request, revert the feature state and raise OnClosedByInternalUserActions. The
 * screen also registers as an input consumer, with Escape bound to the cancel button.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using application.logic;
using aux;
using input2;
using ralveto;
using vim;
using ui5;
using Daltalia.Localization;
using integration.procore.subviews;

namespace integration.procore
{
	public class ProcoreIntegrationScreen : Screen5, IToggleConsumer
	{
		private const ScreensEnum thisScreenEnum = ScreensEnum.PROCORE_INTEGRATION_SCREEN;

		//--------------------------------------------------------------

		[Header("Core")]
		[SerializeField] Canvas canvas = null;

		[Header("Header Bar")]
		[SerializeField] ZText contentTitleLabel = null;
		[SerializeField] Button cancelBtn = null;

		[Header("Components")]
		[SerializeField] OrganizationsBlock organization = null;
		[SerializeField] ProjectsBlock project = null;
		[SerializeField] ModesBlock modes = null;
		[SerializeField] ConnectBlock connect = null;
		[SerializeField] SuccessBlock success = null;

		/// <summary>
		/// Set in Start and replaced only by UpdateMode, which deactivates the old mode first so
		/// its listeners are removed.
		/// </summary>
		IProcoreIntegrationScreenMode currentMode;

		//--------------------------------------------------------------

		// IToggle Consumer
		public bool IsActive => IsVisible;

		List<TriggerData> triggers;

		// If screen was closed by back or escape button
		// but not by system calls
		public event Action OnClosedByInternalUserActions;

		protected override void Start()
		{
			base.Start();

			// The screen starts in the hidden mode, which raises no hide requests.
			currentMode = CreateMode(false);
			currentMode.Activate();

			organization.comboBox.SetDefaultButtonText(UserText.SelectProcoreOrganization, true);
			project.comboBox.SetDefaultButtonText(UserText.SelectProcoreProject, true);

			LoadedProject.OnProjectWasChanged += HandleProjectChanged;
			LoadedProject.OnProjectPropertiesWereChanged += HandleProjectChanged;
			Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshTitleLabel;
			RefreshTitleLabel();

			cancelBtn.onClick.AddListener(HandleCancelBtnClick);

			LSingleton<Input2>.Instance.RegisterMainLogic(this);
			// Escape acts as the cancel button.
			triggers = new List<TriggerData>()
			{
				TriggerData.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape)),
			};
		}

		public void Show()
		{
			Enter();
		}

		/// <summary>
		/// Opens the screen if needed, unchecks the documents toggle and applies through the
		/// current mode. In the edit mode this still shows the warning when documents were enabled.
		/// </summary>
		public void DisableProcoreZENROVEXIntegration()
		{
			if (!IsVisible)
			{
				Enter();
			}

			modes.documentsCheck.SetState(false);
			connect.SetIdle();
			currentMode.ImitateActionBtnClick();
		}

		/*************************
		 * Mode Processing
		 *************************/

		private IProcoreIntegrationScreenMode CreateMode(bool visible)
		{
			// Visible with an active integration gives EditMode, visible otherwise gives
			// ConnectMode, and not visible gives HiddenMode. Only the visible modes are hooked to
			// Mode_HideNeeded.
			if (visible)
			{
				if (GlobalObservers.isProcoreIntegrationActive.Value)
				{
					var editMode = new EditMode(organization, project, modes, connect, success);
					editMode.OnHideNeeded += Mode_HideNeeded;

					return editMode;
				}

				var connectMode = new ConnectMode(organization, project, modes, connect, success);
				connectMode.OnHideNeeded += Mode_HideNeeded;

				return connectMode;
			}

			return new HiddenMode(organization, project, modes, connect, success);
		}

		private void RefreshTitleLabel()
		{
			var titleFormat = currentMode.GetTitleFormat();
			// A title needs a non-empty format from the mode and a non-empty project title.
			// Example: HiddenMode returns null, so the label is cleared.
			if (!string.IsNullOrEmpty(titleFormat) && LoadedProject.Instance != null &&
				!string.IsNullOrEmpty(LoadedProject.Instance.Title))
			{
				contentTitleLabel.text = string.Format(titleFormat, LoadedProject.Instance.Title);
			}
			else
			{
				contentTitleLabel.text = string.Empty;
			}
		}

		/*************************
		 * Top Left Events
		 *************************/

		void HandleProjectChanged(ralveto.Project from, ralveto.Project to)
		{
			HandleProjectChanged(to);
		}

		void HandleProjectChanged(ralveto.Project proj)
		{
			// A null project leaves the current title in place.
			if (proj != null)
			{
				RefreshTitleLabel();
			}
		}

		void HandleCancelBtnClick()
		{
			CloseByInternalUserActions();
		}

		/*************************
		 * Mode
		 *************************/

		private void Mode_HideNeeded()
		{
			CloseByInternalUserActions();
		}

		/// <summary>
		/// Reverts the feature state and notifies listeners such as the link task; it does not call
		/// Exit directly.
		/// </summary>
		private void CloseByInternalUserActions()
		{
			Singleton<FeaturesController>.Instance.RevertState();
			OnClosedByInternalUserActions?.Invoke();
		}

		/*************************
		 * Visibility
		 *************************/

		void Enter()
		{
			IsMinimized = false;
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROCORE_INTEGRATION_SCREEN;
			UpdateMode(true);
		}

		void Exit()
		{
			IsMinimized = true;
			UpdateMode(false);
		}

		private void UpdateMode(bool isVisible)
		{
			currentMode.Deactivate();
			currentMode = CreateMode(isVisible);
			currentMode.Activate();
			RefreshTitleLabel();
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Message and modal boxes opening over the screen leave its visibility unchanged.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;

			bool state = to == ScreensEnum.PROCORE_INTEGRATION_SCREEN;

			// Equality means the visibility does not match the target. Example: the target is this
			// screen (state true) while it is minimized (true), so it calls Enter; another target
			// (false) while it is shown (IsMinimized false) calls Exit. Any other combination does
			// nothing.
			if (state == IsMinimized)
			{
				if (state)
				{
					Enter();
				}
				else
				{
					Exit();
				}
			}
		}

		/*************************
		 *  Input2
		 *************************/

		public void Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, triggers);
		}

		public void Fill(Input2Log log)
		{
			log.Add("IntegrationScreen");
			TriggerData.Fill(log, triggers, true);
		}
	}
}
