/*
 * Collects camera viewpoints from the active Rhino document's views into a VSHEETS container, an
 * IPlansExporter whose sheet list starts empty. ViewPoints.Export walks every view and hands each
 * active viewport to ExportViewPort. That method builds the camera with toCamera and attaches an
 * empty section set. The viewport whose name matches the requested view becomes the home
 * viewpoint, and its display mode is kept in the shared static m_display_mode. toCamera divides
 * positions by vimexpProject.m_SceneDesc.m_scale, so vimexpProject.InitProject must have created
 * that scene description before Export runs.
 */
using amazon;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.UI;
using Rhino.Display;

using ralveto;
using vim;

namespace Evvirel
{
    public class VSHEETS : IPlansExporter
    { 
      
        public SViewPoints viewpoints;
        public SSheets sheets;
        public string m_tempPath;
        public string thumbDir;

        /// <summary>
        /// Creates both lists up front so ExportViewPort can Add without null checks; images go
        /// under an EvvirelPlans folder in the system temp directory, with thumbnails in its
        /// .thumbnails subfolder.
        /// </summary>
        public VSHEETS()
        {
            viewpoints = new SViewPoints();
            viewpoints.viewpoints = new List<SViewPoint>();
            sheets = new SSheets();
            sheets.sheets = new List<SSheet>();
            // Plain concatenation works because GetTempPath returns a path ending in a separator;
            // the trailing backslash keeps later appends inside the folder.
            m_tempPath = Path.GetTempPath() + "EvvirelPlans\\";
            thumbDir = Path.Combine(m_tempPath, ".thumbnails");
        }

         public SViewPoints Viewpoints { get { return viewpoints; } }
         public SSheets Sheets { get { return sheets; } }
         public string SheetCategoryName { get { return "Sheet"; } }
         public string ImageOptionsFilePath { get { return m_tempPath; } }
         public string SheetExt {  get { return ".png"; } }
         public bool IsSheetBindingOnly { get { return false; } }
    }

    public class ViewPoints
    {

        public static DisplayModeDescription m_display_mode;

        /// <summary>
        /// Appends one viewpoint per view and returns the same container; the list is never
        /// cleared, so calling twice duplicates every viewpoint.
        /// </summary>
        public static VSHEETS Export(VSHEETS vsheets, ProgressBar pb, string viewName)
        {

            foreach (RhinoView view in RhinoDoc.ActiveDoc.Views)
            {
                vsheets = ExportViewPort(vsheets, view.ActiveViewport, viewName);
            }

            return vsheets;
        }


        /// <summary>
        /// Returns active viewport names in view order; these are the names that Export's viewName
        /// is compared against.
        /// </summary>
        public static List<string> GetViewListOfPoints()
        {

            List<string> views = new List<string>();

            foreach (RhinoView view in RhinoDoc.ActiveDoc.Views)
            {
                views.Add(view.ActiveViewport.Name);
            }

            return views;
        }

        static VSHEETS ExportViewPort(VSHEETS vsheets, RhinoViewport vport, string viewName)
        {

            SViewPoint vp = new SViewPoint
            {
                guid = vport.Id.ToString(),
                name = vport.Name,
                camera = toCamera(vport),
                viewType = SViewPoint.ViewType.CAD
            };

            SSections sections = new SSections();
            sections.planes = new List<SPlane>();

            vp.sections = sections;

            // If several viewports share the name, the last one wins both homeGuid and
            // m_display_mode; if none matches, both keep their earlier values.
            if (vport.Name == viewName)
            {
                m_display_mode = vport.DisplayMode; // store off display mode from the requested viewport

                Log.Write("View mode is : {0}", m_display_mode.EnglishName);
                vsheets.viewpoints.homeGuid = vp.guid;
            }

            vsheets.viewpoints.viewpoints.Add(vp);

            return vsheets;
        }

        static CameraTransform toCamera(Rhino.Display.RhinoViewport vport)
        {

            // Converts Rhino's Z-up coordinates into the target frame as (-X, Z, -Y), scaled down:
            // a camera at (10, 20, 30) with scale 10 becomes (-1, 3, -2).
            Vector3 pos = new Vector3
            {
                x = -(float)(vport.CameraLocation.X / vimexpProject.m_SceneDesc.m_scale),
                y = (float)(vport.CameraLocation.Z / vimexpProject.m_SceneDesc.m_scale),
                z = -(float)(vport.CameraLocation.Y / vimexpProject.m_SceneDesc.m_scale)
            };
            // Direction vectors are not scaled; forward uses (X, -Z, Y), the exact negation of the
            // mapping applied to position and up, so it points opposite to the mapped CameraZ.
            Vector3 forward = new Vector3
            {
                x = (float)vport.CameraZ.X,
                y = -(float)vport.CameraZ.Z,
                z = (float)vport.CameraZ.Y
            };
            Vector3 up = new Vector3
            {
                x = -(float)vport.CameraY.X,
                y = (float)vport.CameraY.Z,
                z = -(float)vport.CameraY.Y
            };

            // Field of view is fixed at 45 whatever the viewport lens, and each Bind field repeats
            // the matching value, with positionBind widened to double.
            CameraTransform ct = new CameraTransform
            {
                type = vport.IsPerspectiveProjection ? CameraTransform.CameraType.Perspective : CameraTransform.CameraType.Orthogonal,
                position = pos,
                positionBind = new vim.Vector3d(pos.x, pos.y, pos.z),
                forward = forward,
                forwardBind = forward,
                up = up,
                upBind = up,
                fov = 45f,
                viewToWorldScale = 1.0f
            };

            return ct;
        }
    }

    /// <summary>
    /// Bit flags meant to be combined with OR; Ok is zero, meaning no flag is set.
    /// </summary>
    [Flags]
    public enum RetFlags
    {

        Ok = 0,
        Cancelled = 1 << 0,
        Hidden = 1 << 1,
        Clipped = 1 << 2,
        NoMesh = 1 << 3
    }
}
