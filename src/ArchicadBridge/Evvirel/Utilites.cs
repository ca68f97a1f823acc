/*
 * Static helpers used around export. They load a thumbnail into the initial project's preview and
 * walk vim.SSheets trees to collect sheet guids or find a name. They also rebuild a viewport's
 * section planes into a six-plane box and convert the CAD project location into east-west,
 * north-south, angle and elevation values. UpdatedSectionsToBox relies on GetSuitablePlane to find
 * an existing vertical section, or a box face, for each side. GetSheetNamesFromNode and
 * UpdatedSectionsToBox change the collections passed to them rather than building new ones.
 */
namespace Evvirel
{
    using System.Collections.Generic;
    using L = LitJson;
    using amazon.lib;

    class Utilites
    {
        public static void CreatePreview()
        {
            // The thumbnail is read from a fixed name in the user's temp folder; when it is
            // absent, the project preview is left as it is.
            var thumbnail_path = System.IO.Path.GetTempPath() + @"vzt_thumb.jpg";
            if (!System.IO.File.Exists(thumbnail_path))
                return;
            using (var ms = new System.IO.FileStream(thumbnail_path, System.IO.FileMode.Open))
            {
                vim.Vimexp2.InitialProject.WritePreview(ms);
            }
        }

        /// <summary>
        /// Despite its name, it gathers sheet guids. A depth-first walk appends every guid to both
        /// sheets_for_open and the "sheets" entry of jArgsExport, in the same order and with no
        /// deduplication. The same JsonData object is returned.
        /// </summary>
        public static L.JsonData GetSheetNamesFromNode(List<vim.SSheets> nodes, L.JsonData jArgsExport, List<string> sheets_for_open)
        {
            foreach (var node in nodes)
            {
                if (node.m_sheets != null)
                    foreach (var sheet in node.m_sheets)
                    {
                        sheets_for_open.Add(sheet.guid);
                        jArgsExport["sheets"].Add(sheet.guid);
                    }
                if (node.nodes != null)
                    jArgsExport = GetSheetNamesFromNode(node.nodes, jArgsExport, sheets_for_open);
            }
            return jArgsExport;
        }

