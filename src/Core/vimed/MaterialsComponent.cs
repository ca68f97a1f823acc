/*
 * Reads a materials component from the archive: a length-prefixed name that is discarded, then a
 * count-prefixed list of material Guids.
 */
using System;
using System.IO;

namespace vimed
{
    public class MaterialsComponent
    {
        public System.Guid id;
        public System.Guid[] materials;

        public void Serialize(System.IO.BinaryReader arch)
        {
            string name = SceneSerializer.ReadString(arch);
            materials = SceneSerializer.ReadVectorGuid(arch);
        }
    }
}
