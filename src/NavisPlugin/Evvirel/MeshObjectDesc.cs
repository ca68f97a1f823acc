using System.Text;
using vim.Vimexp2;

namespace Evvirel
{
    /// <summary>
    /// Scene object tying a mesh to its material linker and property component. Remembers both ids
    /// (m_matlinkerId, m_propId), so a repeated instance can be given a copy with other properties
    /// (vimexpProject.CopyPositionsHierarhy).
    /// </summary>
    public class MeshObjectDesc : vMeshObjDesc
    {
        public vimexp.Guid m_matlinkerId;
        public vimexp.Guid m_propId;

        /// <summary>The id hashes the mesh id and the components (linker, then properties) in order.</summary>
        public MeshObjectDesc(vimexp.Guid _meshId, vimexp.Guid matLinkerId, vimexp.Guid propId, object v_objType)
        {
            m_matlinkerId = matLinkerId;
            m_propId = propId;
            data.mesh_id = _meshId;
            data.object_type = (vimexp.ObjectDesc.ObjectType)(int)v_objType;
            if (matLinkerId != vimexp.Guid.Empty)
                data.components.Add(matLinkerId);
            if (propId != vimexp.Guid.Empty)
                data.components.Add(propId);
            StringBuilder sb = new StringBuilder();
            sb.Append(_meshId);
            foreach (vimexp.Guid comp in data.components)
                sb.Append(comp);
            Id = vimexp.Utils.IntToGUID(vim.Hash.Int(sb.ToString()));
        }
    }
}
