using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;

namespace Evvirel
{
    class ViewPoints
    {
        /// <summary>
        /// Adds a "Home view" from the current view, or from the drawing extents when there is
        /// none. On failure the error is logged and no view is added.
        /// </summary>
        public static void CreateViewPoint( VSHEETS sheets )
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                ViewTableRecord vr = doc.Editor.GetCurrentView();
                double scale = Evvirel.Utils.GetScale();

                Database acCurDb = doc.Database;
                // Refreshes Extmin and Extmax so the fallback uses current extents.
                acCurDb.UpdateExt( false );
                Vector3d pos = new Vector3d();
                Vector3d dir = new Vector3d();
                Vector3d up = new Vector3d();
                if ( vr != null )
                {
                    // The camera sits one view-direction length from the target, on the viewer's
                    // side.
                    Point3d Look = vr.Target.Add( vr.ViewDirection );
                    pos = new Vector3d( Look.X, Look.Y, Look.Z );
                    dir = vr.ViewDirection.Negate();
                    dir = dir.DivideBy( dir.Length );
                    // Up comes from the horizontal part of dir turned 90 degrees and crossed with
                    // dir. Looking straight down leaves no horizontal part, so +Y is used.
                    up = new Vector3d( dir.X, dir.Y, 0 );
                    if ( up.IsZeroLength() )
                    {
                        up = new Vector3d( 0, 1, 0 );
                    }
                    else
                    {
                        up = up.DivideBy( up.Length );
                        up = new Vector3d( up.Y, -up.X, 0 );
                        up = up.CrossProduct( dir );
                    }
                }
                else
                {
                    Vector3d FullBoundsMax = ( acCurDb.Extmax.GetAsVector() );
                    Vector3d FullBoundsMin = ( acCurDb.Extmin.GetAsVector() );
                    Vector3d FullBoundsItems = ( FullBoundsMax + FullBoundsMin ) / 2;
                    Vector3d virtualCamPos = new Vector3d( FullBoundsMax.X, FullBoundsMin.Y, FullBoundsMax.Z );
                    dir = ( virtualCamPos - FullBoundsItems ).GetNormal();
                    // diag is the corner-to-centre distance, so pos lands on the corner (max X,
                    // min Y, max Z).
                    double diag = ( virtualCamPos - FullBoundsItems ).Length;
                    pos = FullBoundsItems + dir * diag;
                    dir = dir * ( -1 );
                    up = new Vector3d( 0, 1, 0 );
                }

                // Only the position and dir.X feed the guid, so views differing only in dir.Y or
                // dir.Z collide.
                StringBuilder hash = new StringBuilder();
                hash.Append( pos.X );
                hash.Append( pos.Y );
                hash.Append( pos.Z );
                hash.Append( dir.X );

                vim.CameraTransform camera = new vim.CameraTransform();
                // Maps (x, y, z) to (-x, z, -y). Only the position is divided by the drawing
                // scale.
                camera.positionBind = new vim.Vector3d() { x = -( pos.X / scale ), y = ( pos.Z / scale ), z = -( pos.Y / scale ) };
                camera.forwardBind = new vim.Vector3() { x = -(float)dir.X, y = (float)dir.Z, z = -(float)dir.Y };
                camera.upBind = new vim.Vector3() { x = -(float)up.X, y = (float)up.Z, z = -(float)up.Y };
                camera.fov = 45;

                vim.SViewPoint viewPoint = new vim.SViewPoint() { guid = hash.ToString().GetHashCode().ToString(), name = "Home view", camera = camera, viewType = vim.SViewPoint.ViewType.DEFAULT, existBind = true };
                viewPoint.sections = new vim.SSections()
                {
                    planes = new List<vim.SPlane>()
                };
                sheets.Viewpoints.homeGuid = viewPoint.guid;
                sheets.Add( viewPoint );
            }
            catch(System.Exception ex)
            {
                amazon.lib.Log.WriteError( "CreateViewPoint", ex );
            }
        }
    }
}
