/*
 * Drives a sign-in, hub pick, project pick and attach flow for the loaded project. Show starts it
 * through Begin, and a successful login leads to LoadHubs. A hub that is selected after loading,
 * or picked by the user, leads to LoadProjects, and the connect button then runs the attach. Every
 * request step increments requestGeneration and keeps its own copy, and its callback returns early
 * when the two differ. Starting a newer step, or being minimized, therefore silences every older
 * pending answer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using application.logic;
using aux;
using input2;
using ui5;

namespace integration.forge
{
	/// <summary>
	/// Screen connecting the loaded project to a Forge (Autodesk Docs) project: sign in, pick the hub,
	/// then the project, connect. A late answer of an earlier step is dropped.
	/// </summary>
	public class ForgeIntegrationScreen : Screen5, IToggleConsumer
	{
		[Header("Core")]
		[SerializeField] Canvas canvas = null;
		[SerializeField] ZText contentTitleLabel = null;
		[SerializeField] Button cancelBtn = null;

		[Header("Components")]
		[SerializeField] HubComboBox hubComboBox = null;
		[SerializeField] ProjectComboBox projectComboBox = null;
		[SerializeField] Button connectBtn = null;
		[SerializeField] GameObject loadingHolder = null;
		[SerializeField] RawImageAnimation loadingAnim = null;
		[SerializeField] ZText errorLabel = null;

		/// <summary>The user closed the screen (cancel, Escape, or done); not raised for closes by the system.</summary>
		public event Action OnClosedByInternalUserActions;

		public bool IsActive => IsVisible;

		List<TriggerData> triggers;
		int requestGeneration;

		protected override void Start()
		{
			base.Start();
			cancelBtn.onClick.AddListener(CloseByInternalUserActions);
			connectBtn.onClick.AddListener(HandleConnectClick);
			hubComboBox.OnUserSelectedItem += LoadProjects;
			projectComboBox.OnUserSelectedItem += RefreshConnect;
			// Escape acts as a click on the cancel button, so it closes the screen the same way.
			triggers = new List<TriggerData> { TriggerData.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape)) };
			LSingleton<Input2>.Instance.RegisterMainLogic(this);
		}

		public void Show()
		{
			IsMinimized = false;
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.FORGE_INTEGRATION_SCREEN;
			Begin();
		}

		void Begin()
		{
			// Taking a new generation here drops any hub, project or attach answer still pending
			// from an earlier showing, before the boxes are emptied.
			var generation = ++requestGeneration;
			contentTitleLabel.text = LoadedProject.Instance != null ? LoadedProject.Instance.Title : string.Empty;
			hubComboBox.Refresh(new List<HubWrapper>());
			projectComboBox.Refresh(new List<ProjectWrapper>());
			SetError(null);
			RefreshConnect();
			IntegrationLoginWindow.Instance.LoginToForge(isLoggedIn =>
			{
				// If the screen was reopened or minimized while login was pending, the answer is
				// ignored.
				if (generation != requestGeneration)
					return;
				if (isLoggedIn)
					LoadHubs();
				else
					CloseByInternalUserActions();
			});
		}

		void LoadHubs()
		{
			var generation = ++requestGeneration;
			SetLoading(true);
			Forge.RequestHubs((result, answer) =>
			{
				if (generation != requestGeneration)
					return;
				SetLoading(false);
				// A successful answer with no hubs shows the no-items text rather than an error
				// message.
				if (!result.IsOk || answer == null || answer.hubs == null || answer.hubs.Count == 0)
				{
					SetError(result.IsOk ? UserText.NoItems : zenrovex.maingallery.GalleryTexts.GetErrorText(result));
					return;
				}
				hubComboBox.Refresh(answer.hubs.FindAll(h => h.IsValid).ConvertAll(h => new HubWrapper(h)));
				// When the refreshed box already has a selection, projects load at once without
				// waiting for a user pick.
				if (hubComboBox.SelectedItem != null)
					LoadProjects();
			});
		}

		void LoadProjects()
		{
			var hub = hubComboBox.SelectedItem;
			// The old project list is emptied and connect made passive before the request, so a
			// project of the previous hub cannot be attached while the new list loads.
			projectComboBox.Refresh(new List<ProjectWrapper>());
			RefreshConnect();
			if (hub == null)
				return;
			// A new generation also silences a projects request still pending for a previously
			// picked hub.
			var generation = ++requestGeneration;
			SetLoading(true);
			Forge.RequestProjects(hub.hub.id, (result, answer) =>
			{
				if (generation != requestGeneration)
					return;
				SetLoading(false);
				if (!result.IsOk || answer == null || answer.projects == null || answer.projects.Count == 0)
				{
					SetError(result.IsOk ? UserText.NoItems : zenrovex.maingallery.GalleryTexts.GetErrorText(result));
					return;
				}
				SetError(null);
				projectComboBox.Refresh(answer.projects.FindAll(p => p.IsValid).ConvertAll(p => new ProjectWrapper(p)));
				RefreshConnect();
			});
		}

		void RefreshConnect()
		{
			UIHelper.SetPassive(connectBtn, hubComboBox.SelectedItem == null || projectComboBox.SelectedItem == null);
		}

		void HandleConnectClick()
		{
			var hub = hubComboBox.SelectedItem;
			var project = projectComboBox.SelectedItem;
			if (hub == null || project == null)
				return;
			// The attach takes its own generation, so a late project list cannot overwrite the
			// boxes while it runs.
			var generation = ++requestGeneration;
			SetLoading(true);
			Forge.RequestAttachCurrentProjectToForge(hub.hub, project.project, result =>
			{
				if (generation != requestGeneration)
					return;
				SetLoading(false);
				if (result.IsOk)
					CloseByInternalUserActions();
				else
					SetError(zenrovex.maingallery.GalleryTexts.GetErrorText(result));
			});
		}

		void SetLoading(bool loading)
		{
			loadingHolder.SetActive(loading);
			if (loading)
				loadingAnim.Play();
			else
				loadingAnim.Stop();
			// Connect stays passive while any request is in flight, so a second attach cannot
			// start over the first.
			UIHelper.SetPassive(connectBtn, loading);
		}

		void SetError(string text)
		{
			errorLabel.gameObject.SetActive(!string.IsNullOrEmpty(text));
			errorLabel.text = text ?? string.Empty;
		}

		void CloseByInternalUserActions()
		{
			// The feature state is reverted before listeners hear of the close.
			Singleton<FeaturesController>.Instance.RevertState();
			OnClosedByInternalUserActions?.Invoke();
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// A message or modal box shown over this screen leaves it unchanged.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;
			bool state = to == ScreensEnum.FORGE_INTEGRATION_SCREEN;
			// This acts only when the state really changes. Leaving this screen's state minimizes
			// it and bumps the generation so answers arriving meanwhile are dropped, and coming
			// back only restores it without restarting the flow.
			if (state == IsMinimized)
			{
				IsMinimized = !state;
				if (!state)
					++requestGeneration;
			}
		}

		public void Consume(IReusableData inputData)
		{
			// Triggers are built in Start, so input arriving earlier is ignored.
			if (triggers != null)
				Strategy.Consume(inputData, triggers);
		}

		public void Fill(Input2Log log)
		{
			log.Add("ForgeIntegrationScreen");
			if (triggers != null)
				TriggerData.Fill(log, triggers, true);
		}
	}
}
