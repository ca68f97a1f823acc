/*
 * Displays a vector sheet through a DocumentView and turns gestures, wheel and focus requests into
 * changes of that view's zoom and position. Refresh opens or reuses the DocumentView, whose
 * position changes are passed on to the registered markup receivers; Close drops it, and most
 * members then fall back to a no-op or a unit-sized default. Relative sheet coordinates (0..1) go
 * through TransformRelative2Local to become view offsets, which take the margins from SetMargins
 * into account. Update renders each frame while Visible, and a drag locks rendering until
 * FinishDrag invalidates it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using amazon;
using aux;
using UnityEngine;
using Debug=UnityEngine.Debug;
using Object=UnityEngine.Object;

public abstract partial class PDVFSheetViewBase : MonoBehaviour, ISheetView, IVectorTexureView, IBasicSheetView, IGestureHandler
{
    /// <summary>
    /// Starts with an empty handler so DoubleClick can invoke it without a null check.
    /// </summary>
    public event System.Action OnDoubleClick = () => { };
    /// <summary>
    /// Factor for one mouse-wheel step: zooming in multiplies by 1.2 and zooming out divides by it.
    /// </summary>
    protected float zoomKf = 1.2f;

    protected DocumentView docView;

    /// <summary>
    /// Set by SetMargins and read when fitting, focusing and converting coordinates; while null,
    /// TransformRelative2Local subtracts no margin offset.
    /// </summary>
    private RectOffset lastMargins;

    protected Vector3 lastMousePosition;

    SheetPositionRecievers recievers = new SheetPositionRecievers();

    public abstract bool Visible { get; set; }

    public string SheetPath
    {
        get
	        {
            return docView == null ? null : docView.DocumentPath;
        }
    }

    public Vector2 SheetExtents
    {
        get { return GetExtents(); }
    }

    public bool IsPDVF()
    {
        return true;
    }

    public Vector2 GetExtents()
    {
        // A zero extents width is treated as not loaded, so an error is logged and (1,1) is
        // returned instead of the zero size.
        if (docView != null && docView.Extents.x != 0)
            return docView.Extents;

        Debug.LogError("load sheet first");
        return Vector2.one;
    }

    public void FitToScreen()
    {
        if (docView != null)
        {
            // The zoom is the ratio between the initial size fitted to the margin-reduced screen
            // and the default initial size, and the position centers the viewport inside that
            // screen area.
            Rect screenWithMarginsApplied = aux.UnityHelpers.GetScreenWithMarginsApplied(lastMargins);
            var scale1 = docView.InitialSize();
            var scale2 = docView.InitialSize(screenWithMarginsApplied.size);
            Vector2 position = screenWithMarginsApplied.center - docView.Viewport.size / 2;
            {
                float zoom = scale2.x / scale1.x;
                docView.Zoom = (zoom);
                docView.Position = position;
                docView.InvalidateRender();
            }
        }
    }

    public void SetMargins(RectOffset margins)
    {
        lastMargins = margins;
    }

    public void Refresh(string documentPath, int pageIdx, float zoom, Vector2 offset, int rotation, Action<bool> onOpened = null)
    {
        // Defaults to a no-op callback so it can be invoked without a null check.
        if (onOpened == null)
            onOpened = (a) => { };

		// A different path needs a new DocumentView, and the old one is closed first; the same
		// path keeps the instance and only reapplies zoom, offset and rotation before reopening
		// the requested page.
		if ( docView == null || docView.DocumentPath != documentPath )
        {
            if ( docView != null )
                docView.Close();

		    docView = new DocumentView(this, documentPath, pageIdx, zoom, offset, rotation, onOpened);
            // Position changes are relayed through recievers to the containers added with
            // AddMarkupContainer.
            docView.OnPositionChanged = HandleSheetPositionUpdated;
		}	
        else
        {
            docView.Zoom = zoom;
            docView.Position = offset;
            docView.Rotation = rotation;
            docView.Open(pageIdx, onOpened);
        }
    }

    public void Clear()
    {
        Close();
    }

    public IEnumerator<Edge> GetPageSegmentsEnumerator()
    {
        return docView == null ? null : docView.GetPageSegmentsEnumerator();
    }

    public VectorDocumentProcessor.PathPoint[] GetPageSegments()
    {
        return docView == null ? null : docView.GetPageSegments();
    }

    #region IGestureHandler
    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Click(Vector2 mouse)
    {
        return true;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        OnDoubleClick();
        return true;
    }

    public bool Press(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
        return true;
    }

    public bool Hover(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
        return true;
    }

    /// <summary>
    /// Rendering stays locked for the whole drag until the InvalidateRender call in FinishDrag; the
    /// first delta is applied right away.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
        if (docView != null)
        {
			docView.LockRender();
        }

        Drag(mouseFrom, delta);
        return true;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if ( docView != null )
		{
            // Screen y runs opposite to the document offset, so the y of the delta is negated.
            delta.y = -delta.y;
            docView.DeltaPosition = delta;
		}

        // Update is called directly so the moved view renders in this call instead of waiting for
        // the next frame.
        Update();
    }

	public void FinishDrag()
    {
        if (docView != null)
		{
            docView.InvalidateRender();
		}
    }
    #endregion
    
    public void MoveToPositionNow(Vector2 pos)
    {
        if ( docView != null )
        {
            docView.Position = TransformRelative2Local(pos);
            docView.InvalidateRender();
        }
    }

	/// <summary>
	/// Non-null while an animated move runs; IsMoving reads it and OnFinishMove clears it.
	/// </summary>
	Coroutine movingRoutine = null;
    public bool IsMoving { get { return movingRoutine != null; } }
	public void MoveToPosition(Vector2 pos)
	{        
		// A running animation is stopped first so that two coroutines never both write
		// docView.Position.
		if (movingRoutine != null)
		{
			StopCoroutine(movingRoutine);
            movingRoutine = null;
		}
		Vector2 scenePos = TransformRelative2Local(pos);
		movingRoutine = StartCoroutine(MoveToPositionAnim(scenePos, OnFinishMove));
	}

	private void OnFinishMove()
	{
        movingRoutine = null;
	}

    /// <summary>
    /// Converts a relative sheet point (0..1 on each axis, x mirrored) into an offset from the
    /// document rect center, shifted by half the margin imbalance. Example: pos (0.25, 0.5) on a
    /// 1000x800 rect gives x 0.75, so (750, 400) minus (500, 400) is (250, 0); a right margin of
    /// 100 and a left margin of 0 subtract 50, which gives (200, 0).
    /// </summary>
    protected Vector2 TransformRelative2Local(Vector2 pos)
    {
        pos.x = 1 - pos.x;
        Rect rec = GetDocumentRect();
        Vector2 curdif = new Vector2(pos.x * rec.width, pos.y * rec.height);
        curdif -= rec.size*0.5f;

        if ( lastMargins != null )
        {
            curdif.x -= (lastMargins.right - lastMargins.left) * 0.5f;
            curdif.y -= (lastMargins.bottom - lastMargins.top) * 0.5f;
        }
        return curdif;
    }

    public void FocusOnRect(Rect focusRect, float zoomKoeff)
    {
		if (docView == null)
			return;

        // The zoom is capped at the level where 400 document points fill the screen.
        float maxZoom = GetZoomForPts(400);

        Rect screenRect = aux.UnityHelpers.GetScreenWithMarginsApplied(lastMargins);
		Vector2 scaledSize = docView.InitialSize();
        scaledSize.Scale(focusRect.size);
        // focusRect is relative, so scaling the initial size by its size gives its on-screen size
        // at zoom 1; the +1 keeps each divisor above zero for an empty rect.
        float newZoom = Math.Min( screenRect.size.x / (scaledSize.x + 1), screenRect.size.y / (scaledSize.y + 1));
		{
            // zoomKoeff scales the fitted zoom, but the result never exceeds maxZoom.
            float finalZoom = Math.Min(newZoom*zoomKoeff, maxZoom);
			docView.Zoom = (finalZoom);
            docView.Position = TransformRelative2Local(focusRect.center);
			docView.InvalidateRender();
		}
    }

    /// <summary>
    /// Returns the zoom at which pts document points span the margin-reduced screen, limited by the
    /// tighter axis. Example: extents 800x600 and pts 400 give factors (0.5, 0.667); an initial
    /// size of 1000x750 scales to (500, 500); a 1000x800 screen then yields min(2, 1.6) = 1.6.
    /// Needs a loaded docView.
    /// </summary>
    public float GetZoomForPts(float pts)
    {
        Vector2 initVim = docView.InitialSize();
        Rect screenRect = aux.UnityHelpers.GetScreenWithMarginsApplied(lastMargins);
        Vector2 extents = docView.Extents;
        Vector2 avgCoeff = new Vector2(pts / extents.x, pts / extents.y);
		Vector2 targets = initVim;
        targets.Scale(avgCoeff);
        return Math.Min( screenRect.size.x / targets.x, screenRect.size.y / targets.y);
    }

    public void FocusOnPosition(Vector2 pos, float points)
    {
        docView.Zoom = GetZoomForPts(points);
        MoveToPositionNow(pos);
    }

    /// <summary>
    /// Lerps from the current position over 0.4 s, one step per frame. If the view is closed
    /// partway through, the animation stops but onFinish still runs, so movingRoutine is cleared.
    /// </summary>
    private IEnumerator MoveToPositionAnim(Vector2 toPos, Action onFinish)
    {
        if (docView == null)
        {
            if (onFinish != null)
                onFinish();
            yield break;
        }
        
        float time = 0.4f;
        float timeLeft = time;
        Vector2 startPos = docView.Position;
        while (timeLeft >= 0)
        {
            Vector2 cur = Vector2.Lerp(startPos, toPos, 1 - timeLeft / time);
            if ( docView == null )
            {
                if (onFinish != null)
                    onFinish();
                yield break;
            }
            docView.Position = cur;
            yield return null;
            timeLeft -= Time.deltaTime;
        }
        // After the loop the exact target is set once more, because the last lerp step can stop
        // short of 1, and a render is requested.
        yield return null;
		{
            if (docView != null)
            {
                docView.Position = toPos;
                docView.InvalidateRender();
            }
		}

        if (onFinish != null)
            onFinish();
    }

    /// <summary>
    /// Falls back to a unit rect when nothing is loaded, and TransformRelative2Local then uses that
    /// rect as it is.
    /// </summary>
    public Rect GetDocumentRect()
    {
        if (docView != null)
        {
            return docView.CurrentSheetRect(GetJustifiedImgSize());
        }
        return new Rect(0, 0, 1, 1);
    }

    public Rect GetCurrentViewUV()
    {
        return docView != null ? docView.GetCurrentViewUV() : new Rect(0, 0, 1, 1);
    }

    protected abstract Rect GetJustifiedImgRect();

    private Vector2 GetJustifiedImgSize()
    {
        return GetJustifiedImgRect().size;
    }

    public float GetPointsWidth()
    {
        if (docView != null)
            return docView.GetPointsWidth();
        return 1f;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        // The gesture value becomes a factor around 1 (0 gives 1, 0.1 gives 1.1), the same form
        // ZoomWheel passes.
        Zoom(center, value + 1);
        return true;
    }

    public bool ZoomWheel(Vector2 center, float value)
    {
        // A zero wheel value takes the else branch and zooms out.
        if (value > 0)
            Zoom(center, zoomKf);
        else
            Zoom(center, 1 / zoomKf);
        return true;
    }

    protected void Zoom(Vector2 mouse, float value)
    {
        if  (docView != null)
		{
            var imgRect = GetJustifiedImgRect(); 
            // Converts the mouse position into coordinates relative to the image rect center, with
            // y flipped and measured against the viewport height, and uses it as the zoom pivot.
            Vector2 mouseCoords = new Vector2(mouse.x - imgRect.width * 0.5f, -(mouse.y - (docView.Viewport.height - imgRect.height - imgRect.position.y) - imgRect.height * 0.5f));
            docView.ChangeZoom((float)value, mouseCoords);
        }
    }

    protected virtual Texture Texture { get; set; }

    /// <summary>
    /// Unity calls this every frame; it renders only while Visible and while a document is open.
    /// </summary>
    void Update()
    {
        if (!Visible || docView == null)
            return;

        docView.Render();
    }

    protected void Close()
    {
        if (docView != null)
        {
            docView.Close();
            // docView is nulled after closing so that later calls take their not-loaded paths.
            docView = null;
        }
    }

    protected void OnAppQuit()
    {
        Close();
    }

    public void AddMarkupContainer(ISheetPositionReciever mup)
    {
        recievers.AddMarkupContainer(mup);
    }

    public void PopMarkupContainer(ISheetPositionReciever mup)
    {
        recievers.PopMarkupContainer(mup);
    }

    void HandleSheetPositionUpdated()
    {
        recievers.CallSheetPositionUpdated();
    }


    public IVectorTexureView GetVectorTexureView()
    {
        return this;
    }

    public abstract void OnViewportChanged(Texture2D newTexture);

    public abstract void ZoomIn();

    public abstract void ZoomOut();

    public VectorDocumentProcessor.DocumentViewport[] GetDocumentViewports()
    {
        return docView.GetDocumentViewports();
    }
}
