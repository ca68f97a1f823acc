using System.Text;

namespace Evvirel
{
    /// <summary>
    /// Scene object that ties a mesh to its material linker and property component; geo is the AEC
    /// object it was drawn from, when there is one.
    /// </summary>
    class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc
    {
        public Autodesk.Aec.DatabaseServices.Geo m_geo;

        public MeshObjectDesc(vimexp.Guid meshId, vimexp.Guid matLinkerId, vimexp.Guid propId, Autodesk.Aec.DatabaseServices.Geo geo = null)
        {
            m_geo = geo;
            data.mesh_id = meshId;
            // Empty ids are left out of the components and so out of the id.
            if (matLinkerId != vimexp.Guid.Empty) data.components.Add(matLinkerId);
            if (propId != vimexp.Guid.Empty) data.components.Add(propId);
            CalculateId();
        }

        /// <summary>The id depends only on the mesh id and the components in order.</summary>
        public void CalculateId()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(data.mesh_id);
            foreach (vimexp.Guid comp in data.components)
                sb.Append(comp);
            Id = vimexp.Utils.LongToGUID(vim.Hash.Long(sb.ToString()), 0);
        }
    }
}
