/*
 * Opens the shared MarkupEditor in three cases: creating an issue on the current sheet, editing an
 * existing marker's markups on the sheet and/or its screenshot texture, and editing a texture
 * pasted into chat. The sheet-based cases pass the active view both as the sheet view and as its
 * gesture handler, then recompute the viewport margins without animation. GetSheetData separately
 * builds marker data from a sheet position and adds a 3D mapping when one can be made.
 */
using System.Collections.Generic;
using UnityEngine;

public class SheetEditMarkupMode : SheetModeBase
{
    public SheetEditMarkupMode(SheetFullscreenLogic.SharedData shared) : base(shared)
    {
    }

    public override bool CanCreateIssueFromThisMode => false;

    /// <summary>
    /// Whenever this mode is left, the editor is closed after the base exit logic runs.
    /// </summary>
    public override void Exit()
    {
        base.Exit();
        MarkupEditor.Instance.Close();
    }

    public void CreateNewIssue( System.Action<markup.create.ReturnData> handlerDone,
                                System.Action handlerCancel,
                                IZoomButtonsHandler zoomHandler,
                                List<markup.IRawData> externalMarkups = null)
    {

        System.Action<markup.create.ReturnData> handlerDoneEx = (markup.create.ReturnData returnData) =>
        {
            handlerDone(returnData);
        };

        System.Action handlerCancelEx = () =>
        {
            handlerCancel();
        };

		// The cast to IGestureHandler below throws if the current view does not implement it.
		ISheetView view = this.view.GetView();
        markup.create.OpenData data = new markup.create.OpenData(markup.create.OpenData.Mode.eCREATION, handlerDoneEx, handlerCancelEx);
        // New issues start in position-setting mode and allow only 2D placement.
        data.enterSetPositionMode = true;
        data.enabledPositioning = markup.create.OpenData.PositionMode.Mode2D;
        data.SetSheetPart(view,
            sheetDocument, (IGestureHandler)view, zoomHandler, externalMarkups);
		MarkupEditor.Instance.Open(data);
        // Margins are recomputed right after opening, without animation.
        HandleSheetViewportMarginsChanged(animated: false);
	}

    public void HandleOnEditMarkup( MarkerComponent issue,
                                    vim.Marker issueData,
                                    markup.IssueMarkupPacks selectedMarkups,
                                    issue.TextureInfo? texInfo,
                                    ImageGestureHandler.ImgProps screenshotProps,
                                    System.Action<markup.create.ReturnData> handlerDone,
                                    System.Action handlerCancel,
                                    IZoomButtonsHandler zoomHandler)
    {
        markup.create.OpenData data = new markup.create.OpenData(markup.create.OpenData.Mode.eEDIT, handlerDone, handlerCancel);
        data.issueWrapper = new markup.create.OpenData.IssueObject(issue, issueData);
        // Position mode is entered only when the marker is not placed over its texture.
        data.enterSetPositionMode = !MarkersHelper.IsOverTexture(issueData);

        ISheetView view = this.view.GetView();

        // The texture part is added only when texture info was supplied; markups are split between
        // the texture part and the sheet part.
        if (texInfo.HasValue)
            data.SetTexturePart(texInfo.Value, selectedMarkups.markupsOverTexture, screenshotProps);
        data.enabledPositioning = markup.create.OpenData.PositionMode.Mode2D;
        data.SetSheetPart(view, sheetDocument, (IGestureHandler)view, zoomHandler, selectedMarkups.markupsOverSheet);
        MarkupEditor.Instance.Open(data);
        HandleSheetViewportMarginsChanged(animated: false);
    }

	public static SheetMarkerData GetSheetData(ralveto.Project.Sheet sheet, Vector2 pos)
	{
		SheetMarkerData sheetMarkerData = new SheetMarkerData(sheet, pos);
        SheetsHelper.Transfrom2SceneData transformData;
        // The 3D mapping is attached only when the sheet has sheet data and the position transform
        // succeeds; otherwise only the 2D position is kept.
        if ( sheet.sheet != null )
        {
            if ( SheetsHelper.TransformSheetPosition2Scene(sheet, pos, out transformData ) )
		        sheetMarkerData.Set3dData( new SheetMarkerMappingData(transformData.port, transformData.portUV, transformData.scenePos, transformData.viewDir));
        }
		return sheetMarkerData;
	}

    public void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData pasteData,
                                            System.Action<markup.create.ReturnData> handlerDone,
                                            System.Action handlerCancel)
    {

        markup.create.OpenData data = new markup.create.OpenData(markup.create.OpenData.Mode.eEDIT, handlerDone, handlerCancel);

        // Only a texture part is set, with an unknown background, null markups and props, and real
        // resolution; no sheet part is attached.
        data.SetTexturePart(new issue.TextureInfo(pasteData.texture, issue.BackgroundType.UNKNOWN),
            null, null, useRealResolution: true);
        MarkupEditor.Instance.Open(data);
    }
}
