/*
 * Ties a mesh id to its component ids (material linker first, then prop, each skipped when empty)
 * and sets the object type. The Id is hashed from the mesh id and the components in that order, so
 * the same three ids give the same Id.
 */
using System;
using System.Text;

using vim;
using vimexp;
using vim.Vimexp2;
using Guid = vimexp.Guid;

namespace Evvirel
{
    public class MeshObjectDesc : vMeshObjDesc
    {
        public MeshObjectDesc(Guid _meshId, Guid matLinkerId, Guid propId, ObjectDesc.ObjectType obj_type):base()
        {
            data.mesh_id = _meshId;
            if (matLinkerId != Guid.Empty)
            {
                data.components.Add(matLinkerId);
            }

            if (propId != Guid.Empty)
            {
                data.components.Add(propId);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(_meshId);
            foreach (var guid in data.components)
                sb.Append(guid);

            data.object_type = obj_type;
            base.Id = Utils.IntToGUID(Hash.Int(sb.ToString()));
        }
    }
}
