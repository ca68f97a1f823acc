/*
 * Carries one emitted scene object: its world matrix, per-model mesh ids and properties.
 */
using System;

namespace vimed
{
    public class MeshObject
    {
        public ralveto.Matrix4 loc;
        public vimexp.Guid[] meshesId;
        public MeshObjectFamily family;
        public vim.ObjectDescripData props;
    }
}
