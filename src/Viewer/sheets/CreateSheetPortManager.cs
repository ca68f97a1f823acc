/*
 * Lets the user pick the part of a sheet to place in 3D as a crop rectangle drawn over the
 * viewports already placed. Show hooks the buttons and stores the callbacks, ShowMarkups builds
 * the markups, and the gesture methods then move or redraw the crop. Markups and pointer positions
 * share one space, where x runs 0..1 across the sheet width and y runs 0..height/width, as held in
 * sheetRect. CropUV maps a crop back to 0..1 on both axes.
 */
using System;
using System.Collections.Generic;
using markup;
using UnityEngine;

/// <summary>
/// Cropping the part of a sheet to place in 3D: the crop (a rectangle the user drags to move, or drags
/// anew from outside it) over the viewports already placed. Done gives the crop in sheet UV with the
/// sheet size; Cancel and Remove-all only call back.
/// </summary>
public class CreateSheetPortManager : MarkupShapeDrawer5Base<SingleShapeData>, IGestureHandler
{
    [SerializeField] public iGUI.iGUIElement uiContainer;
    [SerializeField] public ui.common.Element done;
    [SerializeField] public ui.common.Element cancel;
    [SerializeField] public ui.common.Element removeAll;

    Action<Rect> onDone;
    Action onCancel;
    Action onRemoveAll;
    /// <summary>
    /// The sheet bounds in the shared markup space. Its height is the sheet's aspect
    /// (height/width), and it stays 1 until ShowMarkups sets it.
    /// </summary>
    Rect sheetRect = new Rect(0, 0, 1, 1);
    /// <summary>
    /// The crop markup, stored in markup space. It is null before ShowMarkups and after Close,
    /// which makes Done, Hover and drags ignore input.
    /// </summary>
    RectMarkupData crop;
    /// <summary>
    /// True when the current drag began inside the crop and moves it. False means the drag draws a
    /// new crop from dragStart.
    /// </summary>
    bool movingCrop;
    Vector2 dragStart;
    bool uiHooked;

    public override bool Visible
    {
        get { return base.Visible; }
        set
        {
            base.Visible = value;
            if (uiContainer != null)
                uiContainer.setEnabled(value);
        }
    }

    /// <summary>The crop in sheet UV (0..1).</summary>
    public Rect CropUV
    {
        get
        {
            if (crop == null)
                return new Rect();
            var h = sheetRect.height > 0 ? sheetRect.height : 1f;
            // Only y is divided, because x is already a fraction of the width. Example: a sheet of
            // 800x400 gives h 0.5. A crop centred at (0.5, 0.25) with size (0.6, 0.3) then returns
            // x 0.2, y (0.25-0.15)/0.5 = 0.2, width 0.6 and height 0.6.
            return new Rect((crop.center.x - crop.size.x * 0.5f), (crop.center.y - crop.size.y * 0.5f) / h, crop.size.x, crop.size.y / h);
        }
    }

    void HookUI()
    {
        // Without this guard each Show would add the click handlers again, and one click would
        // then call Done several times.
        if (uiHooked)
            return;
        uiHooked = true;
        if (done != null) done.clickCallback += Done;
        if (cancel != null) cancel.clickCallback += Cancel;
        if (removeAll != null) removeAll.clickCallback += RemoveAll;
    }

    /// <summary>Starts cropping over sheetView: the crop starts at 60% of the part shown.</summary>
    public void Show(ISheetView sheetView, ralveto.Project.Sheet sheetDoc, Action<Rect, Vector2> onDone, Action onCancel, Action onRemoveAll)
    {
        var sheetSize = sheetView.SheetExtents;
        var used = new List<Rect>();
        if (sheetDoc != null && sheetDoc.sheet != null && sheetDoc.sheet.viewPorts != null)
            foreach (var port in sheetDoc.sheet.viewPorts)
                used.Add(SheetsHelper.GetPortRectUV(sheetDoc.sheet, port));
        var view = sheetView.GetCurrentViewUV();
        const float scale = 0.6f;
        // Shrinks the visible part around its centre: a view of (0,0,1,1) becomes
        // (0.2,0.2,0.6,0.6).
        view.position += 0.5f * (1f - scale) * view.size;
        view.size *= scale;
        ShowMarkups(view, used, sheetSize, false, sheetView.GetDocumentRect(), sheetView.WidthInPoints, false, false);
        // The sheet size is captured here and handed on with the crop when Done fires.
        Show(rect => { if (onDone != null) onDone(rect, sheetSize); }, onCancel, onRemoveAll);
    }

