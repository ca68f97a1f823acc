/*
 * Scene position nodes that carry a prop id, a position and a rotation, linked into a parent/child
 * tree. Each instance gets a fresh random Id. The first constructor gives an identity rotation at
 * the origin with no parent. The two-argument constructor copies rotation and position from
 * TransformStack.GetCurrent, so it depends on what is pushed at that moment.
 */
using System;
using System.Collections.Generic;

using vim;
using vim.Vimexp2;

using vimexp;
using Guid = vimexp.Guid;
using Vector3d = vimexp.Vector3d;
using Matrix3x3 = vimexp.Matrix3x3;

namespace Evvirel
{
    public class Position_Component : vPos_component
    {

        public Position_Component(Guid propId) : base()
        {
            Id = Guid.NewGuid();
            data.prop_id = propId;
            data.position = new Vector3d();
            data.rotationD = Matrix3x3d.CreateIdentity();
        }

        public Position_Component(Position_Component parent, Guid propId) : base()
        {
            Id = Guid.NewGuid();
            SetParent(parent);
            data.prop_id = propId;

            Matrix3x3d offsetMatrix;
            TransformStack.GetCurrent(out offsetMatrix, out data.position);
            data.rotationD = offsetMatrix;
        }

        public Position_Component(Position_Component parent, Guid propId, Vector3d light_pos) : base()
        {
            Id = Guid.NewGuid();
            SetParent(parent);

            data.prop_id = propId;
            data.rotation = Matrix3x3.CreateIdentity();
            data.position = light_pos;
        }


        public void SetParent(Position_Component parent)
        {
            // Setting the same parent again returns early, so the node is not added to that
            // parent's Childs a second time; the list is created on first use.
            if (Parent == parent)
                return;
            Parent = parent;
            if (parent != null)
            {
                if (parent.Childs == null)
                    parent.Childs = new List<vPos_component>();
                parent.Childs.Add(this);
            }
        }
    }
}
