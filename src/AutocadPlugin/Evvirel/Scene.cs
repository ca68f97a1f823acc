using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Diagnostics;

using System.Windows.Forms;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;

using Autodesk.Aec.Modeler;

using vim;
using vimexp;


namespace Evvirel
{
    /// <summary>
    /// Per-export state: the export arguments, the drawing folder and the transaction that
    /// materials read through.
    /// </summary>
    class Scene : vimexp.Scene
    {
        /// <summary>
        /// m_dwg_file_path holds a directory, so the name is its last folder, e.g. a folder ending
        /// in \site gives "site".
        /// </summary>
        protected override string SceneName
        {
            get { return Path.GetFileName( m_dwg_file_path ); }
        }
        /// <summary>
        /// A fixed culture keeps the logged start time in one format on any locale.
        /// </summary>
        private System.Globalization.CultureInfo m_culture = new System.Globalization.CultureInfo( "en-US" );

        public string m_dwg_file_path = string.Empty;

        /// <summary>
        /// Must be open before MaterialDesc.UpdateByExtendedMaterial runs, because materials are
        /// opened through it.
        /// </summary>
        public Autodesk.AutoCAD.DatabaseServices.Transaction current_transaction = null;

        public vim.ExportArgs m_ExportArg;

        private DateTime m_StartedExportTime;

        public Autodesk.Aec.DatabaseServices.StreamCollectMaterials m_stream = null;
        public Scene( vimexp.Project.Scene sc, SceneDesc sd, ExportArgs exp_args ) : base(sc, false)
        {
            m_sceneDesc = sd;
            m_ExportArg = exp_args;
            TransformStack.Clear();

            HostApplicationServices hostApplicationServices = HostApplicationServices.Current;
            try
            {
                // If the lookup throws, the error is traced and the path stays empty, so SceneName
                // is empty.
                m_dwg_file_path = System.IO.Path.GetDirectoryName(hostApplicationServices.FindFile(
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name, 
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database,
                        FindFileHint.Default));
            }
            catch(System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(string.Format("Clear scene exception: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }

            m_StartedExportTime = DateTime.Now;
            System.Diagnostics.Trace.WriteLine( string.Format( "Scene export started {0} \nScene name = {1}", 
                                                                m_StartedExportTime.ToString("F", m_culture),
                                                                Path.GetFileNameWithoutExtension(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name) ) );
        }


        /// <summary>
        /// True once any mesh has been added.
        /// </summary>
        public bool HasMeshes()
        {
            return m_meshes.Any();
        }
    }

    /// <summary>
    /// Default camera at the origin looking along +X with +Y up; units come from the active
    /// drawing.
    /// </summary>
    class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public SceneDesc()
        {
            this.data.cam_pos = new vimexp.Vector3() { x = 0, y = 0, z = 0 };
            this.data.cam_up = new vimexp.Vector3() { x = 0, y = 1, z = 0 };
            this.data.cam_dir = new vimexp.Vector3() { x = 1, y = 0, z = 0 };

            UnitsValue unitsValue = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.Insunits;
            switch ( unitsValue )
            {
                case UnitsValue.Meters:
                    this.data.units = Units.METERS;
                    break;
                case UnitsValue.Centimeters:
                    this.data.units = Units.CENTIMETERS;
                    break;
                case UnitsValue.Millimeters:
                    this.data.units = Units.MILLIMETERS;
                    break;
                case UnitsValue.Feet:
                    this.data.units = Units.FEET;
                    break;
                case UnitsValue.Inches:
                    this.data.units = Units.INCHES;
                    break;
                case UnitsValue.Yards:
                    this.data.units = Units.YARDS;
                    break;
                case UnitsValue.Kilometers:
                    this.data.units = Units.KILOMETERS;
                    break;
                case UnitsValue.Miles:
                    this.data.units = Units.MILES;
                    break;
                case UnitsValue.Microns:
                    this.data.units = Units.MICROMETERS;
                    break;
                case UnitsValue.Mils:
                    this.data.units = Units.MILS;
                    break;
                case UnitsValue.MicroInches:
                    this.data.units = Units.MICROINCHES;
                    break;
                // Unitless and any unlisted INSUNITS value fall back to inches.
                default:
                    this.data.units = Units.INCHES;
                    break;
            }
        }
    }
}
