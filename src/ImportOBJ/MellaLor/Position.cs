/*
 * Position components tie a property id to a position, a rotation (identity when none is given)
 * and unit scale, under an optional parent. CalculateTransform turns export origin parameters into
 * a rotation about Y and an offset.
 */
using amazon.lib;
using System;
using vim;
using vim.Vimexp2;
using vimexp;

namespace MellaLor
{
    class Position : vPos_component
    {
        public Position(vimexp.Guid prop_id, vimexp.Vector3d v, vimexp.Matrix3x3d matrix = null, Position parent = null)
        {
            SetParent(parent);
            Id = vimexp.Guid.NewGuid();
            // create positions
            data.prop_id = prop_id;
            data.position = v;
            data.rotationD = matrix == null ? vimexp.Matrix3x3d.CreateIdentity() : matrix;
            data.scale = vimexp.Vector3.ONE;
        }

        public static vim.Transform_d CalculateTransform(vim.ExportParams args, double scale) // m / args.units
        {
            // Degrees are negated and converted to radians: origin_angle 90 gives BasisX (0, 0, 1)
            // and BasisZ (-1, 0, 0).
            double angle = (-args.origin_angle * Math.PI / 180.0);
            vim.Vector3d d = args.origin_position;
            vim.Transform_d m = vim.Transform_d.CreateIdentity();
            m.BasisX = new vim.Vector3d { x = Math.Cos(angle), y = 0, z = -Math.Sin(angle) };
            m.BasisY = new vim.Vector3d { x = 0, y = 1, z = 0 };
            m.BasisZ = new vim.Vector3d { x = Math.Sin(angle), y = 0, z = Math.Cos(angle) };
            // An origin of (2, 4, 6) with scale 2 becomes (-1, 3, -2).
            m.Orig = new vim.Vector3d { x = -d.x / scale, y = d.z / scale, z = -d.y / scale }; //y-up revit to vim is y->x
            return m;
        }
    }
}
