/*
 * Shows a sheet image with its existing viewports drawn as markup rectangles, and turns a click on
 * that image into a jump to the matching spot in the 3D scene. ShowMarkups builds the markups: one
 * black frame for the whole sheet and one green rectangle per viewport UV rect. Update then pushes
 * changed shapes to the VectorDocumentProcessor singleton and asks it to render them into the
 * texture shown by img. ChangeRect keeps markupsContainer, currentImageRect and offset in step
 * with the image rect, and TransformMouse and Jump use these to map screen clicks to sheet
 * coordinates. Show activates the overlay and stores the callbacks; Close deactivates it, drops
 * the callbacks and deletes the markups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using aux;
using ralveto;
using iGUI;

public class SheetJumpTo3D : MonoBehaviour, IGestureHandler, IVDPResizable
{
    [SerializeField]
    public iGUIContainer container;
    [SerializeField]
    public iGUIContainer markupsContainer;
    [SerializeField]
    public iGUIPanel linePrefab;
    [SerializeField]
    public MarkupHandle handlePrefab;
    [SerializeField]
    public iGUIPanel snapPrefab;
    /// <summary>
    /// When true, SetImageRect ignores every call, so the markup container keeps its current rect.
    /// </summary>
    [SerializeField]
    bool blockrectUpdates;

    [SerializeField]
    ui.common.Element cancel;
    [SerializeField]
    ui.common.Element img;
    /// <summary>
    /// Mirrors the Visible setter and gates Update, LateUpdate and SetImageRect, and decides
    /// whether img is shown once the first render completes.
    /// </summary>
    bool isActive
    {
        get;
        set;
    }
    /// <summary>
    /// Requests one AsyncRenderMarkups call in the next Update, which clears it afterwards, so
    /// several requests in one frame cost a single render.
    /// </summary>
    private bool bUpdateRender;
    /// <summary>
    /// Set by CallRenderMarkups; HideImageUntilRendered waits for it before it waits for the render
    /// itself.
    /// </summary>
    private bool renderFirstFrameQueued;
    private bool shouldRenderOnChangeRect;
    private Action OnCancel;
    private Action<SheetsHelper.Transfrom2SceneData> OnJump;
    /// <summary>
    /// Copied from markupsOnImage in ShowMarkups; OnResized renders again when this or
    /// shouldRenderOnChangeRect is set.
    /// </summary>
    private bool shouldRenderOnResize;

    public bool Visible
    {
        // Hiding also disables img, so a stale render never stays on screen, and the processor is
        // told whether these markups are active.
        private set
        {
            container.enabled = value;
            if (!value)
            {
                this.img.enabled = false;
            }
            isActive = value;
            VectorDocumentProcessor.Instance.SetMarkupsActive(this, value);
        }
        get
        {
            return container.enabled;
        }
    }
    [NonSerialized]
    List<MPRect> markups = new List<MPRect>();

    void Awake()
    {
        // The cancel button only invokes OnCancel; it does not close the overlay, so that callback
        // has to call Close itself.
        this.cancel.clickCallback += Cancel_clickCallback;
    }

    public void Show(Action<SheetsHelper.Transfrom2SceneData> OnJump, Action OnCancel)
    {
        Visible = true;
        this.OnCancel = OnCancel;
        this.OnJump = OnJump;
    }

    public void Close()
    {
        Visible = false;
        this.OnCancel = null;
        this.OnJump = null;
        Clear();
    }

    private void Cancel_clickCallback()
    {
        if (this.OnCancel != null)
        {
            this.OnCancel();
        }
    }

    /// <summary>
    /// Normalised to a width of 1: a sheet of 2000 x 1500 gives size (1, 0.75).
    /// </summary>
    Rect sheetRect;
    ralveto.Project.Sheet sheetDoc;

    /// <summary>
    /// Bottom-left corner of markupsContainer in screen space with y counted upward; set in
    /// ChangeRect and subtracted in TransformMouse.
    /// </summary>
    Vector2 offset = new Vector2(0, 0);

    [SerializeField] bool doRefreshRect;
    bool refreshNow;

    [NonSerialized]
    public Rect currentImageRect = new Rect(0,0,1,1);
    /// <summary>
    /// Scales stroke thickness in SetColor and is passed to every markup through GetAuxData.
    /// </summary>
    float widthPoints = 1000f;

    public void SetPointsWidth(float pointsFeet)
    {
        widthPoints = pointsFeet;
    }


    public void SetImageRect(Rect rect)
    {
        if (blockrectUpdates || !isActive)
        {
            return;
        }
        ChangeRect(rect);
    }


    /// <summary>
    /// Clear runs before ChangeRect so old markups are not resized, and ChangeRect runs before any
    /// markup is built so GetAuxData sees the new image size. With a sheet 2000 units wide, the
    /// frame stroke is 4 / 2000 = 0.002 of the sheet width.
    /// </summary>
    public void ShowMarkups(ralveto.Project.Sheet sheetDoc, List<Rect> existingViewPorts, Vector2 sheetSize, bool shouldRenderOnChangeRect, Rect rect, float widthPoints, bool markupsOnImage = false)
    {
        this.sheetDoc = sheetDoc;
        sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);
        this.widthPoints = widthPoints;
        this.shouldRenderOnChangeRect = shouldRenderOnChangeRect;
        Clear();
        ChangeRect(rect);
        MPRect viewport = new MPRect(MPRect.eType.RECT, GetAuxData());
        viewport.SetPosition(sheetRect.center, sheetRect.size, 0);
        viewport.eOpacity = markup.OpacityTypeEnum.None;
        viewport.eStrokeType = markup.LineTypeEnum.Type1;
        viewport.eStrokeColor = markup.ColorTypeEnum.Black;
        viewport.strokeThickness = 4f / sheetSize.x;
        this.AddMarkup(viewport);

        foreach (Rect portUV in existingViewPorts)
        {
            MPRect rectMp = new MPRect(MPRect.eType.RECT, GetAuxData());
            SetPortByUV(rectMp, portUV);
            SetColor(rectMp);
            this.AddMarkup(rectMp);
        }
        
        // Makes LateUpdate refresh the container rect once the new markups exist.
        doRefreshRect = true;

        bUpdateRender = true;
        shouldRenderOnResize = markupsOnImage;

        // Resetting the flag before the coroutine starts keeps img hidden until a render queued
        // after this call finishes.
        this.renderFirstFrameQueued = false;
        this.StartCoroutine(HideImageUntilRendered());
    }

    /// <summary>
    /// Rects with zero or negative width or height are ignored. Positions within 2 units of zero on
    /// either axis snap to 0, so (1.5, 40) becomes (0, 40). A size change resizes every markup and
    /// the container. currentImageRect and offset are updated only when something changed.
    /// </summary>
    void ChangeRect(Rect rect)
    {
        if (rect.width <= 0 || rect.height <= 0)
        {
            return;
        }
        bool changed = false;
        Vector2 pos = rect.position;
        if (!MarkupHelper.Math2d.ApproximatelySame(this.currentImageRect.position, pos))
        {
            if (pos.x >= -2 && pos.x <= 2)
            {
                pos.x = (0);
            }
                
            if (pos.y >= -2 && pos.y <= 2)
            {
                pos.y = (0);
            }
            markupsContainer.setPosition(pos);
            changed = true;
        }
        if (!MarkupHelper.Math2d.ApproximatelySame(this.currentImageRect.size, rect.size))
        {
            foreach (MPRect markup in this.markups)
            {
                markup.ChangeImageSize(rect.size);
            }
            markupsContainer.setPositionAndSize(rect);
            changed = true;
        }
        if (changed)
        {
            currentImageRect = rect;
            var off = markupsContainer.getAbsoluteRectNonScaled();
            // Flips y so the offset matches screen coordinates counted from the bottom edge.
            offset = new Vector2(off.position.x, UnityHelpers.ui3ScreenHeight - off.position.y - off.height);
            if (shouldRenderOnChangeRect)
                bUpdateRender = true;
        }
    }

    public float imgWidth {
        get {
            return currentImageRect.width;
        }
    }

    /// <summary>
    /// An index of -1 appends. An index past the end logs an error and appends: with 3 markups,
    /// index 5 lands at position 3. renderShapeChanged makes the next Update push the shape to the
    /// processor.
    /// </summary>
    private void AddMarkup(MPRect markup, int index = -1)
    {
        markup.renderShapeChanged = true;
        if (index < 0)
            this.markups.Add(markup);
        else
        {
            if (index <= this.markups.Count)
                this.markups.Insert(index, markup);
            else
            {
                UnityEngine.Debug.LogError("Add markup: count -" + markups.Count + " index -" + index);
                this.markups.Add(markup);
            }
        }
        
    }




    /// <summary>
    /// Renders a square whose side is the image width, with its y origin shifted by height minus
    /// width. A rect (10, 20, 400, 300) gives an offset of -100, origin (10, -80) and size (400,
    /// 400).
    /// </summary>
    private void CallRenderMarkups()
    {
        float offset = currentImageRect.size.y - currentImageRect.size.x;
        VectorDocumentProcessor.Instance.AsyncRenderMarkups(new Vector2(currentImageRect.xMin,
            currentImageRect.yMin + offset), new Vector2(currentImageRect.size.x, currentImageRect.size.x),
            img.Image);
        renderFirstFrameQueued = true;
    }

    /// <summary>
    /// Each markup that both updates its render shape and has changed is prepared and sent to the
    /// processor before any render. A render is then requested at most once per frame.
    /// </summary>
    private void Update()
    {
        if (!isActive)
        {
            return;
        }
        for (int i = 0; i < this.markups.Count; i++)
        {
            MPRect markup = this.markups[i];
            if (markup.UpdateRenderShape)
            {
                if (markup.renderShapeChanged)
                {
                    markup.OnBeforeRender();
                    VectorDocumentProcessor.Instance.UpdateMarkup(markup);
                    markup.renderShapeChanged = false;
                    bUpdateRender = true;
                }
            }
        }

        VectorDocumentProcessor.Instance.CheckResized();

        if (bUpdateRender)
        {
            CallRenderMarkups();
            bUpdateRender = false;
        }
    }

    /// <summary>
    /// Thickness is relative to widthPoints: 1000 points gives 0.001.
    /// </summary>
    private void SetColor(MarkupShape shape)
    {
        shape.eOpacity = markup.OpacityTypeEnum.Opacity20;
        shape.eFillColor = markup.ColorTypeEnum.LightGreen;
        shape.eStrokeType = markup.LineTypeEnum.None;
        shape.eStrokeType = markup.LineTypeEnum.Type1;
        shape.strokeThickness = 1f / widthPoints;
        shape.eStrokeColor = markup.ColorTypeEnum.Green;
    }

    /// <summary>
    /// While inactive, a pending container refresh runs at once. While active, the refreshRect
    /// flags of all markups are collected and cleared, and the refresh itself runs through
    /// refreshNow in the following LateUpdate, one frame later.
    /// </summary>
    void LateUpdate()
    {
        if (!isActive)
        {
            if (doRefreshRect || refreshNow)
            {
                markupsContainer.refreshRect();
                doRefreshRect = false;
                refreshNow = false;
            }
            return;
        }

        for (int k = 0; k < markups.Count; k++)
        {
            var m = markups[k];
            if (m.selectionChanged && m.ShowSelection)
            {
                m.DrawSelection();
            }
        }
        
        

        bool changed = doRefreshRect;
        for (int i = 0; i < this.markups.Count; i++)
        {
            MPRect m = this.markups[i];
            changed |= m.refreshRect;
            m.refreshRect = false;
        }

        if (refreshNow)
        {
            markupsContainer.refreshRect();
            refreshNow = false;
        }

        if (changed)
        {
            doRefreshRect = false;
            refreshNow = true;
        }
    }

    private void SetRenderOnChangeRect(bool shouldRenderOnChangeRect)
    {
        this.shouldRenderOnChangeRect = shouldRenderOnChangeRect;
    }

    /// <summary>
    /// Waits frame by frame until a render has been queued, then for the processor to finish it.
    /// img is re-enabled only if the overlay is still active, so a Close in between keeps it
    /// hidden.
    /// </summary>
    IEnumerator HideImageUntilRendered()
    {
        img.enabled = false;
        while (!renderFirstFrameQueued)
        {
            yield return new WaitForEndOfFrame();
        }
        yield return VectorDocumentProcessor.Instance.WaitForMarkupRendered();
        if (isActive)
        {
            img.enabled = true;
        }
    }


    /// <summary>
    /// Each markup releases its selection before the list is emptied, and the processor drops its
    /// copies as well.
    /// </summary>
    void DeleteAllMarkups()
    {
        foreach (MPRect m in this.markups)
        {
            m.ReleaseSelection();
        }
        markups.Clear();
        doRefreshRect = true;
        VectorDocumentProcessor.Instance.ClearMarkups();
    }

    void Clear()
    {
        DeleteAllMarkups();
    }

    void Start()
    {
        OnResized();
        VectorDocumentProcessor.Instance.SubscribeOnResized(this);
    }

    /// <summary>
    /// Takes the processor's current markup texture and sizes img to its pixel size at the origin.
    /// </summary>
    public void OnResized()
    {
        this.img.Image = VectorDocumentProcessor.Instance.AcquireMarkupTexture();
        this.img.setPositionAndSize(new Rect(0, 0, img.Image.width, img.Image.height));
        if (shouldRenderOnChangeRect || shouldRenderOnResize)
        {
            bUpdateRender = true;
        }
    }

    

    void ToggleMarkupsVisible(bool visible)
    {
        this.markupsContainer.setEnabled(visible);
        this.img.setEnabled(visible);
    }

    /// <summary>
    /// Gives coordinates in units of image width: mouse (250, 180), offset (50, 30) and width 400
    /// give (0.5, 0.375).
    /// </summary>
    public Vector2 TransformMouse(Vector2 mouse)
    {
        mouse -= offset;
        mouse /= currentImageRect.width;
        return mouse;
    }

    /// <summary>
    /// x stays in UV units, because the sheet is 1 wide, while y is scaled by the sheet height. A
    /// UV centre of (0.5, 0.5) with size (0.2, 0.4) on a sheet 0.75 high gives centre (0.5, 0.375)
    /// and size (0.2, 0.3).
    /// </summary>
    void SetPortByUV(MPRect mprect, Rect portUV)
    {
        var center = portUV.center;
        var size = portUV.size;
        center.y = (center.y) * sheetRect.height;
        size.y = size.y * sheetRect.height;
        mprect.SetPosition(center, size, 0);
    }

    #region IGestureHandler Members

    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        return ZoomWheel(center, value);
    }

    public virtual bool ZoomWheel(Vector2 center, float value)
    {
        return false;
    }

    /// <summary>
    /// Click and DoubleClick both jump and report the gesture as handled.
    /// </summary>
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

    /// <summary>
    /// Multiplying y by width / height turns it into a fraction of image height: 0.375 * 400 / 300
    /// = 0.5. OnJump is called only when the sheet position maps into the scene.
    /// </summary>
    private void Jump(Vector2 mouse)
    {
        Vector2 roomFileMouse = TransformMouse(mouse);
        roomFileMouse.y *= (currentImageRect.width / currentImageRect.height);
        SheetsHelper.Transfrom2SceneData data;
        if (SheetsHelper.TransformSheetPosition2Scene(sheetDoc, roomFileMouse, out data))
        {
            if (OnJump != null)
            {
                OnJump(data);
            }
            
        }
    }

    public bool Press(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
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

    #endregion

    /// <summary>
    /// imgSize is the size at creation time; later size changes reach markups through
    /// ChangeImageSize in ChangeRect.
    /// </summary>
    public MarkupManager.AuxData GetAuxData()
    {
        return new MarkupManager.AuxData
        {
            linePrefab = linePrefab,
            handlePrefab = handlePrefab,
            markupsContainer = markupsContainer,
            imgSize = currentImageRect.size,
            snapPrefab = snapPrefab,
            widthPoints = this.widthPoints
        };
    }
}
