/*
 * Draws clickable markers on the open sheet for links from its viewports to details on other
 * sheets, and follows a link when one is clicked. Open walks each viewport's links and maps their
 * line endpoints from viewport units into sheet UV space. Each marker becomes a markup, and
 * linkList records it with the world position of its source viewport's origin. Click and
 * UpdateHoveringCursor hit-test linkList in local coordinates and share one preselected link,
 * which owns the highlight, the cursor and the floating label bubble. A click opens the matching
 * viewport nearest to the source viewport.
 */
using aux;
using markup;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto;
using vim;
using Project = ralveto.Project;

public class Sheet2SheetLinks : MarkupShapeDrawer5Base<SingleShapeData>
{
    /// <summary>
    /// Marker radius in sheet-width units, taken from 24 points; with the default widthPoints of
    /// 1000 this gives 0.024, and with 1200 it gives 0.02.
    /// </summary>
    public float BubbleSize
    {
        get
        {
            return 24 / widthPoints;
        }
    }

    /// <summary>
    /// Size of a highlighted marker, from 36 points; Callout markers are pushed out by half of it
    /// so they clear the line ends.
    /// </summary>
    public float SelectedBubbleSize
    {
        get
        {
            return 36 / widthPoints;
        }
    }

    public link.Sheet2SheetLinksGestureHandler GestureHandler
    {
        get;
        private set;
    }

    public override bool Visible
    {
        get
        {
            return base.Visible;
        }
        set
        {
            // Dropping the preselection before hiding removes the highlight, the selectable cursor
            // and the bubble, so none of them outlive the visible markers.
            if (!value && base.Visible)
            {
                PreselectLink(null, Vector2.zero);
            }

            base.Visible = value;
        }
    }

    /// <summary>
    /// A link counts only if both its sheet and detail numbers are non-empty and some loaded sheet
    /// with that number has a viewport with that detail number; the same query as
    /// GotoSheetAndViewport, reduced to whether any match exists.
    /// </summary>
    private bool IsLinkValid(SheetLink link, List<Project.Sheet> sheets)
    {
        string detailNumber = link.detailNumber;
        string sheetNumber = link.sheetNumber;
        if (string.IsNullOrEmpty(sheetNumber) || string.IsNullOrEmpty(detailNumber))
        {
            return false;
        }

        return sheets.Select(sheet => new { sheetData = sheet.sheet, sheet = sheet }).Where(a => a.sheetData != null && a.sheetData.viewPorts != null && a.sheetData.number == sheetNumber).SelectMany(a => a.sheetData.viewPorts, (a, viewport) => new { a, viewport }).Where(a => a.viewport.detailNumber == detailNumber).Select(a => a.viewport).Any();
    }

    /// <summary>
    /// Normalizes pos into 0..1 within [Vmin, Vmax], places it inside portRect, then scales y by
    /// the image aspect; pos (5,5), Vmin (0,0), Vmax (10,20) gives (0.5,0.25), portRect at
    /// (0.1,0.2) sized (0.4,0.4) gives (0.3,0.3), and aspect 1.5 makes y 0.45.
    /// </summary>
    private Vector2 MapPortUVToSheet(Vector2 pos, Vector2 Vmin, Vector2 Vmax, Rect portRect, float aspect)
    {
        pos = new Vector2((pos.x - Vmin.x) / (Vmax.x - Vmin.x), (pos.y - Vmin.y) / (Vmax.y - Vmin.y));
        pos = Vector2.Scale(pos, portRect.size) + portRect.position;
        pos.y *= aspect;
        return pos;
    }

    protected override void Awake()
    {
        base.Awake();

        // The gesture handler is given this drawer, so it exists from Awake onward, before any
        // sheet is opened.
        GestureHandler = new link.Sheet2SheetLinksGestureHandler(this);
    }

