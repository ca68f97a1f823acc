/*
 * Opens the markup editor to create a new issue on the sheet, starting in position-setting mode
 * with 2D placement, and re-raises the editor's done and cancel callbacks as this mode's events.
 * While the mode is active, the base halftone flag follows the editor's Halftone2dVisibleFlags
 * through a subscription. Exit clears the events, unsubscribes, reads the flag once more and
 * closes the editor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SheetCreateIssueMode : SheetModeBase
{
    public event Action<markup.create.ReturnData> OnDone;
    public event Action OnCancel;

    public override bool CanCreateIssueFromThisMode => false;

    public SheetCreateIssueMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView, Input input) : base(shared)
    {
        // The lambdas read the events at call time, so handlers added after construction still
        // receive results.
        var onDone =
            new Action<markup.create.ReturnData>((returnData) => { OnDone?.Invoke(returnData); });

        var onCancel =
            new Action(() => { OnCancel?.Invoke(); });

        var openData = new markup.create.OpenData(markup.create.OpenData.Mode.eCREATION, onDone, onCancel);
        openData.enterSetPositionMode = true;
        openData.enabledPositioning = markup.create.OpenData.PositionMode.Mode2D;

        openData.SetSheetPart(sheetView, sheetDocument, sheetView, input.zoomHandler, input.externalMarkups);

        aux.LSingleton<MarkupEditor>.Instance.Open(openData);


        RefreshHalftoneAvailability();
        HandleSheetViewportMarginsChanged(false);
        Subscribe();
    }

    /// <summary>
    /// Events are cleared before Close, so if closing the editor raises done or cancel, no
    /// subscriber is notified.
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

    /// <summary>
    /// The parameterless overload is the change handler; it reads the editor's current flag and
    /// copies it into _IsHalftoneAllowed.
    /// </summary>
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
    /// externalMarkups defaults to null and is handed to SetSheetPart as given.
    /// </summary>
    public struct Input
    {
        public ISheetView           sheetView;
        public IZoomButtonsHandler  zoomHandler;
        public List<markup.IRawData>externalMarkups;

        public Input(ISheetView sheetView,
                     IZoomButtonsHandler zoomHandler,
                     List<markup.IRawData> externalMarkups = null
                    )
        {
            this.sheetView        = sheetView;
            this.zoomHandler      = zoomHandler;
            this.externalMarkups  = externalMarkups;
        }
    }
}
