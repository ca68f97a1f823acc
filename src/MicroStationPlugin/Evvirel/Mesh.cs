using System;
using System.Collections.Generic;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// An element's triangle mesh (the Bentley flavour; written from Elements.cs' ElementProcessor): a surface per
    /// facet set announced with its material, the surfaces' materials in order in its material linker.
    /// </summary>
    class Mesh : vMesh
    {
        public readonly MaterialLinker m_mat_linker = new MaterialLinker();
        /// <summary>The materials of the surfaces, once each, for the scene.</summary>
        public readonly List<MaterialDesc> m_materials = new List<MaterialDesc>();
        SurfaceDef m_surface;
        MaterialDesc m_surface_mat;

        public Mesh()
        {
        }

        /// <summary>A new surface from the next triangle on, in the material given.</summary>
        public void InitSurface(MaterialDesc mat)
        {
            m_surface = new SurfaceDef { first_face = NumPoints / 3 };
            m_surface_mat = mat;
        }

        /// <summary>Ends the surface; one without triangles is dropped.</summary>
        public void CloseAndAddSurface()
        {
            if (m_surface == null)
                return;
            m_surface.face_count = NumPoints / 3 - m_surface.first_face;
            if (m_surface.face_count > 0)
            {
                data.surfaces.Add(m_surface);
                m_mat_linker.data.materials.Add(m_surface_mat.Id);
                if (!m_materials.Exists(m => m.Id == m_surface_mat.Id))
                    m_materials.Add(m_surface_mat);
            }
            m_surface = null;
        }

        /// <summary>A vertex; with needRound its coordinates are rounded to a millionth of the unit.</summary>
        public void AddPoint(double x, double y, double z, bool needRound)
        {
            if (needRound)
            {
                x = Math.Round(x, 6);
                y = Math.Round(y, 6);
                z = Math.Round(z, 6);
            }
            base.AddPoint(x, y, z, true);
        }

        /// <summary>Finishes the mesh: a far mesh is moved near the origin (vOffset), then its id and its linker's.</summary>
        public void End()
        {
            CheckFarMesh(true);
            CalculateGuid(0);
            m_mat_linker.CalculateGuid();
        }
    }
}
