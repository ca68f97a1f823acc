/*
 * Converts flat arrays of positions, UVs and surface triples into a mesh. Each surface's material
 * index is resolved through the scene's material table, and those materials are bundled into a new
 * MaterialLinker that is added to the scene. The linker's Id is kept on the mesh for later use. A
 * parameterless constructor instead builds a mesh from a fixed vertex list.
 */
using System;
using System.Linq;
using vim;
using vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    class Mesh : vMesh
    {
        /// <summary>
        /// Id of the MaterialLinker made by the array constructor; the parameterless constructor
        /// leaves it at its default.
        /// </summary>
        public vimexp.Guid m_linker_guid;

        public Mesh(object obj_pos, object obj_uv, object obj_surf)
        {
            // A non-array argument becomes null here and then fails at the first Length access.
            Array pos_array = obj_pos as Array;
            Array uv_array = obj_uv as Array;
            Array surf_array = obj_surf as Array;

            // Each surface takes three entries, so 6 entries give 2 surfaces.
            int surf_count = surf_array.Length / 3;

            MaterialLinker matLink = new MaterialLinker();

            // Positions are x, y, z triples of boxed doubles. Each point gets its own sequential
            // index, so points are never shared: 9 entries give 3 points with indexes 0, 1 and 2.
            for (int i = 0; i < pos_array.Length / 3; ++i)
            {
                AddPoint((double)pos_array.GetValue(i * 3), (double)pos_array.GetValue(i * 3 + 1), (double)pos_array.GetValue(i * 3 + 2), true);
                Indexes.Add((uint)Indexes.Count);
            }

            foreach (double d in uv_array)
            {
                // UVs are copied flat in the order given, with no pairing check.
                UV0.Add(d);
            }

            for (int i = 0; i < surf_count; ++i)
            {
                vimexp.SurfaceDef surf = new vimexp.SurfaceDef();
                // Surface entries must be boxed ints. The material index must already be in
                // m_materials, or the dictionary lookup throws.
                int mat_index = (int)surf_array.GetValue(i * 3);


                // Linker materials follow surface order, one per surface, repeats included.
                matLink.data.materials.Add(vimexpProject.m_current_scene.m_materials[mat_index]);
                surf.first_face = (int)surf_array.GetValue(i * 3 + 1);
                surf.face_count = (int)surf_array.GetValue(i * 3 + 2);

                this.data.surfaces.Add(surf);
            }

            // The linker Id is computed only after all materials are added, so it reflects the
            // full list.
            matLink.CalculateGuid();
            // add new link
            vimexpProject.m_current_scene.Add(matLink);

            this.m_linker_guid = matLink.Id;

            this.CheckFarMesh(true);

            // Computed last, after points, UVs and surfaces are all in place.
            this.CalculateGuid();
        }

        public Mesh()
        {
            // Every three numbers form one point; no indexes are added by this constructor.
            float[] vertices = new float[] { -1, 1, -1, 1, 1, -1, -1, -1, -1, 1, 1, -1, 1, -1, -1, -1, -1, -1, -1, 1, 1, -1, -1, 1, 1, 1, 1, 1, -1, 1, 1, 1, 1, -1, -1, 1, 1, 1, -1, 1, 1, 1, 1, -1, 1, 1, 1, -1, 1, -1, 1, 1, 1, -1, -1, -1, 1, -1, -1, -1, 1, -1, 1, 1, -1, 1, -1, -1, -1, -1, -1, -1, 1, -1, -1, 1, -1, -1, -1, 1, -1, 1, 1, -1, 1, -1, -1, -1, 1, -1, -1, -1, 1, 1, 1, 1, 1, -1, 1, -1, 1, 1, 1, 1, 1, -1, -1, 1, -1 };
            int cnt = 0;
            for (int i = 0; i + 2 < vertices.Length; i += 3)
            {
                AddPoint(vertices[i],vertices[i+1],vertices[i+2], true);
                ++cnt;
                if (cnt == 3)
                    cnt = 0;
            }
            vimexp.SurfaceDef surf = new vimexp.SurfaceDef();
            surf.first_face = 0;
            // One surface spans every face at three points per face; for example, 36 points give
            // 12 faces.
            surf.face_count = this.NumPoints / 3;
            this.data.surfaces.Add(surf);

            this.CalculateGuid();
        }

        public override void PositionOptimizer()
        {
            // Array-built meshes already have one index per point, so optimization runs only for
            // meshes without indexes, such as the parameterless one.
            if (Indexes.Count > 0)
            {
                return;
            }

            this.optimizePositions();
        }

    }
}
