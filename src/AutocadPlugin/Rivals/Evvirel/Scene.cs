/*
 * Holds the AutoCAD-side state of an export: the active transaction, export arguments, the
 * drawing's folder and the material stream. The constructor stores the scene description and
 * arguments, clears the transform stack, finds the active document's file and keeps its directory,
 * and logs the start time. Other classes reach this state through vimexpProject.m_current_scene.
 */
namespace Evvirel
{
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using Autodesk.AutoCAD.Colors;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.GraphicsInterface;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.Aec.DatabaseServices;
    using Evvirel;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using vim;
    using vimexp;




    class Scene : vimexp.Scene
    {
        /// <summary>
        /// Has to be set before MaterialDesc.UpdateByExtendedMaterial runs, because materials are
        /// opened through it.
        /// </summary>
        public Transaction current_transaction;

        public vim.ExportArgs m_ExportArg;

        private CultureInfo m_culture = new CultureInfo("en-US");
        public string m_dwg_file_path = string.Empty;

        /// <summary>
        /// m_dwg_file_path holds the directory found in the constructor, so this returns that
        /// directory's last segment, or an empty string if the lookup failed.
        /// </summary>
        protected override string SceneName => Path.GetFileName(m_dwg_file_path);

        DateTime m_StartedExportTime;

        public Scene(vimexp.Project.Scene sc, SceneDesc sd, vim.ExportArgs exp_args) : base(sc, false)
        {
            m_sceneDesc = sd;
            m_ExportArg = exp_args;
            TransformStack.Clear();

            Autodesk.AutoCAD.DatabaseServices.HostApplicationServices hostServ = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current;
            try
            {
                // If finding the file throws, the error is traced and the path stays empty.
                m_dwg_file_path = System.IO.Path.GetDirectoryName(hostServ.FindFile(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database, Autodesk.AutoCAD.DatabaseServices.FindFileHint.Default));
            }
            catch (System.Exception ex)
            {
                Trace.TraceError(String.Format("Clear scene exception: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
            m_StartedExportTime = System.DateTime.Now;

            // Formatting with en-US keeps the "F" date text the same on any machine culture.
            Trace.WriteLine(String.Format("Scene export started {0} \nScene name = {1}", m_StartedExportTime.ToString("F", m_culture), Path.GetFileNameWithoutExtension(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name)));
        }

        public Autodesk.Aec.DatabaseServices.StreamCollectMaterials m_stream;

        public bool HasMeshes()
        {
            // True as soon as m_meshes holds any element.
            return m_meshes.Any();
        }
    }
}
