/*
 * Describes one mesh instance by its mesh id and its component ids, the material linker and the
 * property, each added only when not Empty, with an Id computed from them.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Linq;
using System.Text;
using vim.Vimexp2;
using vimexp;

namespace MellaLor
{
    public class MeshObjectDesc : vMeshObjDesc
    {
        public MeshObjectDesc(vimexp.Guid _meshId, vimexp.Guid matLinkerId, vimexp.Guid propId)
            : base()
        {

            data.mesh_id = _meshId;
            // linker ID
            if (matLinkerId != vimexp.Guid.Empty)
            {
                data.components.Add(matLinkerId);
            }
            // Propetry
            if (propId != vimexp.Guid.Empty)
            {
                data.components.Add(propId);
            }

            CalculateId();
        }

        /// <summary>
        /// Concatenates the component ids in list order, then the mesh id, and hashes the string.
        /// The int hash is sign-extended into the first Guid argument, with 0 as the second: a hash
        /// of -1 gives 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        void CalculateId()
        {
            StringBuilder sb = new StringBuilder();
            foreach (vimexp.Guid gd in data.components)
            {
                sb.Append(gd);
            }
            sb.Append(data.mesh_id);
            int hashStr = sb.ToString().GetHashCode(); // unstable id!

            Id = new vimexp.Guid((UInt64)hashStr, 0); // stable Guid version
        }
    }
}
