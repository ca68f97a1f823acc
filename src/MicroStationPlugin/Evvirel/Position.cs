using vim.Vimexp2;
using vimexp;
using Guid = vimexp.Guid;

namespace Evvirel
{
    /// <summary>An element's placement (the Bentley flavour): the mesh's points are already in scene axes, so it starts at identity.</summary>
    class Position : vPos_component
    {
        public Position(Guid prop_id)
        {
            Id = Guid.NewGuid();
            data.prop_id = prop_id;
            data.rotationD = new Matrix3x3d
            {
                m00 = 1, m01 = 0, m02 = 0,
                m10 = 0, m11 = 1, m12 = 0,
                m20 = 0, m21 = 0, m22 = 1,
            };
            data.position = new Vector3d();
        }
    }
}
