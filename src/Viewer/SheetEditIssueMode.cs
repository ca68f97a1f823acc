/*
 * Opens the markup editor on an existing issue for editing and re-raises its done and cancel
 * callbacks as events, in the same way as the create mode. The issue's markups come split into two
 * packs: those over the issue texture go into the texture part when texture info exists, and those
 * over the sheet always go into the sheet part. Halftone allowance follows the editor flag while
 * subscribed, and Exit clears the events before closing the editor.
 */
using System;
using UnityEngine;

public class SheetEditIssueMode : SheetModeBase
{
    public event Action<markup.create.ReturnData> OnDone;
    public event Action OnCancel;

    public override bool CanCreateIssueFromThisMode => false;

    public SheetEditIssueMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView, Input input) : base(shared)
    {
        var onDone =
            new Action<markup.create.ReturnData>((returnData) => { OnDone?.Invoke(returnData); });

        var onCancel =
            new Action(() => { OnCancel?.Invoke(); });

        // The editor receives both the marker component and its data, wrapped together.
        var openData = new markup.create.OpenData(markup.create.OpenData.Mode.eEDIT, onDone, onCancel);
        openData.issueWrapper = new markup.create.OpenData.IssueObject(input.issue, input.issueData);
        // Position-setting mode starts only for issues that IsOverTexture reports as not over a
        // texture; otherwise the editor opens without it.
        openData.enterSetPositionMode = !MarkersHelper.IsOverTexture(input.issueData);

        // Without texture info the texture part is skipped, so the over-texture markups are not
        // passed at all. The issue pointer is not drawn on the texture part.
        if (input.texInfo != null)
        {
            openData.SetTexturePart(input.texInfo.Value,
                                    input.selectedMarkups.markupsOverTexture,
                                    input.screenshotProps, 
                                    drawIssuePointer:false);
                                    
        }

        openData.enabledPositioning = markup.create.OpenData.PositionMode.Mode2D;
        openData.SetSheetPart(sheetView, sheetDocument, sheetView, input.zoomHandler, input.selectedMarkups.markupsOverSheet);

        aux.LSingleton<MarkupEditor>.Instance.Open(openData);


        RefreshHalftoneAvailability();
        HandleSheetViewportMarginsChanged(false);
        Subscribe();
    }

    /// <summary>
    /// Events are nulled before Close, so a callback raised during closing reaches no subscriber.
    /// The flag is re-read once after unsubscribing.
    /// </summary>
    public override void Exit()
    {
        OnDone = null;
        OnCancel = null;
        Unsubscribe();

        RefreshHalftoneAvailability();
        aux.LSingleton<MarkupEditor>.Instance.Close();
    }

    protected override void Subscribe()
    {
        base.Subscribe();

        {
            aux.LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged += RefreshHalftoneAvailability;
        }
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();

        {
            aux.LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged -= RefreshHalftoneAvailability;
        }
    }

    void RefreshHalftoneAvailability()
    {
        bool enabled = aux.LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.Value;
        RefreshHalftoneAvailability( enabled );
    }

    void RefreshHalftoneAvailability(bool available)
    {
        _IsHalftoneAllowed.Value = available;
    }

    /// <summary>
    /// texInfo may be null, in which case no texture part is set; selectedMarkups supplies both the
    /// over-texture and the over-sheet packs.
    /// </summary>
    public struct Input
    {
        public MarkerComponent       issue;
        public vim.Marker            issueData;
        public markup.IssueMarkupPacks selectedMarkups;
        public issue.TextureInfo?      texInfo;
        public ImageGestureHandler.ImgProps screenshotProps;
        public IZoomButtonsHandler      zoomHandler;

        public Input(MarkerComponent issue,
                     vim.Marker      issueData,
                     markup.IssueMarkupPacks selectedMarkups,
                     issue.TextureInfo?      texInfo,
                     ImageGestureHandler.ImgProps screenshotProps,
                     IZoomButtonsHandler     zoomHandler
                    )
        {
            this.issue          = issue;
            this.issueData      = issueData;
            this.selectedMarkups= selectedMarkups;
            this.texInfo        = texInfo;
            this.screenshotProps= screenshotProps;
            this.zoomHandler    = zoomHandler;
        }
    }
}
