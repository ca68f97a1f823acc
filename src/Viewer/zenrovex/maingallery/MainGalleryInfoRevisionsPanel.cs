/*
 * Side panel for the selected gallery item. Init wires the controls once and starts hidden.
 * Refresh fills the labels and the toggle from a model and shows the panel, and HideAndClear drops
 * the selection. The panel takes no action itself: toggling offline, opening as a document or
 * folder, and picking a revision are raised as events for its owner.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using zenrovex.util;

namespace zenrovex.maingallery
{
	/// <summary>
	/// Side panel of the selected item: name, modified date, size, the "available offline" toggle
	/// and buttons to open the file as a document or show its folder. It raises requests only.
	/// </summary>
	public class MainGalleryInfoRevisionsPanel : MonoBehaviour, IZenrovexInfoFassad
	{
		[SerializeField] GameObject content;
		[SerializeField] ZText titleLabel;
		[SerializeField] ZText modifiedLabel;
		[SerializeField] ZText sizeLabel;
		[SerializeField] Toggle availableOfflineToggle;
		[SerializeField] Button openAsDocBtn;
		[SerializeField] Button openFileFolderBtn;
		/// <summary>
		/// This button is optional, and Init hides it when it is present.
		/// </summary>
		[SerializeField] Button openLastRevisionBtn;

		IMainGalleryItemModel selectedItem;
		/// <summary>
		/// Set while Refresh writes the toggle, so that assignment is not taken as a request from
		/// the user.
		/// </summary>
		bool refreshing;

		public event Action OnOpenAsDoc;
		public event Action OnOpenFileFolder;
		public event Action<bool> OnChangeSelectedItemAvailableOfflineRequested;
		public event Action<NN<IRevisionItem>> OnOpenSelectedItemWithSpecificRevisionRequested;

		public IMainGalleryItemModel SelectedItem => selectedItem;

		/// <summary>
		/// Each call adds the listeners again, so it should run once per panel.
		/// </summary>
		public void Init()
		{
			availableOfflineToggle.onValueChanged.AddListener(HandleOfflineToggle);
			openAsDocBtn.onClick.AddListener(() => OnOpenAsDoc?.Invoke());
			openFileFolderBtn.onClick.AddListener(() => OnOpenFileFolder?.Invoke());
			if (openLastRevisionBtn != null)
				openLastRevisionBtn.gameObject.SetActive(false);
			HideAndClear();
		}

		/// <summary>Asks for the selected file at a revision picked from its history.</summary>
		public void RequestRevision(IRevisionItem revision)
		{
			// A null revision is dropped without raising the event.
			var nn = NN<IRevisionItem>.TryCreate(revision);
			if (nn.HasValue)
				OnOpenSelectedItemWithSpecificRevisionRequested?.Invoke(nn.Value);
		}

		public void RefreshSelectedItem(IMainGalleryItemModel item)
		{
			if (item == null)
				HideAndClear();
			else
				Refresh(item);
		}

		public void RefreshInfoIfVisible()
		{
			// Nothing happens while the panel is hidden or empty, so a refresh cannot reopen a
			// panel that was closed.
			if (selectedItem != null && content.activeSelf)
				Refresh(selectedItem);
		}

		public void HideAndClear()
		{
			selectedItem = null;
			content.SetActive(false);
		}

		public void Refresh(IMainGalleryItemModel model)
		{
			selectedItem = model;
			refreshing = true;
			titleLabel.text = model.Title;
			modifiedLabel.text = model.ModifiedDate.HasValue ? model.ModifiedDate.Value.ToZENROVEXDateTimeString() : string.Empty;
			sizeLabel.text = model.Size.HasValue ? MainGalleryTableRow.FormatSize(model.Size.Value) : string.Empty;
			// Setting isOn fires onValueChanged when the value changes, and `refreshing` makes
			// HandleOfflineToggle ignore that call.
			availableOfflineToggle.isOn = model.IsAvailableOffline;
			availableOfflineToggle.gameObject.SetActive(model.CanBeAvailableOffline);
			openAsDocBtn.gameObject.SetActive(!model.IsFolder);
			refreshing = false;
			content.SetActive(true);
		}

		void HandleOfflineToggle(bool value)
		{
			if (!refreshing && selectedItem != null)
				OnChangeSelectedItemAvailableOfflineRequested?.Invoke(value);
		}
	}
}
