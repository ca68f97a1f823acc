/*
 * Builds position components either from a 12-value transform array or from a plain point with
 * identity rotation. Both set scale to one. Only the array form assigns an Id, a fresh random
 * Guid, so two components built from equal arrays still differ.
 */
using System;
using vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    public class Position_Component : vPos_component
    {
        /// <summary>
        /// The Id is set before the array check, so a non-array input still yields a component with
        /// an Id and default data.
        /// </summary>
        public Position_Component(object obj_transform)
        {
            this.Id = vimexp.Guid.NewGuid();
            Array transform_array = obj_transform as Array;
            if (transform_array != null)
            {
                // Indexes 0 to 8 are the rotation row by row, each a boxed double; a boxed float
                // or int throws.
                this.data.rotationD = new vimexp.Matrix3x3d
                {
                    m00 = (double)transform_array.GetValue(0),
                    m01 = (double)transform_array.GetValue(1),
                    m02 = (double)transform_array.GetValue(2),
                    m10 = (double)transform_array.GetValue(3),
                    m11 = (double)transform_array.GetValue(4),
                    m12 = (double)transform_array.GetValue(5),
                    m20 = (double)transform_array.GetValue(6),
                    m21 = (double)transform_array.GetValue(7),
                    m22 = (double)transform_array.GetValue(8)
                };

                // Indexes 9 to 11 hold the position; entries after index 11 are ignored.
                this.data.position = new vimexp.Vector3d
                {
                    x = (double)transform_array.GetValue(9),
                    y = (double)transform_array.GetValue(10),
                    z = (double)transform_array.GetValue(11)
                };

                data.scale = vimexp.Vector3.ONE;
            }
        
            }

            /// <summary>
            /// Identity rotation with the given point and property link. No Id is set here, unlike
            /// the array constructor.
            /// </summary>
            public Position_Component(double x, double y, double z, vimexp.Guid propId)
            {
                this.data.rotationD = new vimexp.Matrix3x3d
                {
                    m00 = 1.0f,
                    m01 = 0.0f,
                    m02 = 0.0f,
                    m10 = 0.0f,
                    m11 = 1.0f,
                    m12 = 0.0f,
                    m20 = 0.0f,
                    m21 = 0.0f,
                    m22 = 1.0f,
                };

                this.data.position = new vimexp.Vector3d
                {
                    x = x,
                    y = y,
                    z = z,
                };
                this.data.prop_id = propId;
                data.scale = vimexp.Vector3.ONE;
            }
    }


}
