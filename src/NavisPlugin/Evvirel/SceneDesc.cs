/*
 * Captures the active Navisworks viewpoint into the scene descriptor. Camera position, up vector
 * and direction map axes (x, y, z) to (x, z, -y), and the current units are recorded.
 */
using Autodesk.Navisworks.Api;
using vim.Vimexp2;
using vimexp;
using static vimexp.Utils;

namespace Evvirel
{
    internal class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public static SceneDesc NewSceneDesc()
        {
            return new SceneDesc();
        }

        public double m_scale = 1.0;

        public SceneDesc()
        {
            Viewpoint vp = (Viewpoint)Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentViewpoint;      

            // For example, position (10, 20, 5) becomes (10, 5, -20); m_scale is still 1.0 here,
            // so the division leaves the values unchanged.
            data.cam_pos = new vimexp.Vector3{ x = (float)(vp.Position.X / m_scale), y = (float)(vp.Position.Z / m_scale), z =-(float)(vp.Position.Y / m_scale) };
            data.location = new ProjectLocation();
            data.location.Angle = 0;

            if (vp.HasWorldUpVector)
                data.cam_up = new vimexp.Vector3 { x = (float)vp.WorldUpVector.X, y = (float)vp.WorldUpVector.Z, z = -(float)vp.WorldUpVector.Y };
            else
                data.cam_up = new vimexp.Vector3 { x = 0f, y = 1.0f, z = 0f };

            Rotation3D rotVP = vp.Rotation;
            Rotation3D rotDefCam = new Rotation3D(0, 0, -1, 0);
            // The viewpoint rotation is combined with a fixed default camera rotation, and its A,
            // C, -B components give the direction using the same axis swap.
            Rotation3D localRotVP = Utils.MultiplyRotation3D(rotDefCam, rotVP.Invert()); 
            Rotation3D RotVP = Utils.MultiplyRotation3D(rotVP, localRotVP);

            data.cam_dir = new vimexp.Vector3 { x = (float)RotVP.A, y = (float)RotVP.C, z = -(float)RotVP.B };

            data.units = vimexp.Utils.UnitInfo.Get().units;
        }
    }
}
