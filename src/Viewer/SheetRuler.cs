/*
 * Provides a 2D ruler tool drawn over a sheet view. Each ruler pairs an arrow markup with a text
 * label that shows the measured distance, and the user can create, select, drag, delete and export
 * rulers. Host gestures arrive through Click, Press, Hover, DragStart, Drag and FinishDrag;
 * holding Ctrl switches to create-on-drag mode, and snapping, which exists only when the view is a
 * PDVFSheetView5, pulls endpoints to snap points. Distances come from a calculator that tries
 * manual viewports first, then document viewports, then the other viewports, and the shared
 * settings singleton's unit and accuracy events relabel all rulers while the tool is visible.
 * Start and Show read the ui that Init stores, so Init has to run first; SheetCalibration
 * separately stores calibration areas in a document's description.
 */
using aux;
using iGUI;
using markup;
using markup.create;
using System;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using UnityEngine;
using Daltalia.Localization;

public partial class SheetRuler : MarkupsShapeDrawer5WithUI<IEditableMarkup>, IGestureHandler, IHoverable, input2.IConsumer
{
    #region Defines
    /// <summary>
    /// Scale factors handed to MPRuler.Update on every relabel; mul2 sets the arrow stroke
    /// thickness as a fraction of the label text size, so a text size of 0.12 gives a stroke of
    /// 0.012.
    /// </summary>
    const float mul = 0.4f;
    const float mul2 = 0.1f;
    #endregion
    #region Public Fields
    // --- Accuracy Picker Start
    class AccuracyPicker
    {
        /// <summary>
        /// Each container is enabled only while the current units match it, so at most one accuracy
        /// combo is usable at a time; the combos both display and write the accuracy settings.
        /// </summary>
        private iGUIElement feetPickerContainer;
        private ui.common.ExpandableComboBox feetAccuracyPicker;
        private iGUIElement meterPickerContainer;
        private ui.common.ExpandableComboBox meterAccuracyPicker;

        /// <summary>
        /// Resolved through the settings singleton on every access, so the handlers always act on
        /// whatever settings object is current when they fire.
        /// </summary>
        private settings.Paramerters curSettings
        {
            get
            {
                return Singleton<SettingsService>.Instance.CurrentSettings;
            }
        }

        /// <summary>
        /// The i-th item of each list gets the i-th enum value from EnumUtil.GetValues as its Id,
        /// so item order must follow enum value order. Each list needs at least as many items as
        /// its enum has values, otherwise the List indexer throws. Because the Ids are enum values,
        /// SelectedItemId can later be cast straight to the enum and back.
        /// </summary>
        public AccuracyPicker(iGUIElement feetPickerContainer, ExpandableComboBox feetAccuracyPicker, List<RadioGroupItem> IncreasingAccuracyFeetItems, iGUIElement meterPickerContainer, ExpandableComboBox meterAccuracyPicker, List<RadioGroupItem> IncreasingAccuracyMeterItems)
        {
            this.feetPickerContainer = feetPickerContainer;
            this.feetAccuracyPicker = feetAccuracyPicker;

            this.meterPickerContainer = meterPickerContainer;
            this.meterAccuracyPicker = meterAccuracyPicker;

            var values = aux.EnumUtil.GetValues<settings.FeetAccuracyEnum>();

            for (var i = 0; i < values.Count; i++)
            {
                IncreasingAccuracyFeetItems[i].Id = (int)values[i];
            }

            var valuesMeter = aux.EnumUtil.GetValues<settings.MeterAccuracyEnum>();

            for (var i = 0; i < valuesMeter.Count; i++)
            {
                IncreasingAccuracyMeterItems[i].Id = (int)valuesMeter[i];
            }
        }

        /// <summary>
        /// The combos are first synced from settings, and then two-way links are added: a pick
        /// writes the setting, and a setting change re-selects the matching item. Every call
        /// subscribes another set of handlers to the settings events.
        /// </summary>
        public void Init()
        {
            RefreshPickersVisibility();
            RefreshFeetAccuracySelected();
            RefreshMeterAccuracySelected();
            feetAccuracyPicker.Items.OnSelectedItemWasChanged += (id) =>
            {
                curSettings.feetAccuracy = (settings.FeetAccuracyEnum)id;
            };
            curSettings.FeetAccuracyChanged += (obj) => {
                RefreshFeetAccuracySelected();
            };

            meterAccuracyPicker.Items.OnSelectedItemWasChanged += (id) =>
            {
                curSettings.meterAccuracy = (settings.MeterAccuracyEnum)id;
            };
            curSettings.MeterAccuracyChanged += (obj) => {
                RefreshMeterAccuracySelected();
            };

            curSettings.UnitsChanged += (obj) => {
                RefreshPickersVisibility();
            };
        }

        private void RefreshFeetAccuracySelected()
        {
            feetAccuracyPicker.Items.SelectedItemId = (int)this.curSettings.feetAccuracy;
        }

        private void RefreshMeterAccuracySelected()
        {
            meterAccuracyPicker.Items.SelectedItemId = (int)this.curSettings.meterAccuracy;
        }

        /// <summary>
        /// Any units other than Meters and Feet, such as Millimeters, disable both pickers,
        /// matching GetCurrentFormat's single millimetre format.
        /// </summary>
        private void RefreshPickersVisibility()
        {
            meterPickerContainer.setEnabled(curSettings.Units == settings.UnitsEnum.Meters);
            feetPickerContainer.setEnabled(curSettings.Units == settings.UnitsEnum.Feet);
        }
    }
    // --- Accuracy Picker End

    settings.Paramerters curSettings
    {
        get
        {
            return Singleton<SettingsService>.Instance.CurrentSettings;
        }
    }

    #region Visible
    bool _visible;
    /// <summary>
    /// The setter keeps the local flag, the base flag and the UI container's enabled state in step.
    /// The unit and accuracy handlers and LateUpdate read the getter so they skip work while the
    /// tool is hidden.
    /// </summary>
    public override bool Visible
    {
        get
        {
            return _visible;
        }
        set
        {
            _visible = value;
            base.Visible = _visible;
            this.ui.container.setEnabled(_visible);
        }
    }
    #endregion
    #endregion
    #region Private Fields
    // --- Accuracy Picker Start
    AccuracyPicker accuracyPickers;
    // --- Accuracy Picker End

