using System;
using System.Collections.Generic;
using application.logic;
using aux;
using UnityEngine;
using Sheet = ralveto.Project.Sheet;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// The sheets gallery of the open project: its sheets in gallery order (DocumentsGallery), listed while
	/// the app is in its sheets screen; an item opens its sheet full view.
	/// </summary>
	public class SheetsGalleryController
	{
		readonly List<Sheet> sheets = new List<Sheet>();

		public bool IsVisible { get; private set; }
		public IList<Sheet> Sheets => sheets;

		public event Action OnRebuilt;

		public void SetVisible(bool visible)
		{
			if (IsVisible == visible)
				return;
			IsVisible = visible;
			if (visible)
				Rebuild();
		}

		public void Rebuild()
		{
			sheets.Clear();
			if (LoadedProject.Instance != null)
				sheets.AddRange(DocumentsGallery.Instance.GetOrderedSheets());
			OnRebuilt?.Invoke();
		}

		/// <summary>An item's click: the sheet opens in its full view.</summary>
		public void Open(Sheet sheet)
		{
			LSingleton<SheetFullscreenLogic>.Instance.Open(new SheetOpenData(sheet.UUID, SheetOpenData.Mode.NORMAL));
		}
	}

	/// <summary>The sheets gallery screen; shown while FeaturesController is in SHEETS_GALLERY_SCREEN.</summary>
	public class SheetsScreen : MonoBehaviour
	{
		public SheetsGalleryController Controller { get; } = new SheetsGalleryController();

		void Start()
		{
			var features = Singleton<FeaturesController>.Instance;
			features.CurrentStateChanged += HandleStateChanged;
			Controller.SetVisible(features.CurrentState == ScreensEnum.SHEETS_GALLERY_SCREEN);
		}

		void OnDestroy()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged -= HandleStateChanged;
		}

		/// <summary>Message and modal boxes are laid over the gallery and do not hide it.</summary>
		void HandleStateChanged(ScreensEnum from, ScreensEnum to)
		{
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.PROGRESS_SCREEN)
				return;
			Controller.SetVisible(to == ScreensEnum.SHEETS_GALLERY_SCREEN);
		}
	}
}
