/*
 * Runs a sheet sub-mode where the user picks a sheet point to jump into 3D. The constructor
 * converts the sheet's viewports to UV rects and shows view.jumpTo3dManager with them and this
 * mode's callbacks. It also forces the super top toolbar hidden; Exit undoes both. Clicks and
 * cancel arrive in JumpTo3D_Handler and JumpTo3D_OnCancel, which re-raise them through OnClick and
 * OnCancel.
 */
using aux;
using markup;
using System;
using System.Collections.Generic;
using UnityEngine;

public class SheetJump3DMode : SheetModeBase
{
    public override bool CanCreateIssueFromThisMode { get { return false; } }

    public override bool CloseIssueTrackerWhenEnteringThisMode { get { return true; } }

    public override List<IGestureHandler> GetGestureHandlers()
    {
        return view.jumpTo3dManager.GetGestureHandlers();
    }

    public SheetJump3DMode(SheetFullscreenLogic.SharedData shared, ISheetView currentSheetView) : base(shared)
    {
        // Without a sheet view it logs and returns before any setup, so the manager is not shown
        // and nothing is subscribed.
        if (currentSheetView == null)
        {
            Debug.LogError("unsupported currentSheetView == null");
            return;
        }

        _IsGesturesActive.Value = true;
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;

        Vector2 sheetSize = currentSheetView.SheetExtents;

        // Stays empty when the sheet has no viewports; otherwise holds one UV rect per port.
        List<Rect> existingViewPorts = new List<Rect>();
        if (sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null && sheetDocument.sheet.viewPorts.Count > 0)
        {
            var existingPorts = sheetDocument.sheet.viewPorts;
            for(int i=0;i< existingPorts.Count;i++)
            {
                existingViewPorts.Add(SheetsHelper.GetPortRectUV(sheetDocument.sheet, existingPorts[i]));
            }
        }

        view.jumpTo3dManager.Show(JumpTo3D_Handler, JumpTo3D_OnCancel, sheetDocument, existingViewPorts, sheetSize,
            currentSheetView.GetVectorTexureView(), currentSheetView.GetDocumentRect(), currentSheetView.WidthInPoints);
        Subscribe();
    }

    public override void Exit()
    {
        Unsubscribe();
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        view.jumpTo3dManager.Close();
    }

    private void JumpTo3D_OnCancel()
    {
        if (OnCancel != null)
        {
            OnCancel();
        }
    }

    private void JumpTo3D_Handler(SheetsHelper.Transfrom2SceneData data)
    {
        if (OnClick != null)
        {
            OnClick(data);
        }
    }

    /// <summary>
    /// Set by the owner; when unset, cancel and jump do nothing.
    /// </summary>
    public Action OnCancel;
    public Action<SheetsHelper.Transfrom2SceneData> OnClick;

    public override void SetImageRect(Rect rect)
    {
        view.jumpTo3dManager.SetImageRect(rect);
    }
}
