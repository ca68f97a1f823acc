/*
 * Shows issue pins on a 2D sheet as clusters drawn by clustersView, keeps them aligned with the
 * sheet image and in step with the issue tracker. The public Refresh sets the mode, clears on a
 * sheet change, subscribes to the markers list and tracker visibility, and then rebuilds. The
 * rebuild keeps only the sheet's markers visible in the current mode and hands them to
 * clustersView, then reapplies the selection. SetImageRect moves and resizes the pin container and
 * turns pixel-perfect off while it moves; Update turns it back on 0.2 s after the last change.
 * Clicks reach clustersView only while visible, and the other gesture methods decline.
 */
using aux;
using static aux.MarkupHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using Project = ralveto.Project;

//2d issue pins
public class SheetIssuePins : MonoBehaviour, IGestureHandler
{
    [SerializeField]
    private Canvas canvasToControlPixelPerfect;
    [SerializeField]
    private GameObject container;
    [SerializeField]
    private RectTransform movableContainer;
    [SerializeField]
    private IssueClustersView2D clustersView;

    public event Action<IssueCluster, Vector2> OnClusterClicked = (a, b) => { };
    public event Action<IssueCluster, Vector2> OnClusterDoubleClicked = (a, b) => { };

    private GUIMarkersList markersList;
    /// <summary>
    /// Pairs a marker with an optional clash; its id is what IntersectLists compares when matching
    /// sheet markers against visible list entries.
    /// </summary>
    public struct IssueInfo
    {
        public MarkerComponent comp { get; private set; }
        public ClashId clashId { get; private set; }

        public IssueInfo(MarkerComponent comp, ClashId clashId = null)
        {
            this.comp = comp;
            this.clashId = clashId;
        }

        public string GetId()
        {
            return GetId(comp, clashId);
        }
        /// <summary>
        /// Appends the clash id to the marker's guid when a clash is given, so a clash inside an
        /// issue gets an id distinct from the issue alone.
        /// </summary>
        public static string GetId(MarkerComponent comp, ClashId clashId)
        {
            if (clashId != null)
            {
                return comp.GuidString + clashId.GetId();
            }
            return comp.GuidString;
        }
    }

    private Markers2 markers2;

    private Rect currentImageRect;

    private DateTime lastMoveTime;

    private Project.Sheet currentSheet;

    /// <summary>
    /// Seconds of stillness after the last move or resize before pixel-perfect rendering is
    /// restored.
    /// </summary>
    private const double delayToSetPixelPerfectBack = 0.2f; // sec


    private void Awake()
    {
        // Until the first SetImageRect the image is assumed to fill the screen.
        currentImageRect = new Rect(0, 0, Screen.width, Screen.height);
        // The cluster view is initialized before its click events are subscribed.
        clustersView.Init();

        markersList = Singleton<GUIMarkersList>.Instance;
        markers2 = Singleton<Markers2>.Instance;

        clustersView.OnClusterClicked += ClustersView_OnClusterClicked;
        clustersView.OnClusterDoubleClicked += ClustersView_OnClusterDoubleClicked;
    }

    bool _visible = false;

    public bool Visible
    {
        get
        {
            return _visible;
        }
        set
        {
            _visible = value;
            container.SetActive(value);

            if (value)
            {
                // this is workaround for canceling blink while hiding and showing manipulator 
                clustersView.ReactivateSelectedClusterAnimation();
            }
        }
    }

