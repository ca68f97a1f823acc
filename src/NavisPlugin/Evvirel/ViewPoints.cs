/*
 * Gathers the document's saved viewpoints, applies a chosen one, and converts viewpoints into
 * SViewPoint records that are added to a VSHEETS collection. ViewPoints walks the saved-viewpoint
 * tree in two forms: the .NET API tree (for listing and selecting) and the COM tree (for export).
 * Export first records the current view, then counts the leaf viewpoints to size the progress bar,
 * then exports each leaf with camera and section planes, and finally restores the saved active
 * viewpoint. Export changes the COM state's CurrentView for each viewpoint, so the restore at the
 * end matters. UpdatedSectionsToBox reshapes a list of section planes into six planes, using the
 * document bounding box for the sides that are missing. ProgressBar2 adds an "(n of N)" counter to
 * each step message.
 */
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

using amazon.lib;
using ralveto;

namespace Evvirel
{
    /// <summary>
    /// Static helpers only; no instance state is kept, but several methods read or change the
    /// active Navisworks document and view.
    /// </summary>
    class ViewPoints
    {
        /// <summary>
        /// Passes the planes and the enable flag straight to SB17Tools.EnableEvvirelSectionPlanes.
        /// </summary>
        public static void SectionsExecute( List<SMarker.Plane> planes, bool isEnable)
        {
            SB17Tools.EnableEvvirelSectionPlanes( planes, isEnable);
        }

        /// <summary>
        /// Depth-first walk: folders add nothing themselves and recurse into their children in
        /// order, while every other item adds its DisplayName. The same list object is appended to
        /// and returned, so the reassignment at each call keeps the same list.
        /// </summary>
        private static List<string> GetListViewInFolder(List<string> viewpoints, Autodesk.Navisworks.Api.SavedItem item)
        {
            Autodesk.Navisworks.Api.FolderItem f_item = item as Autodesk.Navisworks.Api.FolderItem;

            if (f_item != null)
            {
                foreach(var f_child in f_item.Children)
                {
                    viewpoints = GetListViewInFolder(viewpoints, f_child);
                }
            }
            else
            {
                viewpoints.Add(item.DisplayName);
            }
            return viewpoints;
        }


        public static List<string> GetListofViewPoints()
        {
            List<string> viewpoints = new List<string>();
            // "Default view" is always the first entry; SetEvvirelSchedulerView treats this exact
            // name as a request to do nothing.
            viewpoints.Add("Default view");
            try
            {
                // Only the root's children are visited, so the root group itself never adds a
                // name.
                Autodesk.Navisworks.Api.GroupItem root_group = Autodesk.Navisworks.Api.Application.ActiveDocument.SavedViewpoints.RootItem;
                foreach (var child in root_group.Children)
                {
                    viewpoints = GetListViewInFolder(viewpoints, child);
                }
            }
            catch(Exception err)
            {
                // On an exception the names collected so far are still returned, and at least
                // "Default view" is included.
                Log.WriteError("GetListofViewPoints", err);
            }
            return viewpoints;
        }

