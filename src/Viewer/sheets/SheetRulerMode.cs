/*
 * Runs measuring on a sheet by handing the sheet view's geometry to view.sheetRuler and passing
 * its results on. The constructor opens the ruler with the UV rects of the sheet's existing
 * viewports, the view's extents, width in points and document rect. It also passes two callbacks,
 * which become OnCancel and OnCreateIssue. While the mode is active, gestures, image-rect changes
 * and input go to the ruler. Exit unsubscribes, then closes the ruler.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Measuring on the sheet with the 2D ruler (the view's sheet ruler). Ends with Cancel, or with the
/// rulers made into a new issue (OnCreateIssue gets their markups).
/// </summary>
public class SheetRulerMode : SheetModeBase
{
    public event Action OnCancel;
    public event Action<List<markup.IRawData>> OnCreateIssue;

    readonly ISheetView sheetView;

    public override bool CanCreateIssueFromThisMode { get { return false; } }
    public override bool CloseIssueTrackerWhenEnteringThisMode { get { return true; } }

    public SheetRulerMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView) : base(shared)
    {
        this.sheetView = sheetView;
        // With no view, the constructor logs an error and stops before Show and Subscribe. Every
        // later override checks sheetView, so the ruler is never touched and gestures fall back to
        // the base handlers.
        if (sheetView == null)
        {
            Debug.LogError("unsupported sheetView == null");
            return;
        }
        _IsTopToolbarVisible.Value = false;
        _IsGesturesActive.Value = true;

        // This stays empty when there is no sheet document or it has no viewports.
        var existingViewPorts = new List<Rect>();
        var sheet = sheetDocument != null ? sheetDocument.sheet : null;
        if (sheet != null && sheet.viewPorts != null)
            foreach (var port in sheet.viewPorts)
                existingViewPorts.Add(SheetsHelper.GetPortRectUV(sheet, port));

        view.sheetRuler.Show(sheetDocument, existingViewPorts, sheetView.SheetExtents, sheetView.WidthInPoints,
            sheetView.GetDocumentRect(), sheetView, HandleCancel, HandleCreateIssue);
        Subscribe();
    }

    void HandleCancel()
    {
        if (OnCancel != null)
            OnCancel();
    }

    void HandleCreateIssue(List<markup.IRawData> rulers)
    {
        if (OnCreateIssue != null)
            OnCreateIssue(rulers);
    }

    public override List<IGestureHandler> GetGestureHandlers()
    {
        return sheetView != null ? view.sheetRuler.GetGestureHandlers() : base.GetGestureHandlers();
    }

    public override void SetImageRect(Rect rect)
    {
        if (sheetView != null)
            view.sheetRuler.SetImageRect(rect);
    }

    public override void Consume(input2.IReusableData inputData)
    {
        if (sheetView != null)
            view.sheetRuler.Consume(inputData);
    }

    public override void Exit()
    {
        Unsubscribe();
        if (sheetView != null)
            view.sheetRuler.Close();
    }
}
