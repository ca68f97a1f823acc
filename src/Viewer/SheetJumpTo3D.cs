/*
 * Draws the jump-to-3D overlay and turns clicks into jumps. Show stores the callbacks and
 * normalises the sheet to width 1. It then hands Refresh a callback that adds the sheet border and
 * one green rectangle per existing viewport. Click and double-click map the mouse to sheet space
 * and call OnJump when SheetsHelper can transform the point. Close hides everything, drops the
 * callbacks and clears the markups.
 */
using markup;
using System;
using System.Collections.Generic;
using UnityEngine;

public class SheetJumpTo3D : MarkupShapeDrawer5Base<SingleShapeData>, IGestureHandler
{
    private SheetJumpTo3DUI ui;
    private Action OnCancel;
    private Action<SheetsHelper.Transfrom2SceneData> OnJump;

    private Rect sheetRect;
    private ralveto.Project.Sheet sheetDoc;

    public void Init(MarkupsViewDecorator.TextureType textureType, SheetJumpTo3DUI ui)
    {
        Init(textureType);
        this.ui = ui;

        ui.cancel.clickCallback += Cancel;
    }
    /// <summary>
    /// The setter uses ui, so Init must run before Visible is set.
    /// </summary>
    private bool _visible;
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

            ui.container.setEnabled(_visible);
        }
    }

    /// <summary>
    /// Returns a new list holding only this instance on each call.
    /// </summary>
    public List<IGestureHandler> GetGestureHandlers()
    {
        var handlers = new List<IGestureHandler>();
        {
            handlers.Add(this);
        }
        return handlers;
    }

    public void Show(Action<SheetsHelper.Transfrom2SceneData> OnJump, 
        Action OnCancel, ralveto.Project.Sheet sheetDoc, List<Rect> existingViewPorts, 
        Vector2 sheetSize, IVectorTexureView sheetDrawer, Rect rect, float widthPoints)
    {
        Visible = true;

        this.OnCancel = OnCancel;
        this.OnJump = OnJump;
        this.sheetDoc = sheetDoc;

        // Width is normalised to 1. Example: a 840×594 sheet gives size (1, ≈0.707).
        this.sheetRect = new Rect(Vector2.zero, sheetSize /sheetSize.x);

        this.widthPoints = widthPoints;
        Action onScreenshot = () =>
        {
            var sheetLayerBorder = new RectMarkupData(eRectType.RECT, sheetRect.center, sheetRect.size, 0);
            sheetLayerBorder.eOpacity = OpacityTypeEnum.None;
            sheetLayerBorder.eStrokeType = LineTypeEnum.Type1;
            sheetLayerBorder.eStrokeColor = ColorTypeEnum.Black;

            // A 4-unit stroke in normalised units; for an 840-wide sheet that is ≈0.0048.
            sheetLayerBorder.strokeThickness = 4f / sheetSize.x;

            AddMarkup(sheetLayerBorder);

            foreach (var viewPortUV in existingViewPorts)
            {
                var viewPort = CreatePortByUV(viewPortUV);
                SetColor(viewPort);
                AddMarkup(viewPort);
            }
        };

        Refresh(onScreenshot, sheetDrawer, rect);
    }

    public void Close()
    {
        Visible = false;

        OnCancel = null;
        OnJump = null;

        Clear();
    }

    private void Cancel()
    {
        if (OnCancel != null)
        {
            OnCancel();
        }
    }

    private void SetColor(SingleShapeData shape)
    {
        shape.eOpacity = OpacityTypeEnum.Opacity20;
        shape.eFillColor = ColorTypeEnum.LightGreen;
        shape.eStrokeType = LineTypeEnum.None;

        shape.eStrokeType = LineTypeEnum.Type1;
        shape.strokeThickness = 1f / widthPoints;
        shape.eStrokeColor = ColorTypeEnum.Green;
    }

    /// <summary>
    /// UV rects are scaled on y by the sheet's height ratio to fit the width-1 rect. Example:
    /// centre (0.5, 0.5) with ratio 0.707 becomes (0.5, ≈0.354).
    /// </summary>
    private RectMarkupData CreatePortByUV(Rect portUV)
    {
        var center = portUV.center;
        var size = portUV.size;
        center.y *= sheetRect.height;
        size.y *= sheetRect.height;
        return new RectMarkupData(eRectType.RECT, center, size, 0);
    }
    /// <summary>
    /// Default until Show overwrites it; SetColor uses it for a 1/widthPoints stroke.
    /// </summary>
    private float widthPoints = 1000;

    private void Jump(Vector2 mouse)
    {
        var local = TransformPointToLocal(mouse);
        // Scales y by the image's width/height ratio before the scene transform. OnJump runs only
        // on a successful transform and is null after Close.
        local.y *= currentImageRect.width / currentImageRect.height;

        SheetsHelper.Transfrom2SceneData data;
        var nice = SheetsHelper.TransformSheetPosition2Scene(sheetDoc, local, out data);
        if (nice && OnJump != null)
        {
            OnJump(data);
        }
    }

    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    /// <summary>
    /// Zoom goes to Wheel, which returns false, so neither gesture is consumed here.
    /// </summary>
    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }

    public virtual bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool Click(Vector2 mouse)
    {
        Jump(mouse);
        return true;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        Jump(mouse);
        return true;
    }

    public bool Press(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
        // Hover always resets the cursor and claims the event; drags are never handled.
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        return true;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return false;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }

    public void FinishDrag()
    {
    }
}
