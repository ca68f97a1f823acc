/*
 * Builds a light component from a flat array of boxed doubles: color at indexes 3 to 5 and a type
 * flag at 6. A point light then reads its intensity at 7. A spot light reads its angle at 7, a 3x3
 * rotation at 8 to 16 and its intensity at 17. The Id is derived from a hash of the light's
 * fields, so equal lights get equal Ids.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using Vimexp = vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    class Light_Component : vim.Vimexp2.vLight_Component
    {
        public Light_Component(Array array, Vimexp.Guid propId)
        {
            // Stored as given. prop_id is not part of the hash below, so lights that differ only
            // here get the same Id.
            this.data.prop_id = propId;
            // Every element read must be a boxed double, because the (float)(double) cast unboxes
            // first and a boxed float or int throws InvalidCastException. Indexes 0 to 2 are not
            // read.
            this.data.color = new Vimexp.Vector3
            {
                x = (float)(double)(array.GetValue(3)),
                y = (float)(double)(array.GetValue(4)),
                z = (float)(double)(array.GetValue(5)),
            };

            // Exactly 0 selects a point light; any other value, negatives included, selects a spot
            // light.
            if ((double)array.GetValue(6) == 0)
            { // just point light
                this.data.light_type = Vimexp.Component.LightType.POINT_LIGHT;
                this.data.intensity = (float)(double)(array.GetValue(7));
                // Point lights leave rotation at its default, and that default still feeds the
                // hash below.
                this.data.spot_angle = 0.0f;
            }
            else
            { // is spot light
                this.data.light_type = Vimexp.Component.LightType.SPOT_LIGHT;

                this.data.spot_angle = (float)(double)(array.GetValue(7));
                // Filled row by row: indexes 8 to 10 are m00..m02, 11 to 13 are m10..m12, and 14
                // to 16 are m20..m22.
                this.data.rotation = new Vimexp.Matrix3x3
                {
                    m00 = (float)(double)(array.GetValue(8)),
                    m01 = (float)(double)(array.GetValue(9)),
                    m02 = (float)(double)(array.GetValue(10)),
                    m10 = (float)(double)(array.GetValue(11)),
                    m11 = (float)(double)(array.GetValue(12)),
                    m12 = (float)(double)(array.GetValue(13)),
                    m20 = (float)(double)(array.GetValue(14)),
                    m21 = (float)(double)(array.GetValue(15)),
                    m22 = (float)(double)(array.GetValue(16))
                };

                this.data.intensity = (float)(double)(array.GetValue(17));
            }

            // Values are appended with no separators, each number formatted in the current
            // culture. The resulting string's hash code seeds the Id.
            StringBuilder sb = new StringBuilder();
            sb.Append(this.data.light_type);
            sb.Append(this.data.intensity);
            sb.Append(this.data.spot_angle);
            sb.Append(this.data.rotation.m00);
            sb.Append(this.data.rotation.m01);
            sb.Append(this.data.rotation.m02);
            sb.Append(this.data.rotation.m10);
            sb.Append(this.data.rotation.m11);
            sb.Append(this.data.rotation.m12);
            sb.Append(this.data.rotation.m20);
            sb.Append(this.data.rotation.m21);
            sb.Append(this.data.rotation.m22);
            sb.Append(this.data.color.x);
            sb.Append(this.data.color.y);
            sb.Append(this.data.color.z);
            // The signed hash is reinterpreted as uint, so a negative hash maps to a large value
            // rather than failing.
            this.Id = Vimexp.Utils.IntToGUID((uint)(sb.ToString().GetHashCode()));
        }
    }
}
