/*
 * Builds the scene descriptor for an imported FBX scene: a fixed camera at the origin, +Y up and
 * facing +Z, whatever the model holds, and units taken from the scene's unit name.
 */
using System;

namespace ImportFBX {
public class FBX_SceneDesc : vim.Vimexp2.SceneDescriptor {

	public FBX_SceneDesc(FbxWrapper.Scene model) : base() {
		data.cam_pos = new vimexp.Vector3 { x = 0f, y = 0f, z = 0f };
		data.cam_up = new vimexp.Vector3 { x = 0f, y = 1f, z = 0f };
		data.cam_dir = new vimexp.Vector3 { x = 0f, y = 0f, z = 1f };


		// Compared in lower case. Unknown unit names are logged and leave the default units in
		// place.
		string s_units = model.UnitType.ToLower();
		if(s_units == "feet") {
			data.units = vimexp.Units.FEET;
			// Each matched branch returns here, so only an unmatched name reaches the log at the
			// end.
			return;
		} else if(s_units == "meters") {
			data.units = vimexp.Units.METERS;
			return;
		} else if(s_units== "millimeters") {
			data.units = vimexp.Units.MILLIMETERS;
			return;
		} else if(s_units == "inches") {
			data.units = vimexp.Units.INCHES;
			return;
		} else if(s_units == "centimeters") {
			data.units = vimexp.Units.CENTIMETERS;
			return;
		} else if(s_units== "miles"){
			data.units = vimexp.Units.MILES;
			return;
		}
		amazon.lib.Log.Write("unknown units '{0}'", s_units);

	}
}
}
