using System;
using System.Collections.Generic;
using System.Linq;
using ralveto.db;
using UnityEngine;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// The geometry of a project's sheets and their viewports, and the sheets of the loaded project.
/// A sheet position is in sheet widths from the outline's top left corner (x from 0 to 1, y from 0 to
/// height/width, growing downwards); a UV is the same normalised to 0..1 on both axes. A viewport shows
/// the area boxMin..boxMax of the sheet (sheet units); its crop box holds the same area in model units
/// (minPt..maxPt, cropBoxScale times larger) in the frame of its transform, whose Z axis points from the
/// model towards the viewer. The frame is relative to the sheet's link transform.
/// </summary>
public static class SheetsHelper
{
    public enum eSheetActions { OVERLAY, EDIT }

    /// <summary>A point of a sheet mapped into the scene through one of its viewports.</summary>
    public class Transfrom2SceneData
    {
        public vim.SViewPort port;
        public string portId;
        /// <summary>The point in the viewport, 0..1 from its top left corner.</summary>
        public Vector2 portUV;
        public Vector3 scenePos;
        /// <summary>The direction the viewport looks in.</summary>
        public Vector3 viewDir;
    }

    /// <summary>
    /// Unlinks the sheets of a project copy from their service (ZENROVEX) files: each linked sheet gets
    /// its body stored again from the local copy of the file, so the copy keeps no link to the service.
    /// A sheet that cannot be unlinked is put to skip (true: leave it and go on; false: the copy fails;
    /// no skip: the copy fails). parent runs first; project is the one the copy is made from.
    /// </summary>
    public class TaskUnlinkFromZENROVEX : amazon.lib.RevisionControl.ITaskSheetsUnlinkFromZENROVEX
    {
        public readonly TaskUnlinkFromZENROVEX parent;
        public readonly Action<Sheet, amazon.lib.ResultInfo, Action<bool>> skip;
        public readonly ralveto.Project project;

        public TaskUnlinkFromZENROVEX(TaskUnlinkFromZENROVEX parent, Action<Sheet, amazon.lib.ResultInfo, Action<bool>> skip, ralveto.Project project)
        {
            this.parent = parent;
            this.skip = skip;
            this.project = project;
        }

        public async System.Threading.Tasks.Task<amazon.lib.RevisionControl.TaskSheetsUnlinkFromZENROVEXRes> DoAsync(List<Sheet> sheets, bool tryLoad, ralveto.ProgressAsyncInterface progress)
        {
            if (parent != null)
            {
                var parentRes = await parent.DoAsync(sheets, tryLoad, progress);
                if (!parentRes.resInfo.IsOk)
                    return parentRes;
            }
            var linked = sheets == null ? new List<Sheet>() : sheets.Where(IsConnectedToZENROVEX).ToList();
            for (int i = 0; i < linked.Count; i++)
            {
                if (progress != null)
                {
                    if (progress.isCancelRequest())
                        return Res(new amazon.lib.ResultInfo(amazon.lib.Result.Canceled));
                    progress.set((float)i / linked.Count, linked[i].ToString());
                }
                var res = Unlink(linked[i]);
                if (res.IsOk)
                    continue;
                if (skip == null || !await AskSkip(linked[i], res))
                    return Res(res);
            }
            if (progress != null)
                progress.set(1f);
            return Res(amazon.lib.ResultInfo.Ok);
        }

        static amazon.lib.RevisionControl.TaskSheetsUnlinkFromZENROVEXRes Res(amazon.lib.ResultInfo info)
        {
            return new amazon.lib.RevisionControl.TaskSheetsUnlinkFromZENROVEXRes { resInfo = info };
        }

        /// <summary>The skip question is asked on the main thread (it may show a message box).</summary>
        System.Threading.Tasks.Task<bool> AskSkip(Sheet sheet, amazon.lib.ResultInfo res)
        {
            var answer = new System.Threading.Tasks.TaskCompletionSource<bool>();
            vim.MainThreadActions.Add(() =>
            {
                try { skip(sheet, res, go => answer.TrySetResult(go)); }
                catch (Exception e) { answer.TrySetException(e); }
            });
            return answer.Task;
        }