    public void Show(Action<Rect> onDone, Action onCancel, Action onRemoveAll)
    {
        HookUI();
        this.onDone = onDone;
        this.onCancel = onCancel;
        this.onRemoveAll = onRemoveAll;
        Visible = true;
    }

    /// <summary>Draws the viewports placed and the crop (fromViewUV) over the sheet at docRect.</summary>
    public void ShowMarkups(Rect fromViewUV, List<Rect> usedPortUVs, Vector2 sheetSize, bool markupAreAbovePorts, Rect docRect, float widthPoints, bool animate, bool focus)
    {
        if (mupView == null)
            Init(MarkupsViewDecorator.TextureType.CreatePort);
        sheetRect = new Rect(Vector2.zero, sheetSize.x > 0 ? sheetSize / sheetSize.x : Vector2.one);
        // One point in markup space, since x spans the sheet width in points. The crop outline is
        // drawn two points thick.
        var thickness = widthPoints > 0 ? 1f / widthPoints : 0.001f;
        Refresh(() =>
        {
            if (usedPortUVs != null)
                foreach (var uv in usedPortUVs)
                {
                    // UV rects are put into markup space by scaling the y centre and the height by
                    // the sheet aspect.
                    var port = new RectMarkupData(eRectType.RECT, new Vector2(uv.center.x, uv.center.y * sheetRect.height), new Vector2(uv.width, uv.height * sheetRect.height), 0);
                    port.eOpacity = OpacityTypeEnum.Opacity20;
                    port.eFillColor = ColorTypeEnum.LightGreen;
                    port.eStrokeColor = ColorTypeEnum.Green;
                    port.strokeThickness = thickness;
                    AddMarkup(port);
                }
            crop = new RectMarkupData(eRectType.RECT, new Vector2(fromViewUV.center.x, fromViewUV.center.y * sheetRect.height), new Vector2(fromViewUV.width, fromViewUV.height * sheetRect.height), 0);
            crop.eStrokeColor = ColorTypeEnum.Blue;
            crop.strokeThickness = 2f * thickness;
            AddMarkup(crop);
        }, null, docRect);
    }

    public List<IGestureHandler> GetGestureHandlers()
    {
        return new List<IGestureHandler> { this };
    }

    public void Close()
    {
        Visible = false;
        onDone = null;
        onCancel = null;
        onRemoveAll = null;
        crop = null;
        Clear();
    }

    void Done()
    {
        // Done does not close the panel; the callback decides whether to call Close.
        var action = onDone;
        if (action != null && crop != null)
            action(CropUV);
    }

    void Cancel()
    {
        if (onCancel != null)
            onCancel();
    }

    void RemoveAll()
    {
        if (onRemoveAll != null)
            onRemoveAll();
    }

    Vector2 Local(Vector2 mouse)
    {
        var p = TransformPointToLocal(mouse);
        // Brings the pointer to the crop's y scale, so that IsClicked and drag positions match the
        // markup.
        p.y *= sheetRect.height;
        return p;
    }

    /// <summary>
    /// Only hover and drags are handled here. The other gestures return false and stay unhandled.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) { return false; }
    public bool Click(Vector2 mouse) { return false; }
    public bool DoubleClick(Vector2 mouse) { return false; }
    public bool Press(Vector2 mouse) { return false; }
    public bool Hover(Vector2 mouse) { return crop != null && crop.IsClicked(Local(mouse)); }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        if (crop == null)
            return false;
        dragStart = Local(mouseFrom);
        // Pressing inside the crop moves it. Pressing outside starts a new crop anchored at this
        // point.
        movingCrop = crop.IsClicked(dragStart);
        Drag(mouseFrom, delta);
        return true;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (crop == null)
            return;
        var current = Local(mouseFrom + delta);
        if (movingCrop)
        {
            // current is absolute (mouseFrom plus delta). Moving dragStart to it after each step
            // shifts the crop only by the motion since the previous call.
            crop.center += current - dragStart;
            dragStart = current;
        }
        else
        {
            // Min and max let the drag go in any direction. Example: anchor (0.6, 0.2) and pointer
            // (0.4, 0.3) give centre (0.5, 0.25) and size (0.2, 0.1).
            var r = Rect.MinMaxRect(Mathf.Min(dragStart.x, current.x), Mathf.Min(dragStart.y, current.y), Mathf.Max(dragStart.x, current.x), Mathf.Max(dragStart.y, current.y));
            crop.center = r.center;
            crop.size = r.size;
        }
        crop.renderShapeChanged = true;
        UpdateMarkup(crop);
    }

    public void FinishDrag()
    {
        movingCrop = false;
    }

    public bool Wheel(Vector2 center, float value) { return false; }
    public bool ZoomGesture(Vector2 center, float value) { return false; }
}
