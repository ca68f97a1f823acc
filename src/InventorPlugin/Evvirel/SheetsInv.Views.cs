using System;
using System.Globalization;
using System.Text;
using Inventor;
using vim;

namespace Evvirel
{
    /// <summary>The other half of 028's SheetsInv: a drawing view's camera as a sheet viewport's transform.</summary>
    partial class SheetsInv
    {
        /// <summary>A view looking along none of the model's axes (isometric) has no plan transform.</summary>
        bool isViewIsometric(DrawingView dview)
        {
            Camera cam = dview.Camera;
            double x = Math.Abs(cam.Eye.X - cam.Target.X), y = Math.Abs(cam.Eye.Y - cam.Target.Y), z = Math.Abs(cam.Eye.Z - cam.Target.Z);
            int zeros = (x < 1e-9 ? 1 : 0) + (y < 1e-9 ? 1 : 0) + (z < 1e-9 ? 1 : 0);
            return zeros < 2;
        }

        /// <summary>The view's camera axes and eye in scene axes (x, z, -y) and scene units.</summary>
        Transform_d CalculateTransformForViewport(DrawingView dview)
        {
            Matrix m = dview.Camera.ViewToWorld;
            Func<int, vim.Vector3d> col = c => new vim.Vector3d(m.get_Cell(1, c), m.get_Cell(3, c), -m.get_Cell(2, c));
            vim.Vector3d eye = col(4);
            return new Transform_d
            {
                BasisX = col(1),
                BasisY = col(2),
                BasisZ = col(3),
                Orig = new vim.Vector3d(eye.x / SceneDesc.m_scale, eye.y / SceneDesc.m_scale, eye.z / SceneDesc.m_scale),
            };
        }

        /// <summary>A matrix's rows as text, for the log.</summary>
        public static string MartixToString(Matrix matrix)
        {
            var sb = new StringBuilder();
            for (int r = 1; r <= 4; r++)
            {
                for (int c = 1; c <= 4; c++)
                    sb.Append(matrix.get_Cell(r, c).ToString("0.###", CultureInfo.InvariantCulture)).Append(c < 4 ? " " : "");
                sb.Append(r < 4 ? "; " : "");
            }
            return sb.ToString();
        }

        /// <summary>SheetsInv's Utils: the exported model's file.</summary>
        static class Utils
        {
            public static string GetModelPath() => VimexpProject.m_model_path;
        }
    }
}
