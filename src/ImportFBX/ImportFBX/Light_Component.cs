/*
 * Converts an FBX light into a light component tied to a property id. Colour, intensity and range
 * are always copied. Spot lights also get an angle in radians, a zero position and a fixed
 * rotation; point lights become omni. Other types keep the default light type.
 */
using System;
using FbxWrapper;

using amazon;
using amazon.lib;
using vbr = ralveto.Utils;

namespace ImportFBX {
public class Light_Component : vim.Vimexp2.vLight_Component {
	public Light_Component(Light flight, vimexp.Guid propId) {
		data.color = new vimexp.Vector3 { x = (float)flight.Colour.X, y = (float)flight.Colour.Y, z = (float)flight.Colour.Z };
		data.intensity = (float)flight.Intensity;
		data.range = (float)flight.Range;
		data.prop_id = propId;

		if(flight.Type==LightType.Spot) { //spot
			data.light_type = vimexp.Component.LightType.Spot;
			// Degrees to radians, for example 90 gives about 1.5708.
			data.spot_angle = (float)(flight.OuterAngle * Math.PI / 180.0f);
			data.position = new vimexp.Vector3d();
			// A fixed rotation that swaps the X and Y axes and negates both.
			data.rotation = new vimexp.Matrix3x3 {
				m00 = 0f, m01 = -1f, m02 = 0f,
				m10 = -1f, m11 = 0f, m12 = 0f,
				m20 = 0f, m21 = 0f, m22 = 1f
			};
		} else if(flight.Type==LightType.Point) {
			data.light_type = vimexp.Component.LightType.Omni;
		}
		CalculateId();
	}
}
}//end namespace ImportFBX
