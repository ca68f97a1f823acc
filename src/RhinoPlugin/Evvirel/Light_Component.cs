/*
 * Converts a Rhino light into this component's data: colour, intensity, light type, and for spot
 * and rectangular lights the spot angle and a rotation. The constructor fills those fields, then
 * calls GuidCalculate, which builds a string from them and hashes it into Id. GuidCalculate must
 * come last because it reads every field set before it.
 */
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using vim;
using vim.Vimexp2;
using vimexp;
using Rhino.Geometry;
using Evvirel;

namespace Evvirel
{
    class Light_Component : vLight_Component
    {
        public Light_Component (LightObject lobj)
	    {
            // Colour channels go from 0–255 to 0–1. For example, R 255 gives 1.0.
            data.color = new vimexp.Vector3 { x = (float)lobj.LightGeometry.Diffuse.R/255, y = (float)lobj.LightGeometry.Diffuse.G/255, z = (float)lobj.LightGeometry.Diffuse.B/255 };

            // Intensity is scaled by 1000.
            data.intensity = (float)lobj.LightGeometry.Intensity*1000;

            // Spot is tested before point and rectangular. A light matching none of the three
            // keeps whatever light_type, spot angle and rotation data already held.
            if (lobj.LightGeometry.IsSpotLight)
            {
                data.light_type = vimexp.Component.LightType.Spot;
                data.spot_angle = (float)lobj.LightGeometry.SpotAngleRadians;

                // This builds the rotation that takes the X axis onto the light direction about
                // the origin, then remaps it with the same swaps and sign flips as the rectangular
                // branch below.
                Transform st = Transform.Rotation(Rhino.Geometry.Vector3d.XAxis, lobj.LightGeometry.Direction, Point3d.Origin);
                data.rotation.m00 = -(float)st.M00; data.rotation.m01 = -(float)st.M02; data.rotation.m02 = (float)st.M01;
                data.rotation.m10 = -(float)st.M20; data.rotation.m11 = -(float)st.M22; data.rotation.m12 = (float)st.M21;
                data.rotation.m20 = (float)st.M10; data.rotation.m21 = (float)st.M12; data.rotation.m22 = -(float)st.M11;
            }
            else if (lobj.LightGeometry.IsPointLight) 
            { 
                // Point lights set no spot angle or rotation, so those fields keep their prior
                // values and still feed the hash.
                data.light_type = vimexp.Component.LightType.Local; 
            }
            else if (lobj.LightGeometry.IsRectangularLight)
            {
                data.light_type = data.light_type = vimexp.Component.LightType.Spot;
                data.spot_angle = (float)lobj.LightGeometry.SpotAngleRadians;

                // Rectangular lights are exported as spots. The rotation is built from the X axis
                // to the light direction, then rows and columns are swapped and signs flipped to
                // fit the scene axes.
                Transform t = Transform.Rotation(Rhino.Geometry.Vector3d.XAxis, lobj.LightGeometry.Direction, Point3d.Origin);
                data.rotation.m00 = -(float)t.M00; data.rotation.m01 = -(float)t.M02; data.rotation.m02 = (float)t.M01;
                data.rotation.m10 = -(float)t.M20; data.rotation.m11 = -(float)t.M22; data.rotation.m12 = (float)t.M21;
                data.rotation.m20 = (float)t.M10; data.rotation.m21 = (float)t.M12; data.rotation.m22 = -(float)t.M11;
            }

            // This runs after every field is set, so the Id reflects the final values.
            GuidCalculate();
        }

        /// <summary>
        /// Id is a hash of the light's values, so identical lights get the same Id.
        /// </summary>
        void GuidCalculate()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();

            s.Append(data.color.x);
            s.Append(data.color.y);
            s.Append(data.color.z);

            // The enum is appended as its name, for example "Spot".
            s.Append(data.light_type);
            s.Append(data.spot_angle);
            s.Append(data.intensity);

                // The rotation is appended for every light type, including point lights whose
                // rotation was not set here.
                s.Append(data.rotation.m00);
                s.Append(data.rotation.m01);
                s.Append(data.rotation.m02);
                s.Append(data.rotation.m10);
                s.Append(data.rotation.m11);
                s.Append(data.rotation.m12);
                s.Append(data.rotation.m20);
                s.Append(data.rotation.m21);
                s.Append(data.rotation.m22);

            // The light's position is never read, so two lights that differ only in placement
            // produce the same string and therefore the same Id.
            Id = vimexp.Utils.IntToGUID(Hash.Int(s.ToString()));
        }
    }
}
