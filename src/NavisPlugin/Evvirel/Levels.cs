using Autodesk.Navisworks.Api;

namespace Evvirel
{
    /// <summary>
    /// The model's levels from its grid systems (vimexpProject.StartExport, when levels are asked
    /// for): one scene level per grid level, in the scene's units, named and numbered as Navisworks
    /// lists them. Levels found later in the items' properties (PropComponent) join the same list.
    /// </summary>
    static class Levels
    {
        public static void ExportLevels(Scene scene, vim.Vimexp2.vLevels levels)
        {
            if (Application.ActiveDocument == null)
                return;
            double scale = Utils.GetScale();
            ulong n = 0;
            foreach (GridSystem gs in Application.ActiveDocument.Grids.Systems)
                foreach (GridLevel gl in gs.Levels)
                {
                    ++n;
                    if (levels.FindByName(gl.DisplayName) != null)
                        continue;
                    levels.Add(new vimexp.Level
                    {
                        name = gl.DisplayName,
                        Id = new vimexp.Guid(n, 0UL),
                        elevation = gl.Elevation / scale,
                        project_elevation = gl.Elevation / scale,
                    });
                }
        }
    }
}
