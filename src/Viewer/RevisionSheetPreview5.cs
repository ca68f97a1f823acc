/*
 * Previews one revision of a sheet. SetSheet fills the header text and the navigation buttons,
 * requests the sheet content, and once it arrives shows it in the legacy view or the PDVF view,
 * chosen by the sheet's body type. Both views are used through IBasicSheetView, so the zoom, fit
 * and clear buttons act on whichever view is current. A progress indicator follows the loading
 * flag, and the gesture system is refreshed with the current view when loading finishes. Back,
 * previous, next and make-current clicks are passed on as events for the owner to handle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using aux;
using ui5;
using Sheet = ralveto.Project.Sheet;
using ContentSubtype = ralveto.Project.ContentSubtype;

public class RevisionSheetPreview5 : MonoBehaviour
{
	public event Action OnBack = delegate {};
	public event Action OnPrevious = delegate {};
	public event Action OnNext = delegate {};
	public event Action OnMakeCurrent = delegate {};

	[SerializeField] private Canvas canvas;
	
	[SerializeField] private ButtonToggle5 exportBtn;
	[SerializeField] private Button zoomIn;
	[SerializeField] private Button fitToScreen;
	[SerializeField] private Button zoomOut;
	[SerializeField] private Text docName;
	[SerializeField] private Button back;
	[SerializeField] private Button prev;
	[SerializeField] private Text revisionText;
	[SerializeField] private Button next;
	[SerializeField] private Button makerCurrent;
	[SerializeField] private GestureSystem gestureSystem;
	[SerializeField] private GestureTargetHandler5 guiTarget;

	[SerializeField] private LegacySheetPreview5 legacyView;
	[SerializeField] private PDVFSheetView5 pdvfView;

	[SerializeField] private GameObject progressContainer;

	private Sheet sheetDocument;
	private IBasicSheetView currentSheetView;

	private bool _isLoadingSheet;
	/// <summary>
	/// Setting this also shows or hides the progress container, so the loading state and the
	/// spinner always change together.
	/// </summary>
	private bool isLoadingSheet
	{
		get { return _isLoadingSheet; }
		set 
		{
			_isLoadingSheet = value;
			progressContainer.SetActive(_isLoadingSheet);
		}
	}

	/// <summary>
	/// The canvas and the gesture system are switched together, so a hidden preview does not keep
	/// taking gestures.
	/// </summary>
	public bool Visible
	{
		get { return canvas.enabled; }
		set 
		{ 
			canvas.enabled = value;
			gestureSystem.SetActive(value);
		}
	}

	private void Awake()
	{
		pdvfView.Init();
		legacyView.Init();
		exportBtn.clickCallback += HandleExport;
		zoomIn.onClick.AddListener(OnZoomIn);
		zoomOut.onClick.AddListener(OnZoomOut);
		fitToScreen.onClick.AddListener(FitToScreenHandler);
		back.onClick.AddListener(() => OnBack());
		prev.onClick.AddListener(() => OnPrevious());
		next.onClick.AddListener(() => OnNext());
		makerCurrent.onClick.AddListener(() => OnMakeCurrent());
		// Both views get the same margins up front because either one may become current later;
		// the 48-unit bottom margin matches the height taken off in GetFitRect.
		RectOffset margins = GetMargins();
		pdvfView.SetMargins(margins);
		legacyView.SetMargins(margins);
	}

	private void FitToScreenHandler()
	{
		if (currentSheetView != null)
			currentSheetView.FitToScreen();
	}

	public void SetSheet(Sheet sheetDoc, int revision, bool previousEnabled, bool nextEnabled, bool setCurrentEnabled)
	{
		sheetDocument = sheetDoc;
		if (sheetDocument == null)
			return;
		makerCurrent.interactable = setCurrentEnabled;
		revisionText.text = String.Format(UserText.DocumentRevisionX, revision);
		prev.interactable = previousEnabled;
		next.interactable = nextEnabled;
		docName.text = DocumentHelper.GetFullName(sheetDocument);
		// Drops the previous view before loading, so old content is not left on screen while the
		// new sheet loads.
		SetView(null);

		Action<string> setSheet = null;

		Action whenSheetIsFullyLoaded = () =>
		{
			isLoadingSheet = false;
			gestureSystem.Refresh(new List<IGestureHandler>() { currentSheetView, guiTarget });
			gestureSystem.SetActive(true);
		};

		if (sheetDocument.BodyType == Sheet.BodyTypeEnum.Legacy)
			setSheet = (string sheetName) =>
			{
				SetView(legacyView);
				legacyView.Refresh(sheetName, new MySheetTiles(sheetDocument));
				legacyView.FitToScreen();
				whenSheetIsFullyLoaded();
			};
		else
			setSheet = (string sheetName) =>
			{
				// PDVF loading is asynchronous, so this view becomes current only when its refresh
				// callback runs, not when Refresh is called.
				Action<bool> whenSheetLoadingComplete = (bool success) =>
				{
					SetView(pdvfView);
					pdvfView.FitToScreen();
					whenSheetIsFullyLoaded();
				};

				pdvfView.Refresh(sheetName, sheetDocument.PageNumber, 1, Vector2.zero, sheetDocument.Rotation, whenSheetLoadingComplete);
			};
			
		// Captured so the callback can tell whether SetSheet was called again for another sheet
		// before this content arrived; if so, the result is not shown.
		var loadcDoc = sheetDocument;
		isLoadingSheet = true;
		RevisionControl.Prj4_RequestContent(
			sheetDocument.Body,
			ContentSubtype.SHEET,
			(ResultInfo res, string name) =>
			{
				if (res.res == Result.SUCCESS)
				{
					if (loadcDoc == sheetDocument)
						setSheet(name);
					else
						UnityEngine.Debug.LogWarning("wrong sheet loaded");
				}
				else
				{
					// On failure the spinner is hidden and gestures are turned off, and the view
					// cleared above stays cleared.
					Trace.Error("sheet load failed");
					isLoadingSheet = false;
					gestureSystem.SetActive(false);
				}
			},
			null);		
	}

	private void SetView(IBasicSheetView view)
	{
		// Only a switch to a different view clears the old one; passing the current view again
		// just keeps it visible.
		if (currentSheetView != null && currentSheetView != view)
		{
			Clear();
		}
		currentSheetView = view;
		if (currentSheetView != null)
			currentSheetView.Visible = true;
	}
	
	public void Clear()
	{
		if (currentSheetView != null)
		{
			currentSheetView.Clear();
			currentSheetView.Visible = false;
			currentSheetView = null;
		}
	}

	private void HandleExport()
	{
		ExportToPdfOptions options = new ExportToPdfOptions();
		options.issuesIncluded = ExportToPdfOptions.IssuesIncluded.NONE;

		SheetExportToPDFHandler sheetExportToPDFHandler = new SheetExportToPDFHandler();
		sheetExportToPDFHandler.Export(sheetDocument, options);
	}

	private void OnZoomIn()
	{
		if (currentSheetView != null)
			currentSheetView.ZoomIn();
	}

	private void OnZoomOut()
	{
		if (currentSheetView != null)
			currentSheetView.ZoomOut();
	}

	public Rect GetFitRect()
	{
		// Full screen width and the screen height less the 48-unit bottom margin, e.g. a screen
		// 1080 high gives a rect 1032 high.
		return new Rect(
			0,
			0,
			UnityHelpers.ui3ScreenWidth,
			UnityHelpers.ui3ScreenHeight - 48);
	}

	public RectOffset GetMargins()
	{
		return new RectOffset(
			0,
			0,
			0,
			48);
	}
}
