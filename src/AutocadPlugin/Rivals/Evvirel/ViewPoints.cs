/*
 * Builds the "Home view" viewpoint for the sheets exporter from the current AutoCAD view, or from
 * the drawing extents when no current view is returned. Position, forward and up vectors are found
 * in AutoCAD's Z-up frame, then mapped to the export frame, with the position divided by
 * Utils.GetScale. The viewpoint id is a hash of the position and direction text; it becomes the
 * home guid before the viewpoint is added to the sheets. Any exception is logged and no viewpoint
 * is added.
 */
using System;
using vim;
using amazon.lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Publishing;
using Autodesk.AutoCAD.Runtime;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using System.Text;

namespace Evvirel
{
    class ViewPoints
    {
        public static void CreateViewPoint(VSHEETS sheets)
        {
            try
            {
                // create new view point
                Document acadDoc = AcAp.DocumentManager.MdiActiveDocument;
                ViewTableRecord viewCurr = acadDoc.Editor.GetCurrentView();

                double scale = Utils.GetScale();
                Database db = acadDoc.Database;
                // Refreshes Extmin and Extmax, which the fallback branch reads.
                db.UpdateExt(false);
                            
                Vector3d viewPoint = new Vector3d();
                Vector3d viewDir = new Vector3d();
                Vector3d viewUp = new Vector3d();

                
                // https://adndevblog.typepad.com/autocad/2013/01/controlling-the-current-view-for-a-documentviewmanager-and-showing-changes-without-needing-to-refresh.html
                if (viewCurr != null)
                {
                    Point3d pt1 = viewCurr.Target;
                    // ViewDirection points from the target toward the eye, so the eye is target
                    // plus direction and the forward vector is its normalized negation, e.g.
                    // target (0, 0, 0) and direction (0, 0, 10) give eye (0, 0, 10) and forward
                    // (0, 0, -1).
                    Point3d pt2 = pt1.Add(viewCurr.ViewDirection);
                    viewPoint = new Vector3d(pt2.X, pt2.Y, pt2.Z);
                    viewDir = viewCurr.ViewDirection.Negate();
                    viewDir = viewDir.DivideBy(viewDir.Length);
                    // A forward vector with no XY part (looking straight down or up) gets +Y as
                    // its up vector.
                    viewUp = new Vector3d(viewDir.X, viewDir.Y, 0);
                    if (viewUp.IsZeroLength())
                    {
                        viewUp = new Vector3d(0, 1, 0);
                    }
                    else
                    {
                        viewUp = viewUp.DivideBy(viewUp.Length);
                        // Turns the horizontal direction (x, y) into (y, -x), then crosses it with
                        // forward. For forward (0.6, 0, -0.8) this gives (0, -1, 0) crossed with
                        // forward, which is (0.8, 0, 0.6), an up vector with positive Z.
                        viewUp = new Vector3d(viewUp.Y, -viewUp.X, 0);
                        viewUp = viewUp.CrossProduct(viewDir);
                    }
                }
                else
                {
                    Point3d ext1 = db.Extmax;
                    Vector3d ext1Vector = ext1.GetAsVector();

                    Point3d ext2 = db.Extmin;
                    Vector3d ext2Vector = ext2.GetAsVector();

                    Vector3d extCenter = (ext1Vector + ext2Vector) / 2.0;
                    // Uses the corner (max X, min Y, max Z) and places the eye at the center plus
                    // the unit direction times the distance, which is that corner. Extents (0,0,0)
                    // to (10,10,10) give eye (10, 0, 10) looking back toward (5, 5, 5).
                    var extentsSlope = new Vector3d(ext1Vector.X, ext2Vector.Y, ext1Vector.Z);

                    Vector3d cameraDir = extentsSlope - extCenter;
                    viewDir = cameraDir.GetNormal();

                    cameraDir = extentsSlope - extCenter;
                    var cameraDistance = cameraDir.Length;
                    viewPoint = extCenter + viewDir * cameraDistance;
                    viewDir = viewDir * -1.0;
                    viewUp = new Vector3d(0.0, 1.0, 0.0);
                }

                // NOTE: there is some bug in this shit code, without it doesn't update the hash
                // if camera view was not changed
                var strb = new StringBuilder();
                // Only position and direction enter the id text, so two cameras with the same
                // position and direction but different up vectors produce the same text.
                strb.Append(viewPoint.X);
                strb.Append(viewPoint.Y);
                strb.Append(viewPoint.Z);
                strb.Append(viewDir.X);
                strb.Append(viewDir.Y);
                strb.Append(viewDir.Z);
                
                CameraTransform cam_transform = new CameraTransform();
                // Maps (x, y, z) to (-x, z, -y); only the position is divided by the scale, while
                // the direction vectors are cast to float.
                cam_transform.positionBind = new vim.Vector3d { x = -viewPoint.X / scale, y = viewPoint.Z / scale, z = -viewPoint.Y / scale };
                cam_transform.forwardBind = new vim.Vector3 { x = (float)-viewDir.X, y = (float)viewDir.Z, z = (float)-viewDir.Y };
                cam_transform.upBind = new vim.Vector3 { x = (float)-viewUp.X, y = (float)viewUp.Z, z = (float)-viewUp.Y };
                cam_transform.fov = 45;

                // This runs after the current view was read, so the camera reflects the view that
                // was active before the switch.
                acadDoc.Editor.SwitchToModelSpace();
                
                SViewPoint vp = new SViewPoint 
                {
                    guid = strb.ToString().GetHashCode().ToString(),
                    name = "Home view",
                    camera = cam_transform,
                    viewType = SViewPoint.ViewType.PERSPECTIVE,
                    existBind = true 
                };
                
                // The home view has no section planes, only an empty list.
                vp.sections = new SSections { planes = new System.Collections.Generic.List<SPlane> { }};
                sheets.Viewpoints.homeGuid = vp.guid;
                sheets.Add(vp);
            }
            catch (System.Exception ex)
            {
                Log.WriteError("CreateViewPoint", ex);
            }
        }
    }
}
