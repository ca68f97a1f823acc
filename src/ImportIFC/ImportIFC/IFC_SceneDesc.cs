/*
 * Builds a scene descriptor for an IFC model, placing a default camera and then picking the
 * scene's length unit from the model's unit factors, where the first matching test wins.
 */
using System;
using vim.Vimexp2;
using Xbim.Ifc;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.Interfaces;

namespace ImportIFC {

public class IFC_SceneDesc: SceneDescriptor {
	public IFC_SceneDesc (IfcStore model, IIfcSite site) {
		// The camera sits at the origin with +Y as up, looking along +Z.
		data.cam_pos = new vimexp.Vector3 { x = 0, y = 0, z = 0 };
		data.cam_up  = new vimexp.Vector3 { x = 0, y = 1, z = 0 };
		data.cam_dir = new vimexp.Vector3 { x = 0, y = 0, z = 1 };

        // Each factor counts model units per that length; a factor near 1, within 0.001 for
        // rounding, marks the model unit. If no factor matches, data.units is left unchanged.
        if (Math.Abs(model.ModelFactors.OneMetre - 1) < 0.001) {
            data.units = vimexp.Units.METERS;
        } else if (Math.Abs(model.ModelFactors.OneMilliMeter - 1) < 0.001) {
            data.units = vimexp.Units.MILLIMETERS;
        } else if (Math.Abs(model.ModelFactors.OneMilliMeter*10 - 1) < 0.001) {
            data.units = vimexp.Units.CENTIMETERS;
        } else if (Math.Abs(model.ModelFactors.OneFoot - 1) < 0.001) {
            data.units = vimexp.Units.FEET;
        } else if (Math.Abs(model.ModelFactors.OneInch - 1) < 0.001) {
            data.units = vimexp.Units.INCHES;
        } else if (Math.Abs(model.ModelFactors.OneKilometer - 1) < 0.001) {
            data.units = vimexp.Units.KILOMETERS;
        } else if (Math.Abs(model.ModelFactors.OneMile - 1) < 0.001) {
            data.units = vimexp.Units.MILES;
        }
    }
}
}
