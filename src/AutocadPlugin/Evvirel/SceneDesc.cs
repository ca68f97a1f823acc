/*
 * Sets up the exporter's scene descriptor with a fixed default camera and a unit taken from the
 * active drawing's INSUNITS setting. All of this happens in the constructor, so the result
 * reflects whichever drawing is active when a SceneDesc is created.
 */
namespace Evvirel
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using vimexp;

    class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        /// <summary>
        /// The default camera sits at the origin, looks along +X and has +Y up. Units follow the
        /// drawing's INSUNITS.
        /// </summary>
        public SceneDesc()
        {
            data.cam_pos = new vimexp.Vector3 { x = 0, y = 0, z = 0 };
            // The up vector (0,1,0) and the view direction (1,0,0) are perpendicular, so the
            // camera frame is well formed.
            data.cam_up =  new vimexp.Vector3 { x = 0, y = 1, z = 0 };
            data.cam_dir = new vimexp.Vector3 { x = 1, y = 0, z = 0 };

            // Units come from the active document's database, not from a database passed in, so
            // creating this while another drawing is active gives that drawing's units.
            UnitsValue u = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.Insunits;
            switch (u)
            {
                case UnitsValue.Millimeters:
                    data.units = Units.MILLIMETER;
                    break;
                case UnitsValue.Centimeters:
                    data.units = Units.CENTIMETER;
                    break;
                case UnitsValue.Meters:
                    data.units = Units.METER;
                    break;
                case UnitsValue.Inches:
                    data.units = Units.INCH;
                    break;
                case UnitsValue.Feet:
                    data.units = Units.FOOT;
                    break;
                case UnitsValue.Decimeters:
                    data.units = Units.DECIMETER;
                    break;
                case UnitsValue.Yards:
                    data.units = Units.YD;
                    break;
                case UnitsValue.Miles:
                    data.units = Units.MILE;
                    break;
                case UnitsValue.Mils:
                    data.units = Units.MIL;
                    break;
                // Microns and micrometers are the same length unit, so the scale is unchanged.
                case UnitsValue.Microns:
                    data.units = Units.MICROMETER;
                    break;
                case UnitsValue.Kilometers:
                    data.units = Units.KILOMETER;
                    break;
                // Any unit not listed, including unitless drawings, falls back to INCH.
                default:
                    data.units = Units.INCH;
                    break;
            }

        }
    }
}
