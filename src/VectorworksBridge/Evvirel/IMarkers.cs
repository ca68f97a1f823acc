/*
 * Turns issue data sent by the CAD side as JSON into markers, and sends markers back to the CAD
 * side for viewing. OnNewIssueFromCAD parses the JSON into the shared mIssue field and calls
 * OpMarkerNew, whose marker goes to the master's CmdNewIssue together with markerConvertToWorld.
 * OpMarkerView goes the other way: it converts the marker to local positioning, serialises its
 * sections, camera, selections and sheet through MarkerS, and passes the JSON to
 * VWBridge.m_OnMarkerViewCallback. Both paths refuse work while the master's isCmdBusy flag is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LitJson;
using DorviLin;
using amazon.lib;
using vim;

namespace Evvirel
{
    /// <summary>
    /// Shape of the JSON given to the view callback; JsonMapper uses these field names as keys.
    /// </summary>
    class MarkerS
    {
        public List<vim.SMarker.Plane> sections;
        public vim.SMarker.CameraTransform camera;
        public List<vim.SMarker.Selection> selection;
        public vim.SMarker.Sheet sheet;
    }

    class IssueTracker
    {
        /// <summary>
        /// Last parsed issue, shared by all calls; OpMarkerNew reads it, so it has to be set first.
        /// </summary>
        static JsonData mIssue;

        public static void OnNewIssueFromCAD(string jstr)
        {
            try
            {   // do not process when busy flag is set
                // If the master is not an AppCadMasterClient, the cast gives null and the
                // resulting exception is caught and traced below.
                if (!(ServiceClient.Singleton.appMaster as AppCadMasterClient).isCmdBusy)
                {
                    mIssue = JsonMapper.ToObject(jstr);
                    OpMarkerNew(delegate(vim.SMarkerApi sMarkerApi)
                    {
                        (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNewIssue(sMarkerApi, markerConvertToWorld);
                    });
                }
                else
                {
                    Trace.WriteLine("OnNewIssueFromCAD: cmd is busy");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("Exception occurred OnNewIssueFromCAD: {0}", ex.ToString()));
            }
        }

        public static void OpMarkerNew(Action<vim.SMarkerApi> answer)
        {
            try
            {
                // Without a parsed issue, answer is never called.
                if (mIssue == null) return;
                // CAD lengths are in millimetres and are divided by this to get feet, so 3048
                // becomes 10.
                double MM_PER_FOOT = 304.8;

                vim.SMarker marker = new vim.SMarker();
                marker.GUID = Guid.NewGuid();
                marker.version = 1;

                // snapshot
                string filename = (string)mIssue["PREVIEW"];
                // A snapshot is attached only when the PREVIEW file exists.
                if (System.IO.File.Exists(filename))
                {
                    byte[] buff_small = Utils.ResizeImage(filename);
                    marker.snapshot = new vim.SMarker.Snapshot
                    {
                        filename = "snapshot.png",
                        buffer_original = System.IO.File.ReadAllBytes(filename),
                        buffer_small = buff_small,
                        sub_markups_type = vim.SMarker.Snapshot.SubMarkupsType.None
                            | vim.SMarker.Snapshot.SubMarkupsType.Arrow
                            | vim.SMarker.Snapshot.SubMarkupsType.Text
                    };
                }
                bool is_3d = (bool)mIssue["IS3D"];
                // Camera, clipping and selection are filled only for 3D issues. The camera maps
                // CAD (x, y, z) to (-x, z, -y), so a position of (1000, 2000, 3000) mm becomes
                // about (-3.28, 9.84, -6.56) ft; direction and up get the same axis swap without
                // scaling.
                if (is_3d)
                {
                    // camera
                    marker.camera = new vim.SMarker.CameraTransform
                    {
                        type = vim.SMarker.CameraTransform.CameraType.Perspective,
                        position_bind = new vim.Vector3d
                        {
                            x = -mIssue["POS_X"].AsDouble() / MM_PER_FOOT,
                            y = mIssue["POS_Z"].AsDouble() / MM_PER_FOOT,
                            z = -mIssue["POS_Y"].AsDouble() / MM_PER_FOOT
                        },
                        forward_bind = new vim.Vector3
                        {
                            x = -(float)mIssue["DIR_X"].AsDouble(),
                            y = (float)mIssue["DIR_Z"].AsDouble(),
                            z = -(float)mIssue["DIR_Y"].AsDouble()
                        },
                        up_bind = new vim.Vector3
                        {
                            x = -(float)mIssue["UP_X"].AsDouble(),
                            y = (float)mIssue["UP_Z"].AsDouble(),
                            z = -(float)mIssue["UP_Y"].AsDouble()
                        },
                        fov = 45,
                        viewToWorldScale = 1,
                        exist_bind = true
                    };
                    // The unbound position, forward and up start equal to the bound values, with
                    // the position narrowed to single precision.
                    marker.camera.position = marker.camera.position_bind.ToVector3();
                    marker.camera.forward = marker.camera.forward_bind;
                    marker.camera.up = marker.camera.up_bind;
                    // clipping
                    bool has_clipping = (bool)mIssue["HAS_CLIPPING"];
                    if (has_clipping)
                    {
                        marker.sectioncuts = new List<vim.SMarker.Plane>();

                        // CLIP indices 1, 3 and 2 feed x, y and z, so y and z are swapped here
                        // without any sign change; index 5 is width, 6 depth, 7 height.
                        vim.Vector3d offset = new vim.Vector3d
                        {
                            x = mIssue["CLIP"][1].AsDouble() / MM_PER_FOOT,
                            y = mIssue["CLIP"][3].AsDouble() / MM_PER_FOOT,
                            z = mIssue["CLIP"][2].AsDouble() / MM_PER_FOOT
                        };
                        double height = mIssue["CLIP"][7].AsDouble() / MM_PER_FOOT,
                            width = mIssue["CLIP"][5].AsDouble() / MM_PER_FOOT,
                            depth = mIssue["CLIP"][6].AsDouble() / MM_PER_FOOT;
                        double angle_z = mIssue["CLIP"][4].AsDouble();

                        // Bottom plane at -offset.y with an upward normal, and top at bottom plus
                        // height with a downward normal; offset.y 2 and height 3 give -2 and 1.
                        vim.SPlane plane_bot = new vim.SPlane();
                        plane_bot.distBind = -offset.y;
                        plane_bot.normalBind = new Vector3 { x = 0, y = 1, z = 0 };

                        vim.SPlane plane_top = new vim.SPlane();
                        plane_top.distBind = plane_bot.distBind + height;
                        plane_top.normalBind = new Vector3 { x = 0, y = -1, z = 0 };

                        // With offset.x 1 and width 2, right gets 3 and left gets -(1 - 2) = 1;
                        // behind and front follow the same pattern on z with depth.
                        vim.SPlane plane_right = new SPlane();
                        plane_right.distBind = offset.x + width;
                        plane_right.normalBind = new Vector3 { x = 1, y = 0, z = 0 };

                        vim.SPlane plane_left = new vim.SPlane();
                        plane_left.distBind = -(offset.x - width);
                        plane_left.normalBind = new Vector3 { x = -1, y = 0, z = 0 };

                        vim.SPlane plane_behind = new vim.SPlane();
                        plane_behind.distBind = -(offset.z - depth);
                        plane_behind.normalBind = new Vector3 { x = 0, y = 0, z = -1 };

                        vim.SPlane plane_front = new vim.SPlane();
                        plane_front.distBind = (offset.z + depth);
                        plane_front.normalBind = new Vector3 { x = 0, y = 0, z = 1 };

                        // When the height is not positive, sectioncuts stays an empty list.
                        if (height > 0)
                        {
                            marker.sectioncuts.Add(vim.SMarker.Plane.Create(plane_bot.normalBind, plane_bot.distBind));
                            marker.sectioncuts.Add(vim.SMarker.Plane.Create(plane_top.normalBind, plane_top.distBind));
                            marker.sectioncuts.Add(vim.SMarker.Plane.Create(plane_right.normalBind, plane_right.distBind));
                            marker.sectioncuts.Add(vim.SMarker.Plane.Create(plane_left.normalBind, plane_left.distBind));
                            marker.sectioncuts.Add(vim.SMarker.Plane.Create(plane_behind.normalBind, plane_behind.distBind));
                            marker.sectioncuts.Add(vim.SMarker.Plane.Create(plane_front.normalBind, plane_front.distBind));
                        }
                    }
                    // selection
                    bool has_selection = (bool)mIssue["HAS_SELECTION"];
                    if (has_selection)
                    {
                        marker.selections = new List<vim.SMarker.Selection>();
                        // Each SELECTED entry becomes one selection keyed by its authoring tool
                        // id.
                        for (int i = 0; i < mIssue["SELECTED"].Count; i++)
                        {
                            marker.selections.Add(new vim.SMarker.Selection { authoring_tool_id = (string)mIssue["SELECTED"][i] });
                        }
                    }
                }

                // Reached only if every read succeeded; any exception is traced and no answer is
                // sent.
                answer(new SMarkerApi { code = SMarkerApi.Code.MarkerNew, marker = marker, result = 0 });

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Exception occurred OpMarkerNew: {0}", e.ToString()));
            }
        }

        /// <summary>
        /// Converts only when positioning is 0, and runs on the MarkersApp dispatcher, blocking
        /// until the conversion is done.
        /// </summary>
        public static void markerConvertToWorld(vim.SMarker marker, int iProjectPositioning)
        {
            if (iProjectPositioning == 0 /*isLocal*/)
            {
                MarkersApp.Instance.dispatcher.InvokeAndWait(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    marker.ConvertPositioning(new ProjectLocation(Utils.GetProjectLocation(null)), false /*to world*/);
                }));
            }
        }
        
        /// <summary>
        /// Same test as markerConvertToWorld, but it converts toward local on the calling thread.
        /// </summary>
        static void markerConvertToLocal(vim.SMarker marker, int iProjectPositioning)
        {
            if (iProjectPositioning == 0 /*isLocal*/)
            {
                marker.ConvertPositioning(new ProjectLocation(Utils.GetProjectLocation(null)), true /*to local*/);
            }
        }

        public static void OpMarkerView(vim.SMarker marker, vim.SMarkerViewFlags viewflags, Action<vim.SMarkerApi> answer)
        {
            // With no callback registered, it returns without calling answer.
            if (VWBridge.m_OnMarkerViewCallback == null)
            {
                Trace.WriteLine("OnMarkerViewCallback was not initialize");
                return;
            }

            // do not process when busy flag is set
            if ((ServiceClient.Singleton.appMaster as AppCadMasterClient).isCmdBusy)
            {   // answer with custom error code
                // While busy, it answers with result -1 and leaves the marker unconverted.
                answer.Invoke(new vim.SMarkerApi() { code = vim.SMarkerApi.Code.MarkerView, marker = marker, result = -1 });
                return;
            }

            // Converts the marker in place, so the answer below returns the local-positioned
            // marker.
            markerConvertToLocal(marker, (ServiceClient.Singleton.appMaster as AppCadMasterClient).ProjectPositioning);
            

            string issue_data = JsonMapper.ToJson(new MarkerS
            {
                sections = marker.sectioncuts,
                camera = marker.camera,
                selection = marker.selections,
                sheet = marker.sheet
            });

            // Tests the ShowGhosts bit of the view flags.
            bool showGhosts = ((int)viewflags & (int)vim.SMarkerViewFlags.SMarkerViewFlags_ShowGhosts) != 0;
            VWBridge.m_OnMarkerViewCallback(issue_data, showGhosts);
            answer(new vim.SMarkerApi() { code = vim.SMarkerApi.Code.MarkerView, marker = marker, result = 0 });
        }
    }
}
