/*
 * Runs the sheet sub-mode in which the user draws viewport regions on the sheet through the view's
 * create-port manager, with gestures on and the top toolbar forced hidden until Exit. Each of the
 * three manager outcomes (done, cancel and remove-all) first raises OnCancel so the owner can
 * leave the mode. Done then loads the scene if needed and places the sheet in 3D with the drawn
 * region, while remove-all wipes the sheet's viewport metadata.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using static ralveto.Project;
using aux;

public class SheetCreateViewportMode : SheetModeBase
{
    public Action OnCancel;
    public override bool CanCreateIssueFromThisMode => true;

    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    ISheetView sheetView;

    public override List<IGestureHandler> GetGestureHandlers()
    {
        return view.createSheetPortManager.GetGestureHandlers();
    }

    /// <summary>
    /// A null sheetView logs an error and returns before any setup or subscription.
    /// </summary>
    public SheetCreateViewportMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView) : base(shared)
    {
        if (sheetView == null)
        {
            UnityEngine.Debug.LogError("unsupported sheetView == null");
            return;
        }

        this.sheetView = sheetView;

        _IsGesturesActive.Value = true;
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;

        view.EnterCreateViewPortMode
        (
            sheetView,
            sheetDocument,
            (rect, sheetSize) => CreateSheetPortManager_OnDone(rect, sheetSize),
            CreateSheetPortManager_OnCancel,
            CreateSheetPortManager_OnRemoveAllPorts
        );

        Subscribe();
    }

    public override void Exit()
    {
        Unsubscribe();
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        view.CloseCreateViewPortMode();
    }

    /// <summary>
    /// Placement uses the drawn region as UV bounds and runs only when the loader reports Loaded;
    /// any other state leaves the sheet unplaced.
    /// </summary>
    private void CreateSheetPortManager_OnDone(UnityEngine.Rect portsUV, UnityEngine.Vector2 sheetSize)
    {
        OnCancel?.Invoke();

        ui.screens.SceneScreen.LoadTheSceneIfNotLoaded((SceneLoader.StateEnum state) =>
        {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                aux.LSingleton<section.Manager>.Instance.PlaceThisSheetIn3D(
                    new section.SheetEditInput(sheetDocument, sheetSize, portsUV));
            }
        });
    }

    private void CreateSheetPortManager_OnCancel()
    {
        OnCancel?.Invoke();
    }

    /// <summary>
    /// Metadata is reset only when the sheet document, its sheet and its viewport list all exist.
    /// The shields are then redrawn from the emptied data.
    /// </summary>
    private void CreateSheetPortManager_OnRemoveAllPorts()
    {
        OnCancel?.Invoke();

        if (sheetDocument?.sheet?.viewPorts != null)
        {
            DropSheetMetaData(sheetDocument);

            view.RefreshViewportShields(sheetDocument, sheetView);
        }
    }

    /// <summary>
    /// The viewport list is replaced with an empty list rather than null, so the null check in the
    /// remove-all handler still passes afterwards. The changed data is written back through
    /// UpdateSSheet.
    /// </summary>
    private static void DropSheetMetaData(Sheet sheetDocument)
    {
        SSheet sheetData = sheetDocument.sheet;
        sheetData.viewPorts = new List<SViewPort>();
        sheetData.sceneBind = 0;
        sheetData.outline = null;
        sheetData.titleBlocksExtents = null;
        sheetData.deprecatedDocExtents = new vim.Vector2d();
        sheetDocument.UpdateSSheet(sheetData);
    }

    public override void SetImageRect(UnityEngine.Rect rect)
    {
        view.createSheetPortManager.SetImageRect(rect);
    }
}
