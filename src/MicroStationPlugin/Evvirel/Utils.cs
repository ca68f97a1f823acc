using System;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using vim;

namespace Evvirel
{
    /// <summary>The MicroStation plug-in's helpers (written from their callers in Main, ViewPoints, BenlteySheets, vimexpProject).</summary>
    static class Utils
    {
        /// <summary>Storage units per metre of a unit given as a fraction of a metre (millimetre, 1/1000: 1000).</summary>
        public static double UnitsToScale(UnitDefinition unit)
        {
            return unit.Denominator / unit.Numerator;
        }

        /// <summary>The file name without the characters a file name cannot hold (the scene's id is made of it).</summary>
        public static string RemoveIllegalCharters(string name)
        {
            var illegal = Path.GetInvalidFileNameChars().Concat(new[] { ':', '\\', '/' }).ToArray();
            return new string(name.Where(c => !illegal.Contains(c)).ToArray());
        }

        /// <summary>
        /// A view's (or attachment's) rotation as a transform in scene axes (x, z, -y): its rows are the view's
        /// right, up and out directions; the origin in scene units (scale: units of resolution per scene unit).
        /// </summary>
        public static Transform_d BentleyTansformToVIM_Transform2(DMatrix3d rotation, DgnModel model, double scale, DPoint3d origin)
        {
            Func<double, double, double, vim.Vector3d> axes = (x, y, z) => new vim.Vector3d(x, z, -y);
            return new Transform_d
            {
                BasisX = axes(rotation.XX, rotation.XY, rotation.XZ),
                BasisY = axes(rotation.YX, rotation.YY, rotation.YZ),
                BasisZ = axes(rotation.ZX, rotation.ZY, rotation.ZZ),
                Orig = axes(origin.X / scale, origin.Y / scale, origin.Z / scale),
            };
        }

        /// <summary>The first open view of the active view group saved as a picture, written as the project's preview.</summary>
        public static void CreateThumbnail()
        {
            DgnFile file = Session.Instance.GetActiveDgnFile();
            ViewGroup group = file == null ? null : file.GetViewGroups().GetActive();
            if (group == null)
                return;
            int view_num;
            group.FindFirstOpenView(out view_num);
            string path = Path.Combine(Path.GetTempPath(), "evvirel_microstation_preview.png");
            if (!Session.Instance.SaveViewImage(view_num, path, 694, 461))
                return;
            using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                vim.Vimexp2.InitialProject.WritePreview(ms);
            File.Delete(path);
        }

        /// <summary>vimexp's, for MeshObjectDesc (this class shadows vimexp.Utils in the namespace).</summary>
        public static vimexp.Guid LongToGUID(ulong lo, ulong hi = 0ul) => vimexp.Utils.LongToGUID(lo, hi);
    }
}
