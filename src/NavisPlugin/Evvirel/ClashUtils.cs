/*
 * Reads element identifiers from Navisworks model items, works out a model's source format, and
 * writes clash-result edits back into the active document's clash tests. TryFindAT_ID picks a
 * per-format lookup from the SceneType that GetModelType returns. Most lookups walk up the Parent
 * chain until a property turns up. UpdateClashes drives the edit path: for each marker keyed by
 * clash guid, SetUpClashAttributes resolves the saved item and applies status, assignee and
 * comments through the document's TestsData. MakeBoundingBigger and RunTests are separate helpers
 * that work on the same active document.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Clash;
using System.Diagnostics;

namespace Evvirel
{
    class ClashUtils
    {
        /// <summary>
        /// Returns null or empty when no identifier is found, and logs a warning then unless the
        /// item's ClassName is LcRevitCollection. searchParent is not passed to GetRevitElementID,
        /// which climbs up to three ancestors on its own.
        /// </summary>
        public static string TryFindAT_ID(SceneType st, ModelItem mi, bool searchParent = true)
        {
            string attr = null;
            switch (st)
            {
                case SceneType.AUTOCAD:
                    attr = GetAutoCADElementID(mi, searchParent);
                    break;
                case SceneType.DWF:
                    attr = GetRevitElementID_in_DWF(mi, searchParent);
                    break;
                case SceneType.IFC:
                    attr = GetRevitElementID_in_IFC(mi, searchParent);
                    if (attr == null)
                    {
                        // IFC items with neither IfcTag nor GLOBALID fall back to the Revit id
                        // property lookup.
                        attr = ClashUtils.GetRevitElementID(mi, "LcRevitId", "LcOaNat64AttributeValue");
                    }
                    break;
                case SceneType.NWC:
                case SceneType.DGN:
                    attr = GetRevitElementID_in_NWC(mi, searchParent);
                    break;
                case SceneType.AVEVA:
                    // AVEVA items use their display name as the id, with no property lookup at
                    // all.
                    attr = mi.DisplayName;
                    break;
                default:
                    // Unlisted formats try the Revit id first and then the NWC node guid.
                    attr = ClashUtils.GetRevitElementID(mi, "LcRevitId", "LcOaNat64AttributeValue");
                    if (String.IsNullOrEmpty(attr))
                    {
                        attr = GetRevitElementID_in_NWC(mi, searchParent);
                    }
                    break;
            }
            if (String.IsNullOrEmpty(attr) && mi.ClassName != "LcRevitCollection")
                DorviLin.SLog.Write(
                String.Format("Warning: Id for modelItem not found, name: {0}, class.name: {1}, scene type:{2}",
                mi.DisplayName, mi.ClassName, st.ToString()));
            return attr;
        }

        /// <summary>
        /// Checks Element/IfcTag and then IFC/GLOBALID by display names, first on the item and then
        /// on each ancestor, until one is found or the root is passed; with searchParent false only
        /// the item is checked.
        /// </summary>
        private static string GetRevitElementID_in_IFC(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty idProp = null;
            while (true)
            {
                idProp = modelItem.PropertyCategories.FindPropertyByDisplayName("Element", "IfcTag");
                if (idProp == null)
                    idProp = modelItem.PropertyCategories.FindPropertyByDisplayName("IFC", "GLOBALID");

                if (idProp != null || !searchParent)
                    break;

                modelItem = modelItem.Parent;
                if (modelItem == null)
                    break;
            }

            if (idProp != null)
                return idProp.Value.ToDisplayString();

            return null;
        }

        /// <summary>
        /// Builds "{guid}" from the Item category's LcOaNodeGuid and appends LcOaSceneBaseUserName
        /// right after the closing brace when present. For example, guid abc and user name Wall
        /// give "{abc}Wall". Recurses to the parent when the item has no node guid and searchParent
        /// is set.
        /// </summary>
        private static string GetRevitElementID_in_NWC(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty idProp = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaNodeGuid");
            if (idProp != null)
            {
                // Doubled braces escape to literal braces in String.Format.
                string result = String.Format("{{{0}}}", idProp.Value.ToDisplayString());

                idProp = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaSceneBaseUserName");
                if (idProp != null)
                    return result += String.Format("{0}", idProp.Value.ToDisplayString());
                else
                    return result;
            }
            else if (searchParent && modelItem.Parent != null)
            {
                return GetRevitElementID_in_NWC(modelItem.Parent, true);
            }
            return null;
        }

        /// <summary>
        /// Looks in a category named "DWF - " plus the current item's display name, trying Guid and
        /// then Id. The category name is rebuilt from each ancestor's own display name as the loop
        /// climbs. With searchParent false only the item itself is checked.
        /// </summary>
        private static string GetRevitElementID_in_DWF(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty idProp = null;
            while (true)
            {
                idProp = modelItem.PropertyCategories.FindPropertyByDisplayName(String.Format("DWF - {0}", modelItem.DisplayName), "Guid");
                if (idProp == null)
                {
                    idProp = modelItem.PropertyCategories.FindPropertyByDisplayName(String.Format("DWF - {0}", modelItem.DisplayName), "Id");
                }
                if (!searchParent)
                    break;

                modelItem = modelItem.Parent;
                // The found-test comes after the step to the parent, so a hit is kept while
                // modelItem already points one level up.
                if ((modelItem == null) || (idProp != null))
                    break;
            }

            if (idProp != null)
                return idProp.Value.ToDisplayString();

            return null;
        }

        /// <summary>
        /// Looks up a property by internal category and property names on the item and at most
        /// three ancestors, since counter reaches 4 after the fourth pass. Each pass moves
        /// modelItem to the parent before it tests the hit, so after a hit modelItem is the parent
        /// of the item that held the property, or null at the root.
        /// </summary>
        public static string GetRevitElementID(ModelItem modelItem, string sName, string sProperty)
        {
            int counter = 0;

            DataProperty idProp = null;

            while (true)
            {
                idProp = modelItem.PropertyCategories.FindPropertyByName(sName, sProperty);

                modelItem = modelItem.Parent;
                if (modelItem == null)
                    break;
                counter = counter + 1;

                if ((idProp != null) || (counter >= 4))
                    break;
            }

            if (idProp != null)
            {
                // For Revit ids, when that parent is an insert, the parent's own property is
                // returned in place of the one found below it.
                if (sName == "LcRevitId" && modelItem != null && modelItem.IsInsert)
                {
                    DataProperty idProp2 = modelItem.PropertyCategories.FindPropertyByName(sName, sProperty);
                    if (idProp2 != null)
                        return idProp2.Value.ToDisplayString();
                }
                return idProp.Value.ToDisplayString();
            }

            return null;
        }

        /// <summary>
        /// At each level it tries the DWG entity attribute first and then the Item node guid,
        /// formatted as in GetRevitElementID_in_NWC. It returns on the first hit and otherwise
        /// moves to the parent while searchParent is set.
        /// </summary>
        private static string GetAutoCADElementID(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty idProp = null;
            while (true)
            {
                idProp = modelItem.PropertyCategories.FindPropertyByName("LcOpDwgEntityAttrib", "LcOaNat64AttributeValue");
                if (idProp != null)
                    return idProp.Value.ToDisplayString();

                idProp = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaNodeGuid");
                if (idProp != null)
                {
                    string result = String.Format("{{{0}}}", idProp.Value.ToDisplayString());

                    idProp = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaSceneBaseUserName");
                    if (idProp != null)
                        return result += String.Format("{0}", idProp.Value.ToDisplayString());
                    else
                        return result;
                }

                if (!searchParent)
                    break;

                modelItem = modelItem.Parent;
                if (modelItem == null)
                    break;
            }
            return null;
        }

        /// <summary>
        /// A non-empty filename decides by extension, ignoring case. Otherwise the item's Model
        /// creator string is matched by substring in the order shown, and the first match wins; for
        /// example, a creator containing both revit and ifc yields REVIT. An item without a Model
        /// returns current_ST, or, with use_hierarchy_check, climbs parents until one has a Model.
        /// default_ST is returned when the root is passed.
        /// </summary>
        public static SceneType GetModelType(ModelItem mi, string filename, SceneType current_ST, bool use_hierarchy_check, SceneType default_ST = SceneType.REVIT)
        {
            if (!String.IsNullOrEmpty(filename))
            {
                string fname = filename.ToLower();
                if (fname.EndsWith(".rvt"))
                    return SceneType.REVIT;

                if (fname.EndsWith(".dwg"))
                    return SceneType.AUTOCAD;

                if (fname.EndsWith(".dwf"))
                    return SceneType.DWF;

                if (fname.EndsWith(".dgn"))
                    return SceneType.DGN;

                if (fname.EndsWith(".step"))
                    return SceneType.STEP;

                if (fname.EndsWith(".rvm"))
                    return SceneType.AVEVA;
            }


            while (true)
            {
                Model modelItem = mi.Model;
                if (modelItem != null)
                {
                    string creator = modelItem.Creator.ToLower();
                    if (creator.Contains("lcodpody"))
                        return SceneType.DGN;

                    if (creator.Contains("revit"))
                        return SceneType.REVIT;

                    if (creator.Contains("dwg") || creator.Contains("dbx"))
                        return SceneType.AUTOCAD;

                    if (creator.Contains("dwf"))
                        return SceneType.DWF;

                    if (creator.Contains("ifc"))
                        return SceneType.IFC;

                    if (creator.Contains("nwcreate"))
                        return SceneType.NWC;

                    if (creator.Contains("lclddgn"))
                        return SceneType.DGN;

                    if (creator.Contains("lcldstep"))
                        return SceneType.STEP;

                    if (creator.Contains("lcldrhino"))
                        return SceneType.RHINO;

                    if (creator.Contains("lcldrc"))
                        return SceneType.RECAP;

                    if (creator.Contains("lcldiqv"))
                        return SceneType.FARO;

                    if (creator.Contains("lcldrvm"))
                        return SceneType.AVEVA;

                    // A Model with an unrecognized creator ends the search here, and ancestors are
                    // not consulted.
                    return default_ST;
                }
                else
                {
                    if (!use_hierarchy_check)
                    {
                        return current_ST;
                    }
                    mi = mi.Parent;
                }

                if (mi == null)
                    break;
            }
            return default_ST;
        }

        /// <summary>
        /// Returns null when there is no clash document or the string does not parse as a Guid;
        /// otherwise returns whatever ResolveGuid yields for it.
        /// </summary>
        private static SavedItem FindClashByGuid(string sguid)
        {
            DocumentClash activeDocument = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (null != activeDocument)
            {
                Guid clash_guid;
                if (Guid.TryParse(sguid, out clash_guid))
                {
                    return activeDocument.TestsData.ResolveGuid(clash_guid);
                }
            }
            return null;
        }

        /// <summary>
        /// Only ClashResult and ClashResultGroup are edited; any other SavedItem is ignored.
        /// </summary>
        private static void ChangeStatus(SavedItem si, ClashResultStatus status)
        {
            DocumentClash activeDocument = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (null != activeDocument)
            {
                if (si is ClashResult)
                {
                    ClashResult cr = si as ClashResult;
                    activeDocument.TestsData.TestsEditResultStatus(cr, status);
                }
                else if (si is ClashResultGroup)
                {
                    ClashResultGroup crg = si as ClashResultGroup;
                    activeDocument.TestsData.TestsEditResultStatus(crg, status);
                }
            }
        }

        /// <summary>
        /// Uses the same type dispatch as ChangeStatus, with the assignee written through
        /// TestsData.
        /// </summary>
        private static void ChangeAssignedTo(SavedItem si, string assignedTo)
        {
            DocumentClash activeDocument = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (null != activeDocument)
            {
                if (si is ClashResult)
                {
                    ClashResult cr = si as ClashResult;
                    activeDocument.TestsData.TestsEditResultAssignedTo(cr, assignedTo);
                }
                else if (si is ClashResultGroup)
                {
                    ClashResultGroup crg = si as ClashResultGroup;
                    activeDocument.TestsData.TestsEditResultAssignedTo(crg, assignedTo);
                }
            }
        }

        /// <summary>
        /// Scales the clash box's X and Y half-extents by clash_box_scale around its center, while
        /// Z spans either a grid level band or the scaled clash height. The first grid system whose
        /// closest intersection to the clash center has a level supplies dLevel from that level and
        /// dLevelTop from the level listed before it. For example, a 2 by 4 by 1 box centered at
        /// the origin, with scale 1.5 and no usable level, gives X ±1.5, Y ±3 and Z ±0.75.
        /// </summary>
        public static BoundingBox3D MakeBoundingBigger(ClashResult clash, bool box_height_as_level, float clash_box_scale)
        {
            BoundingBox3D clash_bbox = clash.BoundingBox;

            Point3D center = clash_bbox.Center;
            double max = clash_bbox.Max.Z;
            double min = clash_bbox.Min.Z;
            double vx = 0.5 * (clash_bbox.Max.X - clash_bbox.Min.X);
            double vy = 0.5 * (clash_bbox.Max.Y - clash_bbox.Min.Y);
            double vz = 0.5 * (clash_bbox.Max.Z - clash_bbox.Min.Z); 
            
            double dLevel = 0;
            double dLevelTop = 0;
            bool bFound = false;

            foreach (GridSystem gs in Autodesk.Navisworks.Api.Application.MainDocument.Grids.Systems)
            {
                GridIntersection gi = gs.ClosestIntersection(clash.Center);
                if (gi != null && gi.Level != null)
                {
                    dLevel = gi.Level.Elevation;

                    for (int i = 0; i < gs.Levels.Count; i++)
                    {
                        if (gi.Level.Elevation == gs.Levels[i].Elevation)
                        {
                            // Indices 0 and 1 take dLevel - 10 instead, which makes vz2 negative
                            // and forces the fallback below.
                            dLevelTop = i > 1 ? gs.Levels[i-1].Elevation : (dLevel - 10);
                            bFound = true;
                            break;
                        }
                    }

                    if (bFound)
                        break;
                }
            }
            double vz2 = 0.5 * (dLevelTop - dLevel);

            // The level band is used only when requested and when dLevelTop lies above dLevel;
            // when no level is found both stay 0, so vz2 is 0 and the fallback applies.
            if (!box_height_as_level || !(vz2 > 0))
            {
                dLevel = clash_bbox.Center.Z - vz * clash_box_scale;
                dLevelTop = clash_bbox.Center.Z + vz * clash_box_scale;
            }

            // This point holds the larger X and Y and the top Z, and it is passed as the second
            // corner.
            Point3D minCorner = new Point3D(center.X + vx * clash_box_scale, center.Y + vy * clash_box_scale, dLevelTop);
            clash_bbox = new BoundingBox3D(new Point3D(center.X - vx * clash_box_scale, center.Y - vy * clash_box_scale, dLevel),minCorner);
            return clash_bbox;
        }

        /// <summary>
        /// Runs each test in the active document whose Guid is in hash and skips the rest. Returns
        /// true once the loop finishes, even when nothing matched, and false after logging an
        /// exception.
        /// </summary>
        public static bool RunTests(HashSet<Guid> hash)
        {
            bool result = false;
            try
            {
                DocumentClash clashDoc = Autodesk.Navisworks.Api.Application.MainDocument.GetClash() as DocumentClash;
                foreach (ClashTest cTest in clashDoc.TestsData.Tests)
                {
                    if (hash.Contains(cTest.Guid))
                    {
                        clashDoc.TestsData.TestsRunTest(cTest);
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                DorviLin.SLog.Write("Exception during RunTests {0}", exc.ToString());
            }

            return result;
        }

        /// <summary>
        /// Turns the markers' comments into Navisworks comments with status New, adding the author
        /// only when it is non-empty. The result's collection is rebuilt as its existing comments
        /// followed by the new ones, and the whole combined collection is passed to
        /// TestsEditResultComments so earlier comments are kept.
        /// </summary>
        private static void AddComment(SavedItem si, List< vim.SMarker.Comment> comments)
        {
            DocumentClash dc =  Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (dc != null)
            {
                List<Comment> allCommennets = new List<Comment>();
                foreach (vim.SMarker.Comment cmt in comments)
                {
                    Comment ncmt = String.IsNullOrEmpty(cmt.author) ?
                        new Comment(cmt.text, CommentStatus.New) : 
                        new Comment(cmt.text, CommentStatus.New, cmt.author);

                    allCommennets.Add(ncmt);
                }
                CommentCollection cmn_col = new CommentCollection();
                if (si is ClashResult)
                {
                    ClashResult cr = si as ClashResult;

                    cmn_col.CopyFrom(cr.Comments);
                    cmn_col.AddRange(allCommennets);
                    dc.TestsData.TestsEditResultComments(cr, cmn_col);
                }
                else if (si is ClashResultGroup)
                {
                    ClashResultGroup crg = si as ClashResultGroup;
                    cmn_col.CopyFrom(crg.Comments);
                    cmn_col.AddRange(allCommennets);
                    dc.TestsData.TestsEditResultComments(crg, cmn_col);
                }
            }
        }

        /// <summary>
        /// Maps COM test-result statuses to the managed enum, and any unlisted value becomes
        /// Active.
        /// </summary>
        private static ClashResultStatus toClashResultStatus(nwETestResultStatus st)
        {
            switch (st)
            {
                case nwETestResultStatus.eTestResultStatus_ACTIVE:
                    return ClashResultStatus.Active;
                case nwETestResultStatus.eTestResultStatus_APPROVED:
                    return ClashResultStatus.Approved;
                case nwETestResultStatus.eTestResultStatus_NEW:
                    return ClashResultStatus.New;
                case nwETestResultStatus.eTestResultStatus_RESOLVED:
                    return ClashResultStatus.Resolved;
                case nwETestResultStatus.eTestResultStatus_REVIEWED:
                    return ClashResultStatus.Reviewed;
                default:
                    return ClashResultStatus.Active;
            }
        }

        /// <summary>
        /// A negative status leaves the status unchanged, while non-negative values are cast to the
        /// COM enum, so an unlisted number maps to Active. An empty assignee and a null or empty
        /// comment list are skipped too. A guid that resolves to nothing changes nothing.
        /// </summary>
        private static void SetUpClashAttributes(string sguid, int status, string assignedTo, List<vim.SMarker.Comment> comments)
        {
            SavedItem si = FindClashByGuid(sguid);
            if (si != null)
            {
                if (status >= 0)
                {
                    ChangeStatus(si, toClashResultStatus((nwETestResultStatus)status));
                }

                if (!String.IsNullOrEmpty(assignedTo))
                    ChangeAssignedTo(si, assignedTo);

                if (comments != null && comments.Count > 0)
                    AddComment(si, comments);
            }
        }

        /// <summary>
        /// Shows a modeless progress form over the host's main window and applies each marker's
        /// status, assignee and comments to the clash keyed by its guid string. When bAbort becomes
        /// true the loop stops after the current clash, and opEnded still receives true. Any
        /// exception is logged and reported as false, and the form closes in both cases.
        /// </summary>
        public static void UpdateClashes(Dictionary<string, vim.SMarker> setGuidClashes, Action<bool> opEnded)
        {
            ProgressBarClashes pc = new ProgressBarClashes();
            try
            {
                
                pc.Text = "Updating...";
                pc.progressBarEx.Value = 0;
                pc.bAbort = false;
                // One progress step is taken per marker.
                pc.progressBarEx.Maximum = setGuidClashes.Count;
                pc.progressBarEx.Value = 0;
                pc.Show(Control.FromHandle(Process.GetCurrentProcess().MainWindowHandle));

                foreach (var clsh_desc in setGuidClashes)
                {
                    SetUpClashAttributes(clsh_desc.Key, clsh_desc.Value.clash.navisworks_status, clsh_desc.Value.clash.assigned, clsh_desc.Value.comments);
                    pc.PerformStep(String.Format("Updating clashes..."));

                    if (pc.bAbort)
                        break;
                }
                opEnded(true);
            }
            catch (Exception exc)
            {
                DorviLin.SLog.Write("Setup Clash attributes failed: {0}, stack: {1}", exc.Message, exc.StackTrace);
                opEnded(false);
            }
            pc.Close();
        }
    }
}
