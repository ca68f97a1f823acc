namespace Evvirel
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.GraphicsInterface;

    /// <summary>
    /// Defines the <see cref="EvvirelContext" /> class.
    /// </summary>
    public class EvvirelContext : Autodesk.AutoCAD.GraphicsInterface.Context
    {
        /// <summary>
        /// Stored but not read by any member shown.
        /// </summary>
        private Entity m_ent;

        /// <summary>
        /// Initializes a new instance of the <see cref="EvvirelContext"/> class.
        /// </summary>
        /// <param name="ent">The ent<see cref="Entity"/>.</param>
        public EvvirelContext(Entity ent)
        {
            m_ent = ent;

        }

        /// <summary>
        /// Gets the Database.
        /// </summary>
        public override Database Database => HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// Gets a value indicating whether IsBoundaryClipping.
        /// </summary>
        public override bool IsBoundaryClipping => false;

        /// <summary>
        /// Gets a value indicating whether IsPlotGeneration.
        /// </summary>
        public override bool IsPlotGeneration => false;

        /// <summary>
        /// Gets a value indicating whether IsPostScriptOut.
        /// </summary>
        public override bool IsPostScriptOut => false;

        /// <summary>
        /// Gets a value indicating whether IsNesting.
        /// </summary>
        public override bool IsNesting => true;

    }
}
