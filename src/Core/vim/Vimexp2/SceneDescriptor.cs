/*
 * Represents the scene as a VIMEXP object of type SCENE_DESCRIPTOR, version 1, keeping its id,
 * units, location and far-scene flag in data. Save only fills the scene definition and writes
 * nothing to the writer. GetUnitScale turns data.units into a feet-to-scene-units factor.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using amazon.lib;
using vimexp;
using vim;

namespace vim.Vimexp2
{
    public class SceneDescriptor : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.SCENE_DESCRIPTOR; }
        }

        public UInt16 VIMEXP_object_version
        {
            get { return 1; }
        }

        /// <summary>
        /// Each new instance starts with a freshly generated id; assigning a new data object
        /// replaces that id too.
        /// </summary>
        public vimexp.SceneDesc data = new vimexp.SceneDesc { id = vimexp.Guid.NewGuid() };

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            try
            {
                // Copies the fields into a new SceneDesc, so later changes to data do not show in
                // the saved definition.
                sceneDef.scene_desc = new vimexp.SceneDesc { id = data.id, units = data.units, location = data.location, fixFarScene = data.fixFarScene };
            }
            catch (Exception)
            {
                // A null sceneDef or data ends here with false instead of an exception.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Factor for converting feet into the scene units, for example 0.3048 for meters and 12
        /// for inches; FEET and unknown units both give 1.
        /// </summary>
        public double GetUnitScale()
        {
            switch (data.units)
            {
                case vimexp.Units.METERS:
                    return 0.3048;
                case vimexp.Units.CENTIMETERS:
                    // The metric factors are 0.3048 scaled by powers of ten and keep the double
                    // rounding, for example 0.3048 × 100 = 30.480000000000004.
                    return 30.480000000000004;
                case vimexp.Units.MILLIMETERS:
                    return 304.8;
                case vimexp.Units.FEET:
                    return 1.0;
                case vimexp.Units.INCHES:
                    return 12.0;
                case vimexp.Units.YARDS:
                    // These are fractions of a foot: one yard is three feet, giving 1/3, and one
                    // mile is 5280 feet, giving 1/5280.
                    return 0.3333333333333333;
                case vimexp.Units.KILOMETERS:
                    return 0.00030480000000000004;
                case vimexp.Units.MILES:
                    return 0.0001893939393939394;
                case vimexp.Units.MICROMETERS:
                    return 304800.00000000006;
                case vimexp.Units.MILS:
                    // One mil is a thousandth of an inch, so 12 × 1000 = 12000 mils per foot;
                    // microinches give 12 × 10^6.
                    return 12000.0;
                case vimexp.Units.MICROINCHES:
                    return 12000000.0;

                default:
                    return 1.0;
            }
        }
    }
}
