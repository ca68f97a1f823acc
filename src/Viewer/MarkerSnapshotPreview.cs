using System;
using System.Collections.Generic;
using amazon.lib;
using iGUI;
using markup;
using ui.common;
using UnityEngine;

/// <summary>
/// The large preview of an issue's snapshot over the 3D view or a sheet: the snapshot of the selected
/// comment is downloaded (MarkerAPI.RequestSnapshot) and shown fitted into the given rect, with its
/// markups; drag, wheel and the zoom buttons move and zoom it (ImageGestureHandler), a double click
/// raises doubleClick. Gestures over the panels laid on it (the blockers) are left to them.
/// </summary>
public class MarkerSnapshotPreview : MonoBehaviour
{
    [SerializeField] private iGUIElement container = null;
    [SerializeField] private iGUIImage image = null;
    [SerializeField] private ImageGestureHandler imageGestures = null;
    [SerializeField] private GestureSystem gestureSystem = null;
    [SerializeField] private Element noSnapshotLabel = null;

    private readonly List<IGestureHandler> blockers = new List<IGestureHandler>();
    private Rect fitRect;
    private float marginFromRight;
    private int requestId;

    /// <summary>A double click on the preview, at the pointer.</summary>
    public event Action<Vector2> doubleClick;

    /// <summary>The markups shown over the snapshot (null: none).</summary>
    public IMarkupsPack Markups { get; private set; }
    public MarkerComponent Issue { get; private set; }
    public vim.Marker.Comment Comment { get; private set; }

    /// <summary>Downloads the snapshot of the comment (the issue's own snapshot when comment is null): answer gets the file path, the background name and type.</summary>
    public static void RequestSnapshot(MarkerComponent issue, vim.Marker.Comment comment, bool small, Action<ResultInfo, string, string, int> answer)
    {
        if (issue == null || issue.data == null)
        {
            if (answer != null)
                answer(new ResultInfo(Result.InvalidParameters), null, null, 0);
            return;
        }
        if (comment != null)
            vim.Marker.api.RequestSnapshot(issue.data, comment, small, answer);
        else
            vim.Marker.api.RequestSnapshot(issue.data, small, answer);
    }

    public bool Visible
    {
        get { return container != null && container.enabled; }
        set
        {
            if (container != null)
                container.setEnabled(value);
            if (gestureSystem != null)
                gestureSystem.SetActive(value);
        }
    }

    public void SetGuiBliockers(List<IGestureHandler> guiBlockers)
    {
        blockers.Clear();
        if (guiBlockers != null)
            blockers.AddRange(guiBlockers);
        RefreshGestures();
    }

    private void RefreshGestures()
    {
        if (gestureSystem == null)
            return;
        var handlers = new List<IGestureHandler>(blockers);
        handlers.Add(new DoubleClickCatcher(this));
        if (imageGestures != null)
            handlers.Add(imageGestures);
        gestureSystem.Refresh(handlers);
    }

    /// <summary>Shows the snapshot of the comment with these markups, fitted into fitRect.</summary>
    public void Refresh(MarkerComponent issue, IMarkupsPack markups, vim.Marker.Comment comment, Rect fitRect)
    {
        this.fitRect = fitRect;
        Issue = issue;
        Comment = comment;
        Markups = markups;
        MarkupList = null;
        SetNoSnapshot(false);
        int id = ++requestId;
        RequestSnapshot(issue, comment, false, (result, path, backgroundName, backgroundType) =>
        {
            if (id != requestId)
                return;
            if (!result.IsOk || string.IsNullOrEmpty(path))
            {
                SetImage(null);
                SetNoSnapshot(true);
                return;
            }
            aux.ProjectHelper.RequestToDownloadImage(path, false, FilterMode.Bilinear, texture =>
            {
                if (id != requestId)
                    return;
                SetImage(texture);
                Fit(this.fitRect);
            });
        });
    }

    /// <summary>The markups (014's form, the issue's own list) shown over the snapshot.</summary>
    public List<vim.Marker.Markup> MarkupList { get; private set; }

    /// <summary>The issue's own snapshot with these markups (the sheet screen's form), in the last fit rect.</summary>
    public void Refresh(vim.Marker marker, List<vim.Marker.Markup> markups)
    {
        int id = ++requestId;
        Issue = null;
        Comment = null;
        Markups = null;
        MarkupList = markups;
        SetNoSnapshot(false);
        if (marker == null)
        {
            SetImage(null);
            SetNoSnapshot(true);
            return;
        }
        vim.Marker.api.RequestSnapshot(marker, false, (result, path, backgroundName, backgroundType) =>
        {
            if (id != requestId)
                return;
            if (!result.IsOk || string.IsNullOrEmpty(path))
            {
                SetImage(null);
                SetNoSnapshot(true);
                return;
            }
            aux.ProjectHelper.RequestToDownloadImage(path, false, FilterMode.Bilinear, texture =>
            {
                if (id != requestId)
                    return;
                SetImage(texture);
                Fit(fitRect);
            });
        });
    }

    /// <summary>The snapshot alone, without markups.</summary>
    public void ShowOnlySnapshot(MarkerComponent issue, vim.Marker.Comment comment)
    {
        Refresh(issue, null, comment, fitRect);
    }

    /// <summary>No issue is selected: the preview says there is no snapshot.</summary>
    public void ShowNoIssueSnapshot()
    {
        Clear();
        SetNoSnapshot(true);
    }

    public void Clear()
    {
        requestId++;
        Issue = null;
        Comment = null;
        Markups = null;
        MarkupList = null;
        SetImage(null);
        SetNoSnapshot(false);
    }

    public void ZoomIn()
    {
        if (imageGestures != null)
            imageGestures.ZoomInHandler();
    }

    public void ZoomOut()
    {
        if (imageGestures != null)
            imageGestures.ZoomOutHandler();
    }

    /// <summary>Puts the preview into rect (less the right margin) and shows the image whole.</summary>
    public void Fit(Rect rect)
    {
        fitRect = rect;
        if (container != null)
        {
            var r = rect;
            r.width = Mathf.Max(0f, r.width - marginFromRight);
            container.setPositionAndSize(r);
        }
        if (imageGestures != null)
            imageGestures.FitHandler();
    }

    public void FitToScreen()
    {
        Fit(fitRect);
    }

    /// <summary>Room kept free on the right (a side panel is open there).</summary>
    public void SetMarginFromRight(float right)
    {
        if (Mathf.Approximately(marginFromRight, right))
            return;
        marginFromRight = right;
        Fit(fitRect);
    }

    public ImageGestureHandler.ImgProps GetProps()
    {
        return imageGestures != null ? imageGestures.GetProps() : null;
    }

    private void SetImage(Texture texture)
    {
        if (image != null)
        {
            image.image = texture;
            image.setEnabled(texture != null);
        }
    }

    private void SetNoSnapshot(bool shown)
    {
        if (noSnapshotLabel != null)
            noSnapshotLabel.setEnabled(shown);
    }

    /// <summary>Takes the double click on the preview (the image handler would fit it instead).</summary>
    private sealed class DoubleClickCatcher : EmptyGestureHandler
    {
        private readonly MarkerSnapshotPreview owner;

        public DoubleClickCatcher(MarkerSnapshotPreview owner)
        {
            this.owner = owner;
        }

        public override bool DoubleClick(Vector2 mouse)
        {
            if (owner.doubleClick == null || !owner.Visible)
                return false;
            owner.doubleClick(mouse);
            return true;
        }
    }
}
