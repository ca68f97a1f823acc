/*
 * Shows the connected Box folder shortcuts inside the integrations list screen, switching between
 * a disabled panel with a connect button and an enabled panel of pooled rows. Init hooks three
 * global observers so that any change to integration activity or to add/remove permissions
 * rebuilds the list through Refresh. Refresh first returns every row to the pool via Clear, then
 * spawns one row per shortcut from GetFolders, sorted by title. Detaching asks for confirmation
 * and marks the row as loading; when the asynchronous result arrives, it either releases the row
 * or stores the error on the model and redraws it. Init must run before Refresh, because it
 * creates the element list and initialises the pooler.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using amazon.lib;

using aux;

using zenrovex;
using zenrovex.maingallery;
using zenrovex.util;

using vim;

namespace integration.box
{
	[Serializable]
	public class BoxListSubview : IIntegrationListScreenSubview
	{
		[SerializeField]
		private RectTransform _container;

		public string IntegrationSortingLabel
		{
			get { return BoxHelper.GetZenrovex().nn.ProviderReadable(); }
		}
		
		public RectTransform container
		{
			get
			{
				return _container;
			}
		}
		
		public bool IsIntegrationActive
		{
			get { return GlobalObservers.isBoxIntegrationActive.Value; }
		}






		[Header("Disabled")]
		[SerializeField]
		private GameObject disabledContainer;
		[SerializeField]
		private Button connectProjectButton;
		[SerializeField]
		private ZText descriptionLabel;

		[Header("Enabled")]
		[SerializeField]
		private GameObject enabledContainer;
		[SerializeField]
		private Button connectNewFolderButton;
		[SerializeField]
		private BoxListSubviewElementPooler elementsPooler;


		/// <summary>
		/// Rows currently spawned from the pooler. Their events are unhooked before they are
		/// released, so a reused pooled row does not carry handlers over from its earlier use.
		/// </summary>
		private List<BoxListSubviewElement> elements;
		
		








		public void Init()
		{
			// Each observer handler ignores the new value and rebuilds the whole list.
			GlobalObservers.isBoxIntegrationActive.OnChanged += (isActive) => { Refresh(); };
			GlobalObservers.canAddBoxShortcut.OnChanged += (can) => { Refresh(); };
			GlobalObservers.canRemoveBoxShortcut.OnChanged += (can) => { Refresh(); };
			
			elements = new List<BoxListSubviewElement>();

			elementsPooler.Init();
			
			connectProjectButton.onClick.AddListener(HandleConnectProjectClick);
			connectNewFolderButton.onClick.AddListener(HandleConnectNewFolderClick);
		}

		public void Refresh()
		{
			// Clear comes first so that rows from the previous refresh go back to the pool before
			// new ones are spawned.
			Clear();
			
			disabledContainer.SetActive(!IsIntegrationActive);
			enabledContainer.SetActive(IsIntegrationActive);
			
			// Both connect buttons depend only on the add permission; the remove permission
			// reaches the rows through IsDisconnectable, set in GetFolders.
			UIHelper.SetPassive(connectProjectButton, !GlobalObservers.canAddBoxShortcut.Value);
			UIHelper.SetPassive(connectNewFolderButton, !GlobalObservers.canAddBoxShortcut.Value);

			var models = GetFolders();

			foreach (var model in models)
			{
				var element = elementsPooler.Spawn();

				element.Refresh(model);
				element.OnOpenClick += Element_OnOpenClick;
				element.OnDetachClick += Element_OnDetachClick;

				elements.Add(element);
			}

			descriptionLabel.text = UserText.BoxDescription;
		}

		/// <summary>
		/// Runs the detach flow for a shortcut as if its row's detach button had been clicked. It
		/// then returns the container of the row with the same Id, or null when no such row exists.
		/// The lookup happens right after the confirmation popup is shown, before any result
		/// arrives.
		/// </summary>
		public RectTransform ImitateOnDetachClick(vim.ProjectExternalLinks.Shortcut shortcut)
		{
			var model = new BoxListSubviewElementModel(shortcut);
			Element_OnDetachClick(model);

			var element = elements.Find(x => (x.Model.Id == model.Id));
			return element?.container;
		}








		private void HandleConnectProjectClick()
		{
			LSingleton<ConnectBoxFolderScreen>.Instance.Show();
		}

		private void HandleConnectNewFolderClick()
		{
			LSingleton<ConnectBoxFolderScreen>.Instance.Show();
		}


		private void Element_OnOpenClick(BoxListSubviewElementModel model)
		{
			// Opens the main gallery on the shortcut; the three trailing arguments are passed as
			// null.
			var openData = BoxOpenData.GetForShortcut(model.Shortcut, null, null, null);
			LSingleton<Gallery>.Instance.ShowMainGallery(openData);
		}

		
		private void Element_OnDetachClick(BoxListSubviewElementModel model)
		{
			// The result callback looks the row up again by Id, because the list may have been
			// rebuilt while the request ran and the original row object may no longer be shown.
			Action<ResultInfo> onDetachRequestDone = (ResultInfo resultInfo) =>
			{
				model.IsLoading = false;

				var uiElement = elements.Find(x => x.Model.Id == model.Id);

				if (resultInfo.IsOk)
				{
					if (uiElement != null)
					{
						elementsPooler.Release(uiElement);

						elements.Remove(uiElement);
						
						uiElement.OnOpenClick -= Element_OnOpenClick;
						uiElement.OnDetachClick -= Element_OnDetachClick;
					}

					// When the last row is removed, a full Refresh redraws the panels and rows
					// from the current shortcuts.
					if (elements.Count == 0)
					{
						Refresh();
					}
				}
				else
				{
					if (uiElement != null)
					{
						// On failure the row stays and is redrawn with the error stored on its
						// model.
						model.ErrorResult = resultInfo;
						uiElement.Refresh(model);
					}
				}
			};
			
			// Only a confirmed answer starts the request; cancelling leaves the model unchanged.
			Action<bool> onConfirmed = (bool isConfirmed) =>
			{
				if (isConfirmed)
				{
					// Loading is set and the old error cleared before the request, so the row can
					// show progress. onDetachRequestDone resets IsLoading on both outcomes.
					model.IsLoading = true;
					model.ErrorResult = null;

					var uiElement = elements.Find(x => x.Model.Id == model.Id);
					if (uiElement != null)
					{
						uiElement.Refresh(model);
					}

					BoxHelper.RequestRemoveShortcut(model.Shortcut, onDetachRequestDone);
				}
			};
			
			MessageBoxPopup.Instance.ShowConfirmation(UserText.DetachBoxFolderWarning,
			                                          UserText.Detach,
			                                          UserText.Cancel,
			                                          onConfirmed);
		}
		
		
		
		
		
		
		
		/// <summary>
		/// Builds one model per shortcut, each carrying the current remove permission, then sorts
		/// the models by Title with NameComparer.
		/// </summary>
		private List<BoxListSubviewElementModel> GetFolders()
		{
			bool canRemoveShortcut = GlobalObservers.canRemoveBoxShortcut.Value;
			var shortcuts = BoxHelper.GetShortcuts();
			var models = new List<BoxListSubviewElementModel>();

			foreach (var shortcut in shortcuts)
			{
				var model = new BoxListSubviewElementModel(shortcut);
				model.IsDisconnectable = canRemoveShortcut;

				models.Add(model);
			}

			models.Sort((x, y) => NameComparer.Instance.Compare(x.Title, y.Title));

			return models;
		}
		
		
		
		/// <summary>
		/// Unhooks each row's events before returning it to the pool, then empties the list.
		/// </summary>
		private void Clear()
		{
			foreach (var element in elements)
			{
				element.OnOpenClick -= Element_OnOpenClick;
				element.OnDetachClick -= Element_OnDetachClick;

				elementsPooler.Release(element);
			}

			elements.Clear();
		}
	}
}
