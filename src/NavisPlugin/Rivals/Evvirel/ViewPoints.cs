/*
 * Moves viewpoints and section planes between Navisworks, through its COM API, and the vim model
 * types. Export writes the current view first and then, when asked, walks every saved viewpoint
 * folder depth-first, turning each camera into a CameraTransform and each enabled clipping plane
 * into an SPlane. Vectors are mapped from Navisworks (x, y, z) to (-x, z, -y), and lengths are
 * divided by Utils.GetScale(). UpdatedSectionsToBox then completes each view's planes into a box
 * of up to six faces, falling back to the document bounding box. SectionsExecute applies the plane
 * mapping in reverse to the live view, and the name-based helpers list saved viewpoints and switch
 * to one by display name.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using amazon.lib;

namespace Evvirel
{
    class ViewPoints
    {
        /// <summary>
        /// Applies vim planes to the current view's clipping slots in order: plane i goes to the
        /// i-th slot, and slots past the end of the list are disabled. An empty list or isEnable
        /// false disables every slot.
        /// </summary>
        public static void SectionsExecute(List<vim.SMarker.Plane> planes, bool isEnable)
        {            
            InwOpState3 oState = ComApiBridge.State;
            InwOpAnonView view = oState.CurrentView;
            InwClippingPlaneColl2 planes_comm = (InwClippingPlaneColl2)view.ClippingPlanes();            
            if (planes_comm != null)
            {
                // cteate planes comm
                int planes_count = planes_comm.Count;
                // Creates slot indices from Count+1 through 6 so the collection can hold six; a
                // CreatePlane failure for one index is swallowed and the loop moves on to the
                // next.
                for (int i = planes_count + 1; i < 7; ++i)
                {
                    try
                    {
                        planes_comm.CreatePlane(i);
                    }
                    catch (Exception)
                    {
                    }
                }
                int index = 0;             
                if (planes.Count == 0 || !isEnable)
                {
                    foreach (InwOaClipPlane plane in (InwClippingPlaneColl2)view.ClippingPlanes())
                    {
                        plane.Enabled = false;
                    }
                }
                else
                {
                    foreach (InwOaClipPlane plane in (InwClippingPlaneColl2)view.ClippingPlanes())
                    {
                        // When there are more slots than planes, the leftover slots are switched
                        // off so none keeps a section from an earlier call.
                        if (planes.Count - 1 < index)
                        {
                            plane.Enabled = false;
                            continue;
                        }
                        vim.SMarker.Plane pl = planes[index];
                        plane.BaseDistance = 0;
                        InwLPlane3f np = (InwLPlane3f)oState.ObjectFactory(nwEObjectType.eObjectType_nwLPlane3f, null, null);
                        InwLUnitVec3f norm = (InwLUnitVec3f)oState.ObjectFactory(nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
                        // Inverse of the export mapping (-x, z, -y): an exported normal (a, b, c)
                        // came from Navisworks (-a, -c, b). The distance is negated and rescaled
                        // with BaseDistance zeroed, which undoes distBind = -(BaseDistance +
                        // distance)/scale; for example, dist 2.5 with scale 1000 gives -2500.
                        norm.SetValue(-pl.normal.x, -pl.normal.z, pl.normal.y);
                        np.SetValue(norm, -pl.dist * Utils.GetScale());
                        plane.Plane = np;
                        plane.Enabled = true;
                        ++index;
                    }
                }
            }
        }           
        /// <summary>
        /// Appends the display names of all leaf items under item, depth-first. Folders add only
        /// their children, so names from different folders can repeat in the list.
        /// </summary>
        private static List<string> GetListViewInFolder(List<string> viewpoints, SavedItem item)
        {
            FolderItem folderItem = item as FolderItem;
            if (folderItem != null)
            {
                foreach (SavedItem savedItem in ((GroupItem)folderItem).Children)
                {
                    viewpoints = GetListViewInFolder(viewpoints, savedItem);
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
            // The first entry always stands for the view as it is; SetEvvirelSchedulerView treats
            // it as "do nothing".
            viewpoints.Add("Default view");
            // Any failure reading saved viewpoints is logged, and the names gathered up to that
            // point are returned.
            try
            {
                SavedViewpointCollection views = Autodesk.Navisworks.Api.Application.ActiveDocument.SavedViewpoints;
                foreach (SavedItem savedItem in ((GroupItem)views.RootItem).Children)
                {
                    viewpoints = GetListViewInFolder(viewpoints, savedItem);
                }

            }
            catch (Exception ex)
            {
                Log.WriteError("GetListofViewPoints", ex);
            }
            return viewpoints;
        }       

        /// <summary>
        /// Depth-first search for the first non-folder item whose display name equals
        /// sheduler_view. On a match it copies that viewpoint into the active view with a minimal
        /// change and returns true, which ends every enclosing loop.
        /// </summary>
        private static bool SelectViewEvvirelScheduler(SavedItem item, string sheduler_view)
        {
            FolderItem folderItem = item as FolderItem;
            if (folderItem != null)
            {
                foreach (SavedItem savedItem in ((GroupItem)folderItem).Children)
                {
                    Log.Write("Saved item select: {0}", savedItem.DisplayName);
                    if (SelectViewEvvirelScheduler(savedItem, sheduler_view))
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (item.DisplayName == sheduler_view)
                {
                    Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.CopyViewpointFrom((item as SavedViewpoint).Viewpoint, ViewChange.Minimal);
                    return true;
                }
            }
            return false;
        }
        public static void SetEvvirelSchedulerView(string sheduler_view)
        {
            // Any exception from the search is logged and not rethrown.
            try
            {                
                if (string.IsNullOrEmpty(sheduler_view) || sheduler_view == "Default view")
                {
                    return;
                }
                SavedViewpointCollection views = Autodesk.Navisworks.Api.Application.ActiveDocument.SavedViewpoints;
                foreach (SavedItem savedItem in ((GroupItem)views.RootItem).Children)
                {
                    Log.Write("Saved view select: {0}", savedItem.DisplayName);
                    if(SelectViewEvvirelScheduler(savedItem, sheduler_view))
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("SetEvvirelSchedulerView", ex);
            }
        }

        // VIEW POINTS       
        private static int GetViewPointsCount(InwOpSavedView viewpoint, int count)
        {
            // Adds the number of leaf saved views under viewpoint to count and returns the total.
            // Folders themselves are not counted, so Export can size the progress bar to the
            // per-view steps taken in ExportViewPoint.
            InwOpFolderView folder = viewpoint as InwOpFolderView;
            if (folder != null)
            {
                foreach (object savedView in folder.SavedViews())
                {                    
                    count = GetViewPointsCount((InwOpSavedView)savedView, count);
                }             
            }
            else
            {
                count = count + 1;
            }
            return count;
        }

        /// <summary>
        /// Recursive walk that exports leaves through ExportViewPoint. Each folder gets a copy of
        /// the path with its own name appended, so siblings are unaffected. It also gets a fresh
        /// hash set, so duplicate detection only compares viewpoints that sit directly in the same
        /// folder.
        /// </summary>
        private static VSHEETS ExportHierarhy(VSHEETS vsheets, InwOpSavedView viewpoint, ProgressBar pb, List<string> fpath, ref HashSet<ulong> vp_hashes)
        {
            // Cancellation is checked at every node, so a cancel stops the walk before the next
            // viewpoint or folder.
            if (pb.isCanceled)
            {
                return vsheets;
            }
            try
            {
                InwOpFolderView folder = viewpoint as InwOpFolderView;
                if (folder != null)
                {
                    // current path call childrens
                    List<string> childPath = new List<string>(fpath);
                    childPath.Add(folder.name);
                    HashSet<ulong> childHash = new HashSet<ulong>();
                    foreach (object savedView in folder.SavedViews())
                    {
                        vsheets = ExportHierarhy(vsheets, (InwOpSavedView)savedView, pb, childPath, ref childHash);
                    }                                                                              
                }
                else
                {
                    vsheets = ExportViewPoint(vsheets, viewpoint, pb, fpath, ref vp_hashes);
                }               
            }
            catch (Exception ex)
            {
                // Errors are caught per node, so a failing viewpoint or folder is skipped and the
                // parent's loop continues with the next sibling.
                Log.WriteError("ExportHierarhy viewpoints", ex);
            }
            return vsheets;
        }                

        /// <summary>
        /// Exports the live view as the home viewpoint. It also refills the shared
        /// vimexpProject.m_clippings list with each enabled plane in raw Navisworks form: the
        /// normal is unchanged, and w = BaseDistance + distance, without scaling.
        /// </summary>
        private static VSHEETS ExportCurrentView(VSHEETS vsheets)
        {
            InwOpState3 oState = ComApiBridge.State;
            InwOpAnonView oAnonView = oState.CurrentView;
            // Reset on every call so clippings from an earlier export do not accumulate.
            vimexpProject.m_clippings = new List<vim.Vector4>();
            double scale = Utils.GetScale();
            if (oAnonView != null)
            {
                vim.SViewPoint vp = new vim.SViewPoint
                {
                    guid = (oAnonView.GetHashCode()).ToString(),
                    name = "current view",
                    camera = toSCameraCOM(oAnonView),
                    owningSourceId = System.IO.Path.GetFileNameWithoutExtension(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName),
                    viewType = vim.SViewPoint.ViewType.SPECIAL
                };
                vp.existBind = true;
                vp.sections = new vim.SSections();
                vp.sections.planes = new List<vim.SPlane>(); ;

                List<vim.SPlane> planes = vp.sections.planes;
                InwClippingPlaneColl2 planes_comm = (InwClippingPlaneColl2)oAnonView.ClippingPlanes();
                if (planes_comm != null)
                {
                    int planes_count = planes_comm.Count;
                    foreach (InwOaClipPlane plane in (InwClippingPlaneColl2)oAnonView.ClippingPlanes())
                    {
                        if (plane.Enabled == false)
                        {
                            continue;
                        }
                        vim.Vector4 cplane = new vim.Vector4();
                        cplane.x = (float)plane.Plane.GetNormal().data1;
                        cplane.y = (float)plane.Plane.GetNormal().data2;
                        cplane.z = (float)plane.Plane.GetNormal().data3;
                        cplane.w = (float)plane.BaseDistance;
                        cplane.w = cplane.w + (float)plane.Plane.distance();
                        vimexpProject.m_clippings.Add(cplane);
                        vim.SPlane svpPlaneFloat = new vim.SPlane();
                        svpPlaneFloat.normalBind = new vim.Vector3();
                        InwLUnitVec3f _normal = plane.Plane.GetNormal();
                        // Axis mapping (x, y, z) → (-x, z, -y) with distBind = -(BaseDistance +
                        // distance)/scale. For example, normal (0, 0, 1), BaseDistance 0, distance
                        // 3000 and scale 1000 give normalBind (0, 1, 0) and distBind -3.
                        svpPlaneFloat.normalBind.x = -(float)_normal.data1;
                        svpPlaneFloat.normalBind.y = (float)_normal.data3;
                        svpPlaneFloat.normalBind.z = -(float)_normal.data2;                                               
                        svpPlaneFloat.distBind -= plane.BaseDistance / scale;
                        svpPlaneFloat.distBind -= (double)plane.Plane.distance() / scale;                        
                        planes.Add(svpPlaneFloat);
                    }
                }
                UpdatedSectionsToBox(planes);
                // The hash-based guid set above is replaced by this fixed id, which also becomes
                // the sheet's home viewpoint.
                vp.guid = "current_view";
                vsheets.Viewpoints.homeGuid = vp.guid;
                vsheets.Add(vp);
            }           
            return vsheets;
        }

        /// <summary>
        /// Rewrites svp_sections in place into a box: up to two planes facing ±y, then an x pair,
        /// then a z pair, six planes when all are filled. Missing faces come from the document
        /// bounding box or from GetSuitablePlane. A list with fewer than two planes is left as it
        /// is. An exception is logged, and the list stays unchanged unless the exception happens
        /// during the final rebuild.
        /// </summary>
        public static void UpdatedSectionsToBox(List<vim.SPlane> svp_sections)
        {
            try
            {
                if(svp_sections.Count < 2)
                {
                    return;
                }
                double scale = Utils.GetScale();
                BoundingBox3D box = Application.ActiveDocument.GetBoundingBox(true);
                // Box extremes in export axes: maxX/minX come from -X, maxZ/minZ from Navisworks Z
                // (the export y), and maxY/minY from -Y (the export z). Negating an axis swaps
                // which corner supplies the max.
                double maxX = -box.Max.X > -box.Min.X ? -box.Max.X : -box.Min.X;
                double maxZ = box.Max.Z > box.Min.Z ? box.Max.Z : box.Min.Z;
                double maxY = -box.Max.Y > -box.Min.Y ? -box.Max.Y : -box.Min.Y;

                double minX = -box.Max.X < -box.Min.X ? -box.Max.X : -box.Min.X;
                double minZ = box.Max.Z < box.Min.Z ? box.Max.Z : box.Min.Z;
                double minY = -box.Max.Y < -box.Min.Y ? -box.Max.Y : -box.Min.Y;

                maxX /= scale;
                maxZ /= scale;
                maxY /= scale;
                minX /= scale;
                minZ /= scale;
                minY /= scale;

                List<vim.SPlane> svp_sections_y = new List<vim.SPlane>();
                List<vim.SPlane> svp_sections_notY = new List<vim.SPlane>();
                List<vim.SPlane> svp_section_x = new List<vim.SPlane>();
                List<vim.SPlane> svp_section_z = new List<vim.SPlane>();

                foreach (var plane in svp_sections)
                {
                    Vector3D n1 = new Vector3D(plane.normalBind.x, plane.normalBind.y, plane.normalBind.z);
                    Vector3D val_y = new Vector3D(0, 1, 0);
                    // A plane counts as horizontal when |n·(0,1,0)| is within 0.001 of 1. Only the
                    // first two such planes are kept; any further ones are dropped.
                    if (1 - Math.Abs(n1.Dot(val_y)) < 0.001)
                    {
                        if (svp_sections_y.Count < 2)
                        {
                            svp_sections_y.Add(plane);
                        }
                    }
                    else
                    {
                        svp_sections_notY.Add(plane);
                    }
                }
                if (svp_sections_y.Count == 0)
                {
                    // With no horizontal plane, a +y plane using -minZ and a -y plane using maxZ
                    // bound the box's vertical extent.
                    vim.SPlane planeFloat_y1 = new vim.SPlane();
                    planeFloat_y1.distBind = -minZ;
                    planeFloat_y1.normalBind = new vim.Vector3() { x = 0, y = 1, z = 0 };
                    planeFloat_y1.dist = (float)planeFloat_y1.distBind;
                    planeFloat_y1.normal = planeFloat_y1.normalBind;

                    vim.SPlane planeFloat_y2 = new vim.SPlane();
                    planeFloat_y2.distBind = maxZ;
                    planeFloat_y2.normalBind = new vim.Vector3() { x = 0, y = -1, z = 0 };
                    planeFloat_y2.dist = (float)planeFloat_y2.distBind;
                    planeFloat_y2.normal = planeFloat_y2.normalBind;

                    svp_sections_y.Add(planeFloat_y1);
                    svp_sections_y.Add(planeFloat_y2);
                }
                else if (svp_sections_y.Count == 1)
                {
                    vim.SPlane planeFloat_y;
                    // With one horizontal plane, the opposite one is added. If the existing plane
                    // faces down (y < 0), the new plane is the +y plane at -minZ; otherwise it is
                    // the -y plane at maxZ.
                    if (svp_sections_y[0].normalBind.y < 0.0)
                    {
                        planeFloat_y = new vim.SPlane();
                        planeFloat_y.distBind = -minZ;
                        planeFloat_y.normalBind = new vim.Vector3() { x = 0, y = 1, z = 0 };
                        planeFloat_y.dist = (float)planeFloat_y.distBind;
                        planeFloat_y.normal = planeFloat_y.normalBind;
                    }
                    else
                    {
                        planeFloat_y = new vim.SPlane();
                        planeFloat_y.distBind = maxZ;
                        planeFloat_y.normalBind = new vim.Vector3() { x = 0, y = -1, z = 0 };
                        planeFloat_y.dist = (float)planeFloat_y.distBind;
                        planeFloat_y.normal = planeFloat_y.normalBind;

                    }                    
                    svp_sections_y.Add(planeFloat_y);
                }

                if (svp_sections_notY.Count == 0)
                {
                    // With no vertical planes, four box planes are added: -x at maxX, +x at -minX,
                    // -z at maxY and +z at -minY.
                    vim.SPlane planeFloat_x = new vim.SPlane();
                    planeFloat_x.distBind = maxX;
                    planeFloat_x.normalBind = new vim.Vector3() { x = -1, y = 0, z = 0 };
                    planeFloat_x.dist = (float)planeFloat_x.distBind;
                    planeFloat_x.normal = planeFloat_x.normalBind;

                    svp_section_x.Add(planeFloat_x);

                    planeFloat_x = new vim.SPlane();
                    planeFloat_x.distBind = -minX;
                    planeFloat_x.normalBind = new vim.Vector3() { x = 1, y = 0, z = 0 };
                    planeFloat_x.dist = (float)planeFloat_x.distBind;
                    planeFloat_x.normal = planeFloat_x.normalBind;

                    svp_section_x.Add(planeFloat_x);

                    vim.SPlane planeFloat_z = new vim.SPlane();
                    planeFloat_z.distBind = maxY;
                    planeFloat_z.normalBind = new vim.Vector3() { x = 0, y = 0, z = -1 };
                    planeFloat_z.dist = (float)planeFloat_z.distBind;
                    planeFloat_z.normal = planeFloat_z.normalBind;

                    svp_section_z.Add(planeFloat_z);

                    planeFloat_z = new vim.SPlane();
                    planeFloat_z.distBind = -minY;
                    planeFloat_z.normalBind = new vim.Vector3() { x = 0, y = 0, z = 1 };
                    planeFloat_z.dist = (float)planeFloat_z.distBind;
                    planeFloat_z.normal = planeFloat_z.normalBind;

                    svp_section_z.Add(planeFloat_z);
                }
                else
                {
                    Vector3D hnormNew = new Vector3D();
                    double sproduc = 0.0;
                    double sproduc_dist = 0.0;
                    // Picks the vertical plane whose normal is most aligned with the x or z axis.
                    // The x and z tests share sproduc, so the largest of all these absolute dots
                    // wins, and a later plane replaces an earlier one only when its dot is
                    // strictly larger.
                    foreach (var plane in svp_sections_notY)
                    {
                        Vector3D n1 = new Vector3D(plane.normalBind.x, plane.normalBind.y, plane.normalBind.z);
                        Vector3D val_x = new Vector3D(1, 0, 0);
                        Vector3D val_z = new Vector3D(0, 0, 1);

                        if (Math.Abs(n1.Dot(val_x)) > (double)sproduc)
                        {
                            sproduc = Math.Abs(n1.Dot(val_x));
                            hnormNew = n1;
                            sproduc_dist = plane.distBind;
                        }
                        if (Math.Abs(n1.Dot(val_z)) > (double)sproduc)
                        {
                            sproduc = Math.Abs(n1.Dot(val_z));
                            hnormNew = n1;
                            sproduc_dist = plane.distBind;
                        }
                    }
                    // Flattening removes any y tilt so the box stays upright. For example, (0.6,
                    // 0.2, 0.77) becomes about (0.61, 0, 0.79) after normalizing.
                    hnormNew = new Vector3D(hnormNew.X, 0, hnormNew.Z);

                    hnormNew = hnormNew.Normalize();

                    // The chosen plane keeps its own distance but takes the flattened normal.
                    vim.SPlane planeFloat_x = new vim.SPlane
                    {
                        distBind = sproduc_dist,
                        normalBind = new vim.Vector3() { x = (float)hnormNew.X, y = (float)hnormNew.Y, z = (float)hnormNew.Z }
                    };
                    planeFloat_x.dist = (float)planeFloat_x.distBind;
                    planeFloat_x.normal = planeFloat_x.normalBind;

                    svp_section_x.Add(planeFloat_x);

                    // For the opposite face of the chosen plane, an input plane facing that way is
                    // reused if one exists; otherwise the face comes from the bounding box.
                    hnormNew = hnormNew * (-1);                
                    double dist2;
                    GetSuitablePlane(svp_sections_notY, hnormNew, maxX, minX, maxY, minY, out dist2);

                    planeFloat_x = new vim.SPlane();
                    planeFloat_x.distBind = dist2;
                    planeFloat_x.normalBind = new vim.Vector3() { x = (float)hnormNew.X, y = (float)hnormNew.Y, z = (float)hnormNew.Z };
                    planeFloat_x.dist = (float)planeFloat_x.distBind;
                    planeFloat_x.normal = planeFloat_x.normalBind;

                    svp_section_x.Add(planeFloat_x);


                    // Crossing with up gives the horizontal perpendicular, and it and its negation
                    // form the z pair. For example, (1, 0, 0) crossed with (0, 1, 0) gives (0, 0,
                    // 1), then (0, 0, -1).
                    hnormNew = hnormNew.Cross(new Vector3D(0, 1, 0));
                    GetSuitablePlane(svp_sections_notY, hnormNew, maxX, minX, maxY, minY, out dist2);

                    planeFloat_x = new vim.SPlane();
                    planeFloat_x.distBind = dist2;
                    planeFloat_x.normalBind = new vim.Vector3() { x = (float)hnormNew.X, y = (float)hnormNew.Y, z = (float)hnormNew.Z };
                    planeFloat_x.dist = (float)planeFloat_x.distBind;
                    planeFloat_x.normal = planeFloat_x.normalBind;

                    svp_section_z.Add(planeFloat_x);

                    hnormNew = hnormNew * (-1);
                    GetSuitablePlane(svp_sections_notY, hnormNew, maxX, minX, maxY, minY, out dist2);

                    planeFloat_x = new vim.SPlane();
                    planeFloat_x.distBind = dist2;
                    planeFloat_x.normalBind = new vim.Vector3() { x = (float)hnormNew.X, y = (float)hnormNew.Y, z = (float)hnormNew.Z };
                    planeFloat_x.dist = (float)planeFloat_x.distBind;
                    planeFloat_x.normal = planeFloat_x.normalBind;

                    svp_section_z.Add(planeFloat_x);
                }

                // Rebuilt in a fixed order: horizontal pair, x pair, z pair. Input vertical planes
                // other than the chosen one are not carried over, except where GetSuitablePlane
                // copied one's distance.
                svp_sections.Clear();
                foreach (var plane in svp_sections_y)
                {
                    svp_sections.Add(plane);
                }
                foreach (var plane in svp_section_x)
                {
                    svp_sections.Add(plane);
                }
                foreach (var plane in svp_section_z)
                {
                    svp_sections.Add(plane);
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("Update section planes to box", ex);
            }          
        }
        /// <summary>
        /// Finds the distance for a face with normal norm2. An input vertical plane whose normal
        /// has a dot above 0.99 with norm2 supplies its distBind directly. Otherwise the box face
        /// whose axis has the largest positive dot with norm2 is used: +x → -minX, -x → maxX, +z →
        /// -minZ, -z → maxZ. For example, norm2 = (0.6, 0, -0.8) matches -z at 0.8 and returns
        /// maxZ, while a zero norm2 returns 0. Callers pass their maxY/minY into maxZ/minZ.
        /// </summary>
        public static void GetSuitablePlane(List<vim.SPlane> verticals, Vector3D norm2, double maxX, double minX, double maxZ, double minZ, out double dist2)
        {
            dist2 = 0;
            Vector3D n1 = new Vector3D();
            foreach (var plane in verticals)
            {
                n1 = new Vector3D(plane.normalBind.x, plane.normalBind.y, plane.normalBind.z);
                if (n1.Dot(norm2) > 0.0 && 1 - n1.Dot(norm2) < 0.01)
                {
                    dist2 = plane.distBind;
                    return;
                }
            }
            double sproductNew = 0.0;
            double sproduc_dist = 0.0;
            n1 = new Vector3D(1, 0, 0);
            if (n1.Dot(norm2) > (double)sproductNew)
            {
                sproductNew = n1.Dot(norm2);
                sproduc_dist = -minX;
            }
            n1 = new Vector3D(-1, 0, 0);
            if (n1.Dot(norm2) > (double)sproductNew)
            {
                sproductNew = n1.Dot(norm2);
                sproduc_dist = maxX;
            }
            n1 = new Vector3D(0, 0, 1);
            if (n1.Dot(norm2) > (double)sproductNew)
            {
                sproductNew = n1.Dot(norm2);
                sproduc_dist = -minZ;
            }
            n1 = new Vector3D(0, 0, -1);
            if (n1.Dot(norm2) > (double)sproductNew)
            {
                sproductNew = n1.Dot(norm2);
                sproduc_dist = maxZ;
            }
            dist2 = sproduc_dist;
            return;
        }

        /// <summary>
        /// Saves a copy of the active viewpoint, exports the current view and, when doAllViewpoints
        /// is set, every saved viewpoint with progress reporting. Exceptions are logged. After the
        /// loop or a caught exception, the saved copy is put back with ViewChange.Complete.
        /// </summary>
        public static VSHEETS Export(VSHEETS vsheets, ProgressBar pb, bool doAllViewpoints)
        {
            InwOpState3 oState = ComApiBridge.State;
            Viewpoint copied_viewpoint = Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.CreateViewpointCopy();
            try
            {                
                // Current view
                vsheets = ExportCurrentView(vsheets);                                
                if (!doAllViewpoints)
                {
                    return vsheets;
                }
                // viewpoints                
                pb.Maximum = 0;
                // The first pass counts leaves across all top-level items so Maximum is known
                // before Begin; the second pass does the export.
                foreach (InwOpSavedView viewpoint in oState.SavedViews())
                {
                    pb.Maximum = GetViewPointsCount(viewpoint, pb.Maximum);
                }
                pb.Value = 0;
                pb.Begin("Export of viewpoints started");

                foreach (InwOpSavedView viewpoint in oState.SavedViews())
                {
                    if (pb.isCanceled) 
                    {
                        return vsheets;
                    }                    
                    List<string> path = new List<string>();
                    // Each top-level item gets a new hash set, so top-level viewpoints are never
                    // checked against each other as duplicates.
                    HashSet<ulong> vp_hashes = new HashSet<ulong>();
                    vsheets = ExportHierarhy(vsheets, viewpoint, pb, path, ref vp_hashes);
                }
            }
            catch (Exception ex)
            {
                Log.Write("During export of viewpoints exception occurred: {0}", ex.ToString());
            }
            Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.CopyViewpointFrom(copied_viewpoint, ViewChange.Complete);
            return vsheets;
        }

        /// <summary>
        /// Converts one saved view into an SViewPoint and adds it only if its key is not already in
        /// vp_hashes. Non-view items and views without an anonymous view add nothing, and a null
        /// clipping collection also skips the viewpoint.
        /// </summary>
        public static VSHEETS ExportViewPoint(VSHEETS vsheets, InwOpSavedView savedview, ProgressBar pb, List<string> fpath, ref HashSet<ulong> vp_hashes)
        {
            InwOpView view = savedview as InwOpView;
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (string item in fpath)
            {
                builder.Append(item);
            }
            // Folder names are joined with no separator, so the paths ["A", "BC"] and ["AB", "C"]
            // produce the same string.
            string path = builder.Length > 0 ? builder.ToString() : string.Empty;

            if (view != null)
            {   
                double scale = Utils.GetScale();
                InwOpAnonView anonView = view.anonview;

                // The step is taken before the anonView check, so the bar advances for every view,
                // whether or not it is exported.
                pb.PerformStep("Export of viewpoint: " + view.name);
                if (anonView != null)
                {
                    string guid = view.name + path;
                    // uint.MaxValue has 10 digits, so max_count is 244. A longer guid keeps its
                    // first 244 characters, then "_" and the hash, which stays within 255; for
                    // example, a 300-character guid becomes 244 characters, "_", and up to 10
                    // digits.
                    int max_count = 255 - (uint.MaxValue.ToString().Length + 1);
                    if (guid.Length > max_count)
                    {
                        uint hash = vim.Hash.Int(guid);
                        guid = guid.Substring(0, max_count) + "_" + hash.ToString();
                    }                    
                    vim.SViewPoint vp = new vim.SViewPoint
                    {   
                        owningSourceId = System.IO.Path.GetFileNameWithoutExtension(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName),
                        guid = guid,
                        name = view.name,
                        camera = toSCameraCOM(anonView),
                        viewType = vim.SViewPoint.ViewType.SPECIAL,
                        path = fpath,
                        existBind = true
                    };
                    vp.sections = new vim.SSections();
                    vp.sections.planes = new List<vim.SPlane>(); ;
                    List<vim.SPlane> planes = vp.sections.planes;

                    InwClippingPlaneColl2 planes_comm = (InwClippingPlaneColl2)anonView.ClippingPlanes();
                    if (planes_comm == null)
                    {
                        return vsheets;
                    }
                    if (planes_comm.Count > 0)
                    {
                        foreach (InwOaClipPlane plane in (InwClippingPlaneColl2)anonView.ClippingPlanes())
                        {                            
                            if (plane.Enabled == false)
                            {
                                continue;
                            }                            
                            vim.SPlane svpPlaneFloat = new vim.SPlane();
                            svpPlaneFloat.normalBind = new vim.Vector3();
                            InwLUnitVec3f _normal = plane.Plane.GetNormal();
                            svpPlaneFloat.normalBind.x = -(float)_normal.data1;
                            svpPlaneFloat.normalBind.y = (float)_normal.data3;
                            svpPlaneFloat.normalBind.z = -(float)_normal.data2;
                            svpPlaneFloat.distBind -= plane.BaseDistance / scale;
                            svpPlaneFloat.distBind -= (double)plane.Plane.distance() / scale;

                            planes.Add(svpPlaneFloat);
                        }
                    }
                    UpdatedSectionsToBox(planes);

                    // Only the name and camera go into the key, so views that differ only in
                    // sections count as duplicates. HashSet.Add returns true when the key is new,
                    // and only then is the viewpoint added.
                    ulong key = CalculateHasgSVP(vp);
                    bool existKey = vp_hashes.Add(key);
                    if (existKey)
                    {
                        vsheets.Add(vp);
                    }
                }
            }
            return vsheets;
        }

        /// <summary>
        /// Chains vim.Hash.incLong over the name, then forward, position and up; type, fov, guid
        /// and path do not affect the key.
        /// </summary>
        private static ulong CalculateHasgSVP(vim.SViewPoint svp)
        {
            ulong n = 0;
            n = vim.Hash.incLong(n, svp.name);
            n = vim.Hash.incLong(n, new float[] { svp.camera.forwardBind.x, svp.camera.forwardBind.y, svp.camera.forwardBind.z });
            n = vim.Hash.incLong(n, new double[] { svp.camera.positionBind.x, svp.camera.positionBind.y, svp.camera.positionBind.z });
            n = vim.Hash.incLong(n, new double[] { svp.camera.upBind.x, svp.camera.upBind.y, svp.camera.upBind.z });

            return n;
        }
        /// <summary>
        /// Builds a CameraTransform from the COM viewpoint: the position is rescaled and
        /// axis-mapped, forward is (0, 0, -1) rotated by the camera rotation, and up is kept square
        /// with forward as the comment below explains. Field of view and viewToWorldScale are fixed
        /// values.
        /// </summary>
        private static vim.CameraTransform toSCameraCOM(InwOpAnonView anonView)
        {
            InwNvViewPoint viewPoint = anonView.ViewPoint;
            double scale = Utils.GetScale();

            Vector3D avPosition = new Vector3D(
                -viewPoint.Camera.Position.data1 / scale,
                viewPoint.Camera.Position.data3 / scale,
                -viewPoint.Camera.Position.data2 / scale);
            Rotation3D avViewRot = new Rotation3D(new UnitVector3D(viewPoint.Camera.Rotation.GetAxis().data1, viewPoint.Camera.Rotation.GetAxis().data2, viewPoint.Camera.Rotation.GetAxis().data3), viewPoint.Camera.Rotation.angle);

            // Quaternion sandwich: preRot = v·q⁻¹, where v is (0, 0, -1, 0), and postRot =
            // q·preRot. Its A, B and C parts are the rotated vector, used as forward in Navisworks
            // axes.
            Rotation3D preRot = Utils.MultiplyRotation3D(new Rotation3D(0, 0, -1, 0), avViewRot.Invert());
            Rotation3D postRot = Utils.MultiplyRotation3D(avViewRot, preRot);

            Vector3D forward1 = new Vector3D(postRot.A, postRot.B, postRot.C);
            // Up is built from the horizontal right vector crossed with forward, so it stays
            // square with forward; a straight-down view has no horizontal part, so the camera's
            // own rotated up axis is used instead.
            Vector3D tempUpVector = new Vector3D(forward1.X, forward1.Y, 0);
            if (tempUpVector.X == 0 && tempUpVector.Y == 0)
            {
                Rotation3D upRot = Utils.MultiplyRotation3D(avViewRot, Utils.MultiplyRotation3D(new Rotation3D(0, 1, 0, 0), avViewRot.Invert()));
                tempUpVector = new Vector3D(upRot.A, upRot.B, upRot.C);
            }
            else
            {
                tempUpVector = tempUpVector.Normalize();
                // Turning the normalized horizontal forward (x, y) by -90° gives the right vector
                // (y, -x), and right × forward gives up. For example, forward (0, 1, 0) gives
                // right (1, 0, 0), and (1, 0, 0) × (0, 1, 0) = (0, 0, 1).
                tempUpVector = new Vector3D(tempUpVector.Y, -tempUpVector.X, 0);
                tempUpVector = tempUpVector.Cross(forward1);
                tempUpVector = tempUpVector.Normalize();
            }

            vim.Vector3d position = new vim.Vector3d
            {
                x = avPosition.X,
                y = avPosition.Y,
                z = avPosition.Z,
            };
            Viewpoint viewpoint = Autodesk.Navisworks.Api.ComApi.ComApiBridge.ToViewpoint(anonView);
            // Orthographic views, and perspective views with HeightField below 0.018, take their
            // position from Utils.CalculateOrthoCameraPos, mapped to export axes the same way; a
            // null result keeps the direct position. The camera type set below still follows the
            // projection alone.
            if (viewPoint.Camera.Projection == nwEProjection.eProjection_ORTHOGRAPHIC || (viewPoint.Camera.Projection == nwEProjection.eProjection_PERSPECTIVE && viewpoint.HeightField < 0.018))
            {
                Vector3D tempPosition2 = Utils.CalculateOrthoCameraPos(Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView, viewpoint);
                if (tempPosition2 != null)
                {
                    position = new vim.Vector3d
                    {
                        x = -tempPosition2.X / scale,
                        y = tempPosition2.Z / scale,
                        z = -tempPosition2.Y / scale,
                    };
                }
            }

            vim.CameraTransform transform = new vim.CameraTransform
            {
                type = viewPoint.Camera.Projection == nwEProjection.eProjection_PERSPECTIVE ? vim.CameraTransform.CameraType.PERSPECTIVE : vim.CameraTransform.CameraType.ORTHOGRAPHIC,
                positionBind = position,
                forwardBind = new vim.Vector3
                {
                    x = -(float)forward1.X,
                    y = (float)forward1.Z,
                    z = -(float)forward1.Y,
                },
                upBind = new vim.Vector3
                {
                    x = -(float)tempUpVector.X,
                    y = (float)tempUpVector.Z,
                    z = -(float)tempUpVector.Y,
                },
                fov = 45,
                viewToWorldScale = 1,
            };

            return transform;
        }
    }
}
