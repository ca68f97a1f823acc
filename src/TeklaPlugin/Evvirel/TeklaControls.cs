/*
 * Converts Tekla model data into scene export objects: grid lines from a grid plane, materials
 * from an object's display color and part material, and mesh descriptors that link a mesh to its
 * components. GridsExport parses the grid's coordinate strings and labels into one line per label
 * and appends them to a shared list, converting Tekla coordinates into the scene's axes and scale.
 * MaterialDesc derives its Id from a hash of its fields, so materials with equal fields get equal
 * Ids.
 */
namespace Evvirel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Tekla.Structures.Datatype;
    using Tekla.Structures.Geometry3d;
    using Tekla.Structures.Model;
    using Tekla.Structures.Model.UI;

    using vim;
    using vimexp;
    using amazon.lib;
    using DorviLin;

    using Color = Tekla.Structures.Model.UI.Color;
    using Font = System.Drawing.Font;
    using System.Text;
    using System.Globalization;

    /// <summary>
    /// A grid line definition that also keeps the origin of its plane, so planes already exported
    /// can be skipped.
    /// </summary>
    class vimGrid : vimexp.GridDef
    {
        public Vector origin { get; set; }
        public vimGrid(String _name, Vector _origin) { name = _name; origin = _origin; }
    }

    class Grids
    {
        public static List<vimGrid> GridsExport(GridPlane grid_plane, List<vimGrid> vim_grids)
        {
            var scene = vimexpProject.m_scene;
            // Only planes whose normal is close to vertical are exported: |Z| must exceed 0.9, so
            // a plane tilted by more than about 25 degrees leaves the list unchanged.
            var gridPlaneAxisNormal = grid_plane.Plane.AxisX.Cross(grid_plane.Plane.AxisY).GetNormal();

            if ((1 - Math.Abs(gridPlaneAxisNormal.Z)) > 0.1)
            {
                return vim_grids;
            }

            double scale = SceneDesc.GetScale();
            var labelOffset = 0.0;

            var grid = grid_plane.Father;

            var origin = new Vector(grid_plane.Plane.Origin);

            // A plane whose origin matches an earlier one in X and Y is skipped, so the same grid
            // is not added twice.
            if (isGridExist(vim_grids, origin))
            {
                return vim_grids;
            }

            var offsetX = ParseGridOffsets(grid.CoordinateX);
            var offsetY = ParseGridOffsets(grid.CoordinateY);
            var offsetZ = ParseGridOffsets(grid.CoordinateZ);
            var nameX = grid.LabelX.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            var nameY = grid.LabelY.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            var nameZ = grid.LabelZ.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();

            // Lines are built only when the offset count matches the label count; on a mismatch
            // that direction is skipped without error.
            if (offsetX.Count == nameX.Count)
            {
                for (int n = 0; n < offsetX.Count; n++)
                {
                    // Each line sits at the running sum of offsets: offsets 0, 6000 and 6000 place
                    // lines at 0, 6000 and 12000 along AxisX.
                    var summ = CalculateSummOffsets(offsetX, n);
                    vimGrid vimgrid = new vimGrid(nameX.ElementAt<string>(n), origin);
                    var _orig = new Vector(origin + (grid_plane.Plane.AxisX.GetNormal() * summ));
                    _orig = new Vector(_orig - (grid_plane.Plane.AxisY.GetNormal() * labelOffset));
                    // Tekla (X, Y, Z) becomes scene (X, Z, -Y) divided by the scene scale, so
                    // Tekla's Z axis becomes the scene's y axis.
                    vimgrid.start = new vimexp.Vector3 { x = (float)(_orig.X / scale), y = (float)(_orig.Z / scale), z = -(float)(_orig.Y / scale) };
                    // Lines from the X offsets run along AxisY for its full length; the Y loop
                    // mirrors this with the axes swapped.
                    vimgrid.dir = new vimexp.Vector3 { x = (float)grid_plane.Plane.AxisY.GetNormal().X, y = (float)grid_plane.Plane.AxisY.GetNormal().Z, z = -(float)grid_plane.Plane.AxisY.GetNormal().Y };
                    vimgrid.length = (float)(Math.Abs(grid_plane.Plane.AxisY.GetLength() + 2 * labelOffset) / scale);
                    vim_grids.Add(vimgrid);
                }
            }

            if (offsetY.Count == nameY.Count)
            {
                for (int n = 0; n < offsetY.Count; n++)
                {
                    var summ = CalculateSummOffsets(offsetY, n);
                    vimGrid vimgrid = new vimGrid(nameY.ElementAt<string>(n), origin);
                    var _orig = new Vector(origin + (grid_plane.Plane.AxisY.GetNormal() * summ));
                    _orig = new Vector(_orig - (grid_plane.Plane.AxisX.GetNormal() * labelOffset));
                    vimgrid.start = new vimexp.Vector3 { x = (float)(_orig.X / scale), y = (float)(_orig.Z / scale), z = -(float)(_orig.Y / scale) };
                    vimgrid.dir = new vimexp.Vector3 { x = (float)grid_plane.Plane.AxisX.GetNormal().X, y = (float)grid_plane.Plane.AxisX.GetNormal().Z, z = -(float)grid_plane.Plane.AxisX.GetNormal().Y };
                    vimgrid.length = (float)(Math.Abs(grid_plane.Plane.AxisX.GetLength() + 2 * labelOffset) / scale);
                    vim_grids.Add(vimgrid);
                }
            }

            return vim_grids;
        }

        static bool isGridExist(List<vimGrid> vim_grids, Vector _orig)
        {
            bool exist = false;
            foreach (var vg in vim_grids)
            {
                // Compares exact double values of X and Y only; Z is ignored.
                if (_orig.X == vg.origin.X && _orig.Y == vg.origin.Y)
                {
                    exist = true;
                    break;
                }
            }
            return exist;
        }

        /// <summary>
        /// Sums offsets[0] through offsets[idx] inclusive, so idx must lie within the list.
        /// </summary>
        static double CalculateSummOffsets(List<double> offsets, int idx)
        {
            var res = 0.0;
            for (; idx > -1; idx--)
            {
                res += offsets[idx];
            }
            return res;
        }

        /// <summary>
        /// Parses space-separated sizes where "n*size" repeats size n times, so "0 3*6000 4500"
        /// gives 0, 6000, 6000, 6000, 4500. Parsing stops at the first bad token and keeps the
        /// values already read; a zero or negative count adds nothing.
        /// </summary>
        static List<double> ParseGridOffsets(String str)
        {
            var res = new List<double>();
            try
            {
                foreach (var offset in str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var line = offset.Split('*');
                    double size = 0.0;
                    if (line.Length == 1)
                    {
                        if (!Double.TryParse(line[0], NumberStyles.Any, CultureInfo.InvariantCulture, out size))
                        {
                            break;
                        }
                        res.Add(size);
                    }
                    else
                    {
                        if (!Int32.TryParse(line[0], NumberStyles.Any, CultureInfo.InvariantCulture, out Int32 times) ||
                            !Double.TryParse(line[1], NumberStyles.Any, CultureInfo.InvariantCulture, out size))
                        {
                            break;
                        }
                        while (times > 0)
                        {
                            res.Add(size);
                            times--;
                        }
                    }
                }
            }
            catch (Exception) { }
            return res;
        }
    }

    class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
        public MaterialLinker() : base() { }
    }

    class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        public MaterialDesc() : base()
        {
            data.name = string.Format("test material");
            data.diffuse_color = new vimexp.Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
            data.glossness = 0.9f;

            GuidCalculate();
        }
        public MaterialDesc(ModelObject mo) : base()
        {
            Color clr = new Color();
            // When no representation color is found, nothing is set and the material is not added
            // to the scene.
            if (ModelObjectVisualization.GetRepresentation(mo, ref clr))
            {
                Part p = mo as Part;
                if (p != null)
                {
                    // Only parts supply a material name; for other objects the name is not set
                    // here.
                    data.name = p.Material.MaterialString;
                }

                data.diffuse_color = new vimexp.Vector3 { x = (float)clr.Red, y = (float)clr.Green, z = (float)clr.Blue };
                // Tekla transparency is inverted, so 0.25 becomes 0.75.
                data.transparency = 1.0f - (float)clr.Transparency;

                GuidCalculate();

                // The material registers itself in the shared scene after its Id is set.
                vimexpProject.m_scene.Add(this);
            }
        }
        public MaterialDesc(Tekla.Structures.Catalogs.CatalogHandler CatalogHandler, Material m) : base()
        {
            // Only selects the material in the catalog when it is connected; this constructor sets
            // no data fields.
            if (CatalogHandler.GetConnectionStatus())
                CatalogHandler.GetMaterialItems().Current.Select(m.MaterialString);
        }

        void GuidCalculate()
        {
            var str = new StringBuilder();
            str.Append(data.name);
            str.Append(data.diffuse_color.x);
            str.Append(data.diffuse_color.y);
            str.Append(data.diffuse_color.z);
            str.Append(data.diffuse_map_id);
            str.Append(data.scale.x);
            str.Append(data.scale.y);
            str.Append(data.glossness);
            str.Append(data.transparency);
            str.Append(data.bump_map_id);

            // The fields are joined into one string and hashed, so two materials with the same
            // values get the same Id.
            Id = vimexp.Utils.IntToGUID(Hash.Int(str.ToString()));
        }
    }

    class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc
    {
        public MeshObjectDesc(vimexp.Guid meshId, vimexp.Guid matLinkerId, vimexp.Guid propId)
        {
            data.mesh_id = meshId;
            // Empty ids are skipped; when both are present, the material linker comes before the
            // property component.
            if (matLinkerId != vimexp.Guid.Empty)
            {
                data.components.Add(matLinkerId);
            }
            if (propId != vimexp.Guid.Empty)
            {
                data.components.Add(propId);
            }
        }
    }
}
