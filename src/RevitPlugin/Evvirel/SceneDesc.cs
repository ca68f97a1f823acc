/*
 * Builds the scene descriptor: camera pose and sun date from a 3D view, then units, latitude and
 * project location from a document. NewSceneDesc passes nulls, which yields a descriptor with only
 * the units set; NewProjectDesc fills in whatever the view and document supply.
 */
using System;
using Autodesk.Revit.DB;
using vim.Vimexp2;

namespace Evvirel
{
    public class SceneDesc : SceneDescriptor
    {
        public static SceneDesc NewSceneDesc()
        {
            return new SceneDesc(null, null);
        }

        public static SceneDesc NewProjectDesc(View3D m_camera, Document doc)
        {
            return new SceneDesc(m_camera, doc);
        }

        private SceneDesc(View3D m_camera, Document doc)
        {
            if (m_camera != null)
            {
                ViewOrientation3D orientation = m_camera.GetOrientation();
                XYZ forward = orientation.ForwardDirection.Normalize();
                // Revit is Z-up, so each vector is stored as (X, Z, -Y); for example, an eye at
                // (1, 2, 3) becomes (1, 3, -2). Forward is normalized first, while up is used as
                // given.
                data.cam_pos = new vimexp.Vector3 { x = (float)orientation.EyePosition.X, y = (float)orientation.EyePosition.Z, z = -(float)orientation.EyePosition.Y };
                data.cam_dir = new vimexp.Vector3 { x = (float)forward.X, y = (float)forward.Z, z = -(float)forward.Y };
                data.cam_up = new vimexp.Vector3 { x = (float)orientation.UpDirection.X, y = (float)orientation.UpDirection.Z, z = -(float)orientation.UpDirection.Y };

                SunAndShadowSettings sun = m_camera.SunAndShadowSettings;
                if (sun != null)
                {
                    // With the Lighting sun type, the frame time is replaced by noon today in
                    // local time.
                    DateTime time = sun.ActiveFrameTime.ToLocalTime();
                    if (sun.SunAndShadowType == SunAndShadowType.Lighting)
                    {
                        time = DateTime.Now;
                        time = new DateTime(time.Year, time.Month, time.Day, 12, 0, 0);
                    }
                    data.year = time.Year;
                    data.month = time.Month;
                    data.day = time.Day;
                    data.hour = time.Hour;
                    data.minutes = time.Minute;
                }
            }

            // Units are always set to feet, whichever factory was used.
            data.units = vimexp.Units.FEET;

            if (doc != null)
            {
                SiteLocation site = doc.SiteLocation;
                // Rotation stays 0 unless an active project location sets it below.
                data.obsolete_rotation = 0;
                // 57.29577 is 180/π, so the latitude is converted from radians and floored to
                // whole degrees. Without a site location, 50 is stored.
                if (site != null)
                    data.obsolete_latitude = (int)Math.Floor(site.Latitude * 57.29577);
                else
                    data.obsolete_latitude = 50;

                // Linked documents, and documents without an active project location, get no
                // location. The position is sampled at the origin, and its angle is also stored as
                // whole degrees; for example, π/2 gives 90.
                if (doc.ActiveProjectLocation != null && !doc.IsLinked)
                {
                    ProjectPosition position = doc.ActiveProjectLocation.GetProjectPosition(new XYZ(0, 0, 0));
                    data.location = new vimexp.ProjectLocation();
                    data.location.EastWest = position.EastWest;
                    data.location.NorthSouth = position.NorthSouth;
                    data.location.Angle = position.Angle;
                    data.location.Elevation = position.Elevation;
                    data.obsolete_rotation = (int)(180.0 * position.Angle / Math.PI);
                }
            }
        }
    }
}
