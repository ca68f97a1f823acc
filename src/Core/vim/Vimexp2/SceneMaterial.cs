/*
 * Holds one material descriptor. CalculateId gives it an Id from the hash of its visual fields
 * when no Id is set, so materials with equal fields get equal ids. Save then adds the descriptor
 * to the scene definition's material list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using amazon.lib;

#pragma warning disable 649,169

namespace vim.Vimexp2
{
    public class SceneMaterial : IVIMEXP_Object
    {
        public vimexp.MaterialDesc data;

        public SceneMaterial()
        {
            data = new vimexp.MaterialDesc { id = default(vimexp.Guid) };
        }

        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.MATERIAL; }
        }

        public ushort VIMEXP_object_version
        {
            get { return 1; }
        }

        public vimexp.Guid Id
        {
            get { return data.id; }
            set { data.id = value; }
        }

        /// <summary>
        /// An Id that is already set is never replaced.
        /// </summary>
        public void CalculateId()
        {
            if (Id.IsEmpty())
                Id = vimexp.Utils.LongToGUID(GetHash(), 0);
        }

        /// <summary>
        /// Only the name, diffuse color, diffuse and bump map ids, roughness, transparency and
        /// offset x/y feed the hash; other MaterialDesc fields do not change the Id.
        /// </summary>
        private ulong GetHash()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(data.name))
                sb.Append(data.name);
            sb.Append(data.diffuse_color.x);
            sb.Append(data.diffuse_color.y);
            sb.Append(data.diffuse_color.z);
            sb.Append(data.diffuse_map_id);
            sb.Append(data.bump_map_id);
            sb.Append(data.roughness);
            sb.Append(data.transparency);
            sb.Append(data.offset.x);
            sb.Append(data.offset.y);

            return Hash.Long(sb.ToString());
        }

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            if (sceneDef.materials == null)
                sceneDef.materials = new List<vimexp.MaterialDesc>();

            // The descriptor itself is added, so later changes to data show up in
            // sceneDef.materials.
            sceneDef.materials.Add(data);
            return true;
        }
    }

}
