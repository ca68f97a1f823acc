/*
 * Describes a mesh object that references a mesh plus optional material-linker and property
 * components, with an id derived from those ids so that identical combinations get identical ids.
 */
using System;
using System.Text;
using vim;
using vim.Vimexp2;
using vimexp;
using Guid = vimexp.Guid;

namespace Evvirel
{
    class MeshObjectDesc : vMeshObjDesc
    {
        public MeshObjectDesc(Guid meshId, Guid matLinkerId, Guid propId)
        {
            data.object_type = ObjectDesc.ObjectType.MESH | ObjectDesc.ObjectType.CUSTOM_HEADER;
            data.mesh_id = meshId;
            // Empty ids are skipped, and adding the linker before the property fixes the order
            // that CalculateId hashes.
            if (matLinkerId != Guid.Empty) data.components.Add(matLinkerId);
            if (propId != Guid.Empty) data.components.Add(propId);
            CalculateId();
        }

        public void CalculateId()
        {
            StringBuilder meshObjectBuilder = new StringBuilder();
            meshObjectBuilder.Append(data.mesh_id);
            foreach (Guid comp in data.components)
            {
                meshObjectBuilder.Append(comp);
            }
            Id = Utils.LongToGUID(Hash.Long(meshObjectBuilder.ToString()), 0) ;
        }
        
    }
}