        /// <summary>Stores the sheet's body again from the local copy of its file (and thumbnail).</summary>
        static amazon.lib.ResultInfo Unlink(Sheet sheet)
        {
            try
            {
                var body = sheet.Body;
                DocumentContentSubType subType;
                switch (sheet.BodyType)
                {
                    case Sheet.BodyTypeEnum.PDF: subType = DocumentContentSubType.sheet_pdf; break;
                    case Sheet.BodyTypeEnum.DWF: subType = DocumentContentSubType.sheet_dwf; break;
                    default: return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters, "A " + sheet.BodyType + " sheet cannot be stored from a file");
                }
                if (!body.IsLocalExistByIndex(1))
                    return new amazon.lib.ResultInfo(amazon.lib.Result.NotFound, "The file of the sheet is not here");
                string thumb = body.IsLocalExistByIndex(0) ? body.FullLocalPathByIndex(0) : null;
                return sheet.UpdateRegular(thumb, body.FullLocalPathByIndex(1), subType, sheet.PageNumber, sheet.PageOCR, sheet.Rotation, sheet.sheet, null);
            }
            catch (Exception e)
            {
                return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, e.Message, e);
            }
        }
    }

    #region sheets of the loaded project

    /// <summary>The content kind a sheet file of this document type is stored as.</summary>
    public static DocumentContentSubType ContentSubType(VectorDocumentProcessor.DocumentType documentType)
    {
        switch (documentType)
        {
            case VectorDocumentProcessor.DocumentType.PaperSpace: return DocumentContentSubType.PaperSpace;
            case VectorDocumentProcessor.DocumentType.Modelspace: return DocumentContentSubType.Modelspace;
            case VectorDocumentProcessor.DocumentType.Raster: return DocumentContentSubType.sheet_tiles;
            default: return DocumentContentSubType._default;
        }
    }

    public static List<Sheet> GetSheets()
    {
        var project = LoadedProject.Instance;
        return project != null ? project.GetListSheets() : new List<Sheet>();
    }

    public static Sheet GetSheetDocByUUID(string uuid)
    {
        var project = LoadedProject.Instance;
        if (project == null || string.IsNullOrEmpty(uuid))
            return null;
        return project.GetSheet(uuid);
    }

    public static Sheet GetSheetDoc(vim.Marker.Sheet sheetData)
    {
        return sheetData == null ? null : GetSheetDocByUUID(sheetData.UUID);
    }

    /// <summary>By the document's UUID, else by the guid of the exported sheet.</summary>
    public static Sheet GetSheetDocByUnknownId(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        return GetSheetDocByUUID(id) ?? GetSheets().Find(s => s.sheet != null && s.sheet.guid == id);
    }

    public static bool IsSameBody(Sheet a, Sheet b)
    {
        if (a == null || b == null)
            return a == b;
        return a.UUID == b.UUID && a.Body?.revision_id == b.Body?.revision_id && a.BodyType == b.BodyType;
    }

    public static bool IsConnectedToZENROVEX(Sheet sheet)
    {
        return sheet != null && sheet.Body != null && sheet.Body.IsZENROVEXLinkByIndex(1);
    }

    public static bool SheetHasViewports(Sheet sheetDoc)
    {
        return sheetDoc != null && sheetDoc.sheet != null && sheetDoc.sheet.viewPorts != null && sheetDoc.sheet.viewPorts.Count > 0;
    }

    public static bool HasEditRights(Sheet sheetDoc)
    {
        return sheetDoc != null && LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.ChangeSheet);
    }

    public static bool HasActionRights(Sheet sheetDoc, eSheetActions action)
    {
        if (sheetDoc == null)
            return false;
        return action == eSheetActions.EDIT ? HasEditRights(sheetDoc) : sheetDoc.Body != null;
    }

    public static Page GetPage(Sheet sheetDoc)
    {
        return new Page(sheetDoc.PageNumber, sheetDoc.Rotation);
    }

    public static string GetRevisionNumberForView(ProjectRev revision)
    {
        return revision == null ? null : revision.number.ToString();
    }

    /// <summary>
    /// Before an issue is made on a sheet that exists only on this computer (its document has changes
    /// not sent to the cloud project), asks whether to go on; act runs at once otherwise.
    /// </summary>
    public static void ShowConfirmationCreateUnsyncedIssueMessageOrAct(Sheet sheetDoc, Action act)
    {
        var project = LoadedProject.Instance;
        if (sheetDoc == null || project == null || project.IsLocal || !sheetDoc.IsChanged())
        {
            act();
            return;
        }
        MessageBoxPopup.Instance.ShowConfirmation(aux.UserText.GetLocalizedString("The sheet is not synchronized yet: others will not see it until the project is synchronized. Create the issue anyway?"),
            ok => { if (ok) act(); });
    }

    #endregion

    #region revisions and compare

    public static vim.SMarker.SheetRevision GetReivisionVimData(SheetRevision revision)
    {
        if (revision == null || revision.dbRevision == null)
            return null;
        var data = new vim.SMarker.SheetRevision { uuid = revision.sheetDoc.nn.UUID, project_revision_uuid = revision.dbRevision.uuid };
        var link = revision.zenrovex?.TryGetFullRevisionDataWithCurrentProject();
        if (link != null)
            data.zenrovex_link = new vim.SMarker.ZENROVEXLink
            {
                provider = link.Provider, file_id = link.FileId, name = link.Name, url = link.Url,
                company_id = link.CompanyId, project_id = link.ProjectId, version_id = link.VersionId,
            };
        return data;
    }

    public static SheetCompare.AllData? GetCompareData(SheetRevision comparing, SheetCompare.ModeSettings modeSettings, Vector2 offsetPoints)
    {
        if (comparing == null)
            return null;
        return new SheetCompare.AllData(comparing.evvirelRevSheet, new SheetCompare.Settings(modeSettings, offsetPoints));
    }

    static string AlignKey(string first, string second) { return "SheetAlignOffset_" + first + "_" + second; }

    /// <summary>The offset the user aligned the second sheet with over the first (zero when never aligned).</summary>
    public static Vector2 GetAlignOffsetPoints(string first, string second)
    {
        if (first == null || second == null)
            return Vector2.zero;
        var value = PlayerPrefs.GetString(AlignKey(first, second), null);
        if (string.IsNullOrEmpty(value))
            return Vector2.zero;
        var parts = value.Split(';');
        float x, y;
        if (parts.Length != 2 || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
            || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))
            return Vector2.zero;
        return new Vector2(x, y);
    }

    public static void SetAlignOffsetPoints(string first, string second, Vector2 offset)
    {
        if (first == null || second == null)
            return;
        PlayerPrefs.SetString(AlignKey(first, second), offset.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ";" + offset.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        PlayerPrefs.Save();
    }

    #endregion

    #region issues on a sheet

    public static SheetMarkerData GetSheetData(Sheet sheetDoc, vim.SMarker.SheetRevision revision, Vector2 pos)
    {
        var data = SheetEditMarkupMode.GetSheetData(sheetDoc, pos);
        data.sheetRevision = revision;
        return data;
    }

    /// <summary>
    /// The markups of the issues placed on this sheet (issues made on a picture are not): the given
    /// issue's alone when it is set, else those of every issue the list shows except skipped.
    /// </summary>
    public static List<SheetModeBase.IssueMarkups> GetMarkupsOnCurrentSheet(Sheet sheetDoc, vim.Marker issue, MarkerComponent skipped, Func<MarkerComponent, bool> filter)
    {
        var result = new List<SheetModeBase.IssueMarkups>();
        if (sheetDoc == null)
            return result;
        foreach (var marker in Markers2.Instance.markers)
        {
            var data = marker.data;
            if (data == null || marker == skipped || (issue != null && data.GUID != issue.GUID))
                continue;
            if (!MarkersHelper.IsMarkerCreatedOnSheet(data, sheetDoc.UUID) || (filter != null && !filter(marker)))
                continue;
            result.Add(new SheetModeBase.IssueMarkups(marker, data.Markups));
        }
        return result;
    }

    #endregion

    #region sheet and viewport geometry

    public static Vector2 GetSheetSize(vim.SSheet sheet)
    {
        if (sheet == null || sheet.outline == null)
            return Vector2.one;
        return new Vector2((float)(sheet.outline.maxPt.x - sheet.outline.minPt.x), (float)(sheet.outline.maxPt.y - sheet.outline.minPt.y));
    }

    public static float GetAspect(Rect rect)
    {
        return rect.height == 0 ? 1 : rect.width / rect.height;
    }

    public static vim.SViewPort GetViewPort(vim.SSheet sheet, string portId)
    {
        if (sheet == null || sheet.viewPorts == null || portId == null)
            return null;
        return sheet.viewPorts.Find(p => p.Id == portId);
    }

    /// <summary>The viewport's area on the sheet, as UV of the sheet outline (top left origin).</summary>
    public static Rect GetPortRectUV(vim.SSheet sheet, vim.SViewPort port)
    {
        if (sheet == null || sheet.outline == null || port == null || port.boxMin == null || port.boxMax == null)
            return new Rect(0, 0, 1, 1);
        var size = GetSheetSize(sheet);
        float x0 = (float)(Math.Min(port.boxMin.x, port.boxMax.x) - sheet.outline.minPt.x);
        float x1 = (float)(Math.Max(port.boxMin.x, port.boxMax.x) - sheet.outline.minPt.x);
        float y0 = (float)(sheet.outline.maxPt.y - Math.Max(port.boxMin.y, port.boxMax.y));
        float y1 = (float)(sheet.outline.maxPt.y - Math.Min(port.boxMin.y, port.boxMax.y));
        return Rect.MinMaxRect(x0 / size.x, y0 / size.y, x1 / size.x, y1 / size.y);
    }

    /// <summary>The viewport's area on the sheet, in sheet positions (y in sheet widths).</summary>
    public static Rect GetPortRect(vim.SSheet sheet, vim.SViewPort port)
    {
        var uv = GetPortRectUV(sheet, port);
        var size = GetSheetSize(sheet);
        float k = size.x == 0 ? 1 : size.y / size.x;
        return new Rect(uv.x, uv.y * k, uv.width, uv.height * k);
    }

    /// <summary>The viewport's area in a picture of the sheet refSize large (pixels, top left origin).</summary>
    public static Rect GetFixedPortRect(vim.SSheet sheet, vim.SViewPort port, Vector2 refSize)
    {
        var uv = GetPortRectUV(sheet, port);
        return new Rect(uv.x * refSize.x, uv.y * refSize.y, uv.width * refSize.x, uv.height * refSize.y);
    }

    public static void GetPortMinMax_Raw(vim.SViewPort port, out Vector2 min, out Vector2 max)
    {
        min = new Vector2(Mathf.Min(port.boxMin.x, port.boxMax.x), Mathf.Min(port.boxMin.y, port.boxMax.y));
        max = new Vector2(Mathf.Max(port.boxMin.x, port.boxMax.x), Mathf.Max(port.boxMin.y, port.boxMax.y));
    }

    public static void GetPortMinMax_Units(vim.SViewPort port, out Vector2 min, out Vector2 max)
    {
        min = new Vector2((float)port.cropBox.minPt.x, (float)port.cropBox.minPt.y);
        max = new Vector2((float)port.cropBox.maxPt.x, (float)port.cropBox.maxPt.y);
    }

    public static float GetViewportScale(vim.SViewPort port)
    {
        return port.cropBoxScale;
    }

    public static Vector2 GetViewportSize_Raw(vim.SViewPort port)
    {
        GetPortMinMax_Raw(port, out var min, out var max);
        return max - min;
    }

    public static Vector2 GetViewportSize_Units(vim.SViewPort port)
    {
        GetPortMinMax_Units(port, out var min, out var max);
        return max - min;
    }

    /// <summary>The viewport's frame in the scene: its crop box frame placed by the sheet's link.</summary>
    public static vim.Transform_d GetPortTransform(Sheet sheetDoc, vim.SViewPort port)
    {
        var crop = port.cropBox != null && port.cropBox.transform != null ? port.cropBox.transform : vim.Transform_d.CreateIdentity();
        var link = sheetDoc != null ? sheetDoc.transform : null;
        return link == null ? crop : vim.Transform_d.RelToAbs(link, crop);
    }

    static Vector3 ToV3(vim.Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }

    public static Vector3 GetPortOrigin(Sheet sheetDoc, vim.SViewPort port)
    {
        return ToV3(GetPortTransform(sheetDoc, port).Orig);
    }

    public static Vector3 GetPortViewDir(Sheet sheetDoc, vim.SViewPort port)
    {
        return -ToV3(GetPortTransform(sheetDoc, port).BasisZ).normalized;
    }

    public static Vector3 GetPortUp(Sheet sheetDoc, vim.SViewPort port)
    {
        return ToV3(GetPortTransform(sheetDoc, port).BasisY).normalized;
    }

    public static Matrix4x4 GetViewportMatrix(Sheet sheetDoc, vim.SViewPort port)
    {
        var t = GetPortTransform(sheetDoc, port);
        var m = Matrix4x4.identity;
        m.SetColumn(0, ToV3(t.BasisX));
        m.SetColumn(1, ToV3(t.BasisY));
        m.SetColumn(2, ToV3(t.BasisZ));
        var o = ToV3(t.Orig);
        m.SetColumn(3, new Vector4(o.x, o.y, o.z, 1));
        return m;
    }

    /// <summary>Places transform at the viewport's origin, facing along its view direction with its up.</summary>
    public static void SetTransformFromPort(Sheet sheetDoc, vim.SViewPort port, Transform transform)
    {
        transform.position = GetPortOrigin(sheetDoc, port);
        transform.rotation = Quaternion.LookRotation(GetPortViewDir(sheetDoc, port), GetPortUp(sheetDoc, port));
    }

    /// <summary>Sets the viewport's frame from scene axes and origin (kept relative to the sheet's link).</summary>
    public static void UpdateViewport(Sheet sheetDoc, vim.SViewPort port, Vector3 axisX, Vector3 axisY, Vector3 axisZ, Vector3 center)
    {
        var abs = new vim.Transform_d
        {
            BasisX = new vim.Vector3d { x = axisX.x, y = axisX.y, z = axisX.z },
            BasisY = new vim.Vector3d { x = axisY.x, y = axisY.y, z = axisY.z },
            BasisZ = new vim.Vector3d { x = axisZ.x, y = axisZ.y, z = axisZ.z },
            Orig = new vim.Vector3d { x = center.x, y = center.y, z = center.z },
        };
        if (port.cropBox == null)
            port.cropBox = new vim.BoundingBoxXYZ();
        port.cropBox.transform = sheetDoc != null && sheetDoc.transform != null ? vim.Transform_d.AbsToRel(sheetDoc.transform, abs) : abs;
    }

    /// <summary>A point of the viewport (0..1 from its top left corner, as the sheet shows it) in the scene, on its view plane.</summary>
    public static Vector3 TransformPortPos2Scene(Sheet sheetDoc, vim.SViewPort port, Vector2 portUV)
    {
        var uv = Unrotate(port.rotation, portUV);
        GetPortMinMax_Units(port, out var min, out var max);
        double z = port.cropBox.minPt.z <= 0 && port.cropBox.maxPt.z >= 0 ? 0 : port.cropBox.maxPt.z;
        var local = new vim.Vector3d { x = min.x + uv.x * (max.x - min.x), y = max.y - uv.y * (max.y - min.y), z = z };
        return ToV3(GetPortTransform(sheetDoc, port).TransformPoint(local));
    }

    /// <summary>A viewport shown turned on the sheet: the sheet's UV back in the crop box's own axes.</summary>
    static Vector2 Unrotate(vim.SViewPort.ViewportRotation rotation, Vector2 uv)
    {
        switch (rotation)
        {
            case vim.SViewPort.ViewportRotation.Clockwise: return new Vector2(uv.y, 1 - uv.x);
            case vim.SViewPort.ViewportRotation.Counterclockwise: return new Vector2(1 - uv.y, uv.x);
            default: return uv;
        }
    }

    static Vector2 Rotate(vim.SViewPort.ViewportRotation rotation, Vector2 uv)
    {
        switch (rotation)
        {
            case vim.SViewPort.ViewportRotation.Clockwise: return new Vector2(1 - uv.y, uv.x);
            case vim.SViewPort.ViewportRotation.Counterclockwise: return new Vector2(uv.y, 1 - uv.x);
            default: return uv;
        }
    }

    static bool TryPortUV(vim.SSheet sheet, vim.SViewPort port, Vector2 sheetPos, out Vector2 portUV)
    {
        portUV = Vector2.zero;
        if (port.cropBox == null || sheet.outline == null)
            return false;
        var size = GetSheetSize(sheet);
        var uv = new Vector2(sheetPos.x, size.y == 0 ? 0 : sheetPos.y * size.x / size.y);
        var rect = GetPortRectUV(sheet, port);
        if (!rect.Contains(uv) || rect.width == 0 || rect.height == 0)
            return false;
        portUV = new Vector2((uv.x - rect.x) / rect.width, (uv.y - rect.y) / rect.height);
        return true;
    }

    /// <summary>The sheet position through every viewport that holds it (none when it is outside them all).</summary>
    public static List<Transfrom2SceneData> TransformSheetPosition2Scene(Sheet sheetDoc, Vector2 sheetPos)
    {
        var result = new List<Transfrom2SceneData>();
        var sheet = sheetDoc != null ? sheetDoc.sheet : null;
        if (sheet == null || sheet.viewPorts == null)
            return result;
        foreach (var port in sheet.viewPorts)
        {
            if (!TryPortUV(sheet, port, sheetPos, out var portUV))
                continue;
            result.Add(new Transfrom2SceneData
            {
                port = port,
                portId = port.Id,
                portUV = portUV,
                scenePos = TransformPortPos2Scene(sheetDoc, port, portUV),
                viewDir = GetPortViewDir(sheetDoc, port),
            });
        }
        return result;
    }

    /// <summary>The sheet position through the first viewport that holds it.</summary>
    public static bool TransformSheetPosition2Scene(Sheet sheetDoc, Vector2 sheetPos, out Transfrom2SceneData data)
    {
        data = TransformSheetPosition2Scene(sheetDoc, sheetPos).FirstOrDefault();
        return data != null;
    }

    /// <summary>
    /// A scene point on the sheet, through the given viewport or the first whose crop box holds it.
    /// ignoreDepth takes points in front of or behind the crop box's depth range too.
    /// </summary>
    public static bool TransformScenePosition2Sheet(Sheet sheetDoc, Vector3 scenePos, out Vector2 sheetPos, vim.SViewPort port = null, bool ignoreDepth = false)
    {
        sheetPos = Vector2.zero;
        var sheet = sheetDoc != null ? sheetDoc.sheet : null;
        if (sheet == null || sheet.viewPorts == null || sheet.outline == null)
            return false;
        foreach (var p in port != null ? new List<vim.SViewPort> { port } : sheet.viewPorts)
        {
            if (p.cropBox == null)
                continue;
            var local = GetPortTransform(sheetDoc, p).TransformPointInv(new vim.Vector3d { x = scenePos.x, y = scenePos.y, z = scenePos.z });
            var box = p.cropBox;
            const double eps = 1e-4;
            if (local.x < box.minPt.x - eps || local.x > box.maxPt.x + eps || local.y < box.minPt.y - eps || local.y > box.maxPt.y + eps)
                continue;
            if (!ignoreDepth && (local.z < box.minPt.z - eps || local.z > box.maxPt.z + eps))
                continue;
            double w = box.maxPt.x - box.minPt.x, h = box.maxPt.y - box.minPt.y;
            var uv = Rotate(p.rotation, new Vector2(w == 0 ? 0 : (float)((local.x - box.minPt.x) / w), h == 0 ? 0 : (float)((box.maxPt.y - local.y) / h)));
            var rect = GetPortRectUV(sheet, p);
            var size = GetSheetSize(sheet);
            var sheetUV = new Vector2(rect.x + uv.x * rect.width, rect.y + uv.y * rect.height);
            sheetPos = new Vector2(sheetUV.x, size.x == 0 ? 0 : sheetUV.y * size.y / size.x);
            return true;
        }
        return false;
    }

    /// <summary>The plane of the viewport's view (facing the viewer) and the point of its centre on it.</summary>
    public static void GetSheetPlaneExtended(Sheet sheetDoc, vim.SViewPort port, out Plane plane, out Vector3 centerPos)
    {
        centerPos = TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0.5f));
        plane = new Plane(-GetPortViewDir(sheetDoc, port), centerPos);
    }

    public static Vector3 GetSheetCenter(Sheet sheetDoc, vim.SViewPort port)
    {
        return TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// How far the viewport's crop box reaches in front of (upper) and behind (lower) its view plane, in
    /// scene units; a depth the crop box leaves open is taken as deep as the viewport is wide.
    /// </summary>
    public static void CalculateFiniteViewportBounds(Sheet sheetDoc, vim.SViewPort port, out double upperBound, out double lowerBound)
    {
        var box = port.cropBox;
        double plane = box.minPt.z <= 0 && box.maxPt.z >= 0 ? 0 : box.maxPt.z;
        double sceneSize = Math.Max(box.maxPt.x - box.minPt.x, box.maxPt.y - box.minPt.y);
        const double open = 1e6;
        upperBound = Math.Abs(box.maxPt.z) >= open ? sceneSize : box.maxPt.z - plane;
        lowerBound = Math.Abs(box.minPt.z) >= open ? sceneSize : plane - box.minPt.z;
    }

    /// <summary>
    /// A new viewport for the area portUV of the sheet showing the current 3D view cut by cutPlane: its
    /// frame looks along the camera, the area is as large in the scene as the view is at the plane.
    /// </summary>
    public static vim.SViewPort EstimateSheetPortFromCurentView(Sheet sheetDoc, Rect portUV, Rect sheetBoundaryRect, Plane cutPlane)
    {
        var cam = aux.UnityHelpers.Camera3d;
        Vector3 forward = cam != null ? cam.transform.forward : -cutPlane.normal;
        Vector3 up = cam != null ? cam.transform.up : Vector3.up;
        Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
        float dist = Mathf.Abs(cutPlane.GetDistanceToPoint(eye));
        Vector3 center = eye + forward * dist;
        float height = cam != null && !cam.orthographic ? 2 * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) : (cam != null ? 2 * cam.orthographicSize : 10);
        float aspect = portUV.height == 0 ? 1 : portUV.width * sheetBoundaryRect.width / (portUV.height * sheetBoundaryRect.height);
        float width = height * aspect;

        var sheet = sheetDoc.sheet;
        var size = GetSheetSize(sheet);
        var min = sheet.outline != null ? new Vector2((float)sheet.outline.minPt.x, (float)sheet.outline.minPt.y) : Vector2.zero;
        var port = new vim.SViewPort
        {
            Id = Guid.NewGuid().ToString(),
            boxMin = new vim.Vector3 { x = min.x + portUV.xMin * size.x, y = min.y + (1 - portUV.yMax) * size.y, z = 0 },
            boxMax = new vim.Vector3 { x = min.x + portUV.xMax * size.x, y = min.y + (1 - portUV.yMin) * size.y, z = 0 },
            cropBox = new vim.BoundingBoxXYZ
            {
                minPt = new vim.Vector3d { x = -width / 2, y = -height / 2, z = -dist },
                maxPt = new vim.Vector3d { x = width / 2, y = height / 2, z = 0 },
            },
            links = new List<vim.SheetLink>(),
            creationType = vim.SViewPort.CreationType.Manual,
        };
        port.cropBoxScale = portUV.width * size.x == 0 ? 1 : width / (portUV.width * size.x);
        Vector3 right = Vector3.Cross(up, forward).normalized;
        UpdateViewport(sheetDoc, port, right, Vector3.Cross(forward, right), -forward, center);
        return port;
    }

    /// <summary>A page of a vector document as the sheet shows it: width and height swap when it is turned by a quarter.</summary>
    public static Vector2 GetRotatedExtent(VectorDocumentPageDesc pageDesc, Sheet sheetDoc)
    {
        var extent = pageDesc.Extents;
        int quarter = ((sheetDoc.Rotation % 360) + 360) % 360;
        return quarter == 90 || quarter == 270 ? new Vector2(extent.y, extent.x) : extent;
    }

    #endregion
}