    public void Open(Project.Sheet sheetDoc, ISheetView psheetView)
    {
        // A missing sheet, sheet data or view empties the drawer rather than leaving the previous
        // sheet's links in place.
        if (sheetDoc?.sheet == null || psheetView == null)
        {
            Clear();
            return;
        }

        // Reopening the current sheet keeps the existing markers; only Clear resets currentSheet
        // so the same sheet can be rebuilt.
        if (sheetDoc == currentSheet)
        {
            return;
        }
        currentSheet = sheetDoc;
        sheetView = psheetView;


        // Must be set before the init action runs, because BubbleSize, SelectedBubbleSize and the
        // new LinkBubble all divide by it.
        widthPoints = psheetView.WidthInPoints;

        // The marker building is deferred into an action handed to the base Refresh, together with
        // the view's vector texture and document rect.
        var initFunc = new Action(() =>
        {
            var sheet = sheetDoc.sheet;

            // The bubble is created here, and PreselectLink only touches it once a link from
            // linkList is preselected, which needs this action to have run.
            linkBubble = new link.LinkBubble(widthPoints);

            var sheets = SheetsHelper.GetSheets();

            markup.LinkMarkupData linkData;

            foreach (var port in sheet.viewPorts)
            {
                // Viewports without a crop box or without links give no markers; the crop box is
                // needed later for the reference origin.
                if (port.cropBox == null || port.links == null)
                {
                    continue;
                }

                var portRect = SheetsHelper.GetPortRectUV(sheet, port);

                Vector2 Vmin, Vmax;
                SheetsHelper.GetPortMinMax_Units(port, out Vmin, out Vmax);
                // Extents are divided by the crop box scale before they serve as the normalization
                // range in MapPortUVToSheet.
                Vmin = Vmin / port.cropBoxScale;
                Vmax = Vmax / port.cropBoxScale;

                float aspect = SheetsHelper.GetAspect(currentImageRect);

                foreach (var sheetLink in port.links)
                {
                    if (sheetLink.lines == null || sheetLink.lines.Count == 0)
                    {
                        Debug.LogWarning("SheetLink: null or 0 lines count");
                        continue;
                    }

                    if (!IsLinkValid(sheetLink, sheets))
                    {
                        continue;
                    }

                    // A Section link becomes one markup holding one edge per line, so the whole
                    // cut line highlights and hit-tests as one marker.
                    if (sheetLink.symbol == SheetLink.SymbolType.Section)
                    {
                        Edge[] edges = new Edge[sheetLink.lines.Count];
                        for (int i = 0; i < sheetLink.lines.Count; i++)
                        {
                            Vector2d _point0 = sheetLink.lines[i].end0,
                                _point1 = sheetLink.lines[i].end1;

                            var point0 = MapPortUVToSheet(_point0.toUnity2(), Vmin, Vmax, portRect, aspect);
                            var point1 = MapPortUVToSheet(_point1.toUnity2(), Vmin, Vmax, portRect, aspect);
                            edges[i] = new Edge(point0, point1);
                        }

                        linkData = new markup.LinkMarkupData(BubbleSize, edges, widthPoints);
                        AddMarkup(linkData, -1);

                        linkList.Add(new link.LinkToSheet
                        {
                            link = sheetLink,
                            markup = linkData,
                            referenceViewportOrigin = sheetDoc.transform.TransformPoint(port.cropBox.transform.Orig)
                        });
                    }
                    else if (sheetLink.symbol == SheetLink.SymbolType.Elevation || sheetLink.symbol == SheetLink.SymbolType.Detail)
                    {
                        // Elevation and Detail links get one point marker per line, placed at
                        // end0; end1 is not used.
                        for (int i = 0; i < sheetLink.lines.Count; i++)
                        {
                            Vector2d _point0 = sheetLink.lines[i].end0;

                            var point0 = MapPortUVToSheet(_point0.toUnity2(), Vmin, Vmax, portRect, aspect);

                            linkData = new markup.LinkMarkupData(BubbleSize, point0, widthPoints);
                            AddMarkup(linkData, -1);

                            linkList.Add(new link.LinkToSheet
                            {
                                link = sheetLink,
                                markup = linkData,
                                referenceViewportOrigin = sheetDoc.transform.TransformPoint(port.cropBox.transform.Orig)
                            });
                        }

                    }
                    else if (sheetLink.symbol == SheetLink.SymbolType.Callout)
                    {
                        // Only the first line is used below; extra lines produce just this
                        // warning.
                        if (sheetLink.lines.Count != 1)
                        {
                            Debug.LogWarning(string.Format("SheetLink: Invalid line count for symbol {0}", sheetLink.symbol.ToString()));
                        }

                        var left = sheetLink.lines[0].end0;
                        var right = sheetLink.lines[0].end1;

                        var referenceViewportOrigin = sheetDoc.transform.TransformPoint(port.cropBox.transform.Orig);

                        Vector2 left2d = MapPortUVToSheet(left.toUnity2(), Vmin, Vmax, portRect, aspect);
                        Vector2 right2d = MapPortUVToSheet(right.toUnity2(), Vmin, Vmax, portRect, aspect);

                        // Both ends move outward along the line; with widthPoints 1000 the offset
                        // is 0.018, so ends at (0.2,0.5) and (0.4,0.5) become (0.182,0.5) and
                        // (0.418,0.5). Coincident ends normalize to zero and are not moved.
                        Vector2 dir = right2d - left2d;
                        dir.Normalize();

                        var offset = SelectedBubbleSize * 0.5f;

                        left2d -= dir * offset;
                        right2d += dir * offset;

                        linkData = new markup.LinkMarkupData(BubbleSize, left2d, widthPoints);
                        AddMarkup(linkData, -1);

                        linkList.Add(new link.LinkToSheet
                        {
                            link = sheetLink,
                            markup = linkData,
                            referenceViewportOrigin = referenceViewportOrigin
                        });

                        linkData = new markup.LinkMarkupData(BubbleSize, right2d, widthPoints);
                        AddMarkup(linkData, -1);
                        linkList.Add(new link.LinkToSheet
                        {
                            link = sheetLink,
                            markup = linkData,
                            referenceViewportOrigin = referenceViewportOrigin
                        });
                    }
                    else
                    {
                        Debug.LogWarning("Unknown SheetLink symbol type");
                    }
                }
            }
        });

        // The init action builds markers against the image rect that the base drawer holds, which
        // gives the aspect used in mapping.
        Refresh(initFunc, sheetView.GetVectorTexureView(), sheetView.GetDocumentRect());
    }