    /// <summary>
    /// Hidden pins never consume a click, so it can fall through to other handlers.
    /// </summary>
    public bool Click(Vector2 mouse)
    {
        if (!Visible)
        {
            return false;
        }

        return clustersView.ClickAction(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        if (!Visible)
        {
            return false;
        }

        return clustersView.DoubleClickAction(mouse);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }

    /// <summary>
    /// Wheel, zoom, press, hover and drag are never consumed here, so those gestures pass on to
    /// other handlers.
    /// </summary>
    public bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Press(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
        return false;
    }

    public bool DragStart(Vector2 fromMouse, Vector2 delta)
    {
        return false;
    }

    public void Drag(Vector2 mouse, Vector2 delta)
    {
    }

    public void FinishDrag()
    {
    }

    public void SetImageRect(Rect rect)
    {
        // Approximate comparison skips tiny changes, so jitter neither disables pixel-perfect nor
        // triggers re-clustering.
        bool posChanged = !Math2d.ApproximatelySame(currentImageRect.position, rect.position);
        bool sizeChanged = !Math2d.ApproximatelySame(currentImageRect.size, rect.size);

        if (posChanged || sizeChanged)
        {
            // The timestamp is updated even while hidden, but pixel-perfect is only switched off
            // while visible.
            lastMoveTime = DateTime.Now;
            if (Visible)
            {
                canvasToControlPixelPerfect.pixelPerfect = false;
            }

            // The rect's y is negated for the container's anchored position.
            movableContainer.anchoredPosition = new Vector2(rect.position.x, -rect.position.y);
            if (sizeChanged)
            {
                // Only a size change resizes the container and re-clusters; a pure move just
                // shifts the pins.
                movableContainer.sizeDelta = rect.size;
            }


            currentImageRect = rect; // should be assigned after handling pos or zoom changed

            if (sizeChanged)
            {
                clustersView.HandleZoomChanged(currentImageRect);
            }
        }
    }


    private void Update()
    {
        if (!canvasToControlPixelPerfect.pixelPerfect)
        {
            // With the last move at time t, pixel-perfect stays off until more than 0.2 s have
            // passed, so a check at t+0.25 s turns it back on.
            if ((DateTime.Now - lastMoveTime).TotalSeconds > delayToSetPixelPerfectBack)
            {
                canvasToControlPixelPerfect.pixelPerfect = true;
            }
        }
    }

    public void Refresh(Project.Sheet sheetDoc, bool forceClear, bool delayClusterisationResults)
    {
        // Keeps the current mode.
        Refresh(sheetDoc, forceClear, delayClusterisationResults, currentMode);
    }

    public void RefreshIfModeChange(Mode mode, Project.Sheet sheetDoc, bool forceClear = false, bool delayClusterisationResults = false)
    {
        // Nothing happens when the mode is unchanged, even if a different sheet is passed.
        if (currentMode != mode)
        {
            Refresh(sheetDoc, forceClear, delayClusterisationResults, mode);
        }
    }

    private Mode currentMode;
    /// <summary>ALL and ONLY_USERS are the issue tracker's names of the same two modes.</summary>
    public enum Mode { SHOW_ALL, SHOW_ONLY_SELECTED, ALL = SHOW_ALL, ONLY_USERS = SHOW_ONLY_SELECTED };

    public void Refresh(Project.Sheet sheetDoc, bool forceClear, bool delayClusterisationResults, Mode mode)
    {
        currentMode = mode;

        // Clears on force, when the sheet is removed, or when its UUID differs; going from no
        // sheet to a sheet does not clear.
        if (forceClear ||
            (currentSheet != null && sheetDoc == null) ||
            (currentSheet != null && sheetDoc != null && currentSheet.UUID != sheetDoc.UUID)) // we need to clear if document has changed
        {
            Clear();
        }

        // Subscription happens on every refresh, and SubscribeForIssueTracker unsubscribes first,
        // so handlers are never attached twice.
        SubscribeForIssueTracker();

        currentSheet = sheetDoc;
        Refresh(delayClusterisationResults);
    }

    public void OnMarkersChanged(List<Markers2.IssueChange> changes)
    {
        if (currentSheet != null)
        {
            // Status, filter and main-list selection changes only restyle existing clusters;
            // position changes below force a full rebuild with clearing.
            var issues = changes.FindAll(ch => (ch.fields & IssueChangeFields.Status) != 0 || (ch.fields & IssueChangeFields.Filtered) != 0 || (ch.fields & IssueChangeFields.SelectedInMainList) != 0).ConvertAll(change => change.issue);
            if (issues.Any())
            {
                clustersView.RefreshClustersViewDueToIssuesChange(issues);
            }

            if (changes.Exists(ch => ch.positionChanged))
            {
                Refresh(currentSheet, true, false);
            }
        }
    }

    public void Clear()
    {
        // After Clear no tracker events arrive until the next public Refresh subscribes again.
        UnsubscribeFromIssueTracker();
        clustersView.Clear();
        currentSheet = null;
    }

    public int GetClusterCount()
    {
        return clustersView.GetClusterCount();
    }

    private void ClustersView_OnClusterClicked(IssueCluster cluster, Vector2 pos)
    {
        if (OnClusterClicked != null)
            OnClusterClicked(cluster, pos);
    }

    private void ClustersView_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
    {
        if (OnClusterDoubleClicked != null)
            OnClusterDoubleClicked(cluster, pos);
    }

    private void SubscribeForIssueTracker()
    {
        // Removing first makes repeated subscription idempotent.
        UnsubscribeFromIssueTracker();

        markersList.OnStateChanged += MarkersList_OnStateChanged;
        Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += OnIssueTrackerVisibilityChanged;
    }

    private void UnsubscribeFromIssueTracker()
    {
        markersList.OnStateChanged -= MarkersList_OnStateChanged;
        Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged -= OnIssueTrackerVisibilityChanged;
    }

    private void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change)
    {
        if (change.visibleMarkersListChanged || change.visibleClashListChanged)
        {
            // A change in which issues or clashes are visible rebuilds the clusters at once,
            // without delaying the results.
            Refresh(false);
        }

        if (change.SelectedChanged)
        {
            UpdateSelectedMarker(change.issue, change.clashId);
        }
    }