        /// <summary>
        /// Returns the name of the first sheet whose guid matches, checking each node's own sheets
        /// before its children and stopping at the first nested hit; null when none matches.
        /// </summary>
        public static string GetNameByGuid(List<vim.SSheets> nodes, string guid)
        {
            string res = null;
            foreach (var node in nodes)
            {
                if (node.m_sheets != null)
                    foreach (var sheet in node.m_sheets)
                    {
                        if (sheet.guid == guid)
                            return sheet.name;
                    }
                if (node.nodes != null)
                {
                    res = GetNameByGuid(node.nodes, guid);
                    if (res != null)
                        break;
                }
            }
            return res;
        }
        /// <summary>
        /// Finds the distance for a plane facing norm2. A section within about 8 degrees of norm2
        /// wins (dot above 0.99). The distance comes back negated, as the box faces below give it,
        /// so callers flip its sign.
        /// </summary>
        public static void GetSuitablePlane(List<vim.SMarker.Plane> verticals, vim.Vector3d norm2, double maxX, double minX, double maxZ, double minZ, out double dist2)
        {
            dist2 = 0.0;
            vim.Vector3d norm1 = new vim.Vector3d();
            foreach (vim.SMarker.Plane pln in verticals)
            {
                norm1 = new vim.Vector3d(pln.normal_bind.x, pln.normal_bind.y, pln.normal_bind.z);
                if (norm1.Dot(norm2) > 0 && 1 - norm1.Dot(norm2) < 0.01)
                {
                    dist2 = -pln.dist_bind;
                    return;
                }
            }
            // Fallback when no vertical section faces norm2: whichever of +X, -X, +Z, -Z has the
            // largest positive dot with norm2 picks the matching box face. For norm2 (0.6, 0,
            // -0.8), +X scores 0.6 and takes minX, then -Z scores 0.8 and -maxZ replaces it.
            // Comparisons are strict, so a tie keeps the earlier axis. A norm2 with no positive
            // dot against any axis leaves 0.
            double dot = 0;
            double plDist = 0;

            norm1 = new vim.Vector3d(1, 0, 0);
            if (norm1.Dot(norm2) > dot)
            {
                dot = norm1.Dot(norm2);
                plDist = minX;
            }
            norm1 = new vim.Vector3d(-1, 0, 0);
            if (norm1.Dot(norm2) > dot)
            {
                dot = norm1.Dot(norm2);
                plDist = -maxX;
            }
            norm1 = new vim.Vector3d(0, 0, 1);
            if (norm1.Dot(norm2) > dot)
            {
                dot = norm1.Dot(norm2);
                plDist = minZ;
            }
            norm1 = new vim.Vector3d(0, 0, -1);
            if (norm1.Dot(norm2) > dot)
            {
                dot = norm1.Dot(norm2);
                plDist = -maxZ;
            }
            dist2 = plDist;
            return;
        }
        public static void UpdatedSectionsToBox(List<vim.SMarker.Plane> svp_sections, vim.Vector3d max, vim.Vector3d min)
        {
            try
            {
                // Only sets of two to five sections are rebuilt; any other count leaves the list
                // untouched. A rebuilt list holds six planes: two horizontal, then two right/left,
                // then two front/back.
                if (svp_sections.Count > 1 && svp_sections.Count < 6)
                {
                    List<vim.SMarker.Plane> bottom_top = new List<vim.SMarker.Plane>();
                    List<vim.SMarker.Plane> vertical = new List<vim.SMarker.Plane>();
                    List<vim.SMarker.Plane> right_left = new List<vim.SMarker.Plane>();
                    List<vim.SMarker.Plane> front_back = new List<vim.SMarker.Plane>();
                    foreach (vim.SMarker.Plane pln in svp_sections)
                    {
                        vim.Vector3d norm1 = new vim.Vector3d(pln.normal_bind.x, pln.normal_bind.y, pln.normal_bind.z);
                        vim.Vector3d norm2 = new vim.Vector3d(0, 1, 0);
                        // A plane counts as horizontal when its normal is within 0.001 of ±Y. Only
                        // the first two are kept, and any further horizontal planes are dropped.
                        if (1 - System.Math.Abs(norm1.Dot(norm2)) < 0.001)
                        {
                            if (bottom_top.Count < 2)
                                bottom_top.Add(pln);
                        }
                        else
                        {
                            vertical.Add(pln);
                        }
                    }
                    //
                    //Ensure bottom_top
                    //
                    if (bottom_top.Count == 0)
                    {
                        //Add botton
                        vim.SMarker.Plane tmp = vim.SMarker.Plane.Create(new vim.Vector3 { x = 0, y = 1, z = 0 }, min.y);
                        bottom_top.Add(tmp);
                        //Add top
                        tmp = vim.SMarker.Plane.Create(new vim.Vector3 { x = 0, y = -1, z = 0 }, max.y);
                        bottom_top.Add(tmp);
                    }
                    else if (bottom_top.Count == 1)
                    {
                        vim.SMarker.Plane tmp;
                        vim.SMarker.Plane pl = bottom_top[0];
                        // The missing partner is placed opposite the existing plane: a
                        // downward-facing normal gets a bottom plane at min.y, and anything else
                        // gets a top plane at max.y.
                        if (pl.normal.y < 0)
                            tmp = vim.SMarker.Plane.Create(new vim.Vector3 { x = 0, y = 1, z = 0 }, min.y);
                        else
                            tmp = vim.SMarker.Plane.Create(new vim.Vector3 { x = 0, y = -1, z = 0 }, max.y);
                        bottom_top.Add(tmp);
                    }

                    //
                    //Ensure side-left sections
                    //
                    if (vertical.Count == 0)
                    {
                        // With no vertical sections, the four sides come straight from the box
                        // faces at max.x, min.x, max.z and min.z.
                        vim.SMarker.Plane tmp = vim.SMarker.Plane.Create(new vim.Vector3 { x = -1, y = 0, z = 0 }, max.x);
                        right_left.Add(tmp);
                        tmp = vim.SMarker.Plane.Create(new vim.Vector3 { x = 1, y = 0, z = 0 }, -min.x);
                        right_left.Add(tmp);
                        tmp = vim.SMarker.Plane.Create(new vim.Vector3 { x = 0, y = 0, z = -1 }, max.z);
                        front_back.Add(tmp);
                        tmp = vim.SMarker.Plane.Create(new vim.Vector3 { x = 0, y = 0, z = 1 }, -min.z);
                        front_back.Add(tmp);
                    }
                    else
                    {
                        vim.Vector3d norm = new vim.Vector3d();
                        double dot = 0;
                        double dist2 = 0;
                        // Picks the vertical plane whose normal lines up best with the X or Z axis
                        // by absolute dot, keeping its normal and distance; it becomes the first
                        // right/left plane.
                        foreach (vim.SMarker.Plane pln in vertical)
                        {
                            vim.Vector3d norm1 = new vim.Vector3d { x = pln.normal_bind.x, y = pln.normal_bind.y, z = pln.normal_bind.z };
                            vim.Vector3d norm2 = new vim.Vector3d { x = 1, y = 0, z = 0 };
                            vim.Vector3d norm4 = new vim.Vector3d { x = 0, y = 0, z = 1 };
                            if (System.Math.Abs(norm1.Dot(norm2)) > dot)
                            {
                                dot = System.Math.Abs(norm1.Dot(norm2));
                                norm = norm1;
                                dist2 = pln.dist;
                            }
                            if (System.Math.Abs(norm1.Dot(norm4)) > dot)
                            {
                                dot = System.Math.Abs(norm1.Dot(norm4));
                                norm = norm1;
                                dist2 = pln.dist;
                            }
                        }
                        // The Y part is dropped and the normal renormalised so the side planes
                        // stay vertical.
                        norm = new vim.Vector3d { x = norm.x, y = 0, z = norm.z };
                        norm = norm.Normalise();
                        vim.SMarker.Plane tmpPln;
                        tmpPln = vim.SMarker.Plane.Create(new vim.Vector3 { x = (float)norm.x, y = (float)norm.y, z = (float)norm.z }, dist2);
                        right_left.Add(tmpPln);
                        // The opposite side looks for a plane facing the reversed normal, falling
                        // back to a box face, and flips the sign GetSuitablePlane returns.
                        norm *= -1.0;
                        double dist3;
                        GetSuitablePlane(vertical, norm, max.x, min.x, max.z, min.z, out dist3);
                        tmpPln = vim.SMarker.Plane.Create(new vim.Vector3 { x = (float)norm.x, y = (float)norm.y, z = (float)norm.z }, -dist3);
                        right_left.Add(tmpPln);
                        // The front/back direction is reversed normal × Y, which is perpendicular
                        // to it in the horizontal plane. A reversed normal (-1, 0, 0) gives (0, 0,
                        // -1), and its negation (0, 0, 1) is used for the last plane.
                        System.Windows.Media.Media3D.Vector3D right = System.Windows.Media.Media3D.Vector3D.CrossProduct(new System.Windows.Media.Media3D.Vector3D(norm.x, norm.y, norm.z), new System.Windows.Media.Media3D.Vector3D(0, 1, 0));
                        norm = new vim.Vector3d { x = right.X, y = right.Y, z = right.Z };
                        GetSuitablePlane(vertical, norm, max.x, min.x, max.z, min.z, out dist3);
                        // The sign is flipped here, as for the opposite side plane above.
                        tmpPln = vim.SMarker.Plane.Create(new vim.Vector3 { x = (float)norm.x, y = (float)norm.y, z = (float)norm.z }, -dist3);
                        front_back.Add(tmpPln);
                        norm *= -1.0;
                        GetSuitablePlane(vertical, norm, max.x, min.x, max.z, min.z, out dist3);
                        tmpPln = vim.SMarker.Plane.Create(new vim.Vector3 { x = (float)norm.x, y = (float)norm.y, z = (float)norm.z }, -dist3);
                        front_back.Add(tmpPln);
                    }
                    // The list is refilled in place, so the caller's reference sees the new order.
                    svp_sections.Clear();
                    foreach (vim.SMarker.Plane pln in bottom_top)
                    {
                        svp_sections.Add(pln);
                    }
                    foreach (vim.SMarker.Plane pln in right_left)
                    {
                        svp_sections.Add(pln);
                    }
                    foreach (vim.SMarker.Plane pln in front_back)
                    {
                        svp_sections.Add(pln);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged and not rethrown; the caller's list keeps whatever state it
                // had when the exception occurred.
                amazon.lib.Log.WriteError("UpdatedSectionsToBox: ", ex);
            }
        }

        public static vim.SProjectLocation GetProjectLocation()
        {
            double x = 0, y = 0, z = 0, angle = 0;
            try
            {
                // The bridge call runs on the markers application's dispatcher while this thread
                // waits for it. If it throws, the error is logged and x, y, z and angle stay 0, so
                // a location built from zeros is still returned.
                DorviLin.MarkersApp.Instance.dispatcher.InvokeAndWait(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                {
                    BridgeVIM.GetProjectLocation(ref x, ref y, ref z, ref angle);
                }));
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.WriteError("Exception in BridgeVIM.GetProjectLocation: {0} ", ex);
            }

            amazon.lib.Log.Write("SurvivePoint : x = {0}, y= {1}, z = {2}, angle = {3} ", x, y, z, angle);
            // The offset is negated and rotated by angle − π/2. With x = 10, y = 0 and angle = π,
            // the rotation is π/2 (cos 0, sin 1), giving EastWest = 0, NorthSouth = 10 and Angle =
            // −π/2. With angle = π/2 the rotation is 0, giving EastWest = −10 and NorthSouth = 0.
            double rx = -x, ry = -y;
            angle = angle - System.Math.PI / 2;
            double cos = System.Math.Cos(angle);
            double sin = System.Math.Sin(angle);
            double nx = rx * cos + ry * sin;
            double ny = rx * -sin + ry * cos;
            return new vim.SProjectLocation()
            {
                EastWest = nx,
                NorthSouth = ny,
                Angle = -angle,
                Elevation = z
            };
        }
    }//end class
}
