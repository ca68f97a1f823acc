/*
 * Describes one object family read from the scene archive; its meshId is what placed models
 * resolve to.
 */
using System;
using System.Linq;
using System.IO;

namespace vimed
{
    public class MeshObjectFamily
    {
        public Guid Id;
        public int ObjectType;
        public Guid[] componentIds;
        public Guid meshId;//mesh->id
        public MaterialsComponent cachedMatComp;

        /// <summary>
        /// Called after the caller has read the family Guid. The leading Int32 is this record's own
        /// version, and versions below 2 throw.
        /// </summary>
        public bool Serialize(BinaryReader arch)
        {
            int sceneVer = arch.ReadInt32();
            ObjectType = arch.ReadInt32();
            arch.ReadInt32();
            if (sceneVer >= 2)
            {
                componentIds = SceneSerializer.ReadVectorGuid(arch);
            }
            else
            {
                throw new System.NotSupportedException("loading MeshObjectFamily from 3.7 format");
            }
            meshId = SceneSerializer.ReadGuid(arch);
            return true;
        }

    }
}
