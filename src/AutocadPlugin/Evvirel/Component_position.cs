/*
 * Position nodes for an exported scene tree, each holding a position, rotation and scale in a Y-up
 * frame. SetParent links a node by adding it to the parent's Childs, and matrix and light
 * positions are converted from AutoCAD's Z-up axes with the (x, z, -y) mapping the meshes use.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using vim.Vimexp2;
using vimexp;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    class Component_position : vPos_component
    {
        public Component_position(vimexp.Vector3d v, double scale, Component_position parent)
        {
            this.Id = (vimexp.Guid)System.Guid.NewGuid();
            SetParent(parent);
            data.position = v;
            data.rotation = Matrix3x3.CreateIdentity();
            // The single scale value fills x, y and z, so 2.0 becomes (2, 2, 2).
            data.scale = new Vector3 {x = (float) scale, y = (float) scale, z = (float) scale};
        }
        /// <summary>
        /// The copy gets a new Id and becomes a sibling of p under p's parent.
        /// </summary>
        public Component_position(Component_position p)
        {
            this.Id = (vimexp.Guid)System.Guid.NewGuid();
            SetParent((Component_position)p.Parent);
            data.position =p.data.position;
            data.rotationD = p.data.rotationD;
            data.rotation = p.data.rotation;
            data.scale =p.data.scale;
        }

        public Component_position(Matrix3d m, Component_position parent)
        {
            this.Id = (vimexp.Guid)System.Guid.NewGuid();
            SetParent(parent);
            data.prop_id = (vimexp.Guid)System.Guid.Empty;
            // Forms C·R·Cᵀ, where C maps (x, y, z) to (x, z, -y). For example, m01 takes m[0,2]
            // and m02 takes -m[0,1].
            data.rotationD = new Matrix3x3d
            {
                m00 = m[0, 0],
                m01 = m[0, 2],
                m02 = -m[0, 1],
                m10 = m[2, 0],
                m11 = m[2, 2],
                m12 = -m[2, 1],
                m20 = -m[1, 0],
                m21 = -m[1, 2],
                m22 = m[1, 1]
            };
            data.position = new vimexp.Vector3d {x = m.Translation.X, y = m.Translation.Z, z = -m.Translation.Y };
        }
        /// <summary>
        /// Converts only the position; no Id or parent is set, and the rotation is identity.
        /// </summary>
        public Component_position(Light aLight)
        {
            data.position = new vimexp.Vector3d { x = aLight.Position.X, y = aLight.Position.Z, z = -aLight.Position.Y };
            data.rotationD = new Matrix3x3d
            {
                m00 = 1,
                m01 = 0,
                m02 = 0,
                m10 = 0,
                m11 = 1,
                m12 = 0,
                m20 = 0,
                m21 = 0,
                m22 = 1
            };
        }

        public void SetParent(Component_position parent)
        {
            // Passing the current parent again returns here, so the node is not added to Childs a
            // second time.
            if (Parent == parent)
                return;
            Parent = parent;
            if (parent != null)
            {
                if (parent.Childs == null)
                    parent.Childs = new System.Collections.Generic.List<vPos_component>();

                parent.Childs.Add(this);
            }
        }
    }
}