    SheetRulerUI ui;

    /// <summary>
    /// Built in Init with UpdateHoveringCursor as its callback; Press and Hover only forward to it.
    /// </summary>
    HoverBuffer hoverBuffer;
    #endregion
    #region Internal Fields
    /// <summary>
    /// Both are supplied by Show; Close clears OnCancel, and AddMarker_onCreateMarker does nothing
    /// while OnCreateIssue is null.
    /// </summary>
    System.Action OnCancel;
    System.Action<List<IRawData>> OnCreateIssue;
    MarkupDragComponent<SheetRuler, IEditableMarkup> dragComponent;
    HoverCursorComponent<SheetRuler, IEditableMarkup> hoverComponent;
    Rect sheetRect;
    PDVFSheetView5 pdfView;
    SheetRulerSnapping snapping;
    ralveto.Project.Sheet sheetDoc;
    /// <summary>
    /// Only ChangeSelectedMarkup assigns this field, which keeps the line's handle and selection
    /// visibility consistent with it.
    /// </summary>
    MPRuler selectedRuler;
    /// <summary>
    /// Kept in creation order; Click and GetFrontMarkupByCondition scan from the end, so later
    /// rulers count as being on top.
    /// </summary>
    List<MPRuler> rulers = new List<MPRuler>();
    SelectedClickStrategy selectedClickStrategy;
    ClickStrategy<IEditableMarkup> clickStrategy;
    /// <summary>
    /// Rebuilt by SetupDistanceCalculator on each Show and passed to every ruler in CreateRuler.
    /// </summary>
    SheetDistanceCalculator distanceCalculator;

    /// <summary>
    /// The marker at the current snap point. DrawSnapping spawns it lazily and
    /// ToggleSnappingShapeOff recycles it; it is null while no marker is shown.
    /// </summary>
    SnappingSheetHandle5 spawnedSnap;

    // --- hotkeys
    input2.ConsumersQueueAll queue;
    #endregion

    #region Lifecycle
    /// <summary>
    /// A single SelectedClickStrategy instance goes to both the ClickStrategy and the drag
    /// component. The hover component gets the ClickStrategy built around it. Button callbacks and
    /// hotkeys are attached here, and calling Init again would attach them a second time.
    /// </summary>
    public void Init(MarkupsViewDecorator.TextureType textureType, SheetRulerUI ui)
    {
        Init(textureType);
        this.ui = ui;

        selectedClickStrategy = new SelectedClickStrategy();
        clickStrategy = new ClickStrategy<IEditableMarkup>(selectedClickStrategy);
        dragComponent = new MarkupDragComponent<SheetRuler, IEditableMarkup>(this, selectedClickStrategy);
        hoverComponent = new HoverCursorComponent<SheetRuler, IEditableMarkup>(this, clickStrategy);
        hoverBuffer = new HoverBuffer(UpdateHoveringCursor);

        ui.cancel.clickCallback += Cancel_clickCallback;
        ui.newRuler.clickCallback += NewRuler_clickCallback;
        ui.deleteRuler.clickCallback += DeleteRuler_clickCallback;
        ui.addMarker.onCreateMarker += AddMarker_onCreateMarker;
        ui.ctrlDragToCreateTip.Init("ctrlDragToCreateTipSaveKey", GetLocalizedTip, true);

        InitHotkeys();
    }

    /// <summary>
    /// Reads this.ui, which Init sets. The units combo writes the units setting, and the settings
    /// events lead back to HandleUnitsChanged and HandleAccuracyChanged.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        accuracyPickers = new AccuracyPicker(this.ui.feetPickerContainer, this.ui.feetAccuracyPicker, this.ui.IncreasingAccuracyFeetItems, this.ui.meterPickerContainer, this.ui.meterAccuracyPicker, this.ui.IncreasingAccuracyMeterItems);
        accuracyPickers.Init();

        units.Items.OnSelectedItemWasChanged += (id) => {
            curSettings.Units = (settings.UnitsEnum)id;
        };

