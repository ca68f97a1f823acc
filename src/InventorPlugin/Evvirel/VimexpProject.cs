using System.IO;
using amazon.lib;
using Inventor;
using vim;
using vim.Vimexp2;

namespace Evvirel
{
    /// <summary>
    /// The export's project and the active document's scene (028's callers: InventorPlugin.OnExport opens it,
    /// Export3d and the scene's parts add to m_current_scene, VSHEETS writes into m_vib_project, Close ends both).
    /// </summary>
    class VimexpProject
    {
        public static vimexp.Project m_vib_project;
        public static Scene m_current_scene;
        /// <summary>The exported document's file (the sheets' owning model).</summary>
        public static string m_model_path;

        public VimexpProject(ExportArgs export_args, ApplicationAddInSite appSite)
        {
            SceneDesc scene_desc = new SceneDesc(appSite);
            m_vib_project = InitialProject.OpenProject(export_args, scene_desc.data, null);

            var cadbasepoints = new ModelBasePoints() { survey_point = new SProjectLocation() };
            m_vib_project.UpdateCurrentCadBasePoints(cadbasepoints);
            m_vib_project.BaseTransform = ralveto.Utils.GetModelAbsoluteLocation(cadbasepoints, export_args.export_params.positioning);

            Document doc = appSite.Application.ActiveDocument;
            m_model_path = doc == null ? "unnamed" : !string.IsNullOrEmpty(doc.FullFileName) ? doc.FullFileName : doc.DisplayName;
            m_current_scene = new Scene(m_vib_project.AddScene(Path.GetFileName(m_model_path), m_model_path, null), scene_desc, export_args);
        }

        /// <summary>Closes the scene, then the project (deleted when cancel is set); the first error is kept.</summary>
        public ResultInfo Close(bool cancel, bool export3d)
        {
            ResultInfo ret = m_current_scene.Close(m_vib_project, cancel);
            ResultInfo project_ret = InitialProject.Close(cancel, export3d);
            if (ret.IsOk && !project_ret.IsOk)
                ret = project_ret;
            return ret;
        }
    }
}
