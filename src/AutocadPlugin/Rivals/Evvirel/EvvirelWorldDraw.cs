using Autodesk.AutoCAD.GraphicsInterface;

namespace Evvirel
{
    using amazon.lib;
    using Autodesk.Aec.DatabaseServices;
    using Autodesk.Aec.Modeler;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using Autodesk.AutoCAD.Colors;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using vim.Vimexp2;

    using Color = Autodesk.AutoCAD.Colors.Color;
    using Matrix3d = Autodesk.AutoCAD.Geometry.Matrix3d;

    /// <summary>
    /// Defines the <see cref="EvvirelWorldDraw"/> class for emulate WorldDraw module of AutoCAD.
    /// </summary>
    internal class EvvirelWorldDraw : WorldDraw
    {
        /// <summary>
        /// The m_geometry.
        /// </summary>
        private readonly EvvirelWorldGeometry m_geometry;

        /// <summary>
        /// The m_context.
        /// </summary>
        private readonly Context m_context;

        /// <summary>
        /// The m_sub_entity_traits.
        /// </summary>
        private readonly SubEntityTraits m_sub_entity_traits;

        /// <summary>
        /// The m_doc.
        /// </summary>
        private readonly Autodesk.AutoCAD.ApplicationServices.Document m_doc;

        /// <summary>
        /// The m_db.
        /// </summary>
        private readonly Database m_db;

        /// <summary>
        /// The m_ed.
        /// </summary>
        private readonly Editor m_ed;
        /// <summary>
        /// Reset to false by every constructor call, so it only reflects the most recent draw
        /// session. Nothing shown sets it to true.
        /// </summary>
        public static bool isSuccessExport;

        /// <summary>
        /// Initializes a new instance of the <see cref="EvvirelWorldDraw"/> class.
        /// </summary>
        /// <param name="br_color">The br_color<see cref="Color"/>.</param>
        /// <param name="mesh">The mesh<see cref="Component_Mesh"/>.</param>
        /// <param name="ent">The ent<see cref="Entity"/>.</param>
        public EvvirelWorldDraw(Color br_color, Entity ent, Geo geo, Component_Mesh mesh = null)
        {
            // Bound to the active document at construction. An entity from another open drawing
            // would still be paired with this document's database and editor.
            m_doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            m_db = m_doc.Database;
            m_ed = m_doc.Editor;
            // The geometry is built first because the traits object below holds a reference to it,
            // so material changes reach the geometry.
            this.m_geometry = new EvvirelWorldGeometry(br_color, ent, geo, mesh);
            this.m_context = new EvvirelContext(ent);
            // Setting Material on these traits writes through to m_geometry.m_acad_current_matId.
            // That is how later Mesh and Shell calls learn the active material.
            this.m_sub_entity_traits = new EvvirelSubEntityTraits(this.m_geometry);
            isSuccessExport = false;
        }

        /// <summary>
        /// Gets the Geometry.
        /// </summary>
        public override Autodesk.AutoCAD.GraphicsInterface.WorldGeometry Geometry => this.m_geometry;

        /// <summary>
        /// Gets the Context.
        /// </summary>
        public override Context Context => this.m_context;

        /// <summary>
        /// The Deviation.
        /// </summary>
        /// <param name="deviationType">The deviationType<see cref="DeviationType"/>.</param>
        /// <param name="pointOnCurve">The pointOnCurve<see cref="Point3d"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        public override double Deviation(DeviationType deviationType, Point3d pointOnCurve) {
            // A fixed tessellation deviation of 0.5, whatever the deviation type or point.
            // Changing it changes the triangle density of every curved surface exported.
            return 0.5;
        }
        
        /// <summary>
        /// Gets a value indicating whether IsDragging.
        /// </summary>
        public override bool IsDragging => false;

        /// <summary>
        /// Gets the NumberOfIsolines.
        /// </summary>
        public override int NumberOfIsolines => 10;

        /// <summary>
        /// Gets the RawGeometry.
        /// </summary>
        public override Autodesk.AutoCAD.GraphicsInterface.Geometry RawGeometry => this.m_geometry;

        /// <summary>
        /// Gets a value indicating whether RegenAbort.
        /// </summary>
        public override bool RegenAbort => false;

        /// <summary>
        /// Gets the RegenType.
        /// </summary>
        public override RegenType RegenType => RegenType.RenderCommand;

        /// <summary>
        /// Gets the SubEntityTraits.
        /// </summary>
        public override SubEntityTraits SubEntityTraits => this.m_sub_entity_traits;
    }
}