        curSettings.UnitsChanged += HandleUnitsChanged;
        curSettings.FeetAccuracyChanged += obj => { HandleAccuracyChanged(); };
        curSettings.MeterAccuracyChanged += obj => { HandleAccuracyChanged(); };
    }

    /// <summary>
    /// While the tool is hidden nothing happens; Show re-selects the units item from settings, so
    /// the combo is correct again when the tool next opens.
    /// </summary>
    private void HandleUnitsChanged(settings.UnitsEnum unit)
    {
        if (Visible)
        {
            units.Items.SelectedItemId = (int)unit;
            UpdateRulers();
        }
    }

    private void HandleAccuracyChanged()
    {
        if (Visible)
        {
            UpdateRulers();
        }
    }

    /// <summary>
    /// Each UpdateRuler call recomputes one ruler's label text, label placement and stroke
    /// thickness.
    /// </summary>
    private void UpdateRulers()
    {
        foreach (var ruler in rulers)
        {
            UpdateRuler(ruler);
        }
    }
    // --- Accuracy Picker End

    private void AddMarker_onCreateMarker()
    {
        // Exports all label texts first and then all lines, so n rulers give n labels followed by
        // n arrows; two rulers give [text0, text1, line0, line1]. Each markup is locked before
        // conversion: labels become non-editable and lines non-movable.
        ctrlDragToCreateTip.HideIfVisible();
        if (OnCreateIssue != null)
        {
            List<IRawData> items = new List<IRawData>();
            foreach (var ruler in rulers)
            {
                ruler.text.SetCanEditText(false);
                items.Add(ruler.text.Convert2Raw());
            }
            foreach (var ruler in rulers)
            {
                ruler.line.SetMovable(false);
                items.Add(ruler.line.Convert2Raw());
            }

            OnCreateIssue(items);
        }
    }

    /// <summary>
    /// Does nothing when no ruler is selected. The two markups are removed only if the ruler was
    /// still in the list, and the selection is cleared either way.
    /// </summary>
    private void DeleteRuler_clickCallback()
    {
        ctrlDragToCreateTip.HideIfVisible();
        if (selectedRuler != null)
        {
            if (rulers.Remove(selectedRuler))
            {
                RemoveMarkup(selectedRuler.line);
                RemoveMarkup(selectedRuler.text);
            }
            ChangeSelectedMarkup(null);
        }
    }

    /// <summary>
    /// Places a horizontal ruler 300 screen units long centred on the screen, then selects it; on a
    /// 1920x1080 screen the ends start at (810,540) and (1110,540) before conversion to local sheet
    /// coordinates.
    /// </summary>
    private void NewRuler_clickCallback()
    {
        ctrlDragToCreateTip.HideIfVisible();
        var centerScreen = new Vector2(aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight) * 0.5f;

        var spos1 = centerScreen - new Vector2(150, 0);
        var spos2 = centerScreen + new Vector2(150, 0);

        var ruler = CreateRuler(TransformPointToLocal(spos1), TransformPointToLocal(spos2));

        ChangeSelectedMarkup(ruler);
    }

    /// <summary>
    /// Normalises the sheet, stores the callbacks, syncs the units combo and clears the selection.
    /// It then refreshes the view with existing viewports drawn as green rectangles, makes the tool
    /// visible, sets up snapping when possible and builds the distance calculator used by rulers
    /// created afterwards.
    /// </summary>
    public void Show(ralveto.Project.Sheet sheetDoc, List<Rect> existingViewPorts, Vector2 sheetSize, float widthPoints, Rect rect, ISheetView sheetView, System.Action OnCancel, System.Action<List<IRawData>> OnCreateIssue)
    {
        this.sheetDoc = sheetDoc;

        // The sheet rect is scaled to width 1 with height equal to the aspect ratio; a sheetSize
        // of (2000,1000) gives Rect(0,0,1,0.5). CreatePortByUV depends on this height.
        sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);
        this.widthPoints = widthPoints;

        this.OnCancel = OnCancel;
        this.OnCreateIssue = OnCreateIssue;

        pdfView = sheetView as PDVFSheetView5;

        units.Items.SelectedItemId = (int)curSettings.Units;
        ChangeSelectedMarkup(null);

        // Handed to Refresh instead of being run here, so the viewport rectangles are added
        // whenever Refresh invokes it.
        System.Action action = () =>
        {
            foreach (var item in existingViewPorts)
            {
                var mrkp = CreatePortByUV(item);
                SetColor(mrkp);
                AddMarkup(mrkp);
            }
        };

        Refresh(action, pdfView, rect);

        Visible = true;

        // Snapping needs a PDVFSheetView5; with any other view it stays null and every snapping
        // branch below is skipped.
        if (pdfView != null)
        { 
            snapping = new SheetRulerSnapping(pdfView);
            RecalculateSnapping();
        }

        SetupDistanceCalculator();

        // When ShowIfNotRemembered reports that it did not show the tip, any tip still visible is
        // hidden.
        if (!ctrlDragToCreateTip.ShowIfNotRemembered())
        {
            ctrlDragToCreateTip.HideIfVisible();
        }
    }

    /// <summary>
    /// With a PDVFSheetView5 the precise calculator is built from the view's document viewports.
    /// Otherwise the common calculator receives null and skips its precise step.
    /// </summary>
    private void SetupDistanceCalculator()
    {
        PreciseSheetDistanceCalculator preciseSheetDistanceCalculator = null;
        if (pdfView != null)
        {
            preciseSheetDistanceCalculator = new PreciseSheetDistanceCalculator(pdfView, pdfView.GetDocumentViewports());
        }

        distanceCalculator = new CommonSheetDistanceCalculator(sheetDoc, preciseSheetDistanceCalculator);
    }

    public void Cancel()
    {
        ctrlDragToCreateTip.HideIfVisible();
        if (OnCancel != null) OnCancel();
    }

    /// <summary>
    /// The tool comes first in the list and the UI blockers second.
    /// </summary>
    public List<IGestureHandler> GetGestureHandlers()
    {
        List<IGestureHandler> list = new List<IGestureHandler>();
        list.Add(this);
        list.Add(this.ui.guiBLockers);
        return list;
    }

    /// <summary>
    /// Ends any drag and removes the snap marker, closes hover handling, stops snapping and drops
    /// it. It then hides the tool, clears OnCancel, and removes all markups and rulers through
    /// Clear.
    /// </summary>
    public void Close()
    {
        ctrlDragToCreateTip.HideIfVisible();
        FinishDrag();
        hoverComponent.Close();

        if (snapping != null)
        { 
            snapping.StopAndClear();
            snapping = null;
        }

        Visible = false;
        OnCancel = null;
        Clear();
    }

    private void Cancel_clickCallback()
    {
        Cancel();
    }
    #endregion

    #region Ctrl Drag To Create Tip
    private NotificationTip ctrlDragToCreateTip { get { return this.ui.ctrlDragToCreateTip; } }

    /// <summary>
    /// The format receives the localized "New" label and the literal key name "Ctrl", which matches
    /// CreateOnDragMode accepting either Control key.
    /// </summary>
    private string GetLocalizedTip()
    {
        var newMenuItemText = Singleton<LocalizationImpl>.Instance.Localize("New");
        return string.Format(UserText.CtrlDragToCreateNew2dRulerTip, newMenuItemText, "Ctrl");
    }
    #endregion

    #region Markup Handling

    private ui.common.ExpandableComboBox units { get { return this.ui.units; } }

    /// <summary>
    /// The point is transformed once and tested against rulers from last to first, so the newest
    /// ruler wins where rulers overlap. A hit on either the line or the label selects that ruler,
    /// and a miss clears the selection. Returns whether anything was hit.
    /// </summary>
    public bool Click(Vector2 mouse)
    {
        var mouseT = TransformPointToLocal(mouse);

        bool clicked = false;
        for (var i = rulers.Count - 1; i >= 0; i--)
        {
            var item = rulers[i];
            if (item.IsClicked(mouseT))
            {
                clicked = true;
                ChangeSelectedMarkup(item);
                break;
            }
        }
        if (!clicked)
        {
            ChangeSelectedMarkup(null);
        }

        return clicked;
    }

    /// <summary>
    /// These gesture callbacks all decline by returning false; ZoomGesture forwards to Wheel, which
    /// also returns false.
    /// </summary>
    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }

    public virtual bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return false;
    }

    /// <summary>
    /// Returns early when the selection does not change. Otherwise it hides the old ruler's handles
    /// and selection and shows the new ruler's; passing null only deselects.
    /// </summary>
    private void ChangeSelectedMarkup(MPRuler markup)
    {
        if (selectedRuler == markup) return;

        if (selectedRuler != null)
        {
            selectedRuler.line.ToggleHandlesVisible(false);
            selectedRuler.line.ShowSelection = false;
        }
        selectedRuler = markup;
        if (selectedRuler != null)
        {
            selectedRuler.line.ShowSelection = true;
            selectedRuler.line.ToggleHandlesVisible(true);
        }
    }

    /// <summary>
    /// Builds a red arrow with type-4 heads at both ends, plus a text rect with no fill or stroke
    /// and red centred text, first anchored at tpos1. The ruler is appended to the list, so it is
    /// topmost for hit tests, and both markups are added before UpdateRuler places the label and
    /// computes its text.
    /// </summary>
    private MPRuler CreateRuler(Vector2 tpos1, Vector2 tpos2)
    {
        var line = new MPArrow(new ArrowMarkupData(tpos1, tpos2), GetAuxData(), false);
        line.eArrowStart = ArrowheadTypeEnum.Type4;
        line.eArrowEnd = ArrowheadTypeEnum.Type4;
        line.eStrokeColor = ColorTypeEnum.Red;

        var text = new MPRect(new RectMarkupData(eRectType.TEXT, tpos1), GetAuxData());
        text.eOpacity = OpacityTypeEnum.None;
        text.eStrokeType = LineTypeEnum.None;
        text.eTextColor = ColorTypeEnum.Red;
        text.textAlignment = TextAlignmentEnum.Center;

        var ruler = new MPRuler(mupView, line, text, distanceCalculator);
        rulers.Add(ruler);

        AddMarkup(ruler.line);
        AddMarkup(ruler.text);

        UpdateRuler(ruler);


        return ruler;
    }

    /// <summary>
    /// Left empty; the label's size and position are set by MPRuler.RefreshTextSize after the text
    /// is measured.
    /// </summary>
    protected override void UpdateMarkupTextExtents(IEditableMarkup mrkp)
    {
    }

    #region Create on dragging mode
    /// <summary>
    /// Read live from the keyboard on every call, so pressing or releasing Ctrl between gestures
    /// changes which branch the next hover or DragStart takes. Drag itself does not check it.
    /// </summary>
    private bool CreateOnDragMode()
    {
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    #endregion

    private void UpdateRuler(MPRuler ruler)
    {
        ruler.Update(currentImageRect.size, widthPoints, mul, mul2);
    }

    #region Hovering Cursor

    /// <summary>
    /// Both Press and Hover go through the hover buffer, which in turn calls UpdateHoveringCursor.
    /// </summary>
    public bool Press(Vector2 mouse)
    {
        return hoverBuffer.Press(mouse);
    }

    public bool Hover(Vector2 mouse)
    {
        return hoverBuffer.Hover(mouse);
    }

    /// <summary>
    /// In create mode the creating cursor is shown, and the snap marker previews where a new ruler
    /// would start. Always reports the hover as handled.
    /// </summary>
    private bool CreateOnDragMode_Hover(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);

        if (snapping != null)
        {
            var spos = TransformPointToLocal(mouse);
            Vector2 snapPos;
            bool isInterType = false;
            if (snapping.Snap(spos, out snapPos, out isInterType))
            {
                DrawSnapping(snapPos, isInterType);
            }
            else
            {
                ToggleSnappingShapeOff();
            }
        }

        return true;
    }

    #endregion

    #region Dragging

    /// <summary>
    /// With Ctrl held a new ruler is created and dragged from its creation handle; otherwise the
    /// currently selected ruler is dragged.
    /// </summary>
    public bool DragStart(Vector2 fromMouse, Vector2 delta)
    {
        if (CreateOnDragMode())
        {
            return CreateOnDragMode_DragStart(fromMouse, delta);
        }

        return Normal_DragStart(fromMouse, delta);
    }

    /// <summary>
    /// Only the selected ruler's line goes to the drag component, and the label follows through
    /// UpdateRuler. With no selection it returns false, leaving the gesture unhandled.
    /// </summary>
    private bool Normal_DragStart(Vector2 fromMouse, Vector2 delta)
    {
        if (selectedRuler != null)
        {
            bool result = dragComponent.DragStart(selectedRuler.line, fromMouse, delta);
            if (result)
            {
                UpdateRuler(selectedRuler);
            }
            return result;
        }
        return false;
    }

    /// <summary>
    /// The start point is snapped when a snap is found, and the ruler begins with both ends at that
    /// point. Making it selected lets later Drag calls target it, and the injected drag start on
    /// its creation handle lets those calls move that handle. Always returns true.
    /// </summary>
    private bool CreateOnDragMode_DragStart(Vector2 fromMouse, Vector2 delta)
    {
        var sfromMouse = TransformPointToLocal(fromMouse);

        var startPoint = sfromMouse;

        if (snapping != null)
        {
            var isInterType = false;
            Vector2 snapPos;
            if (snapping.Snap(sfromMouse, out snapPos, out isInterType))
            {
                startPoint = snapPos;
            }
        }

        var ruler = CreateRuler(startPoint, startPoint);
        ruler.line.UpdateRenderShape = false;

        ChangeSelectedMarkup(ruler);

        var handleData = ruler.line.GetCreationHandleData();
        dragComponent.InjectDragStarted(ruler.line, handleData, delta);

        CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);

        return true;
    }

    /// <summary>
    /// Any change of the view rect recomputes the snap targets for the new visible area.
    /// </summary>
    protected override void HangleRectChanged(bool changedPosition, bool changedSize)
    {
        base.HangleRectChanged(changedPosition, changedSize);

        RecalculateSnapping();
    }

    /// <summary>
    /// The view UV's y and height are scaled by the image aspect ratio (height/width) to match
    /// sheet coordinates whose width is 1. For a 1000x500 image the ratio is 0.5, so a UV y of 0.4
    /// and height of 0.2 become 0.2 and 0.1.
    /// </summary>
    private void RecalculateSnapping()
    {
        if (snapping != null && pdfView != null)
        {
            var uvRect = pdfView.GetCurrentViewUV();
            var ratio = currentImageRect.height / currentImageRect.width;

            uvRect.y *= ratio;
            uvRect.height *= ratio;

            snapping.Recalcualte(uvRect, rectWidth);
        }
    }

    /// <summary>
    /// The drag component moves the grabbed handle first, and any snap then overrides that
    /// position. With IsShift the handle snaps along the line's direction through ShiftSnap;
    /// otherwise it snaps freely. Shift snaps leave the intersection flag false, so their marker is
    /// drawn as a plain snap. The ruler is relabelled after every drag step.
    /// </summary>
    public void Drag(Vector2 mousefromMouse, Vector2 delta)
    {
        if (selectedRuler != null)
        {
            var markup = selectedRuler.line;
            dragComponent.Drag(markup, mousefromMouse, delta);
            if (snapping != null)
            {
                // Null when no handle is grabbed; handles that are not normal skip snapping
                // entirely.
                var selectedHandle = dragComponent.DraggingHandleIndex();
                if (selectedHandle.HasValue)
                {
                    if (selectedHandle.Value.isNormal)
                    {
                        var handlePos = markup.GetHandlePosition(selectedHandle.Value);

                        Vector2 snapPos;
                        var snapped = false;
                        var isIntersecion = false;
                        if (markup.IsShift())
                        {
                            Vector2 angleShift = markup.GetDirection();
                            snapped = snapping.ShiftSnap(handlePos, angleShift, out snapPos);
                        }
                        else
                        {
                            snapped = snapping.Snap(handlePos, out snapPos, out isIntersecion);
                        }

                        if (snapped)
                        {
                            markup.SetHandlePosition(selectedHandle.Value.val, snapPos);
                            DrawSnapping(snapPos, isIntersecion);
                        }
                        else
                        {
                            ToggleSnappingShapeOff();
                        }
                    }
                }

            }

            UpdateRuler(selectedRuler);
        }
    }

    /// <summary>
    /// Spawns the marker on first use, then moves it using the current image size and toggles it by
    /// the intersection flag.
    /// </summary>
    void DrawSnapping(Vector2 pos, bool isIntersectionType)
    {
        if (spawnedSnap == null)
        {
            spawnedSnap = GetAuxData().SpawnRulerSnap();
        }

        spawnedSnap.SetPosition(pos, currentImageRect.size);
        spawnedSnap.Toggle(isIntersectionType);
    }

    /// <summary>
    /// The reference is cleared after recycling, so the next DrawSnapping spawns a fresh marker.
    /// </summary>
    void ToggleSnappingShapeOff()
    {
        if (spawnedSnap != null)
        {
            spawnedSnap.Recycle(true);
            spawnedSnap = null;
        }
    }

    /// <summary>
    /// Ends the drag, gives the selected ruler a final relabel and removes the snap marker.
    /// </summary>
    public void FinishDrag()
    {
        dragComponent.FinishDrag();
        if (selectedRuler != null)
        {
            UpdateRuler(selectedRuler);
        }

        ToggleSnappingShapeOff();
    }

    #endregion
    #endregion

    #region Draw shapes
    /// <summary>
    /// Styles the viewport rectangles. The stroke is 1/widthPoints thick, so a widthPoints of 500
    /// gives 0.002.
    /// </summary>
    void SetColor(MPRect shape)
    {
        shape.eOpacity = OpacityTypeEnum.None;
        shape.eFillColor = ColorTypeEnum.LightGreen;
        shape.eStrokeType = LineTypeEnum.None;
        shape.eStrokeType = LineTypeEnum.Type1;
        shape.strokeThickness = 1f / widthPoints;
        shape.eStrokeColor = ColorTypeEnum.Green;
    }
    #endregion
    #region Common Logic
    /// <summary>
    /// While visible, the selection is redrawn for all markups every frame.
    /// </summary>
    private void LateUpdate()
    {
        if (Visible)
        {
            DrawSelection(markups);
        }
    }

    /// <summary>
    /// Clears the base markups, empties the ruler list and removes the snap marker.
    /// </summary>
    public override void Clear()
    {
        base.Clear();
        rulers.Clear();

        ToggleSnappingShapeOff();
    }

    #region Math utils

    /// <summary>
    /// UV x values map directly because the sheet width is 1, while y and height are scaled by the
    /// sheet height. With a height of 0.5, a UV centre of (0.5,0.5) and size of (0.2,0.4) become
    /// (0.5,0.25) and (0.2,0.2).
    /// </summary>
    MPRect CreatePortByUV(Rect portUV)
    {
        var center = portUV.center;
        var size = portUV.size;

        center.y *= sheetRect.height;
        size.y *= sheetRect.height;

        return new MPRect(new RectMarkupData(eRectType.RECT, center, size), GetAuxData());
    }

    #endregion
    #endregion

    /// <summary>
    /// Create mode takes its own path. Otherwise the snap marker is removed and the hover component
    /// picks a cursor for the selected ruler's line, or for null when nothing is selected. Returns
    /// true whenever the chosen cursor is not the default one.
    /// </summary>
    protected bool UpdateHoveringCursor(Vector2 mouse)
    {
        if (CreateOnDragMode())
        {
            return CreateOnDragMode_Hover(mouse);
        }

        ToggleSnappingShapeOff();

        IEditableMarkup selectedMarkup = null;
        if (selectedRuler != null)
        {
            selectedMarkup = selectedRuler.line;
        }

        CursorManager.CURSOR c = hoverComponent.GetCursor(selectedMarkup, mouse);

        CursorManager.SetCursor(c);
        return c != CursorManager.CURSOR.eDEFAULT;
    }

    /// <summary>
    /// Only ruler lines are tested, not labels or viewport rectangles, from the newest ruler to the
    /// oldest. Returns null when no line matches.
    /// </summary>
    public override IEditableMarkup GetFrontMarkupByCondition(Predicate<IEditableMarkup> condition)
    {
        for (var i = rulers.Count - 1; i >= 0; i--)
        {
            var ruler = rulers[i];
            var arrow = ruler.line;
            if (condition(arrow))
            {
                return arrow;
            }
        }

        return null;
    }

    #region Hotkeys

    /// <summary>
    /// The tip is registered before the hotkey triggers on a queue named "Ruler".
    /// </summary>
    private void InitHotkeys()
    {
        queue = new input2.ConsumersQueueAll("Ruler");
        queue.Register(ctrlDragToCreateTip);
        queue.Register(this.GetHotkeys());
    }

    /// <summary>
    /// The null check guards against input arriving before Init has built the queue.
    /// </summary>
    public void Consume(input2.IReusableData inputData)
    {
        if (queue != null)
        {
            queue.Consume(inputData);
        }
    }

    public void Fill(input2.Input2Log log)
    {
        this.queue.Fill(log);
    }

    /// <summary>
    /// Two triggers: the add-marker area with the create-issue hotkey config, and the Delete key
    /// bound to the delete-ruler button.
    /// </summary>
    private input2.IToggleConsumer GetHotkeys()
    {
        var triggers = new List<input2.TriggerData>();
        triggers.Add(input2.TriggerData.Generate(this.ui.addMarker.GetAreaForHotKey(), input2.Input2.createIssueConfig));
        triggers.Add(input2.TriggerData.Generate(this.ui.deleteRuler, new input2.HotKeyConfig(KeyCode.Delete, input2.HotkeyOptions.PartialMatch_Blocker_Letter)));
        return new input2.TriggersContainer("Common", triggers);
    }
    #endregion

    #region Calculation ruler
    /// <summary>
    /// Returns false when no distance can be found, and the ruler label is then left empty.
    /// </summary>
    abstract public class SheetDistanceCalculator
    {
        public abstract bool TryCalculate(Vector2 pos1, Vector2 pos2, out float distance);
    }

    private class CommonSheetDistanceCalculator : SheetDistanceCalculator
    {
        /// <summary>
        /// Holds one endpoint pair mapped into the same viewport; the viewport is taken from pos1.
        /// </summary>
        struct PositionsPair
        {
            public SheetsHelper.Transfrom2SceneData pos1;
            public SheetsHelper.Transfrom2SceneData pos2;
            public vim.SViewPort viewPort;

            public PositionsPair(SheetsHelper.Transfrom2SceneData pos1, SheetsHelper.Transfrom2SceneData pos2)
            {
                this.pos1 = pos1;
                this.pos2 = pos2;
                this.viewPort = pos1.port;
            }
        }

        readonly ralveto.Project.Sheet sheetDoc;
        readonly PreciseSheetDistanceCalculator _preciseSheetCalculator;

        public CommonSheetDistanceCalculator(ralveto.Project.Sheet sheetDoc, PreciseSheetDistanceCalculator preciseSheetCalculator)
        {
            this.sheetDoc = sheetDoc;
            this._preciseSheetCalculator = preciseSheetCalculator;
        }

        /// <summary>
        /// Straight-line distance between the two scene positions.
        /// </summary>
        private float GetManualDistance(PositionsPair pair)
        {
            return (pair.pos1.scenePos - pair.pos2.scenePos).magnitude;
        }

        /// <summary>
        /// Uses an absolute tolerance of 0.001: 10.0 and 10.0008 agree, while 10.0 and 10.002 do
        /// not.
        /// </summary>
        private bool IsDifAllowed(float dist1, float dist2)
        {
            var allowedError = 0.001f;
            return Mathf.Abs(dist1 - dist2) <= allowedError;
        }

        /// <summary>
        /// The first pair's distance is the reference, and every other pair must agree with it
        /// within tolerance. Distances 5.0, 5.0004 and 5.0 give true with 5.0, while 5.0 and 5.1
        /// give false. The list must be non-empty because list[0] is read, and callers check Count
        /// first.
        /// </summary>
        private bool TryCalculateManual(List<PositionsPair> list, out float distance)
        {
            distance = GetManualDistance(list[0]);
            for (int i = 1; i < list.Count; i++)
            {
                var dist = GetManualDistance(list[i]);
                if (!IsDifAllowed(dist, distance))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps both sheet points to all their scene placements and keeps only the viewports that
        /// contain both. It then splits the pairs into manual and other viewports and tries three
        /// sources in turn: consistent manual distances, the precise calculator when document pairs
        /// exist, and consistent distances over the other viewports.
        /// </summary>
        public override bool TryCalculate(Vector2 pos1, Vector2 pos2, out float distance)
        {
            var list = new List<PositionsPair>();
            var pos1List = SheetsHelper.TransformSheetPosition2Scene(sheetDoc, pos1);
            var pos2List = SheetsHelper.TransformSheetPosition2Scene(sheetDoc, pos2);

            foreach (var p1 in pos1List)
            {
                // Takes the first pos2 placement with the same port id; when pos2 is not in that
                // port the pair is dropped.
                var p2 = pos2List.Find(p => p.portId == p1.portId);
                if (p2 != null)
                {
                    list.Add(new PositionsPair(p1, p2));
                }
            }

            var manualDistances = new List<PositionsPair>();
            var docDistances = new List<PositionsPair>();

            foreach (var l in list)
            {
                if (l.viewPort.creationType == vim.SViewPort.CreationType.MANUAL)
                {
                    manualDistances.Add(l);
                }
                else
                {
                    docDistances.Add(l);
                }
            }

            var success = false;
            distance = 0;

            if (manualDistances.Count > 0)
            {
                success = TryCalculateManual(manualDistances, out distance);
            }

            // The precise calculator works on the raw sheet positions, not on the scene pairs, and
            // only runs when at least one non-manual pair exists.
            if (!success && _preciseSheetCalculator != null && docDistances.Count > 0)
            {
                success = _preciseSheetCalculator.TryCalculate(pos1, pos2, out distance);
            }

            if (!success && docDistances.Count > 0)
            {
                success = TryCalculateManual(docDistances, out distance);
            }

            return success;
        }
    }

    public class PreciseSheetDistanceCalculator : SheetDistanceCalculator
    {
        readonly ISheetView sheetView;
        readonly List<VectorDocumentProcessor.DocumentViewport> _viewports;
        // 72 points in 1 inch.
        // 12 inches in 1 foot.
        const double PointsToFeet = 0.0011574074074074073;

        /// <summary>
        /// Sorts by area in ascending order so TryCalculate checks smaller viewports first; where
        /// viewports nest, the smallest one containing both points is used.
        /// </summary>
        private int CompareViewports(VectorDocumentProcessor.DocumentViewport left, VectorDocumentProcessor.DocumentViewport right)
        {
            var areaLeft = (left.maxX - left.minX) * (left.maxY - left.minY);
            var areaRight = (right.maxX - right.minX) * (right.maxY - right.minY);

            return areaLeft.CompareTo(areaRight);
        }

        /// <summary>
        /// Null viewports leave the list null, and TryCalculate then always fails.
        /// </summary>
        public PreciseSheetDistanceCalculator(ISheetView sheetView, IEnumerable<VectorDocumentProcessor.DocumentViewport> viewports)
        {
            this.sheetView = sheetView;

            if (viewports != null)
            {
                this._viewports = new List<VectorDocumentProcessor.DocumentViewport>(viewports);
                this._viewports.Sort(CompareViewports);
            }
        }

        /// <summary>
        /// Both points are scaled by the sheet extents, which affects only these local copies, and
        /// the first sorted viewport containing both points is used. Each axis of the difference is
        /// multiplied by the viewport scale and the points-to-feet factor (1/864). For example, 720
        /// points across at scaleX 48 gives 720*48/864 = 40.
        /// </summary>
        public override bool TryCalculate(Vector2 pos1, Vector2 pos2, out float distance)
        {
            distance = 0.0f;
            if (_viewports == null)
            {
                return false;
            }

            pos1.Scale(sheetView.SheetExtents);
            pos2.Scale(sheetView.SheetExtents);

            foreach (var v in _viewports)
            {
                var mouseDownBounds = Rect.MinMaxRect(v.minX, v.minY, v.maxX, v.maxY);
                if (mouseDownBounds.Contains(pos1) && mouseDownBounds.Contains(pos2))
                {
                    var vec = pos1 - pos2;
                    vec.x = (float)(v.scaleX * vec.x * PointsToFeet);
                    vec.y = (float)(v.scaleY * vec.y * PointsToFeet);
                    distance = vec.magnitude;
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Ties an arrow to its label; Update recomputes the label text, position, rotation and size,
    /// and the arrow's stroke, from the arrow's current ends.
    /// </summary>
    private class MPRuler
    {
        public readonly MPArrow line;
        public readonly MPRect text;
        readonly MarkupsViewDecorator mupView;
        readonly SheetDistanceCalculator calculator;

        #region Lifecycle
        public MPRuler(MarkupsViewDecorator mupView, MPArrow line, MPRect text, SheetDistanceCalculator calculator)
        {
            this.mupView = mupView;
            this.line = line;
            this.text = text;
            this.calculator = calculator;
        }

        /// <summary>
        /// The label direction is MakeLeft of the normalised line direction, flipped so its y is
        /// non-negative, and its signed angle from up in degrees rotates the label. The y
        /// coordinates are multiplied by image width/height before measuring, so a 1000x500 image
        /// doubles them. The label is applied in the GetTextLineExtents callback, and the stroke
        /// thickness is set right after the request.
        /// </summary>
        public void Update(Vector2 imgSize, float widthPoints, float mul, float mul2)
        {
            var dir = MarkupHelper.Math2d.MakeLeft((line.pos1 - line.pos2).normalized);
            if (dir.y < 0)
            {
                dir = -dir;
            }

            float angle = MarkupHelper.Math2d.SignedAngleRad(Vector2.up, dir) * Mathf.Rad2Deg;

            var pos1 = line.pos1;
            var pos2 = line.pos2;

            pos1.y *= imgSize.x / imgSize.y;
            pos2.y *= imgSize.x / imgSize.y;

            string str = FigureLabel(pos1, pos2);

            // A widthPoints of 100 gives a text size of 0.12 before clamping to the label's min
            // and max text sizes.
            float tsize = 12f / widthPoints;
            tsize = Mathf.Clamp(tsize, text.minTextSize, text.maxTextSize);

            // The sign is +1 when pos2 lies right of pos1 and -1 otherwise, including equal x, and
            // it chooses the side of the line on which the label sits, offset by 0.8 text sizes.
            var sign = pos2.x - pos1.x > 0 ? 1 : -1;
            var pos = line.Position + sign * dir * tsize * 0.8f;

            Action<float, float> onTextMeasured = (float w, float h) =>
            {
                RefreshTextSize(str, tsize, pos, w, h, angle);
            };

            mupView.GetTextLineExtents(str, tsize, onTextMeasured);
            line.strokeThickness = tsize * mul2;
        }

        public bool IsClicked(Vector2 mouseTransformed)
        {
            return line.IsClicked(mouseTransformed) || text.IsClicked(mouseTransformed);
        }

        /// <summary>
        /// Returns an empty string when the calculator cannot measure.
        /// </summary>
        private string FigureLabel(Vector2 pos1, Vector2 pos2)
        {
            var str = "";
            float distance;
            if (calculator.TryCalculate(pos1, pos2, out distance))
            {
                str = GetRulerText(distance);
            }

            return str;
        }

        private string GetRulerText(float distance)
        {
            var format = GetCurrentFormat();
            return RulerMesurment.GetDistanceText(distance, format);
        }

        /// <summary>
        /// Millimeters has a single format. Feet and any unlisted units use the feet accuracy. An
        /// unknown accuracy logs an error and falls back to METER_0001 or FEET_INCH_16.
        /// </summary>
        public RulerMesurment.FormatAndPrecision GetCurrentFormat()
        {
            var currentSettings = Singleton<SettingsService>.Instance.CurrentSettings;

            var units = currentSettings.Units;

            switch (units)
            {
                case settings.UnitsEnum.Meters:
                    switch (currentSettings.meterAccuracy)
                    {
                        case settings.MeterAccuracyEnum.METER_1:
                            return RulerMesurment.FormatAndPrecision.METER_1;
                        case settings.MeterAccuracyEnum.METER_01:
                            return RulerMesurment.FormatAndPrecision.METER_01;
                        case settings.MeterAccuracyEnum.METER_001:
                            return RulerMesurment.FormatAndPrecision.METER_001;
                        case settings.MeterAccuracyEnum.METER_0001:
                            return RulerMesurment.FormatAndPrecision.METER_0001;
                        default:
                            Debug.LogError("unknown " + currentSettings.meterAccuracy);
                            return RulerMesurment.FormatAndPrecision.METER_0001;
                    }
                case settings.UnitsEnum.Millimeters:
                    return RulerMesurment.FormatAndPrecision.MM;
                case settings.UnitsEnum.Feet:
                default:
                    switch (currentSettings.feetAccuracy)
                    {
                        case settings.FeetAccuracyEnum.FEET_1:
                            return RulerMesurment.FormatAndPrecision.FEET_1;
                        case settings.FeetAccuracyEnum.FEET_INCH_1:
                            return RulerMesurment.FormatAndPrecision.FEET_INCH_1;
                        case settings.FeetAccuracyEnum.FEET_INCH_2:
                            return RulerMesurment.FormatAndPrecision.FEET_INCH_2;
                        case settings.FeetAccuracyEnum.FEET_INCH_4:
                            return RulerMesurment.FormatAndPrecision.FEET_INCH_4;
                        case settings.FeetAccuracyEnum.FEET_INCH_8:
                            return RulerMesurment.FormatAndPrecision.FEET_INCH_8;
                        case settings.FeetAccuracyEnum.FEET_INCH_16:
                            return RulerMesurment.FormatAndPrecision.FEET_INCH_16;
                        case settings.FeetAccuracyEnum.FEET_INCH_32:
                            return RulerMesurment.FormatAndPrecision.FEET_INCH_32;
                        default:
                            Debug.LogError("unknown " + currentSettings.feetAccuracy);
                            return RulerMesurment.FormatAndPrecision.FEET_INCH_16;
                    }
            }
        }

        /// <summary>
        /// The label box is the measured width plus 1.2 text sizes by the measured height plus one
        /// text size; a text size of 0.12 with w 0.5 and h 0.1 gives (0.644, 0.22).
        /// </summary>
        private void RefreshTextSize(string str, float tsize, Vector2 pos, float w, float h, float angle)
        {
            if (text != null)
            {
                text.text = str;
                text.textSize = tsize;
                this.text.SetPosition(pos, new Vector2(
                    text.textSize * 1.2f + w,
                    text.textSize + h),
                    angle);
            }
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// A calibration rectangle with its value, stored in a document description under DescKey as
    /// Base64 of the serialized area list.
    /// </summary>
    public struct SheetCalibration
    {
        public Rect rect;
        public float value;

        private const string DescKey = "SCalibrA";

        /// <summary>
        /// Сохраняет области калибровки в Описание документа
        /// </summary>
        public static void Set(ralveto.Project.IDocument doc, List<SheetCalibration> list)
        {
            // A null document is ignored. A null list passes a null string to SetDesc, while an
            // empty list still serializes an empty area list.
            if (doc == null) return;

            string listStr = null;
            if (list != null)
            {
                vim.SheetCalibrationAreas s = new vim.SheetCalibrationAreas();
                s.list = new List<vim.SheetCalibrationArea>(list.Count);
                foreach (SheetCalibration l in list)
                {
                    vim.SheetCalibrationArea ll = new vim.SheetCalibrationArea();
                    ll.rect.x = l.rect.x;
                    ll.rect.y = l.rect.y;
                    ll.rect.width = l.rect.width;
                    ll.rect.height = l.rect.height;
                    ll.calibrationValue = l.value;
                    s.list.Add(ll);
                }
                listStr = Convert.ToBase64String(vim.SheetCalibrationAreas.SerializeToBytes(s));
            }

            doc.SetDesc(DescKey, listStr);
        }

        /// <summary>
        /// Получает области калибровки из Описания документа
        /// </summary>
        /// <returns>null - нет данных</returns>
        public static List<SheetCalibration> Get(ralveto.Project.IDocument doc)
        {
            // Returns null for a null document, a missing or empty description, or any exception
            // while decoding, deserializing or reading the list, and exceptions are logged. A
            // stored empty list comes back as an empty list.
            if (doc == null) return null;

            var listStr = doc.GetDesc(DescKey);
            if (string.IsNullOrEmpty(listStr)) return null;

            try
            {
                var bytes = Convert.FromBase64String(listStr);
                vim.SheetCalibrationAreas xml = vim.SheetCalibrationAreas.Deserialize(bytes);
                List<SheetCalibration> list = new List<SheetCalibration>(xml.list.Count);
                foreach (vim.SheetCalibrationArea l in xml.list)
                {
                    SheetCalibration calibration = new SheetCalibration();
                    calibration.rect = new Rect(l.rect.x, l.rect.y, l.rect.width, l.rect.height);
                    calibration.value = l.calibrationValue;
                    list.Add(calibration);
                }
                return list;
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("{0}", e.ToString());
                return null;
            }
        }
    }
}
