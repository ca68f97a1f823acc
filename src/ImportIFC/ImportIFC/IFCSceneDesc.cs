/*
 * Builds a scene descriptor from an IFC model: it sets a fixed camera looking along +Z with +Y up,
 * reads the project's units and maps the length unit to a Units value and a scale factor. The
 * scale is static, so each new descriptor overwrites it for all readers.
 */
using System;
using System.Collections.Generic;
using vim;
using vimexp;
using vim.Vimexp2;
using System.Text;

namespace ImportIFC
{
  public partial class IFCSceneDesc : SceneDescriptor
    {

        private readonly double toMeters = 3.280839895013123;

        /// <summary>
        /// Keeps its last value when no LENGTHUNIT is found.
        /// </summary>
        public static double scale = 1.0;

        public Dictionary<string, IFCUnit> units_collection = new Dictionary<string, IFCUnit>();

        public IFCSceneDesc(IFCModel model)
        {
            const Int64 sdaiINSTANCE = 6;

            data.cam_pos = new vimexp.Vector3() { x = 0.0f, y = 0.0f, z = 0.0f };
            data.cam_up = new vimexp.Vector3() { x = 0.0f, y = 1.0f, z = 0.0f };
            data.cam_dir = new vimexp.Vector3() { x = 0.0f, y = 0.0f, z = 1.0f };

            var projectExtent = IfcEngine.x86_64.sdaiGetEntityExtentBN(model.Model, Encoding.Unicode.GetBytes("IfcProject"));
            Int64 iFCProject = 0;

      
            // Only element 0 of the IfcProject extent is used; iFCProject starts at 0 before the
            // call.
            IfcEngine.x86_64.engiGetAggrElement(projectExtent, 0, sdaiINSTANCE, out iFCProject);
            units_collection = IFCUnit.LoadUnits(model.Model, iFCProject);

            IFCUnit lengthUnit = null;
            if (units_collection.TryGetValue("LENGTHUNIT", out lengthUnit))
            {

                // Prefix and name are joined and upper-cased, so "Milli" plus "metre" matches
                // "MILLIMETRE".
                switch ((lengthUnit.Prefix + lengthUnit.Name).ToUpper())
                {
                    case "MILLIMETRE":
                        data.units = Units.MILLIMETERS;
                        // 1000 / 3.280839895 gives about 304.8.
                        scale = (1000 / toMeters );
                        break;
                    case "METRE":
                        data.units = Units.METERS;
                        scale = (1 / toMeters);
                        break;
                    case "CENTIMETRE":
                        data.units = Units.CENTIMETERS;
                        scale = (100 / toMeters);
                        break;
                    case "KILOMETRE":
                        data.units = Units.KILOMETERS;
                        // 0.001 / 3.280839895 gives about 0.000305.
                        scale = (0.001 / toMeters);
                        break;
                    case "INCH":
                        data.units = Units.INCHES;
                        scale = 12.0;
                        break;
                    // Any unmatched unit name falls back to feet with scale 1.
                    default:
                        data.units = Units.FEET;
                        scale = 1;
                        break;
                }
            }
           
        }
    }
    class Levels
    {
    }
}
