/*
 * Caches, in both directions, which sheet documents each issue marker appears on and at what 2D
 * sheet position, with separate caches for the individual clash items of an issue. Each lookup
 * fills its cache entry lazily on first request by testing the marker against the sheet through
 * BelongsToThisSheet, and later returns the stored list as is. Document and marker change handlers
 * then patch or drop entries so that the next lookup recomputes them, and CalculateFullCache can
 * prefill both non-clash caches up front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using aux.APIBinder;
using aux.ClientAPI;
using aux.LanguageSystem;
using static aux.MarkupHelper;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;

public class IssueSheetCache
{
    /// <summary>
    /// A sheet the marker appears on, identified by its UUID, with the marker's position in sheet
    /// coordinates.
    /// </summary>
    public class Sheet
    {
        public string UUID;
        public Vector2 pos;

        public Sheet(string UUID, Vector2 pos)
        {
            this.UUID = UUID;
            this.pos = pos;
        }
    }

    /// <summary>
    /// Pin data for one marker, or one of its clash items, on a sheet; the marker and clash id are
    /// read back through the wrapped IssueInfo rather than stored twice.
    /// </summary>
    public class MarkerCreateData
    {
        public MarkerComponent marker => info.comp;
        public ClashId clashId => info.clashId;

        public Vector2 pos;
        public SheetIssuePins.IssueInfo info;

        public MarkerCreateData(MarkerComponent marker, Vector2 pos, ClashId clashId = null)
        {
            this.info = new SheetIssuePins.IssueInfo(marker, clashId);
            this.pos = pos;
        }

        public string GetId()
        {
            return info.GetId();
        }
    }

    /// <summary>
    /// Marker GUID to the sheets showing that marker without a clash; filled by GetMarkerSheets and
    /// patched by AddDocuments and RemoveDocuments.
    /// </summary>
    private Dictionary<Guid, List<Sheet>> marker2Sheets = new Dictionary<Guid, List<Sheet>>();

    /// <summary>
    /// Sheet UUID to the markers placed on that sheet; the reverse direction of marker2Sheets, but
    /// filled independently by GetSheetMarkers.
    /// </summary>
    private Dictionary<string, List<MarkerCreateData>> sheet2Markers =
        new Dictionary<string, List<MarkerCreateData>>();

    /// <summary>
    /// Marker GUID to clash id string to the sheets showing that clash item; dropped whole on any
    /// document change.
    /// </summary>
    private Dictionary<Guid, Dictionary<string, List<Sheet>>>
        issue2clash2Sheets = new Dictionary<Guid, Dictionary<string, List<Sheet>>>();

    /// <summary>
    /// Sheet UUID to marker GUID to that marker's clash pins on the sheet; filled per marker by
    /// GetSheetClashMarkers.
    /// </summary>
    private Dictionary<string, Dictionary<Guid, List<MarkerCreateData>>>
        sheet2Issue2Clashes = new Dictionary<string, Dictionary<Guid, List<MarkerCreateData>>>();

    public void Clear()
    {
        marker2Sheets.Clear();
        sheet2Markers.Clear();
        issue2clash2Sheets.Clear();
        sheet2Issue2Clashes.Clear();
    }

    /// <summary>
    /// Works on a copy of the cached list so that moving the marker's selected sheet to the front
    /// does not reorder the shared cache entry. An index of 0 needs no move and -1 means the
    /// selected sheet is not among the matches, so only a positive index triggers the move; for
    /// example [A, B, C] with B selected becomes [B, A, C].
    /// </summary>
    public List<Sheet> GetPossibleMarkerSheets(MarkerComponent markerComp, ClashId clashId)
    {
        var sheets = new List<Sheet>(GetMarkerSheets(markerComp, clashId));
        var markerSheet = markerComp.selectedData.sheet;
        if (markerSheet != null)
        {
            // insert selected sheet to the top of list
            var idx = sheets.FindIndex(s => s.UUID == markerSheet.UUID);
            if (idx > 0)
            {
                var markerSheetItem = sheets[idx];
                sheets.RemoveAt(idx);
                sheets.Insert(0, markerSheetItem);
            }
        }

        return sheets;
    }

    /// <summary>
    /// A null clashId looks up the marker itself by its GUID; otherwise the per-marker clash
    /// dictionary is created on demand and keyed by the clash id string, so each clash item gets
    /// its own sheet list.
    /// </summary>
    public List<Sheet> GetMarkerSheets(MarkerComponent markerComp, ClashId clashId)
    {
        if (markerComp == null)
            return new List<Sheet>();

        if (clashId == null)
        {
            return CheckSheetsDict(markerComp, null, markerComp.data.GUID, marker2Sheets);
        }

        if (!issue2clash2Sheets.TryGetValue(markerComp.data.GUID, out var clashes))
        {
            clashes = new Dictionary<string, List<Sheet>>();
            issue2clash2Sheets[markerComp.data.GUID] = clashes;
        }

        return CheckSheetsDict(markerComp, clashId, clashId.GetId(), clashes);
    }

    /// <summary>
    /// Builds the sheet list for a missing key by testing every loaded sheet document, stores it
    /// and returns the stored instance, so callers share and can mutate the cached list. When no
    /// sheet documents are available, an empty list is returned without caching, leaving the key to
    /// be computed on a later call.
    /// </summary>
    private List<Sheet> CheckSheetsDict<K>(MarkerComponent comp, ClashId clashId, K key,
        Dictionary<K, List<Sheet>> dict)
    {
        var docs = SheetsHelper.GetSheets();
        if (docs == null || comp == null)
            return new List<Sheet>();

        if (!dict.ContainsKey(key))
        {
            var list = new List<Sheet>();
            foreach (var doc in docs)
            {
                if (BelongsToThisSheet(doc, comp, clashId, out var pos))
                    list.Add(new Sheet(doc.UUID, pos));
            }

            dict[key] = list;
            return dict[key];
        }

        return dict[key];
    }

    /// <summary>
    /// Prefills marker2Sheets for every marker and sheet2Markers for every sheet document, then
    /// logs the total number of sheet pins and the time spent in each pass. Entries already cached
    /// are returned as they are, not recomputed.
    /// </summary>
    public void CalculateFullCache()
    {
        var allMarkers = Markers2.Instance.markers;
        var allSheetDocs = SheetsHelper.GetSheets();

        var sw = new System.Diagnostics.Stopwatch();
        sw.Start();

        var sw1 = new System.Diagnostics.Stopwatch();
        sw1.Start();
        for (var index = 0; index < allMarkers.Count; index++)
        {
            var m = allMarkers[index];
            GetMarkerSheets(m, null);
        }

        sw1.Stop();

        var sw2 = new System.Diagnostics.Stopwatch();
        sw2.Start();
        int greddy = 0;
        for (int i = 0; i < allSheetDocs.Count; i++)
        {
            var sheet = allSheetDocs[i];
            var list = GetSheetMarkers(sheet, allMarkers);
            greddy += list.Count;
        }

        sw2.Stop();
        Debug.LogWarning(greddy);
        sw.Stop();

        Debug.LogError(
            $" CalculateFullCache {allMarkers.Count} markers to {allSheetDocs.Count} sheets :{sw.Elapsed.TotalSeconds} = {sw1.Elapsed.TotalSeconds} + {sw2.Elapsed.TotalSeconds}");
    }

    /// <summary>
    /// The markers argument is only scanned the first time a sheet UUID is requested; later calls
    /// return the cached list whatever markers are passed, until the entry is removed by
    /// RemoveDocuments or patched by the marker cache methods.
    /// </summary>
    public List<MarkerCreateData> GetSheetMarkers(ralveto.Project.Sheet sheetDoc, List<MarkerComponent> markers)
    {
        if (!sheet2Markers.ContainsKey(sheetDoc.UUID))
        {
            var list = new List<MarkerCreateData>();
            foreach (var comp in markers)
            {
                if (BelongsToThisSheet(sheetDoc, comp, null, out var pos))
                    list.Add(new MarkerCreateData(comp, pos));
            }

            sheet2Markers[sheetDoc.UUID] = list;
        }

        return sheet2Markers[sheetDoc.UUID];
    }

    /// <summary>
    /// Only markers whose selected data has clashes produce pins. Each clash item index is turned
    /// into a ClashId; items with no id or that do not map onto this sheet are skipped, and the
    /// resulting list, even when empty, is cached per sheet and marker.
    /// </summary>
    public List<MarkerCreateData> GetSheetClashMarkers(ralveto.Project.Sheet sheetDoc, MarkerComponent marker)
    {
        if (marker == null || !marker.selectedData.HasClashes())
            return new List<MarkerCreateData>();

        if (!sheet2Issue2Clashes.TryGetValue(sheetDoc.UUID, out var sheets))
        {
            sheets = new Dictionary<Guid, List<MarkerCreateData>>();
            sheet2Issue2Clashes[sheetDoc.UUID] = sheets;
        }

        if (sheets.TryGetValue(marker.data.GUID, out var list))
        {
            return list;
        }

        list = new List<MarkerCreateData>();
        for (var i = 0; i < marker.selectedData.clash.Items.Count; i++)
        {
            var clashId = MarkersHelper.CreateClashId(marker.selectedData, i);
            if (clashId != null && BelongsToThisSheet(sheetDoc, marker, clashId, out var pos))
                list.Add(new MarkerCreateData(marker, pos, clashId));
        }

        sheets[marker.data.GUID] = list;

        return list;
    }

    /// <summary>
    /// A missing sheet reference and an empty port id both count as having no viewport.
    /// </summary>
    private bool HasPortId(Marker.Sheet sheetData)
    {
        if (sheetData == null)
            return false;

        return !string.IsNullOrEmpty(sheetData.PortId);
    }

    /// <summary>
    /// Decides whether a marker, or one of its clash items, appears on a sheet document and writes
    /// its sheet position to pos; pos is reset first so a false result carries no stale value. The
    /// clashId is only consulted for markers that were not created on a sheet.
    /// </summary>
    private bool BelongsToThisSheet(ralveto.Project.Sheet sheetDoc, MarkerComponent markerComp, ClashId clashId, out Vector2 pos)
    {
        pos = default(Vector2);
        SSheet sheet = sheetDoc.sheet;
        var marker = markerComp.selectedData;
        var vimMarkerSheet = marker.sheet;

        // A marker created on a sheet matches this document when either its stored sheet UUID or
        // its Guid equals the document UUID.
        if (marker.IsMarkerCreatedOnSheet())
        {
            bool sameSheet = false;
            if (!sameSheet && !string.IsNullOrEmpty(vimMarkerSheet.UUID) && sheetDoc.UUID == vimMarkerSheet.UUID)
                sameSheet = true;

            if (!sameSheet && !string.IsNullOrEmpty(vimMarkerSheet.Guid) && sheetDoc.UUID == vimMarkerSheet.Guid)
                sameSheet = true;

            if (sameSheet)
            {
                // With a viewport id, a loaded sheet and a known 3D issue position, the position
                // is projected through that viewport; if the viewport is gone or the transform
                // fails, the stored ViewMarker position is used instead, so a matching sheet
                // always yields true.
                if (HasPortId(vimMarkerSheet) && sheet != null)
                {
                    //Port position calculate from project:   
                    if (markerComp.issuePos.HasValue)
                    {
                        var port = sheet.viewPorts.Find(p => p.Id == vimMarkerSheet.PortId);
                        if (port != null)
                            if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc,
                                    markerComp.issuePos.Value, out pos, port))
                                return true;
                    }
                }

                pos = vimMarkerSheet.ViewMarker.ToV2();
                return true;
            }

            // port may removed
            if (markerComp.issuePos.HasValue)
            {
                // On any other sheet the 3D issue position is transformed without a viewport, so
                // the marker still appears there when the transform succeeds.
                if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc,
                        markerComp.issuePos.Value, out pos, null))
                    return true;
            }
        } 
        else if (clashId != null)
        {
            // The clash item's center in scene space is transformed onto the sheet; a clash id
            // with no matching item yields false.
            var selectedClashItem = marker.GetClashItem(clashId);
            if (selectedClashItem != null &&
                SheetsHelper.TransformScenePosition2Sheet(sheetDoc, selectedClashItem.Center.ToV3(), out pos))
                return true;
        }
        else if (markerComp.issuePos.HasValue && sheet != null)
        {
            // Plain scene markers first try the projection through their own 3D sheet view, and
            // fall back to the generic scene-to-sheet transform for any other sheet or when that
            // projection fails.
            if (ProjectOnSheetInScene(sheetDoc, markerComp, markerComp.issuePos.Value, out pos))
                return true;

            if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, markerComp.issuePos.Value, out pos))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Projects a scene marker without a clash onto the plane of the 3D viewport it was created
    /// from, but only for the sheet document that viewport belongs to. The plane passes through the
    /// stored 3D position with the port's view direction as normal; the projected point is then
    /// shifted along that direction onto the parallel plane through the port origin before
    /// conversion to sheet coordinates.
    /// </summary>
    private bool ProjectOnSheetInScene(ralveto.Project.Sheet sheetDoc, MarkerComponent markerComp, Vector3 issuePos,
        out Vector2 pos)
    {
        pos = Vector2.zero;
        var sheet = sheetDoc.sheet;
        var marker = markerComp.selectedData;
        var sheetData = marker.sheet;
        if (!marker.IsExistClash() && sheetData != null && sheetData.Is3d && sheetData.UUID == sheetDoc.UUID)
        {
            var viewPort = SheetsHelper.GetViewPort(sheet, sheetData.PortId);
            if (viewPort != null)
            {
                var portViewDir = SheetsHelper.GetPortViewDir(sheetDoc, viewPort);
                var viewPortPlane = new Plane(portViewDir, sheetData.Position3d.ToV3());
                // When the issue sits at the saved camera position, the point is found along the
                // camera's forward ray instead of by dropping a perpendicular; a ray parallel to
                // the plane or pointing away from it misses and gives false.
                if (marker.Camera != null &&
                    aux.MarkupHelper.Math2d.ApproximatelySame(marker.Camera.Position.ToV3(), issuePos))
                {
                    //camera position stays unmodified
                    Vector3 originalCameraForwardOnPort = marker.Camera.Forward.ToV3();
                    float distToPlane;
                    var newCameraRayThroughPortplane = new Ray(issuePos, originalCameraForwardOnPort);
                    if (viewPortPlane.Raycast(newCameraRayThroughPortplane, out distToPlane))
                    {
                        var projectedPortViewPoint = newCameraRayThroughPortplane.origin +
                                                     distToPlane * newCameraRayThroughPortplane.direction;
                        var portOrigin = SheetsHelper.GetPortOrigin(sheetDoc, viewPort);
                        float a = viewPortPlane.GetDistanceToPoint(portOrigin);
                        projectedPortViewPoint = projectedPortViewPoint + portViewDir * a;
                        //(camera is movable along rect plane can be ignored in this version)
                        if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, projectedPortViewPoint, out pos,
                                null, true))
                            return true;
                    }
                }
                else
                {
                    // Orthogonal projection with signed distances: with normal (0,0,1) through z=5
                    // and issuePos (2,3,9) the distance is 4 and the point becomes (2,3,5); a port
                    // origin at z=7 is 2 further along, giving (2,3,7).
                    float distToPlane = viewPortPlane.GetDistanceToPoint(issuePos);
                    var projectedPortViewPoint = issuePos - distToPlane * viewPortPlane.normal;
                    var portOrigin = SheetsHelper.GetPortOrigin(sheetDoc, viewPort);
                    float viewPlaneDist = viewPortPlane.GetDistanceToPoint(portOrigin);
                    projectedPortViewPoint = projectedPortViewPoint + viewPortPlane.normal * viewPlaneDist;
                    if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, projectedPortViewPoint, out pos,
                            viewPort, true))
                        return true;
                }
            }
        }

        return false;
    }

    // @note: double invalidation of cache (remove + add).
    public void HandleDocumentsChanged(List<ralveto.Project.Sheet> docs)
    {
        RemoveDocuments(docs);
        AddDocuments(docs);
    }

    /// <summary>
    /// The clash cache is cleared before the empty check, so even an empty list invalidates it. For
    /// each new document only markers already in marker2Sheets are tested and appended when they
    /// belong and are not yet listed; uncached markers and the per-sheet caches pick up a new sheet
    /// lazily on their next lookup, since a new UUID has no entry there.
    /// </summary>
    public void AddDocuments(List<ralveto.Project.Sheet> docs)
    {
        issue2clash2Sheets.Clear();
        if (!docs.Any())
            return;

        foreach (var newDoc in docs)
        {
            foreach (var mrkGuid in marker2Sheets.Keys)
            {
                // Cached GUIDs whose marker component is no longer in the marker list are skipped.
                var marker = Markers2.Instance.markers.Find(comp => comp.data.GUID == mrkGuid);
                if (marker != null)
                {
                    var sheets = marker2Sheets[mrkGuid];
                    if (sheets != null && sheets.Exists(sh => sh.UUID == newDoc.UUID))
                        continue;

                    if (BelongsToThisSheet(newDoc, marker, null, out var pos) && sheets != null)
                        sheets.Add(new Sheet(newDoc.UUID, pos));
                }
            }
        }
    }

    /// <summary>
    /// An empty list changes nothing. Otherwise the clash-to-sheet cache is dropped whole, the
    /// removed UUIDs are pruned from every marker's sheet list, and the per-sheet entries are
    /// deleted so those sheets are recomputed if queried again.
    /// </summary>
    public void RemoveDocuments(List<ralveto.Project.Sheet> docs)
    {
        if (!docs.Any())
            return;

        issue2clash2Sheets.Clear();
        foreach (var sheets in marker2Sheets.Values)
        {
            if (sheets != null)
                sheets.RemoveAll(sh => docs.Exists(removedDoc => removedDoc.UUID == sh.UUID));
        }

        foreach (var doc in docs)
        {
            sheet2Markers.Remove(doc.UUID);
            sheet2Issue2Clashes.Remove(doc.UUID);
        }
    }

    /// <summary>
    /// Adds the marker only to sheets whose marker list is already cached; uncached sheets find it
    /// when first computed. A marker already listed is skipped so no duplicate is added, a UUID
    /// without a sheet document is ignored, and marker2Sheets is not touched here.
    /// </summary>
    public void IncludeNewMarkerIntoSheetsCache(MarkerComponent comp)
    {
        //Add marker to sheets cache (it helps mark cluster is cleared)
        foreach (var key in sheet2Markers.Keys)
        {
            //key is 'uuid'
            var v = sheet2Markers[key];
            if (!v.Exists(m => m.marker.data.GUID == comp.data.GUID))
            {
                var sheetDoc = SheetsHelper.GetSheetDocByUUID(key);
                if (sheetDoc != null && BelongsToThisSheet(sheetDoc, comp, null, out var pos))
                {
                    v.Add(new MarkerCreateData(comp, pos));
                }
            }
        }
    }

    /// <summary>
    /// Removal must come first: IncludeNewMarkerIntoSheetsCache skips markers already listed, so
    /// the reverse order would keep the old position. The marker's own sheet list is dropped here
    /// and rebuilt by the next GetMarkerSheets call.
    /// </summary>
    public void RefreshMarkerCache(MarkerComponent marker)
    {
        List<MarkerComponent> markers = new List<MarkerComponent>();
        markers.Add(marker);
        RemoveMarkersFromSheetsCache(markers);
        IncludeNewMarkerIntoSheetsCache(marker);
    }

    /// <summary>
    /// If any of the markers has clashes, the whole sheet-to-clash cache is cleared rather than
    /// individual entries.
    /// </summary>
    public void RemoveMarkersFromSheetsCache(List<MarkerComponent> comps)
    {
        if (comps.Exists(c => c.selectedData.HasClashes()))
        {
            sheet2Issue2Clashes.Clear();
        }

        foreach (var comp in comps)
        {
            // Every cached sheet list is searched, so removal does not depend on the marker's
            // current position.
            foreach (var list in sheet2Markers.Values)
            {
                if (list != null)
                {
                    // Only the first entry with the marker's GUID is removed from each list.
                    var index = list.FindIndex(m => m.marker.data.GUID == comp.data.GUID);
                    if (index >= 0)
                    {
                        list.RemoveAt(index);
                    }
                }
            }

            // Dropping the marker's entry makes the next GetMarkerSheets call recompute its
            // sheets.
            marker2Sheets.Remove(comp.data.GUID);
        }
    }
}