    public override void Clear()
    {
        // Resetting currentSheet lets the next Open of the same sheet rebuild instead of returning
        // early.
        base.Clear();

        currentSheet = null;
        preselectedLink = null;
        linkList.Clear();
    }

    public bool Click(Vector2 mouse)
    {
        Vector2 mouseLocal = TransformPointToLocal(mouse);

        // The first hit in list order wins, so overlapping markers resolve to the one added
        // earlier.
        for (int i = 0, n = linkList.Count; i < n; i++)
        {
            if (linkList[i].Intersects(mouseLocal))
            {
                OnLinkInteracted(linkList[i], mouseLocal);
                return true;
            }
        }

        // A miss clears any hover state and returns false so the click is not treated as handled.
        PreselectLink(null, mouseLocal);
        return false;
    }

    /// <summary>
    /// Squared distance is enough for ordering and avoids a square root.
    /// </summary>
    private static System.Double distanceSquared(vim.Vector3d left, vim.Vector3d right)
    {
        return (left.x - right.x) * (left.x - right.x) + (left.y - right.y) * (left.y - right.y) + (left.z - right.z) * (left.z - right.z);
    }

    private void OnLinkInteracted(link.LinkToSheet uiLink, Vector2 mousePos)
    {
        // The hover bubble and highlight are dropped before navigation starts.
        PreselectLink(null, mousePos);
        GotoSheetAndViewport(uiLink);
    }