    private void OnIssueTrackerVisibilityChanged(bool vis)
    {
        // The visibility flag is not used; UpdateSelectedMarker reads the tracker's visibility
        // itself.
        UpdateSelectedMarker(markersList.selectedIssueElem, markersList.selectedClashId);
    }

    private void Refresh(bool delayClusterisationResults)
    {
        if (currentSheet != null)
        {
            // SHOW_ALL shows every unfiltered bubble; the other mode limits what the visibility
            // checks below allow.
            var showBubblesSetting = currentMode == Mode.SHOW_ALL;
            var issueTrackerVisible = Singleton<IssueTrackerScreen>.Instance.Visible;

            List<IssueSheetCache.MarkerCreateData> sheetMarkers;

            // In clash group mode the pins are the selected issue's clashes on this sheet, matched
            // by issue guid plus clash id.
            if (markersList.isClashGroupMode)
            {
                MarkerComponent issue = markersList.selectedIssueElem.markerComponent;
                sheetMarkers = new List<IssueSheetCache.MarkerCreateData>(markers2.GetSheetClashMarkers(currentSheet, issue));
                var currentVisibleClashes = markersList.ClashesList.FindAll(c => markersList.IsSubClashBubbleVisibleIn2d(c, !c.isFiltered, showBubblesSetting, issueTrackerVisible));
                IntersectLists(sheetMarkers, currentVisibleClashes, clash => IssueInfo.GetId(issue, clash.id));
            }
            else
            {
                // An issue counts as selected only if it is selected in the main list and the
                // tracker is visible.
                var elements = markersList.MarkersList.FindAll(m => IssueGameObjsctVisibilityProp.IsIssueBubbleVisible(!m.isFiltered, showBubblesSetting, m.markerComponent.IsSelectedInMainList.Value & issueTrackerVisible));
                // The markers are copied into a new list because IntersectLists removes entries
                // from it.
                sheetMarkers = new List<IssueSheetCache.MarkerCreateData>(markers2.GetSheetMarkers(currentSheet));
                IntersectLists(sheetMarkers, elements, m2 => IssueInfo.GetId(m2.markerComponent, null));
            }

            clustersView.Refresh(sheetMarkers, currentImageRect, delayClusterisationResults);

            // Selection is reapplied after re-clustering so the selected pin stays marked.
            UpdateSelectedMarker(markersList.selectedIssueElem, markersList.selectedClashId);
        }
        else
        {
            clustersView.Clear();
        }
    }

    /// <summary>
    /// Walks backward so RemoveAt does not shift entries not yet checked; with [A,B,C] and visible
    /// [C,A], only B is removed and order A,C is kept. Each entry scans the whole visible list.
    /// </summary>
    private void IntersectLists<T>(List<IssueSheetCache.MarkerCreateData> fullSheetList, List<T> visibleList, Func<T, string> GetIDFunc)
    {
        // remove items that are not in the visible list
        for (var i = fullSheetList.Count - 1; i >= 0; i--)
        {
            var m = fullSheetList[i];
            string id = m.GetId();
            if (!visibleList.Exists(vi => GetIDFunc(vi) == id))
            {
                fullSheetList.RemoveAt(i);
            }
        }
    }

    private void UpdateSelectedMarker(MarkerElement2 issue, ClashId clashId)
    {
        // No selected issue, or a hidden tracker, means no pin is shown as selected.
        if (issue == null || !Singleton<IssueTrackerScreen>.Instance.Visible)
        {
            clustersView.ClearSelection();
            return;
        }

        clustersView.SelectIssue(issue.markerComponent, clashId);
    }

    /// <summary>
    /// Runs until stopped, treating a left-button release within 0.2 s of the last press as a
    /// click; a press at 3.00 s and release at 3.15 s calls onClick, a release at 3.25 s does not.
    /// </summary>
    private IEnumerator MarkerClick(Action<Vector2> onClick)
    {
        var time = 0f;
        while (true)
        {
            if (Input.GetMouseButtonDown(0))
            {
                time = Time.time;
            }

            if (Input.GetMouseButtonUp(0) && Time.time - time < 0.2f)
            {
                onClick((Vector2)Input.mousePosition);
            }
            yield return null;
        }
    }
}