        /// <summary>
        /// Searches depth-first for the first non-folder item whose DisplayName equals
        /// scheduler_view, applies it, and returns true; returns false if the subtree has no match.
        /// The true result stops the caller's loop and every enclosing folder loop, so when names
        /// repeat the earliest match in tree order wins.
        /// </summary>
        static bool SelectViewEvvirelScheduler(Autodesk.Navisworks.Api.SavedItem item, string scheduler_view)
        {
            Autodesk.Navisworks.Api.FolderItem f_item = item as Autodesk.Navisworks.Api.FolderItem;

            if (f_item != null)
            {
                foreach (var f_child in f_item.Children)
                {
                    amazon.lib.Log.Write("Saved item select: {0}", f_child.DisplayName);
                    if (SelectViewEvvirelScheduler(f_child, scheduler_view))
                        return true;
                }
            }
            else
            {
                if (item.DisplayName == scheduler_view)
                {
                    // Copies the saved camera into the active view before the appearance overrides
                    // are handled.
                    Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.CopyViewpointFrom((item as Autodesk.Navisworks.Api.SavedViewpoint).Viewpoint, (Autodesk.Navisworks.Api.ViewChange)1);

                    Autodesk.Navisworks.Api.SavedViewpoint s_item = item as Autodesk.Navisworks.Api.SavedViewpoint;
                    amazon.lib.Log.Write("Viwpoint found: {0}", scheduler_view);

                    // Overrides are applied only when the item is a SavedViewpoint that carries
                    // them; otherwise all temporary materials are reset.
                    if (s_item != null && s_item.ContainsAppearanceOverrides)
                    {
                        Autodesk.Navisworks.Api.AppearanceOverrides aOverrides = s_item.GetAppearanceOverrides();
                        amazon.lib.Log.Write("aOverrides  == null: {0}", aOverrides == null);
                        foreach (Autodesk.Navisworks.Api.MaterialOverride mat_data in aOverrides.MaterialOverrides)
                        {
                            amazon.lib.Log.Write("Apply matelials from MaterialOverride");
                            // Each MaterialOverride targets one ModelItem, so it is wrapped in a
                            // one-element list for the override calls.
                            List<Autodesk.Navisworks.Api.ModelItem> items = new List<Autodesk.Navisworks.Api.ModelItem>();
                            items.Add(mat_data.Item);
                            // Colour and transparency are applied separately, and each only when
                            // it is set, so an override may change one without the other.
                            if (mat_data.Color != null)
                            {
                                Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor(items, mat_data.Color);
                            }
                            if (mat_data.Transparency != null)
                            {
                                Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(items, (double)mat_data.Transparency);
                            }
                        }
                    }
                    else
                    {
                        Autodesk.Navisworks.Api.Application.ActiveDocument.Models.ResetAllTemporaryMaterials();
                    }
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Applies the saved viewpoint named scheduler_view. Null, empty and "Default view" return
        /// at once and leave the view unchanged. Exceptions are logged and are not rethrown.
        /// </summary>
        public static void SetEvvirelSchedulerView(string scheduler_view)
        {
            try
            {
                if (String.IsNullOrEmpty(scheduler_view))
                    return;

                if(scheduler_view == "Default view")
                {
                    return;
                }

                Autodesk.Navisworks.Api.GroupItem root_group = Autodesk.Navisworks.Api.Application.ActiveDocument.SavedViewpoints.RootItem;
                foreach (var child in root_group.Children)
                {
                    amazon.lib.Log.Write("Saved view select: {0}", child.DisplayName);
                    // Stops at the first top-level subtree that contains the name.
                    if (SelectViewEvvirelScheduler(child, scheduler_view))
                        break;
                }
            }
            catch(Exception err)
            {
                Log.WriteError("SetEvvirelSchedulerView", err);
            }
        }


        /// <summary>
        /// Returns count plus the number of non-folder items under viewpoint, recursing through
        /// folders. Export folds this over the root items to set pb.Maximum, and each leaf later
        /// gives one PerformStep.
        /// </summary>
        private static int GetViewPointsCount( InwOpSavedView viewpoint, int count)
        {
            InwOpFolderView folder = (viewpoint as InwOpFolderView);
            if (folder != null)
            {
                foreach (var child in folder.SavedViews())
                    count = GetViewPointsCount(child as InwOpSavedView, count);
            }
            else
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Recurses through COM saved views and sends each leaf to ExportViewPoint together with
        /// the folder-name path that leads to it. Exceptions are logged per subtree, so a failing
        /// branch does not stop its siblings.
        /// </summary>
        static VSHEETS ExportHierarhy(VSHEETS vsheets, InwOpSavedView viewpoint, ProgressBar pb, List<string> fpath, ref HashSet<ulong> vp_hashes)
        {
            // A cancelled progress bar returns the collection unchanged, which ends the whole
            // recursion early.
            if (pb.isCanceled) return vsheets;
            try
            {
                InwOpFolderView folder = viewpoint as InwOpFolderView;
                if (folder != null)
                {
                    // The path is copied before the folder name is added, so siblings and the
                    // parent's list keep their own path.
                    List<string> p = new List<string>(fpath);
                    p.Add(folder.name);
                    // Each folder gets a fresh hash set, so duplicate detection in ExportViewPoint
                    // only compares viewpoints that share the same direct parent folder.
                    HashSet<UInt64> folder_hashes = new HashSet<ulong>();
                    foreach (var child in folder.SavedViews())
                    {
                        vsheets = ExportHierarhy(vsheets, child as InwOpSavedView, pb, p, ref folder_hashes);
                    }
                }
                else
                {
                    vsheets = ExportViewPoint(vsheets, viewpoint, pb, fpath, ref vp_hashes);
                }
            }
            catch(Exception err)
            {
                amazon.lib.Log.WriteError("ExportHierarhy viewpoints", err);

            }
            return vsheets;
        }

        /// <summary>
        /// Adds the live camera and sections as a viewpoint with guid "current_view" and makes it
        /// the collection's home viewpoint. Nothing is added when CurrentView is null.
        /// </summary>
        static VSHEETS ExportCurrentView( VSHEETS vsheets)
        {
            InwOpAnonView current_view = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.CurrentView;

            // Resets the shared clipping list on vimexpProject before any viewpoint of this export
            // is read.
            vimexpProject.m_clippings = new List<vim.Vector4>();
            double scale = Utils.GetScale();

            if (current_view != null)
            {
                SViewPoint svp = new SViewPoint
                {
                    guid = current_view.GetHashCode().ToString(),
                    name = "current view",
                    camera = toSCameraCOM(current_view),
                    owningSourceId = System.IO.Path.GetFileNameWithoutExtension(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName),
                    viewType = SViewPoint.ViewType.EViewTypePerspective,
                    existBind = true,
                };
                svp.sections = new SSections();
                svp.sections.planes = new List<SPlane>();
                SB17Tools.GetSection(svp.sections.planes, scale,false);
                // The guid from GetHashCode in the initializer is replaced here by the fixed
                // "current_view", which homeGuid then refers to.
                svp.guid = "current_view";
                vsheets.Viewpoints.homeGuid = svp.guid;
                vsheets.Add(svp);
            }
            return vsheets;
        }

        /// <summary>
        /// Rebuilds svp_sections in place as six planes: two horizontal, then two vertical planes
        /// facing each other, then two perpendicular to those. Sides with no input plane fall back
        /// to faces of the document bounding box. Lists with fewer than two planes are left
        /// untouched, and an exception leaves the list as it was, because it is cleared only after
        /// all planes are built.
        /// </summary>
        public static void UpdatedSectionsToBox( List<SPlane> svp_sections)
        {
            try 
            {
                if (svp_sections.Count < 2)
                    return;

                double scale = Utils.GetScale();

                // Box coordinates are remapped the same way as camera positions in toSCameraCOM: x
                // is -X, y is Z and z is -Y. Negating swaps which corner is larger, which is why
                // each minimum and maximum is chosen by comparison. For example, X from 2 to 10
                // gives minX -10 and maxX -2.
                Autodesk.Navisworks.Api.BoundingBox3D bbox = Autodesk.Navisworks.Api.Application.ActiveDocument.GetBoundingBox(true);
                double maxX = (-bbox.Max.X > -bbox.Min.X) ? -bbox.Max.X : -bbox.Min.X;
                double maxZ = (bbox.Max.Z > bbox.Min.Z) ? bbox.Max.Z : bbox.Min.Z;

                double maxY = (-bbox.Max.Y > -bbox.Min.Y) ? -bbox.Max.Y : -bbox.Min.Y;

                double minX = (-bbox.Max.X < -bbox.Min.X) ? -bbox.Max.X : -bbox.Min.X;
                double minZ = (bbox.Max.Z < bbox.Min.Z) ? bbox.Max.Z : bbox.Min.Z;
                double minY = (-bbox.Max.Y < -bbox.Min.Y) ? -bbox.Max.Y : -bbox.Min.Y;
                // Dividing by scale puts the box in the same units as the plane distances.
                maxX /= scale;
                maxZ /= scale;
                maxY /= scale;
                minX /= scale;
                minZ /= scale;
                minY /= scale;

                List<vim.SPlane> horizontals = new List<vim.SPlane>();
                List<vim.SPlane> verticals = new List<vim.SPlane>();
                List<vim.SPlane> newPlanes = new List<vim.SPlane>();
                List<vim.SPlane> newVerticals = new List<vim.SPlane>();

                foreach (vim.SPlane svp_elem in svp_sections)
                {
                    Autodesk.Navisworks.Api.Vector3D norm = new Autodesk.Navisworks.Api.Vector3D(svp_elem.normalBind.x, svp_elem.normalBind.y, svp_elem.normalBind.z);
                    Autodesk.Navisworks.Api.Vector3D z = new Autodesk.Navisworks.Api.Vector3D(0, 1, 0);
                    // A plane counts as horizontal when its normal is within about 2.6 degrees of
                    // the y axis (|dot| > 0.999). Any horizontal plane after the first two is
                    // dropped.
                    if (1-Math.Abs(norm.Dot(z)) < 0.001)
                    {
                        if (horizontals.Count < 2)
                            horizontals.Add(svp_elem);
                    }
                    else
                        verticals.Add(svp_elem);
                }

                // With no horizontal planes, both a floor and a ceiling are added. Normal (0,1,0)
                // with dist -minZ gives y + dist = 0 at y = minZ, and normal (0,-1,0) with dist
                // maxZ gives -y + maxZ = 0 at y = maxZ.
                if (horizontals.Count == 0)
                {
                    vim.SPlane newP = new vim.SPlane { distBind = -minZ, normalBind = new vim.Vector3 { x = 0, y = 1, z = 0 } };
                    newP.dist = (float)newP.distBind;
                    newP.normal = newP.normalBind;
                    vim.SPlane newP2 = new vim.SPlane { distBind = maxZ, normalBind = new vim.Vector3 { x = 0, y = -1, z = 0 } };
                    newP2.dist = (float)newP2.distBind;
                    newP2.normal = newP2.normalBind;
                    horizontals.Add(newP);
                    horizontals.Add(newP2);
                }
                else if (horizontals.Count == 1)
                {
                    vim.SPlane newP3;
                    // With one horizontal plane, the missing opposite side is added: a
                    // downward-facing input (y < 0) gets the floor at minZ, and any other gets the
                    // ceiling at maxZ.
                    if (horizontals[0].normalBind.y < 0)
                    {
                        newP3 = new vim.SPlane { distBind = -minZ, normalBind = new vim.Vector3 { x = 0, y = 1, z = 0 } };
                    }
                    else
                    {
                        newP3 = new vim.SPlane { distBind = maxZ, normalBind = new vim.Vector3 { x = 0, y = -1, z = 0 } };
                    }
                    newP3.dist = (float)newP3.distBind;
                    newP3.normal = newP3.normalBind;
                    horizontals.Add(newP3);
                }

                // With no vertical planes, all four sides come from the box: the two x faces go to
                // newVerticals and the two z faces go to newPlanes.
                if (verticals.Count == 0)
                {
                    vim.SPlane newP = new vim.SPlane { distBind = maxX, normalBind = new vim.Vector3 { x = -1, y = 0, z = 0 } };
                    newP.dist = (float)newP.distBind;
                    newP.normal = newP.normalBind;
                    newVerticals.Add(newP);
                    vim.SPlane newP2 = new vim.SPlane { distBind = -minX, normalBind = new vim.Vector3 { x = 1, y = 0, z = 0 } };
                    newP2.dist = (float)newP2.distBind;
                    newP2.normal = newP2.normalBind;
                    newVerticals.Add(newP2);

                    vim.SPlane newP3 = new vim.SPlane { distBind = maxY, normalBind = new vim.Vector3 { x = 0, y = 0, z = -1 } };
                    newP3.dist = (float)newP3.distBind;
                    newP3.normal = newP3.normalBind;
                    newPlanes.Add(newP3);
                    vim.SPlane newP4 = new vim.SPlane { distBind = -minY, normalBind = new vim.Vector3 { x = 0, y = 0, z = 1 } };
                    newP4.dist = (float)newP4.distBind;
                    newP4.normal = newP4.normalBind;
                    newPlanes.Add(newP4);
                }
                else
                {

                    // Picks the vertical plane whose normal lies closest to the x or z axis
                    // (largest |dot|), keeping its normal and distance as the base side. Ties keep
                    // the earlier plane.
                    Autodesk.Navisworks.Api.Vector3D biggerVec = new Autodesk.Navisworks.Api.Vector3D();
                    double dot = 0;
                    double dist = 0;
                    foreach (SPlane vert in verticals)
                    {
                        Autodesk.Navisworks.Api.Vector3D norm = new Autodesk.Navisworks.Api.Vector3D(vert.normalBind.x, vert.normalBind.y, vert.normalBind.z);
                        Autodesk.Navisworks.Api.Vector3D x = new Autodesk.Navisworks.Api.Vector3D(1, 0, 0);
                        Autodesk.Navisworks.Api.Vector3D z = new Autodesk.Navisworks.Api.Vector3D(0, 0, 1);
                        if (Math.Abs(norm.Dot(x)) > dot)
                        {
                            dot = Math.Abs(norm.Dot(x));
                            biggerVec = norm;
                            dist = vert.distBind;
                        }
                        if (Math.Abs(norm.Dot(z)) > dot)
                        {
                            dot = Math.Abs(norm.Dot(z));
                            biggerVec = norm;
                            dist = vert.distBind;
                        }
                    }

                    // The y part is dropped and the normal renormalized, so all four side planes
                    // stay vertical.
                    biggerVec = new Autodesk.Navisworks.Api.Vector3D(biggerVec.X, 0, biggerVec.Z);
                    biggerVec = biggerVec.Normalize();

                    {
                        vim.SPlane newP = new vim.SPlane { distBind = dist, normalBind = new vim.Vector3 { x = (float)(biggerVec.X), y = (float)(biggerVec.Y), z = (float)(biggerVec.Z) } };
                        newP.dist = (float)newP.distBind;
                        newP.normal = newP.normalBind;
                        newVerticals.Add(newP);

                        // The opposite side faces the other way; GetSuitablePlane takes its
                        // distance from a matching input plane or, failing that, from the box.
                        biggerVec *= -1;
                        {
                            double dist2;
                            GetSuitablePlane(verticals, biggerVec, maxX, minX, maxY, minY, out dist2);
                            vim.SPlane newP2 = new vim.SPlane { distBind = dist2, normalBind = new vim.Vector3 { x = (float)biggerVec.X, y = (float)biggerVec.Y, z = (float)biggerVec.Z } };
                            newP2.dist = (float)newP2.distBind;
                            newP2.normal = newP2.normalBind;
                            newVerticals.Add(newP2);
                        }

                        // Crossing with the up axis turns the normal a quarter turn about y. For
                        // example, (-1,0,0) × (0,1,0) = (0,0,-1); negating that afterwards gives
                        // the fourth side.
                        biggerVec = biggerVec.Cross(new Autodesk.Navisworks.Api.Vector3D( 0, 1, 0));

                        {
                            double dist2;
                            GetSuitablePlane(verticals, biggerVec, maxX, minX, maxY, minY, out dist2);
                            vim.SPlane newP2 = new vim.SPlane { distBind = dist2, normalBind = new vim.Vector3 { x = (float)biggerVec.X, y = (float)biggerVec.Y, z = (float)biggerVec.Z } };
                            newP2.dist = (float)newP2.distBind;
                            newP2.normal = newP2.normalBind;
                            newPlanes.Add(newP2);
                        }

                        biggerVec *= -1;

                        {
                            double dist2;
                            GetSuitablePlane(verticals, biggerVec, maxX, minX, maxY, minY, out dist2);
                            vim.SPlane newP2 = new vim.SPlane { distBind = dist2, normalBind = new vim.Vector3 { x = (float)biggerVec.X, y = (float)biggerVec.Y, z = (float)biggerVec.Z } };
                            newP2.dist = (float)newP2.distBind;
                            newP2.normal = newP2.normalBind;
                            newPlanes.Add(newP2);
                        }
                    }
                }

                // Final order is horizontals, then the base pair, then the perpendicular pair.
                svp_sections.Clear();
                foreach (vim.SPlane v in horizontals)
                    svp_sections.Add(v);
                foreach (vim.SPlane v in newVerticals)
                    svp_sections.Add(v);
                foreach (vim.SPlane v in newPlanes)
                    svp_sections.Add(v);
            }
            catch(Exception err)
            {
                amazon.lib.Log.WriteError("Update section planes to box", err);
            }
        }

        /// <summary>
        /// Finds a distance for a plane with normal norm2. The first vertical plane whose normal is
        /// within about 8 degrees of norm2 (dot &gt; 0.99) supplies its own distBind. Otherwise the
        /// distance comes from the axis-aligned box face whose normal best matches norm2.
        /// UpdatedSectionsToBox passes its box y bounds as maxZ and minZ.
        /// </summary>
        public static void GetSuitablePlane(List<vim.SPlane> verticals, Autodesk.Navisworks.Api.Vector3D norm2,
                                    double maxX, double minX, double maxZ, double minZ, out double dist2)
        {
            dist2 = 0;

            Autodesk.Navisworks.Api.Vector3D norm = new Autodesk.Navisworks.Api.Vector3D();
            foreach (SPlane vert in verticals)
            {
                norm = new Autodesk.Navisworks.Api.Vector3D(vert.normalBind.x, vert.normalBind.y, vert.normalBind.z);
                if (norm.Dot(norm2) > 0.0 && 1 - norm.Dot(norm2) < 0.01)
                {
                    dist2 = vert.distBind;
                    return;
                }
            }

            // Fallback: among ±x and ±z only a positive dot can win, and the best one picks the
            // matching box bound. For example, norm2 = (0,0,-1) selects maxZ. If no dot is
            // positive, dist2 stays 0.
            double dot = 0;
            double dist = 0;
            norm = new Autodesk.Navisworks.Api.Vector3D(1, 0, 0);
            
            if (norm.Dot(norm2) > dot)
            {
                dot = norm.Dot(norm2);
                dist = -minX;
            }
            norm = new Autodesk.Navisworks.Api.Vector3D(-1, 0, 0);
            if (norm.Dot(norm2) > dot)
            {
                dot = norm.Dot(norm2);
                dist = maxX;
            }
            norm = new Autodesk.Navisworks.Api.Vector3D(0, 0, 1);
            if (norm.Dot(norm2) > dot)
            {
                dot = norm.Dot(norm2);
                dist = -minZ;
            }
            norm = new Autodesk.Navisworks.Api.Vector3D(0, 0, -1);
            if (norm.Dot(norm2) > dot)
            {
                dot = norm.Dot(norm2);
                dist = maxZ;
            }
            dist2 = dist;
        }


        /// <summary>
        /// Exports the current view and, when doAllViewpoints is true, every saved viewpoint,
        /// returning the updated collection. When doAllViewpoints is false only ExportCurrentView
        /// runs, and that leaves the active view as it was.
        /// </summary>
        public static VSHEETS Export(VSHEETS vsheets, ProgressBar pb, bool doAllViewpoints)
        {
            InwOpState10 state = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State;
            // The active viewpoint is copied before the loop, because exporting each saved view
            // sets the COM CurrentView.
            Autodesk.Navisworks.Api.Viewpoint old_viewpoint = Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.CreateViewpointCopy();

            try
            {
                vsheets = ExportCurrentView(vsheets);

                if (doAllViewpoints == false)
                    return vsheets;

                // The first pass only counts leaves, so the progress bar knows its total before
                // any PerformStep.
                pb.Maximum = 0;
                foreach (var child in state.SavedViews())
                {
                    pb.Maximum = GetViewPointsCount(child as InwOpSavedView, pb.Maximum);
                }

                pb.Value = 0;
                pb.Begin("Export of viewpoints started");
                foreach (var child in state.SavedViews())
                {
                    if (pb.isCanceled)
                        return vsheets;
                    List<string> fpath = new List<string>();
                    // Each top-level item gets its own path list and hash set; the hash set only
                    // matters for leaves sitting directly at the root.
                    HashSet<ulong> vp_hashes = new HashSet<ulong>();
                    vsheets = ExportHierarhy(vsheets, child as InwOpSavedView, pb, fpath, ref vp_hashes);
                }
            }
            catch (Exception err)
            {
                 // Exceptions are logged, and execution still reaches the viewpoint restore below.
                 amazon.lib.Log.Write("During export of viewpoints exception occurred: {0}", err.ToString());
            }
            Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.CopyViewpointFrom(old_viewpoint, (Autodesk.Navisworks.Api.ViewChange)0);
            return vsheets;
        }

        /// <summary>
        /// Turns one COM saved view into an SViewPoint with camera, folder path and section planes,
        /// and adds it unless a viewpoint with the same hash is already in vp_hashes. Folder items
        /// and views without an anonview add nothing. Every InwOpView advances the progress bar,
        /// even one without an anonview.
        /// </summary>
        public static VSHEETS ExportViewPoint(VSHEETS vsheets, InwOpSavedView savedview, ProgressBar pb, List<string> fpath, ref HashSet<ulong> vp_hashes)
        {
            InwOpView viewpoint = savedview as InwOpView;
            System.Text.StringBuilder path = new System.Text.StringBuilder();

            // Folder names are joined with no separator and appended after the viewpoint name. For
            // example, view "V" in folders "A" then "B" gives "VAB".
            foreach (var elem in fpath)
            {
                path.Append(elem);
            }

            string svPath = path.Length > 0 ? path.ToString() : string.Empty;

            if (viewpoint != null)
            {
                double scale = Utils.GetScale();
                InwOpAnonView anonview = viewpoint.anonview;
                pb.PerformStep("Export of viewpoint: " + viewpoint.name);
                if (anonview != null)
                {

                    string svpName = viewpoint.name + svPath;
                    // UInt32.MaxValue has 10 digits, so alwName is 255 - 11 = 244. A longer name
                    // is cut to 244 characters and gets "_" plus its hash, keeping the guid at 255
                    // characters or fewer.
                    int alwName = 255 - (UInt32.MaxValue.ToString().Length + 1);
                    if (svpName.Length > alwName)
                    {
                        uint h = vim.Hash.Int(svpName);
                        svpName = svpName.Substring(0, alwName) + "_" + h;
                    }

                    SViewPoint svp = new SViewPoint
                    {
                        owningSourceId = System.IO.Path.GetFileNameWithoutExtension(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName),
                        guid = svpName,
                        name = viewpoint.name,
                        camera = toSCameraCOM(anonview),
                        viewType = SViewPoint.ViewType.EViewTypePerspective,
                        path = fpath,
                        existBind = true,

                    };
                    svp.sections = new SSections();
                    svp.sections.planes = new List<SPlane>();
                    List<SPlane> sections = svp.sections.planes;
                    // Sets the COM CurrentView to this viewpoint before SB17Tools.GetSection reads
                    // sections. This is the view change that Export undoes at its end.
                    Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.CurrentView = anonview;
                    SB17Tools.GetSection(sections, scale, true);

                    // Two views with the same name and camera produce one entry even if their
                    // sections differ, because the hash covers only name, forward, position and
                    // up.
                    UInt64 hash = CalculateHasgSVP(svp);
                    if (vp_hashes.Add(hash))
                        vsheets.Add(svp);

                }
            }
            return vsheets;
        }

        /// <summary>
        /// Folds the name, forward direction (as floats), position and up direction (as doubles)
        /// into one 64-bit value, starting from 0.
        /// </summary>
        private static UInt64 CalculateHasgSVP( SViewPoint svp)
        {
            UInt64 h = 0;
            h = vim.Hash.incLong(h, svp.name);
            h = vim.Hash.incLong(h, new float[] { 
                svp.camera.forwardBind.x, 
                svp.camera.forwardBind.y, 
                svp.camera.forwardBind.z });
            h = vim.Hash.incLong(h, new double[] { 
                svp.camera.positionBind.x, 
                svp.camera.positionBind.y, 
                svp.camera.positionBind.z });
            h = vim.Hash.incLong(h, new double[] { 
                svp.camera.upBind.x, 
                svp.camera.upBind.y, 
                svp.camera.upBind.z });
            return h;
        }

        /// <summary>
        /// Converts a COM camera into a CameraTransform using the same axis remap as the box: x is
        /// -X, y is Z and z is -Y, with distances divided by scale.
        /// </summary>
        internal static CameraTransform toSCameraCOM(InwOpAnonView anonView)
        {
            InwNvViewPoint viewpoint = anonView.ViewPoint;

            double scale = Utils.GetScale();
            
            Autodesk.Navisworks.Api.Point3D viewPos = new Autodesk.Navisworks.Api.Point3D(
                            -viewpoint.Camera.Position.data1 / scale, viewpoint.Camera.Position.data3 / scale,
                             -viewpoint.Camera.Position.data2 / scale);

            Autodesk.Navisworks.Api.Rotation3D rot = new Autodesk.Navisworks.Api.Rotation3D(
                                        new Autodesk.Navisworks.Api.UnitVector3D(
                                            viewpoint.Camera.Rotation.GetAxis().data1,
                                            viewpoint.Camera.Rotation.GetAxis().data2,
                                            viewpoint.Camera.Rotation.GetAxis().data3),
                                            viewpoint.Camera.Rotation.angle);
            
            //invert view transformation
            Autodesk.Navisworks.Api.Rotation3D viewTrans = new Autodesk.Navisworks.Api.Rotation3D(0, 0, -1, 0);
            // The pure rotation (0,0,-1) is conjugated by the camera rotation, and its A, B and C
            // parts are then read as the world-space forward direction.
            Autodesk.Navisworks.Api.Rotation3D viewTrans2 = Utils.MultiplyRotation3D(viewTrans, rot.Invert());
            Autodesk.Navisworks.Api.Rotation3D invertedTrans = Utils.MultiplyRotation3D(rot, viewTrans2);

            Autodesk.Navisworks.Api.Vector3D forwDir = new Autodesk.Navisworks.Api.Vector3D(
                invertedTrans.A,
                invertedTrans.B,
                invertedTrans.C);

            // The up vector is built by projecting forward onto the horizontal plane, turning it a
            // quarter turn about Z, and crossing it with forward. A straight-down or straight-up
            // forward has no horizontal part, so the camera's own rotated up axis is used instead.
            Autodesk.Navisworks.Api.Vector3D up = new Autodesk.Navisworks.Api.Vector3D( forwDir.X, forwDir.Y, 0);
            if (up.X == 0 && up.Y == 0)
            {
                Autodesk.Navisworks.Api.Rotation3D upTrans = Utils.MultiplyRotation3D(rot, Utils.MultiplyRotation3D(new Autodesk.Navisworks.Api.Rotation3D(0, 1, 0, 0), rot.Invert()));
                up = new Autodesk.Navisworks.Api.Vector3D(upTrans.A, upTrans.B, upTrans.C);
            }
            else
            {
                // For example, forward (1,0,0) gives (1,0,0), then the quarter turn gives
                // (0,-1,0), and (0,-1,0) × (1,0,0) = (0,0,1), so the up direction is +Z.
                up = up.Normalize();
                up = new Autodesk.Navisworks.Api.Vector3D( up.Y, -up.X, 0.0);
                up = up.Cross(forwDir);
                up = up.Normalize();
            }

            vim.Vector3d position = new vim.Vector3d();
            position.x = viewPos.X ;
            position.y = viewPos.Y ;
            position.z = viewPos.Z ;
            Autodesk.Navisworks.Api.Viewpoint pnavViewpoint = Autodesk.Navisworks.Api.ComApi.ComApiBridge.ToViewpoint(anonView);
            // For orthographic views, and for projection value 0 with a HeightField below the
            // threshold, the position is replaced by a centre from Utils.CalculateOrthoCameraPos.
            // That centre gets the same remap and is used only when it is not null.
            if (viewpoint.Camera.Projection == nwEProjection.eProjection_ORTHOGRAPHIC
                || ((int)viewpoint.Camera.Projection == 0 && pnavViewpoint.HeightField < 0.018))
            {
                Autodesk.Navisworks.Api.Vector3D viewCenter = Utils.CalculateOrthoCameraPos(Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView, pnavViewpoint);
                if (viewCenter != null)
                { 
                    position.x =   - viewCenter.X / scale;
                    position.y =     viewCenter.Z / scale;
                    position.z =  - viewCenter.Y / scale;
                }
              }
            // Only PERSPECTIVE maps to CameraPerspective and every other projection maps to
            // orthographic. fov and viewToWorldScale are fixed values, and forward and up use the
            // same axis remap as the position.
            CameraTransform cameraTransform = new CameraTransform
            {
                type = viewpoint.Camera.Projection == nwEProjection.eProjection_PERSPECTIVE ?
                                CameraTransform.CameraType.CameraPerspective :
                                CameraTransform.CameraType.CameraOrtographic,
                positionBind = position,
                forwardBind = new vim.Vector3 { x = (float)-forwDir.X, y = (float)forwDir.Z, z = (float)-forwDir.Y },
                upBind = new vim.Vector3 { x = (float)-up.X, y = (float)up.Z, z = (float)-up.Y },
                fov = 45.0f,
                viewToWorldScale = 1.0f
            };

            return cameraTransform;
        }
    }

    /// <summary>
    /// Progress bar whose step messages end with the current step number and the total.
    /// </summary>
    public class ProgressBar2 : ProgressBar
    {

        /// <summary>
        /// Reused on each step instead of allocating a new builder for every message.
        /// </summary>
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        public ProgressBar2(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa) : base(owner, answer, progressa)
        { }

        /// <summary>
        /// Advances the step counter and reports current over total as a fraction. For example,
        /// step 3 of 12 reports 0.25 and the message ends with "(3 of …)", where the total is
        /// formatted by ShortNum.
        /// </summary>
        public override bool PerformStep(string info)
        {
            m_current_element++;
            if (m_elements_count > 0)
            {
                sb.Clear();
                sb.AppendFormat("({0} of {1})", m_current_element,ralveto.Utils.ShortNum( m_elements_count));
                info+= sb.ToString();
                return Step((float)m_current_element / (float)m_elements_count, info);
            }
            // With no known total the counter still advances, but progress is reported as 0 and
            // the message has no counter.
            return Step(0, info);
        }
    }
}
