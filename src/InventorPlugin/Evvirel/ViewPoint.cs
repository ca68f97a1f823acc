/*
 * Builds the export's home viewpoint from Inventor's active view camera, and the project's preview
 * from that view's picture. CreateViewPoint maps the eye, view direction and up vector into scene
 * axes, dividing only the eye by SceneDesc.m_scale. It adds the viewpoint to the sheets and marks
 * it as home. CreatePreviewPicture saves the view to a temporary JPEG and passes its bytes to the
 * open project.
 */
using System.Collections.Generic;
using System.IO;
using Inventor;
using vim;

namespace Evvirel
{
    /// <summary>
    /// The active view as the scene's home viewpoint, and its picture as the project's preview
    /// (028's callers: InventorPlugin.OnExport before the 3D export).
    /// </summary>
    static class ViewPoint
    {
        /// <summary>Inventor's Z-up centimetres to the scene's axes (x, z, -y), as Mesh maps its points.</summary>
        static Vector3 ToScene(double x, double y, double z, double scale)
        {
            // Example with scale 1: Inventor (1, 2, 3) becomes scene (1, 3, -2).
            return new Vector3 { x = (float)(x / scale), y = (float)(z / scale), z = (float)(-y / scale) };
        }

        public static void CreateViewPoint(VSHEETS ss, ApplicationAddInSite appSite)
        {
            View view = appSite.Application.ActiveView;
            if (view == null || view.Camera == null)
                return;
            Camera cam = view.Camera;
            double scale = SceneDesc.m_scale;
            Vector3 pos = ToScene(cam.Eye.X, cam.Eye.Y, cam.Eye.Z, scale);
            // The direction is passed with scale 1 because it is normalised on the next lines, so
            // units don't matter.
            Vector3 forward = ToScene(cam.Target.X - cam.Eye.X, cam.Target.Y - cam.Eye.Y, cam.Target.Z - cam.Eye.Z, 1);
            double len = System.Math.Sqrt(forward.x * forward.x + forward.y * forward.y + forward.z * forward.z);
            forward = new Vector3 { x = (float)(forward.x / len), y = (float)(forward.y / len), z = (float)(forward.z / len) };
            // The up vector is only remapped to scene axes, not normalised.
            Vector3 up = ToScene(cam.UpVector.X, cam.UpVector.Y, cam.UpVector.Z, 1);

            // The fixed guid "home" is what homeGuid points to below.
            SViewPoint vp = new SViewPoint
            {
                guid = "home",
                name = appSite.Application.ActiveDocument.DisplayName,
                viewType = SViewPoint.ViewType.CAD,
                sections = new SSections { planes = new List<SPlane>() },
                camera = new CameraTransform
                {
                    type = cam.Perspective ? CameraTransform.CameraType.Perspective : CameraTransform.CameraType.Orthogonal,
                    position = pos,
                    positionBind = new vim.Vector3d(pos.x, pos.y, pos.z),
                    forward = forward,
                    forwardBind = forward,
                    up = up,
                    upBind = up,
                    fov = (float)(cam.PerspectiveAngle * 180 / System.Math.PI),
                    viewToWorldScale = 1.0f
                }
            };
            // Added first, then named as home, so homeGuid refers to a viewpoint in the list.
            ss.Add(vp);
            ss.Viewpoints.homeGuid = vp.guid;
        }

        /// <summary>The active view saved as a picture, written as the project's preview.</summary>
        public static void CreatePreviewPicture(ApplicationAddInSite appSite)
        {
            View view = appSite.Application.ActiveView;
            if (view == null)
                return;
            string path = Path.Combine(Path.GetTempPath(), "evvirel_inventor_preview.jpg");
            // The bytes are read fully into memory before the file is deleted, so the preview does
            // not depend on the temporary file.
            view.SaveAsBitmap(path, 694, 461);
            using (var ms = new MemoryStream(System.IO.File.ReadAllBytes(path)))
                vim.Vimexp2.InitialProject.WritePreview(ms);
            System.IO.File.Delete(path);
        }
    }
}
