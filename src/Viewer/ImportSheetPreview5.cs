/*
 * Drives a preview panel that shows one sheet, loaded either from a file path with page and
 * rotation or by an id, with zoom-in, zoom-out, fit and close buttons. Awake spawns the presenter
 * UI from a prefab and wraps it in a presenter, so Awake must run before SetSheet, Clear or any
 * button use. The presenter's content flag decides whether gesture input is on: with content, the
 * gesture system gets the sheet view and the GUI target as handlers; without it, gestures are
 * turned off. Showing or hiding the panel also switches the gesture system directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using loader;
using aux;

public class ImportSheetPreview5 : MonoBehaviour
{
    public event Action OnClose = () => { };

    [SerializeField] private Button zoomIn;
    [SerializeField] private Button fitToScreen;
    [SerializeField] private Button zoomOut;
    [SerializeField] private Button close;

    [SerializeField] GameObject container;

    [SerializeField] private Transform sheetPresenterParent;
    [SerializeField] private AnySheetPresenterUI sheetPresenterPrefab;
    AnySheetPresenter presenter;

    [SerializeField] private GestureTargetHandler5 guiTarget;
    [SerializeField] private GestureSystem gestureSystem;

    /// <summary>
    /// Needs the presenter built in Awake; the button handlers use ?. on this, so a missing sheet
    /// view makes them do nothing.
    /// </summary>
    ISheetView currentSheetView { get { return presenter.sheetView; } }

    public bool Visible {
        get {
            return container.activeSelf;
        }
        set {
            container.SetActive(value);
            // Setting true turns gestures on even when no sheet is loaded; the next change of the
            // content flag sets them again through RefreshGestureSystem.
            gestureSystem.SetActive(value);
        }
    }

    private const bool useMulipagedViewer = false;

    private void Awake()
    {
        var sheetPresenterUI = Instantiate(sheetPresenterPrefab, sheetPresenterParent);
        presenter = new AnySheetPresenter(sheetPresenterUI, VectorDocumentProcessor.DocumentTextureType.Default);
        // From here on, gesture handling follows the presenter's content flag.
        presenter.HasContent.SetHandlerAndRefresh(HandleLoadedChanged);

        zoomIn.onClick.AddListener(OnZoomIn);
        fitToScreen.onClick.AddListener(FitToScreenHandler);
        zoomOut.onClick.AddListener(OnZoomOut);
        close.onClick.AddListener(() => {
            OnClose();
        });
    }

    public void SetSheet(NN<string> path, int pageIndex, int rotation)
    {
        var load = new SheetLoadInputG<NN<string>>(path,
            p: new Page(pageIndex, rotation),
            successHandler: new SheetSuccessHandler(null, GetMargins)
            );
        presenter.LoadVector(load);
    }

    public void SetSheet(string uuid) {
        var successHandler = new SheetSuccessHandler(null, GetMargins);
        presenter.Load(new SheetUUID(uuid), false, false, successHandler);
    }

    private void HandleLoadedChanged(bool loaded)
    {
        RefreshGestureSystem();
	}

    private void RefreshGestureSystem()
    {
        if (presenter.HasContent.Value)
        {
            // The sheet view is listed before the GUI target, and this list replaces the handlers
            // the gesture system had before.
            gestureSystem.Refresh(new List<IGestureHandler>
            {
                currentSheetView,
                guiTarget
            });
            gestureSystem.SetActive(true);
        }
        else
        {
            gestureSystem.SetActive(false);
        }
    }

    public RectOffset GetMargins() {
        // Both SetSheet overloads hand this to the success handler as the margin source; only the
        // bottom inset is non-zero.
        return new RectOffset(0, 0, 0, 357);
    }

    public void Clear() {
        ClearCurrentSheetView();
    }

    private void ClearCurrentSheetView() {
        // This only aborts any load and empties the presenter; the panel's visibility is left as
        // it is.
        presenter.AbortLoadingAndClear();
    }

    #region Buttons Handlers
    private void OnZoomIn()
    {
        currentSheetView?.ZoomIn();
    }
    private void OnZoomOut()
    {
        currentSheetView?.ZoomOut();
    }
    private void FitToScreenHandler()
    {
        currentSheetView?.Fit();
    }
    #endregion
}
