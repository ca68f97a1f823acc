/*
 * Links a mesh to its material linker and property component as an object of a given type. Its Id
 * is hashed from the mesh Id and the component Ids, so the same combination always gets the same
 * Id.
 */
using System;
using System.Linq;
using System.Text;
using vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    public class MeshObjectDesc : vMeshObjDesc
    {
        public MeshObjectDesc(vimexp.Guid _meshId, vimexp.Guid matLinkerId, vimexp.Guid propId, object v_objType)
        {
            this.data.mesh_id = _meshId;
            // v_objType must be a boxed int; any other boxed type throws on unboxing.
            this.data.object_type = (vimexp.ObjectDesc.ObjectType)(int)v_objType;
            // Empty Guids are left out, so components holds zero, one or two entries, with the
            // linker first.
            if (matLinkerId != vimexp.Guid.Empty)
            {
                this.data.components.Add(matLinkerId);
            }

            if (propId != vimexp.Guid.Empty)
            {
                this.data.components.Add(propId);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(_meshId);
            foreach (vimexp.Guid comp in this.data.components)
            {
                sb.Append(comp);
            }

            // Order matters: the mesh Id comes first, then the components in insertion order.
            this.Id = vimexp.Utils.IntToGUID(vim.Hash.Int(sb.ToString()));
        }
    }

}
