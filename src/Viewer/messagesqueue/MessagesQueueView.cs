/*
 * Drives the messages queue panel. Show builds one presenter per displayable message from
 * MessagesQueue, subscribes to message add/remove and language changes, and links the presenter
 * list to the list builder through holder; Close undoes each of those subscriptions and clears the
 * list. Severity toggles and the text filter both call RefreshFilter, which marks presenters as
 * filtered and redraws only when something changed. While visible it consumes all input, with
 * Escape triggering the close button.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using ui6;
using UnityEngine;

namespace messagesqueue
{
	[RequireComponent(typeof(ui.common.TransparencyAnimation))]
	[RequireComponent(typeof(ui.common.Area))]
	public class MessagesQueueView : MonoBehaviour, IToggleConsumer
	{
		[SerializeField]
		private iGUIElement container;
		
		[SerializeField]
		private ui.common.Animatable transparencyAnimation;
		
		[Space]
		[SerializeField]
		private SeverityFiltersView severityFiltersView;
		
		[SerializeField]
		private SimpleFilterViewImpl filterView;
		
		[SerializeField]
		private ui.common.Element clearAllBtn;
		
		[SerializeField]
		private ui.common.Element closeBtn;
		
		[SerializeField]
		private ui.common.Element blocker;

		[SerializeField]
		private CustomHeightListBuilderIGUI listBuilder;
		
		[SerializeField]
		private ui.common.Element emptyListLabel;
		
		[Space]
		[SerializeField]
		public MessagePresenterPrefabs prefabs;

		/// <summary>
		/// Hotkey triggers checked in Consume; only Escape, bound to the close button.
		/// </summary>
		private List<TriggerData> triggers;
		
		/// <summary>
		/// Shared with holder, so every add, remove or clear here is what the list builder sees.
		/// </summary>
		private List<IMessagePresenter> presenters;
		
		private ElementsHolderCustom<IMessagePresenter> holder;
		
		private MessagesQueue controller;

		
		public iGUIElement GestureBlockerElement => blocker;
		public bool IsActive => Visible;
		
		private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
		public event Action<bool> OnVisibleChanged
		{
			add => VisibleProp.OnChanged += value;
			remove => VisibleProp.OnChanged -= value;
		}
		
		/// <summary>
		/// Visibility lives in the transparency animation, and VisibleProp mirrors it so
		/// OnVisibleChanged fires only on a real change.
		/// </summary>
		public bool Visible
		{
			get => transparencyAnimation.Visible;
			private set
			{
				if (Visible == value) 
					return;
				
				transparencyAnimation.Visible = value;
				VisibleProp.Value = value;
			}
		}

		protected void Awake()
		{
			triggers = new List<TriggerData>()
			{
				TriggerData.Generate(closeBtn, new HotKeyConfig(KeyCode.Escape))
			};
			presenters = new List<IMessagePresenter>();
			holder = new ElementsHolderCustom<IMessagePresenter>(presenters);
			
			controller = LSingleton<MessagesQueue>.Instance;

			prefabs.InitPools();

			severityFiltersView.OnFlagsChanged += RefreshFilter;
			filterView.OnFilterValueChanged += RefreshFilter;
			
			blocker.clickCallback += () => { };
			closeBtn.clickCallback += Close;
			clearAllBtn.clickCallback += ClearBtn_clickCallback;

			iGUIHelper.RegisterMsg(VisibleProp, true, this);
		}

		/// <summary>
		/// Must be paired with Close: a second Show without Close would subscribe the handlers
		/// again and add every presenter twice.
		/// </summary>
		public void Show()
		{
			foreach (var message in controller.GetMessagesForDisplay())
			{
				var presenter = message.CreateQueueViewPresenter();
				if (presenter != null)
					presenters.Add(presenter);
			}
			
			// Refresh also resets the severity flags to NONE, so each Show starts unfiltered by
			// severity.
			severityFiltersView.Refresh(presenters);
			RefreshEmptyLabel();
			
			Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshLocale;
			
			controller.OnMessageAdded += Controller_OnMessageAdded;
			controller.OnMessageRemoved += Controller_OnMessageRemoved;
			
			listBuilder.LinkList(holder);
			listBuilder.IsActive = true;

			Visible = true;
		}

		private void RefreshEmptyLabel()
		{
			var isEmpty = presenters.Count == 0;
			// TrueForAll returns true on an empty list, so the isEmpty check goes first and the
			// empty text wins over the "all filtered out" text.
			var isAllFiltered = presenters.TrueForAll(x => x.isFiltered);
			emptyListLabel.enabled = isEmpty || isAllFiltered;
			if (isEmpty)
				emptyListLabel.Title = UserText.MessagesQueueEmpty;
			else if (isAllFiltered)
				emptyListLabel.Title = UserText.MessagesQueueAllElementsFilteredOut;
		}

		private void RefreshFilter()
		{
			var filterText = filterView.TextField.Value;
			var isAnyChanges = false;
			foreach (var presenter in presenters)
			{
				var oldIsFiltered = presenter.isFiltered;
				// A presenter is hidden when it does not match both the current text and the
				// severity flags.
				presenter.isFiltered = !presenter.MatchFilter(filterText, severityFiltersView.SeverityFlags);
				isAnyChanges |= presenter.isFiltered != oldIsFiltered;
			}

			// The label and list are refreshed only when at least one presenter's filtered state
			// flipped.
			if (isAnyChanges)
			{
				RefreshEmptyLabel();
				listBuilder.SetDirty();    
			}
		}

		private void Controller_OnMessageAdded(IMessage message)
		{
			var presenter = message.CreateQueueViewPresenter();
			if (presenter != null)
			{
				severityFiltersView.HandlePresenterAdded(presenter);
				presenters.Add(presenter);   
			}
			
			RefreshEmptyLabel();
			listBuilder.SetDirty();
		}

		private void Controller_OnMessageRemoved(IMessage message)
		{
			var idx = presenters.FindIndex(x => x.Guid == message.Guid);
			if (idx >= 0)
			{
				// The list element is released and the severity counter decremented while idx
				// still points at this presenter, before RemoveAt shifts the indices.
				holder.Get(idx).Release();
				severityFiltersView.HandlePresenterRemoved(presenters[idx]);
				presenters.RemoveAt(idx);
			}
			
			RefreshEmptyLabel();
			listBuilder.SetDirty();
		}

		private void ClearBtn_clickCallback()
		{
			// Only presenters currently visible are dismissed, and looping over the copy from
			// FindAll keeps the loop valid even if presenters changes meanwhile.
			var filteredItems = presenters.FindAll(x => !x.isFiltered);
			foreach (var presenter in filteredItems)
				presenter.TriggerDismissCommand();
		}

		/// <summary>
		/// Marks every message as read and drops the subscriptions made in Show before clearing
		/// presenters and the filter text.
		/// </summary>
		public void Close()
		{
			controller.MarkAllMessagesAsRead();
			controller.OnMessageAdded -= Controller_OnMessageAdded;
			controller.OnMessageRemoved -= Controller_OnMessageRemoved;
			Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged -= RefreshLocale;
			
			listBuilder.Release();
			listBuilder.IsActive = false;

			presenters.Clear();
			filterView.Clear();
			Visible = false;
		}

		private void RefreshLocale()
		{
			foreach (var presenter in presenters)
				presenter.RefreshLocale();
			RefreshEmptyLabel();
			listBuilder.SetDirty();
		}
		
		public void Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, triggers);
			// All remaining input is consumed after the triggers run, so none of it is left for
			// other consumers while the panel is active.
			inputData.ConsumeAllData();
		}

		public void Fill(Input2Log log)
		{
			log.Add(nameof(MessagesQueueView));
			TriggerData.Fill(log, triggers, true);
		}
	}
}
