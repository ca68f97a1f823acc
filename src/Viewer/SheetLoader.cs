/*
 * Loads a sheet's full-view content through RevisionControl, then shows it either in a legacy
 * tiled view or, for PDF bodies, in the PDF view. Each Reload records the sheet UUID, and the
 * callbacks compare it and the abort flag, so a superseded or aborted load reports
 * SHEET_LOADED_TOO_LATE and leaves the view alone. Every outcome goes through one finish action
 * that hides the progress indicator before it calls OnFinished.
 */
using amazon.lib;
using System;
using static ralveto.Project;

public class SheetLoader   
{
    protected SheetFullscreenLogic.SharedData shared;

    // flag for stopping process if it takes to long (at least from outer source calls Reload)
    private bool abortLoading = false;
    /// <summary>
    /// Holds the UUID of the sheet from the latest Reload; a newer Reload overwrites it, which
    /// makes callbacks from earlier loads stale.
    /// </summary>
    private string currentLoadingSheetUUID;

    public SheetLoader( SheetFullscreenLogic.SharedData shared )
    {
        this.shared = shared;
    }

    protected SheetFullViewScreen view { get { return shared.view; } } 

    public enum LoadResult { OK, SHEET_LOADED_TOO_LATE, ERROR }

    public void AbortLoading()
    {
        abortLoading = true;
    }

    public void Reload(ralveto.Project.Sheet sheetDocument, UnityEngine.Rect? pos, Func<UnityEngine.RectOffset> MarginsGetter, System.Action<LoadResult> OnFinished)
    {
        // The flag is cleared here, so an abort only affects the load that is running when
        // AbortLoading is called.
        abortLoading = false;
        currentLoadingSheetUUID = sheetDocument.UUID;

        view.ToggleProgress(true);
        view.ClearView();

        Action<LoadResult> localFinishAct = (res) =>
        {
            view.ToggleProgress(false);
            OnFinished(res);
        };

        aux.Singleton<IssueFiltersPanel>.Instance.ClearCustomClusterFilter();

        System.Action<string> setSheet = null;

        if (sheetDocument.BodyType != Sheet.BodyTypeEnum.PDF)
        {
            setSheet = (string sheetPath) =>
            {
                if (abortLoading)
                    localFinishAct(LoadResult.SHEET_LOADED_TOO_LATE);
                else
                {
                    view.SetLegacyView(sheetPath, new MySheetTiles(sheetDocument), pos, MarginsGetter());
                    localFinishAct(LoadResult.OK);
                }
            };
        }
        else
        {
            setSheet = (string sheetPath) =>
            {
                string pdfLoadingSheetUUID = currentLoadingSheetUUID;
                System.Action<bool> onPdfOpened = (bool success) =>
                {
					// Checked again after the PDF opens, because another Reload may have started
					// while the file was opening.
					if (pdfLoadingSheetUUID != currentLoadingSheetUUID || abortLoading)
						localFinishAct(LoadResult.SHEET_LOADED_TOO_LATE);
					else if (success)
					{
						// using sheetDocument.PageNumber instead of PageSemantics because when view loaded and we are switch from
						// standart sheet viewer to fullscreen page semantics has memory...
						view.SetPdfView(pos, MarginsGetter());
						localFinishAct(LoadResult.OK);
					}
					else
					{
						view.ClearPdfView();
						localFinishAct(LoadResult.ERROR);
					}
                };
                // The PDF opens at zoom 1, with a zero offset and the sheet's stored rotation; pos
                // and margins are passed to SetPdfView afterwards.
                view.RefreshPdfView(sheetPath, sheetDocument.PageNumber, 1, UnityEngine.Vector2.zero, sheetDocument.Rotation, onPdfOpened);
            };
        }
        string loadingSheetUUID = currentLoadingSheetUUID;
        System.Action<ResultInfo, string> loadingProcessAct = (res, sheetPath) =>
        {
            // A download that finishes after a newer Reload or after an abort is reported as too
            // late; a failed result or an empty path counts as an error.
            if (loadingSheetUUID != currentLoadingSheetUUID || abortLoading)
                localFinishAct(LoadResult.SHEET_LOADED_TOO_LATE);
            else if (res.res == Result.SUCCESS && !string.IsNullOrEmpty(sheetPath))
                setSheet(sheetPath);
            else 
                localFinishAct(LoadResult.ERROR);
        };
        RevisionControl.Prj4_RequestContent(sheetDocument.Body, ContentSubtype.FULLVIEW, loadingProcessAct);
    }

}
