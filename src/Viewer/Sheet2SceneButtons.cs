/*
 * Lays clickable buttons over a 2D sheet image, one per cropped viewport, each opening the
 * matching 3D view as a section cut. CommonSheetButtonsContainer keeps its container aligned with
 * the sheet image. SetImageRect compares the new rect with a cached one and resizes at once, or
 * moves by a delta and re-applies the cached position 0.3 s later through Update and refreshRect.
 * Subclasses hear of changes through HandleRectChanged. Sheet2SceneButtons rebuilds its buttons on
 * Refresh. A click loads the scene if needed; a coroutine then enters section cut and sets the
 * plane, sheet and view phase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Screen = UnityEngine.Screen;
using UnityEngine.SceneManagement;

using application.logic;
using aux;
using iGUI;
using showcase;
using static ralveto.Project;
using vim;
using ui.common;
using ui.screens;

public abstract class CommonSheetButtonsContainer : iGUICustomContainer, IGestureHandler
{
	/// <summary>
	/// Set to this object's own transform in Awake; created buttons are parented here.
	/// </summary>
	protected Transform markers2dContainerTransform;

    // Using as cache, always set its value from GetRect() only!
    Rect currentImageRect = new Rect(0f, 0f, Screen.width, Screen.height);

    /// <summary>
    /// True after a move-only change until refreshRect applies the cached position.
    /// </summary>
    bool hasUnAppliedPosition = false;

    #region IGestureHandler

	/// <summary>
	/// Forwards to Wheel, which declines, so zoom gestures are never taken.
	/// </summary>
	public bool                       ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }
	public bool                       Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool                       BlockMouseDown(Vector2 mouse)
    {
        return false;
    }
    public bool                       Press(Vector2 mouse)
    {
        return false;
    }
    public abstract bool              Click(Vector2 mouse);
    public abstract bool              DoubleClick(Vector2 mouse);
    public bool                       Hover(Vector2 mouse)
    {
        return false;
    }
    public bool                       DragStart(Vector2 fromMouse, Vector2 delta)
    {
        return false;
    }
    public void                       Drag(Vector2 mouse, Vector2 delta)
    {
    }
    public void                       FinishDrag()
    {
    }

    #endregion

	protected virtual void Awake()
	{
        markers2dContainerTransform = transform;
	}
	
	protected Rect GetImageRect()
	{
        return currentImageRect;
	}

    public void SetImageRect(Rect rect)
    {
        ChangeRect(rect);
    }

    void ChangeRect(Rect rect)
    {
        bool movingNeeded = false;
        bool resizingNeeded = false;

        Vector2 newPos = rect.position;

        if (!MarkupHelper.Math2d.ApproximatelySame(currentImageRect.position, newPos))
        {
            // snap to 0 - to have easier time with revit
            if (newPos.x >= -2f && newPos.x <= 2f)
                newPos.x = 0f;
            if (newPos.y >= -2f && newPos.y <= 2f)
                newPos.y = 0f;

            movingNeeded = true;
        }

        if (!MarkupHelper.Math2d.ApproximatelySame(currentImageRect.size, rect.size))
        {
            resizingNeeded = true;
        }

        if (movingNeeded || resizingNeeded)
        {
            // we do this to have the sheet buttons flushed precisely on the sheet
            Rect newRect = new Rect(newPos, rect.size);

            // if we need to resize - do it immediat
            if (resizingNeeded)
            {
                // A resize sets both position and size at once, so no move is left pending.
                hasUnAppliedPosition = false;
                setPositionAndSize(newRect);
            }
            else
            {
                // only need to move, so only do so
                // assign some small time for the modal nagivation to initiate and all translations to appear
                Vector2 posDiff = newPos - currentImageRect.position;

                updatePositionDiff(posDiff, false);

                hasUnAppliedPosition = true;

                // try to apply after n millisec to don't let any artifacts appear while modal navigation is in progress
                timerTillrefresh = 0.3f;
            }

            // The cache keeps the snapped position, so later comparisons and refreshRect use
            // snapped values.
            currentImageRect = newRect;

            HandleRectChanged(movingNeeded, resizingNeeded);
        }
    }


    public bool HasUnAppliedMoveDelta()
    {
        return hasUnAppliedPosition;
    }

    // HACK: when marker2buttons are moved fast they sometimes lag behind over the sheet image, so we add this possibility
    // to manually update their position after short interval
    float timerTillrefresh = -1.0f;

    public override void refreshRect()
    {
        // With a move pending, only the cached position is applied and the flag cleared; otherwise
        // the base refresh runs.
        if (hasUnAppliedPosition)
        {
            hasUnAppliedPosition = false;
            setPosition(currentImageRect.position);
        }
        else
        {
            base.refreshRect();
        }
    }

    void Update()
    {
        // Counts down only after a move-only change, calls refreshRect once when it crosses zero,
        // then stays idle until the next move resets it.
        if (timerTillrefresh > 0.0f)
        {
            timerTillrefresh -= Time.deltaTime;
            if (timerTillrefresh <= 0.0f)
            {
                refreshRect();
            }
        }
    }

    protected virtual void HandleRectChanged(bool changedPosition, bool changedSize)
    {
    }

    public bool       Visible
    {
        get { return enabled; }
        set { ToggleVisible(value); }
    }

    void ToggleVisible(bool visible)
    {
        setEnabled(visible);
    }
}

public class Sheet2SceneButtons : CommonSheetButtonsContainer
{
    [SerializeField]
    Element                     port3dButtonPrefab;

    List<Element>                   port3dButtons = new List<Element>();

	public override bool Click(Vector2 mouse)
    {
        // Every click and double click returns true.
        return true;
	}

    public override bool DoubleClick(Vector2 mouse)
    {
        return true;
    }

    public void Refresh(ralveto.Project.Sheet sheetDoc, ISheetView sheetView)
    {
        // Null inputs still clear existing buttons before returning.
        if (sheetDoc == null || sheetView == null)
        {
            Clear();
            return;
        }

        var path = sheetView.SheetPath;
        var refSize = sheetView.SheetExtents;

        Clear();

        if (sheetDoc.sheet == null)
        {
            return;
        }

        var sheet = sheetDoc.sheet;

        // Without an outline no viewport buttons are made, though existing ones were already
        // cleared above.
        if (sheet.outline != null)
        {
            foreach (var port in sheet.viewPorts)
            {
                if (port.cropBox == null)
                {
                    continue;
                }

                var refRect = SheetsHelper.GetFixedPortRect(sheet, port, refSize);

                var elmnt = Instantiate(port3dButtonPrefab) as Element;
                elmnt.transform.parent = markers2dContainerTransform;

                var pos = refRect.position;
                // Example: a rect y of 0.2 becomes 0.8.
                pos.y = 1.0f - pos.y; // the thing is set in GUI coordinates
                elmnt.setPosition(pos);

                // Loop-local copy so each click opens its own viewport.
                var portLocal = port;

                elmnt.clickCallback += () =>
                {
                    // we want the same thing to be used in section cut mode, so we don't  open the loader screen if we came from
                    // our internal links
                    Action<SceneLoader.StateEnum> callback = (state) =>
                    {
                        // The 3D view opens only once the loader reports Loaded.
                        if (state == SceneLoader.StateEnum.Loaded)
                        {
                            StartCoroutine(OpenSheetIn3d(sheetDoc, portLocal, path));
                        }
                    };
                    
                    SceneScreen.LoadTheSceneIfNotLoaded(callback, true);
                };

                port3dButtons.Add(elmnt);
            }
        }

        // Applies the container rect after the buttons are added.
        refreshRect();

        return;
    }

    public void Clear()
    {
        foreach (var button in port3dButtons)
        {
            // Detached before Destroy, which Unity defers to the end of the frame, so the old
            // buttons leave the container at once.
            button.gameObject.transform.parent = null;
            Destroy(button.gameObject);
        }
        port3dButtons.Clear();
    }

    IEnumerator OpenSheetIn3d(ralveto.Project.Sheet sheetDoc, vim.SViewPort port, string sheetPath)
    {
        Statistics.AddStat(StatActionType.GOTO_SHEET_3D, null);

        // Vector sheets also register the document link with SceneSheet.
        if (sheetDoc.IsVector())
        {
            Singleton<SceneSheet>.Instance.UseDocumentLink(sheetPath);
        }

        FeaturesController.Instance.CurrentState = ScreensEnum.SECTION_CUT;

        // Waits for the end of two frames after switching to section cut before setting the plane,
        // sheet and view phase.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        // compute here
        Plane plane;
        Vector3 centerPos;
        SheetsHelper.GetSheetPlaneExtended(sheetDoc, port, out plane, out centerPos);

        Singleton<SectionPlaneModel>.Instance.SetSectionPlane(plane, centerPos);
        Singleton<SceneSheet>.Instance.SetSheet( sheetDoc, port, true );
        Singleton<Markers2>.Instance.SetViewPhaseFromViewport(port);
    }
}