    private void GotoSheetAndViewport(link.LinkToSheet uiLink)
    {
        var sheetNumber = uiLink.link.sheetNumber;
        var detailNumber = uiLink.link.detailNumber;

        // Gathers every viewport on every loaded sheet whose sheet and detail numbers match the
        // link, and orders them by distance from the source viewport's origin. Viewports without a
        // crop box sort last, and FirstOrDefault yields null when nothing matches.
        var closestLinkTarget = SheetsHelper.GetSheets()
            .Select(sheet => new { sheetData = sheet.sheet, sheet = sheet })
            .Where(a => a.sheetData != null && a.sheetData.viewPorts != null && a.sheetData.number == sheetNumber)
            .SelectMany(a => a.sheetData.viewPorts, (a, viewport) => new { a, viewport })
            .Where(a => a.viewport.detailNumber == detailNumber)
            .OrderBy(a => a.viewport.cropBox == null ? System.Double.MaxValue : distanceSquared(a.a.sheet.transform.TransformPoint(a.viewport.cropBox.transform.Orig), uiLink.referenceViewportOrigin))
            .Select(a => new { sheet = a.a.sheet, viewport = a.viewport })
            .FirstOrDefault();

        if (closestLinkTarget != null)
        {
            var portRect = SheetsHelper.GetPortRectUV(closestLinkTarget.sheet.sheet, closestLinkTarget.viewport);

            // Opens the target sheet in the last used fullscreen mode, positioned on the target
            // viewport's rectangle.
            var sheetOpenData = new SheetOpenData(closestLinkTarget.sheet.UUID, SheetFullscreenLogic.lastModeType, true);
            sheetOpenData.SetPosition(portRect);

            LSingleton<SheetFullscreenLogic>.Instance.Open(sheetOpenData);
        }
    }

    public bool UpdateHoveringCursor(Vector2 mouse)
    {
        var mouseLocal = TransformPointToLocal(mouse);

        // Same hit test as Click, but a hit only preselects the link instead of navigating.
        for (int i = 0, n = linkList.Count; i < n; i++)
        {
            if (linkList[i].Intersects(mouseLocal))
            {
                PreselectLink(linkList[i], mouseLocal);
                return true;
            }
        }

        PreselectLink(null, Vector2.zero);
        return false;
    }

    private void PreselectLink(link.LinkToSheet uiLink, Vector2 mousePos)
    {
        // Repeated hovers over the same link, or repeated clears, return here and leave the cursor
        // and bubble untouched.
        if (preselectedLink == uiLink)
        {
            return;
        }

        // The old link's highlight, cursor and bubble are removed before the new one is set up, so
        // at most one bubble is shown.
        if (preselectedLink != null)
        {
            preselectedLink.markup.SetHighlight(false);

            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);

            linkBubble.RemoveMarkup(this);
        }

        preselectedLink = uiLink;

        if (preselectedLink != null)
        {
            Vector2 position;
            Vector2? pivot;

            // The bubble is placed relative to the mouse, and may come with a pivot.
            preselectedLink.GetBubblePosition(mousePos, out position, out pivot);

            CursorManager.SetCursor(CursorManager.CURSOR.eCAN_SELECT);

            // The bubble is labelled with the target detail and sheet numbers.
            linkBubble.AddMarkup(this, position, pivot, preselectedLink.link.detailNumber, preselectedLink.link.sheetNumber);

            preselectedLink.markup.SetHighlight(true);
        }
    }

    /// <summary>
    /// One entry per drawn marker; a Callout adds two entries and a multi-line Detail or Elevation
    /// link adds one per line, all pointing to the same SheetLink.
    /// </summary>
    private readonly List<link.LinkToSheet> linkList = new List<link.LinkToSheet>();

    private link.LinkToSheet preselectedLink;
    private link.LinkBubble linkBubble;

    /// <summary>
    /// Default width in points until Open reads it from the sheet view.
    /// </summary>
    private float widthPoints = 1000;

    private Project.Sheet currentSheet;
    private ISheetView sheetView;
}
