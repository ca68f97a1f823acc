/*
 * Turns MicroStation views into vim viewpoints and markers, and applies a marker camera back onto
 * a MicroStation view. Each 3D view group contributes eight view slots, and each saved named view
 * contributes one entry. ExportViewPoints stores the scene id, the sheets collection and the
 * active model in static fields, and AddViewpoint reads them, so AddViewpoint only works after
 * ExportViewPoints has set them. Camera data is read from the native GetCameraPosition into ten
 * doubles. It is converted to vim's axes as (x, y, z) to (-x, z, -y) and divided by
 * units-of-resolution per master unit. When a view has a clip volume, TryToFindClipElement finds a
 * solid or shape element, and CreateClipBox turns that element's range into six axis-aligned
 * section planes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Bentley.MstnPlatformNET;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;

using vim;
using Bentley.GeometryNET;
using DorviLin;


namespace Evvirel
{
    internal class ViewPoints
    {
        /// <summary>
        /// These static fields hold per-export state. ExportViewPoints overwrites them on every
        /// call, and AddViewpoint uses them when it builds each SViewPoint.
        /// </summary>
        private static ulong m_sceneId;
        private static VSHEETS m_vsheets;

        private static DgnModel m_model;

        public static Element m_box = null;

        [DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mdlView_getClipBoundaryElement(out ulong pElementId, int viewIndex);

        /// <summary>
        /// Writes the element id of the clip boundary held by a native view-info pointer into
        /// pElementId. TryToFindClipElement passes the pointer it gets from
        /// ViewInformation.GetNativeP.
        /// </summary>
        [DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mdlViewInfo_getClipBoundElementId(out ulong pElementId, IntPtr vinfo);

        /// <summary>
        /// Takes the eye point, the target point and the up vector in native coordinates, plus an
        /// angle in radians. SetCameraPositio converts from degrees before calling this.
        /// </summary>
        [DllImport("EvvirelTools.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetCameraPosition(double pX, double pY, double pZ, double tX, double tY, double tZ, double upX, double upY, double upZ, double angle);

        /// <summary>
        /// Fills a caller-allocated array. Callers allocate 10 doubles: [0..2] is the eye, [3..5]
        /// the target, [6..8] the up vector and [9] an angle that UpdateMarker treats as radians.
        /// </summary>
        [DllImport("EvvirelTools.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void GetCameraPosition([In, Out] double[] pResult, int view_num);


        /// <summary>
        /// Builds the list of view names offered for selection. The names use the same forms that
        /// ExportViewPoints later parses: "Group : n" for a group view and the plain name for a
        /// named view.
        /// </summary>
        public static ExportNightViewsAndWorksets GetListOfView()
        {
            ExportNightViewsAndWorksets retn = new ExportNightViewsAndWorksets();
            try
            {
                DgnModel model = Session.Instance.GetActiveDgnModel();
                ViewGroupCollection groups = model.GetDgnFile().GetViewGroups();

                retn.views = new List<ExportWorkset>();
                foreach (ViewGroup group in groups)
                {
                    // Only groups whose first root model is 3D are listed. The export-all branch
                    // of ExportViewPoints applies the same filter, so the two lists line up.
                    if (group.GetFirstRootModel() != null && group.GetFirstRootModel().Is3d)
                    {
                        // The numbers are 1-based, from 1 to 8, for the eight view slots.
                        // ExportViewPoints subtracts 1 to get the 0-based index that
                        // GetViewInformation takes.
                        for (int i = 1; i < 9; i++)
                        {
                            ExportWorkset view_rec = new ExportWorkset();
                            view_rec.name = group.Name + " : " + i.ToString();
                            retn.views.Add(view_rec);
                        }
                    }
                }
                var nviews = model.GetDgnFile().GetNamedViews();
                foreach (NamedView view in nviews)
                {
                    ExportWorkset view_rec = new ExportWorkset();
                    view_rec.name = view.Name;
                    retn.views.Add(view_rec);
                }

            }
            catch (Exception e)
            {
                // The exception is logged, and whatever was collected is still returned. If
                // reading the model or its view groups fails, retn.views is never assigned.
                SLog.Write("During Getting list of view the Exception occurred: {0}", e.ToString());
            }
            return retn;
        }

        /// <summary>
        /// Export viewpoints to sheets
        /// </summary>
        public static ViewInformation ExportViewPoints(ExportParams exp_params, VSHEETS vsheets, ulong sceneId)
        {
            // These assignments must come before any AddViewpoint call, because AddViewpoint reads
            // m_sceneId, m_vsheets and m_model.
            m_sceneId = sceneId;
            m_vsheets = vsheets;

            int view_num = 0;
            ViewInformation  retn = null;
            ViewInformation view_info = null;
            string group_name = "";
            string named_view = "";
            m_model = Session.Instance.GetActiveDgnModel();
            
            ViewGroupCollection groups = m_model.GetDgnFile().GetViewGroups();
            // The group that is active at the start is remembered. The export-all branch switches
            // groups while it iterates and restores this one at the end.
            ViewGroup cur_viewgroup = groups.GetActive();
            int t_view = 0;
            cur_viewgroup.FindFirstOpenView(out t_view);

            var nviews = m_model.GetDgnFile().GetNamedViews();
            // A two-part split means a group selection such as "Default : 3". Any other count is
            // treated as a named-view name, and view[0] then holds the whole string.
            string[] view = exp_params.view.Split(':');
            if (!exp_params.views)
            {
                SLog.Write("Export only selected viewpoint");
                if (view.Length == 2)
                {
                    foreach (ViewGroup group in groups)
                    {
                        // The match uses Contains rather than equality because view[0] keeps the
                        // space before the colon, for example "Default ".
                        if (view[0].Contains(group.Name))
                        {
                            // Int32.TryParse accepts the leading space that follows the colon. If
                            // parsing fails, view_num stays 0.
                            Int32.TryParse(view[1], out view_num);
                            // The group is used only if it becomes active. On any other status the
                            // loop moves on to the next group that matches.
                            ViewGroupStatus status = groups.MakeActive(group, false);
                            if ( status == ViewGroupStatus.Success)
                            {
                                group_name = group.Name;
                                // Converts the 1-based display number to a 0-based slot index, and
                                // leaves 0 as 0. For example, "Default : 3" gives index 2.
                                view_num = view_num != 0 ? view_num - 1 : 0;
                                view_info = group.GetViewInformation(view_num);
                                SLog.Write("View: {0} was successfully installed", exp_params.view);
                                break;
                            }
                        }
                    }

                }

                else
                {
                    foreach (NamedView view_ in nviews)
                    {
                        // Named views are matched on the exact, whole selection string.
                        if (view[0] == view_.Name)
                        {
                            named_view = view_.Name;
                            // A null group name tells AddViewpoint to name the viewpoint after the
                            // named view and to file it under "Named Views".
                            group_name = null;
                            view_info = view_.GetViewInfo();
                            SLog.Write("Saved View fwas found: {0} ", view_.Name);
                            break;
                        }
                    }
                }
                // When neither a group view nor a named view matched, the code falls back to the
                // first open view of the currently active group.
                if (view_info == null)
                {
                    var active_group = groups.GetActive();
                    group_name = active_group.Name;
                    active_group.FindFirstOpenView(out view_num);
                    view_info = active_group.GetViewInformation(view_num);

                    SLog.Write("View: {0} not found, installed active group {1}, view number: {2}", exp_params.view, group_name, view_num.ToString());
                }
                retn = view_info;
                // In single-view mode the one exported view is always marked as the home view.
                AddViewpoint(view_info, group_name, named_view, true);
            }
            else
            {
                SLog.Write("Export all viewpoints");
                foreach (ViewGroup group in groups)
                {
                    if (group.GetFirstRootModel() != null && group.GetFirstRootModel().Is3d)
                    {
                        // Visits the 0-based slots 0 to 7 of each 3D group, which correspond to
                        // the 1 to 8 that GetListOfView shows.
                        for ( view_num = 0; view_num < 8; view_num++)
                        {
                            bool isHomeView = false;
                            if (view.Length == 2)
                            {
                                // The home view is the slot whose 1-based selection number minus
                                // one equals view_num. For example, "Default : 2" marks slot 1 of
                                // a group whose name appears in "Default ". If parsing fails,
                                // nView becomes -1 and no slot matches.
                                Int32.TryParse(view[1], out int nView);
                                nView--;
                                isHomeView = view[0].Contains(group.Name) && (nView == view_num);
                            }

                            view_info = group.GetViewInformation(view_num);
                            if (isHomeView)
                            {
                                retn = view_info;
                            }
                            groups.MakeActive(group, true);
                            // Slots that return no view information are skipped, so a group can
                            // yield fewer than eight viewpoints.
                            if ( view_info != null)
                                AddViewpoint(view_info, group.Name, null, isHomeView);
                        }
                    }
                }

                foreach (NamedView nview in nviews)
                {
                    named_view = nview.Name;
                    group_name = null;
                    view_info = nview.GetViewInfo();
                    // A named view is the home view when its name equals the whole selection
                    // string.
                    var isHomeView = nview.Name == view[0];
                    AddViewpoint(view_info, group_name, named_view, isHomeView);
                }
                // Restores the group that was active before the export, after the loop has left
                // other groups active.
                groups.MakeActive(cur_viewgroup, true);
            }

            return retn;
        }

        /// <summary>
        /// Converts one view into an SViewPoint, adds its clip section planes when there are any,
        /// and appends it to m_vsheets. It relies on m_model, m_vsheets and m_sceneId having been
        /// set by ExportViewPoints.
        /// </summary>
        private static void AddViewpoint(ViewInformation v_info, string group_name, string named_view, bool isHomeView)
        {
            List<string> path = new List<string>();
            // Named views are placed under a "Named Views" folder. Group views keep an empty path.
            if (group_name == null)
            {
                path.Add("Named Views");
            }

            // Group views are named "Group:n" with a 1-based number and no spaces. For example,
            // ViewNumber 2 in group Default gives "Default:3".
            string name = group_name != null? $@"{group_name}:{(v_info.ViewNumber + 1).ToString()}" : named_view;

            // The scale multiplies the storage-unit factor by the current scene's UOR per storage.
            // With a factor of 1 and 10000 UOR per storage, a native 25000 becomes 2.5 master
            // units.
            double UorPerMaster = Utils.UnitsToScale(m_model.GetModelInfo().GetStorageUnit());
            double UorPerStorage = ((SceneDesc)vimexpProject.m_current_scene.SceneDesc).m_UorPerStorage;
            UorPerMaster *= UorPerStorage;

            var camera = v_info.GetGeometryInformation().CameraInformation;
            camera.FocalLength = -1;
            v_info.GetGeometryInformation().CameraInformation = camera;

            double[] pResult = new double[10];
            // The native camera is read for this view's own slot number.
            GetCameraPosition(pResult, v_info.ViewNumber);
            var geometry_info = v_info.GetGeometryInformation();

            // Converts the eye point to vim axes: x is -x, y is native z and z is -y, all in
            // master units. For example, the eye (10000, 20000, 5000) at scale 10000 becomes (-1,
            // 0.5, -2).
            var pos = new vim.Vector3d()
            {
                x = -pResult[0] / UorPerMaster,
                y = pResult[2] / UorPerMaster,
                z = -pResult[1] / UorPerMaster,
            };

            // The forward direction is target minus eye, normalised and then swapped into the same
            // axes. It is not scaled, because it is a unit direction.
            DVector3d dir = new DVector3d(pResult[3] - pResult[0], pResult[4] - pResult[1], pResult[5] - pResult[2]);
            dir.NormalizeInPlace();
            var fwd = new vim.Vector3()
            {
                x = (float)-dir.X,
                y = (float)dir.Z,
                z = (float)-dir.Y,
            };
            // The up vector uses the same axis swap without scaling, and this code does not
            // normalise it.
            var up = new vim.Vector3()
            {
                x = (float)-pResult[6],
                y = (float)pResult[8],
                z = (float)-pResult[7],
            };

            // The projection is orthographic when the view rotation is orthogonal and perspective
            // otherwise. The field of view is fixed at 45 and the scale at 1.
            var camera_trans = new CameraTransform()
            {
                positionBind = pos,
                forwardBind = fwd,
                upBind = up,
                type = v_info.Rotation.IsOrthogonal() ? CameraTransform.CameraType.Orthographic : CameraTransform.CameraType.Perspective,
                fov = 45,
                viewToWorldScale = 1
            };

            var view_point = new SViewPoint()
            {
                name = name,
                guid = name,
                camera = camera_trans,
                viewType = SViewPoint.ViewType.CAD,
                phaseFilter = 0,
                existBind = true,
                path = path,
                sceneBind = m_sceneId,
            };
            // The plane list must exist before CreateClipBox, which only appends to it.
            view_point.sections = new SSections() { planes = new List<SPlane>() };

            // Clip planes are added only when the view flags allow a clip volume and a solid or
            // shape boundary element is found.
            if (!geometry_info.ViewFlags.NoClipVolume)
            {
                var clip_boundary_id = TryToFindClipElement(v_info, named_view);
                if (clip_boundary_id != null)
                {
                    CreateClipBox(clip_boundary_id, view_point, UorPerMaster, v_info);
                }
            }
            if (isHomeView)
            {
                // Each home viewpoint sets homeGuid, so if several are added, the last one wins.
                m_vsheets.Viewpoints.homeGuid = view_point.guid;
            }
            m_vsheets.Add(view_point);
        }


        /// <summary>
        /// Mapp microstation ViewInformation to the vim MarkerCamera
        /// </summary>
        /// <param name="v_info">view whose clip volume becomes the marker's section cuts</param>
        /// <param name="marker">marker to update</param>
        /// <returns></returns>
        public static bool UpdateMarker(ViewInformation v_info, SMarker marker)
        {
            // The camera is read with view index -1, not v_info.ViewNumber. Only the clip volume
            // is taken from v_info.
            double[] pResult = new double[10];
            GetCameraPosition(pResult, -1);

            DgnModel model = Session.Instance.GetActiveDgnModel();
            double UorPerMaster = Utils.UnitsToScale(model.GetModelInfo().GetStorageUnit());
            // UOR per storage comes from the active model's info here, whereas AddViewpoint takes
            // it from the current scene description.
            var uor_per_storage = model.GetModelInfo().UorPerStorage;
            UorPerMaster *= uor_per_storage;


            // The eye, forward and up values use the same axis swap and scaling as AddViewpoint.
            var pos = new vim.Vector3d()
            {
                x = -pResult[0] / UorPerMaster,
                y = pResult[2] / UorPerMaster,
                z = -pResult[1] / UorPerMaster,
            };
            DVector3d dir = new DVector3d(pResult[3] - pResult[0], pResult[4] - pResult[1], pResult[5] - pResult[2]);
            dir.NormalizeInPlace();
            var fwd = new vim.Vector3()
            {
                x = (float)-dir.X,
                y = (float)dir.Z,
                z = (float)-dir.Y,
            };
            var up = new vim.Vector3()
            {
                x = (float)-pResult[6],
                y = (float)pResult[8],
                z = (float)-pResult[7],
            };

            // The marker is always orthogonal. The field of view converts pResult[9] from radians
            // to degrees, so 0.785398 becomes 45.
            var camera_trans = new vim.SMarker.CameraTransform()
            {
                type = SMarker.CameraTransform.CameraType.Orthogonal,
                position_bind = pos,
                forward_bind = fwd,
                up_bind = up,
                fov = (float)(pResult[9] * 180 / Math.PI),
                exist_bind = true,
                viewToWorldScale = 1,
            };
            marker.camera = camera_trans;

            var geometry_info = v_info.GetGeometryInformation();
            if (!geometry_info.ViewFlags.NoClipVolume)
            {
                var clip_boundary_id = TryToFindClipElement(v_info, null);
                if (clip_boundary_id != null)
                {
                    // A temporary SViewPoint only collects the planes from CreateClipBox. They are
                    // then copied into the marker, with the distance stored both as a float and at
                    // full precision.
                    var view_point = new SViewPoint();
                    view_point.sections = new SSections() { planes = new List<SPlane>() };

                    // sectioncuts is replaced only when a clip element is found. Otherwise the
                    // marker keeps its previous cuts.
                    marker.sectioncuts = new List<SMarker.Plane>();
                    CreateClipBox(clip_boundary_id, view_point, UorPerMaster, v_info);
                    foreach (SPlane plane in view_point.sections.planes)
                    {
                        var mplane = new SMarker.Plane()
                        {
                            dist = (float)plane.distBind,
                            dist_bind = plane.distBind,
                            normal = plane.normalBind,
                            normal_bind = plane.normalBind,
                        };
                        marker.sectioncuts.Add(mplane);
                    }
                }
            }
            // The method returns true in every case. Failures inside TryToFindClipElement and
            // CreateClipBox are logged there and do not reach this method.
            return true;
        }

        /// <summary>
        /// Apply the vim marker camera to the microstation view
        /// </summary>
        /// <param name="vcam">marker camera</param>
        /// <param name="v_info">target view</param>
        /// <returns>units of resolution per master unit</returns>
        public static double SetCameraPositio(SMarker.CameraTransform vcam, ViewInformation v_info)
        {
            // Reverses the AddViewpoint mapping, turning vim (x, y, z) into native (-x, -z, y)
            // times UOR per master unit. For example, (-1, 0.5, -2) at scale 10000 becomes (10000,
            // 20000, 5000).
            DgnModel model = Session.Instance.GetActiveDgnModel();
            double UorPerMaster = Utils.UnitsToScale(model.GetModelInfo().GetStorageUnit());
            double uor_per_storage = model.GetModelInfo().UorPerStorage;
            UorPerMaster *= uor_per_storage;
            var geometry_info = v_info.GetGeometryInformation();

            var pos = new DPoint3d(-vcam.position_bind.x * UorPerMaster, -vcam.position_bind.z * UorPerMaster, vcam.position_bind.y * UorPerMaster);
            var dir = new DVector3d(-vcam.forward_bind.x, -vcam.forward_bind.z, vcam.forward_bind.y) ;
            // The target is placed 300 master units along the forward direction from the eye.
            dir = dir * 300 * UorPerMaster;
            var targ = new DVector3d(-vcam.position_bind.x, -vcam.position_bind.z, vcam.position_bind.y) * UorPerMaster + dir;
            
            // The up vector is passed as (-up.z, up.x, up.y), read from the up field, and the
            // field of view goes from degrees to radians.
            SetCameraPosition(pos.X, 
                              pos.Y, 
                              pos.Z, 
                              targ.X,
                              targ.Y,
                              targ.Z, 
                              -vcam.up.z,
                              vcam.up.x,
                              vcam.up.y,
                              vcam.fov * Math.PI / 180);
            // The view is redrawn through a key-in after the native camera change.
            Session.Instance.Keyin("update view extended");

            // The scale is returned so that the caller can convert further coordinates between vim
            // and native units.
            return UorPerMaster;
        }


        /// <summary>
        /// The method is unsafe because it converts the native view-info pointer to an IntPtr.
        /// </summary>
        private static unsafe Element TryToFindClipElement(ViewInformation v_info, string named_view)
        {
            Element retn = null;
            try
            {
                // When ExportViewPoints has not run, for example when UpdateMarker is called
                // first, this falls back to the active model and stores it in m_model.
                m_model = m_model == null ? Session.Instance.GetActiveDgnModel() : m_model;

                var nviews = m_model.GetDgnFile().GetNamedViews();
                ulong z;
                mdlViewInfo_getClipBoundElementId(out z, (IntPtr)(void*)v_info.GetNativeP());
                var ulongId = (ElementId)z;

                // A solid or shape boundary is used directly. For any other element type, the code
                // looks for a named view whose name appears in the element's description and uses
                // that view's clip element.
                Element findBoundedVolume = m_model.FindElementById(ulongId);
                if (findBoundedVolume != null)
                {
                    if (findBoundedVolume.ElementType == MSElementType.Solid ||
                        findBoundedVolume.ElementType == MSElementType.Shape)
                    {
                        retn = findBoundedVolume;
                    }
                    else
                    {
                        foreach (NamedView view in nviews)
                        {
                            if (findBoundedVolume.Description.Contains(view.Name))
                            {
                                retn = view.ClipElement;
                                break;
                            }
                        }
                    }
                }
                if (retn != null)
                {
                    SLog.Write("Clip element type: {0}", retn.ElementType.ToString());
                    // A final filter makes sure that only a solid or a shape is returned. Any
                    // other type, including one returned as a named view's clip element, yields
                    // null.
                    retn = (retn.ElementType == MSElementType.Solid || retn.ElementType == MSElementType.Shape) ? retn : null;
                }

            }
            catch (Exception e)
            {
                // On an exception the code logs it and returns whatever retn holds at that point,
                // which is null if nothing was found yet.
                SLog.Write("During TryToFindClipElement exception occurred: {0}", e.ToString());
            }
            return retn;
        }

        /// <summary>
        /// Computes the clip element's range and dispatches to the solid or shape conversion. Other
        /// element types, a failed range computation or an exception all add no planes.
        /// </summary>
        private static void CreateClipBox(Element clip_element, SViewPoint svp, double scale, ViewInformation v_info)
        {
            
            try
            {
                DisplayableElement displayableElement = clip_element as DisplayableElement;
                DRange3d range = new DRange3d();
                
                
                if (displayableElement != null)
                {
                    if (displayableElement.ElementType == MSElementType.Solid &&
                        displayableElement.CalcElementRange(out range) == StatusInt.Success)
                    {
                        RangeToSectionBoxSolid(range, svp, scale);
                    }
                    else if (displayableElement.ElementType == MSElementType.Shape &&
                           displayableElement.CalcElementRange(out range) == StatusInt.Success)
                    {
                        RangeToSectionBoxShape(range, svp, scale, v_info);
                    }
                }
            }
            catch (Exception e)
            {
                SLog.Write("During CreateClipBox exception occurred: {0}", e.ToString());
            }

        }

        /// <summary>
        /// Turns the range into six planes in master units. Native Z bounds get normals along vim
        /// ±Y, native X bounds get ±X, and native Y bounds get ±Z. For example, a Z range from
        /// 10000 to 30000 at scale 10000 gives tlow.z 1 and size 2, so plane1 has distance -1 with
        /// normal +Y and plane2 has distance 3 with normal -Y.
        /// </summary>
        private static void RangeToSectionBoxSolid(DRange3d range, SViewPoint svp, double scale)
        {
            Vector3d tlow = new Vector3d()
            {
                x = range.Low.X / scale,
                y = range.Low.Y / scale,
                z = range.Low.Z / scale,
            };

            SPlane plane1 = new SPlane();
            plane1.distBind = -tlow.z;
            plane1.normalBind = new Vector3() { x = 0f, y = 1f, z = 0f };

            SPlane plane2 = new SPlane();
            plane2.distBind = tlow.z + (range.ZSize / scale);
            plane2.normalBind = new Vector3() { x = 0f, y = -1f, z = 0f };

            SPlane plane3 = new SPlane();
            plane3.distBind = tlow.x + (range.XSize / scale);
            plane3.normalBind = new Vector3() { x = 1f, y = 0f, z = 0f };

            SPlane plane4 = new SPlane();
            plane4.distBind = -tlow.x;
            plane4.normalBind = new Vector3() { x = -1, y = 0f, z = 0f };

            SPlane plane5 = new SPlane();
            plane5.distBind = -tlow.y;
            plane5.normalBind = new Vector3() { x = 0f, y = 0f, z = -1 };

            SPlane plane6 = new SPlane();
            plane6.distBind = tlow.y + (range.YSize / scale);
            plane6.normalBind = new Vector3() { x = 0f, y = 0f, z = 1 };

            svp.sections.planes.Add(plane1);
            svp.sections.planes.Add(plane2);
            svp.sections.planes.Add(plane3);
            svp.sections.planes.Add(plane4);
            svp.sections.planes.Add(plane5);
            svp.sections.planes.Add(plane6);



        }

        /// <summary>
        /// Names the axis along which a flat shape is extended: the one with the smallest extent.
        /// </summary>
        private enum EX_BY {EX_X, EX_Y, EX_Z};
        private static void RangeToSectionBoxShape(DRange3d range, SViewPoint svp, double scale, ViewInformation v_info)
        {
            // The comparisons are strict, so ties fall through to Z. For example, sizes X 0, Y 0,
            // Z 10 still select Z.
            EX_BY ex_by = range.XSize < range.YSize && range.XSize < range.ZSize ? EX_BY.EX_X :
                          range.YSize < range.XSize && range.YSize < range.ZSize ? EX_BY.EX_Y : EX_BY.EX_Z;

            // Along Z, both ends are pushed out by the full view extent. Along X or Y, each end is
            // pushed out by half the view extent, so a flat shape becomes a slab the planes can
            // bound.
            if (ex_by == EX_BY.EX_Z)
            {
                range.Low = new Bentley.GeometryNET.DPoint3d(range.Low.X, range.Low.Y, range.Low.Z - v_info.GetGeometryInformation().Extent.Z);
                range.High = new Bentley.GeometryNET.DPoint3d(range.High.X, range.High.Y, range.High.Z + v_info.GetGeometryInformation().Extent.Z);
            }
            else if (ex_by == EX_BY.EX_Y)
            {
                range.Low = new Bentley.GeometryNET.DPoint3d(range.Low.X, range.Low.Y - v_info.GetGeometryInformation().Extent.Y/2, range.Low.Z);
                range.High = new Bentley.GeometryNET.DPoint3d(range.High.X, range.High.Y + v_info.GetGeometryInformation().Extent.Y / 2, range.High.Z);
            }
            else if (ex_by == EX_BY.EX_X)
            {
                range.Low = new Bentley.GeometryNET.DPoint3d(range.Low.X - v_info.GetGeometryInformation().Extent.X / 2, range.Low.Y, range.Low.Z);
                range.High = new Bentley.GeometryNET.DPoint3d(range.High.X + v_info.GetGeometryInformation().Extent.X / 2, range.High.Y, range.High.Z);
            }

            // After the range is widened, the planes are built exactly as in
            // RangeToSectionBoxSolid.
            Vector3d tlow = new Vector3d()
            {
                x = range.Low.X / scale,
                y = range.Low.Y / scale,
                z = range.Low.Z / scale,
            };

            SPlane plane1 = new SPlane();
            plane1.distBind = -tlow.z;
            plane1.normalBind = new Vector3() { x = 0f, y = 1f, z = 0f };

            SPlane plane2 = new SPlane();
            plane2.distBind = tlow.z + (range.ZSize / scale);
            plane2.normalBind = new Vector3() { x = 0f, y = -1f, z = 0f };

            SPlane plane3 = new SPlane();
            plane3.distBind = tlow.x + (range.XSize / scale);
            plane3.normalBind = new Vector3() { x = 1f, y = 0f, z = 0f };

            SPlane plane4 = new SPlane();
            plane4.distBind = -tlow.x;
            plane4.normalBind = new Vector3() { x = -1, y = 0f, z = 0f };

            SPlane plane5 = new SPlane();
            plane5.distBind = -tlow.y;
            plane5.normalBind = new Vector3() { x = 0f, y = 0f, z = -1 };

            SPlane plane6 = new SPlane();
            plane6.distBind = tlow.y + (range.YSize / scale);
            plane6.normalBind = new Vector3() { x = 0f, y = 0f, z = 1 };

            svp.sections.planes.Add(plane1);
            svp.sections.planes.Add(plane2);
            svp.sections.planes.Add(plane3);
            svp.sections.planes.Add(plane4);
            svp.sections.planes.Add(plane5);
            svp.sections.planes.Add(plane6);
        }
    }
}
