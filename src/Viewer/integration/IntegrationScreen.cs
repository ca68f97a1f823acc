/*
 * Hosts the integration pages. Enter stores, as flags, the integrations that still need linking,
 * then shows one page for each pending flag (only Procore has a page). When none are left, it
 * either closes and runs a finish action passed in by the caller or falls back to the integrations
 * list. The cancel button and the Procore page's hide request both move on to the next pending
 * page, while Close reverts the features controller state. State changes from the features
 * controller open or minimize the screen, and project and language events refresh the title
 * labels.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using application.logic;
using aux;
using ui5;
using vim;
using ralveto;
using Daltalia.Localization;

namespace integration
{
	public sealed class IntegrationScreen : Screen5, IToggleConsumer
	{
		[Header("Core")]
		[SerializeField] private Canvas canvas;

		[Header("Header Bar")]
		[SerializeField] private ZText contentTitleLabel;
		[SerializeField] private ZText projectTitleLabel;
		[SerializeField] private Button closeBtn;
		[SerializeField] private Button cancelBtn;

		[Header("Contents")]
		[SerializeField] private list.ListIntegrationScreenContent integrationsListContent;
		[SerializeField] private procore.ProcoreIntegrationScreenContent procoreIntegrationContent;

		private const ScreensEnum thisScreenEnum = ScreensEnum.INTEGRATION_SCREEN;

		private Project customTargetProject;

		private IIntegrationScreenContent currentContent;
		private IntegrationFlags integrationsLeftToLink;
		private Action customOnFinishAction;
		
		public bool IsActive { get { return IsVisible; } }

		private List<TriggerData> triggers;

		protected override void Start()
		{
			base.Start();
			integrationsListContent.SetVisible(false);
			procoreIntegrationContent.SetVisible(false);

			procoreIntegrationContent.OnHideNeeded += TryShowNextRequestedContent;

			cancelBtn.onClick.AddListener(TryShowNextRequestedContent);
			closeBtn.onClick.AddListener(HandleCloseBtnClick);
			LoadedProject.OnProjectWasChanged += HandleProjectChanged;
			LoadedProject.OnProjectPropertiesWereChanged += HandleProjectChanged;
			Singleton<FeaturesController>.Instance.UpdateHistoryValidators += CheckNeedUpdateHistory;
			
			Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshContentTitleLabel;

			LSingleton<Input2>.Instance.RegisterMainLogic(this);
			// Escape is bound to both header buttons; ShowContent keeps just one of them active,
			// the close button on the list and the cancel button on a linking page.
			triggers = new List<TriggerData>
			{
				TriggerData.Generate(closeBtn, new HotKeyConfig(KeyCode.Escape)),
				TriggerData.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape))
			};
		}

		public void ShowIntegrationsList()
		{
			Enter(IntegrationFlags.None);
		}

		public void LinkIntegrations(IntegrationFlags integrations, Action customOnFinishAction = null)
		{
			Enter(integrations, customOnFinishAction);
		}

		private void Enter(IntegrationFlags integrations, Action customOnFinishAction = null)
		{
			// The browse statistic is recorded only when the screen was minimized, not when a
			// request arrives while it is already open.
			if (IsMinimized)
			{
				Statistics.AddStat(StatActionType.INTEGRATION_BROWSED);
			}

			IsMinimized = false;
			Singleton<FeaturesController>.Instance.CurrentState = thisScreenEnum;
			integrationsLeftToLink = integrations;
			this.customOnFinishAction = customOnFinishAction;
			TryShowNextRequestedContent();
		}

		private void Exit()
		{
			IsMinimized = true;
			Clear();
		}

		private void Clear()
		{
			customOnFinishAction = null;
			integrationsLeftToLink = IntegrationFlags.None;
		}

		private void TryShowNextRequestedContent()
		{
			if (integrationsLeftToLink == IntegrationFlags.None)
			{
				HandleAllRequestedContentShown();
				return;
			}
			// Procore is the only flag tried, so any other pending flag goes straight to the
			// finish handling.
			bool contentShown = TryShowContent(IntegrationFlags.Procore);
			if (!contentShown)
				HandleAllRequestedContentShown();
		}

		private void HandleAllRequestedContentShown()
		{
			if (customOnFinishAction != null)
			{
				// Copied to a local before Close, so the action still runs even if closing leads
				// to Exit and Clear, which set the field to null.
				var action = customOnFinishAction;
				Close();
				action();
			}
			else
			{
				ShowContent(IntegrationFlags.None);
			}
		}

		private bool TryShowContent(IntegrationFlags singleFlag)
		{
			// Checks that the whole flag is set, then XOR clears that bit, e.g. a pending value of
			// Procore becomes None, so the next cancel finishes.
			if ((integrationsLeftToLink & singleFlag) == singleFlag)
			{
				integrationsLeftToLink ^= singleFlag;
				ShowContent(singleFlag);
				return true;
			}

			return false;
		}

		private void ShowContent(IntegrationFlags singleFlag)
		{
			closeBtn.gameObject.SetActive(singleFlag == IntegrationFlags.None);
			cancelBtn.gameObject.SetActive(singleFlag != IntegrationFlags.None);

			if (currentContent != null)
			{
				currentContent.SetVisible(false);
				currentContent = null;
			}

			switch (singleFlag)
			{
				case IntegrationFlags.Procore:
					currentContent = procoreIntegrationContent;
					break;
				case IntegrationFlags.None:
					currentContent = integrationsListContent;
					break;
				default:
					currentContent = integrationsListContent;
					break;
			}

			currentContent.SetVisible(true);
			RefreshContentTitleLabel();
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Switching to a message box or a modal box leaves this screen as it is.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;

			bool toIsThis = to == thisScreenEnum;
			// Acts only when the target state and the screen disagree: going to this screen while
			// minimized opens the list, and leaving it while shown minimizes it and clears pending
			// requests.
			if (toIsThis == IsMinimized)
			{
				if (toIsThis)
				{
					ShowIntegrationsList();
				}
				else
				{
					Exit();
				}
			}
		}

		private bool CheckNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
		{
			if (from != thisScreenEnum)
				return true;
			
			// Returns false when the transition is from this screen back to itself or to any state
			// in the INSIGHTS_PHOTO_VIEW to INSIGHTS_PHONE_EDIT enum range, and true for every
			// other transition.
			if (to == thisScreenEnum || (ScreensEnum.INSIGHTS_PHOTO_VIEW <= to && to <= ScreensEnum.INSIGHTS_PHONE_EDIT))
				return false;
			
			return true;
		}

		private void RefreshContentTitleLabel()
		{
			if (currentContent == null) return;
			string format = currentContent.GetTitleFormat();
			// If the format or the project title is empty, the label keeps its previous text.
			if (!String.IsNullOrEmpty(format) && LoadedProject.Instance != null && !String.IsNullOrEmpty(LoadedProject.Instance.Title))
				contentTitleLabel.text = String.Format(format, LoadedProject.Instance.Title);
		}

		private void RefreshProjectTitleLabel()
		{
			projectTitleLabel.text = LoadedProject.Instance.Title;
		}

		private void HandleProjectChanged(Project from, Project to)
		{
			HandleProjectChanged(to);	
		}

		/// <summary>
		/// Both project events end up here; a null project leaves both labels unchanged.
		/// </summary>
		private void HandleProjectChanged(Project proj)
		{
			if (proj != null)
			{
				RefreshProjectTitleLabel();
				RefreshContentTitleLabel();
			}
		}

		private void HandleCloseBtnClick()
		{
			Close();
		}

		private void Close()
		{
			Singleton<FeaturesController>.Instance.RevertState();
		}

		public void Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, triggers);
		}

		public void Fill(Input2Log log)
		{
			log.Add("IntegrationScreen");
			TriggerData.Fill(log, triggers);
		}
	}
}
