/*
 * Holds the static project and scene state for one export. InitProject opens the project, sets its
 * base points and base transform, and adds a scene named after the document file. Close then
 * finishes the scene, followed by the project. Other code reads these static fields, such as
 * toCamera using m_SceneDesc.m_scale, so InitProject must run before that code and before Close.
 */
using amazon.lib;
using System;
using System.IO;


using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;

using vim;
using vimexp;

using Rhino.UI;


namespace Evvirel
{
    static class vimexpProject
    {
        public static Scene m_scene = null;
        public static SceneDesc m_SceneDesc = null;
        public static string m_file_opened = String.Empty;
        private static Project m_vib_project = null;

        public static SProjectLocation GetProjectLocation()
        {
            double by = 0.0;
            double bx = 0.0;

            double cz = 0.0;
            double ca = 0.0;

            by = -by; bx = -bx; ca = ca - 0.0;
            double cosa = Math.Cos(ca), sina = Math.Sin(ca);
            double Y = by * cosa + bx * sina, X = by * -sina + bx * cosa;

            return new SProjectLocation()
            {
                EastWest = Y,
                NorthSouth = X,
                Angle = -ca,
                Elevation = cz
            };
        }

        public static void InitProject(ExportArgs args)
        {
            m_SceneDesc = new SceneDesc();
            SProjectLocation sl = new SProjectLocation();
            ModelBasePoints mbp = new ModelBasePoints() { survey_point = sl };

            m_vib_project = vim.Vimexp2.InitialProject.OpenProject(args, m_SceneDesc.data, null);
            m_vib_project.UpdateCurrentCadBasePoints(mbp);
            m_vib_project.BaseTransform = ralveto.Utils.GetModelAbsoluteLocation(mbp, args.export_params.positioning);

            // Name fallback order: the saved document path, then m_file_opened, then "unnamed";
            // GetFileName keeps the extension, so a path ending in house.3dm yields house.3dm.
            string doc_path = !string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Path) ? RhinoDoc.ActiveDoc.Path : (!string.IsNullOrEmpty(m_file_opened) ? m_file_opened : "unnamed");
            string scene_name = Path.GetFileName(doc_path);

            m_scene = new Scene(m_vib_project.AddScene(scene_name, doc_path, null));
            m_scene.SceneDesc = m_SceneDesc;
        }

        public static ResultInfo Close(bool cancel)
        {
            ResultInfo res = ResultInfo.Ok;

            // Without a scene from InitProject, reports EPrevOperationFailed and skips closing the
            // project.
            if (m_scene == null)
                return new ResultInfo(amazon.lib.Result.EPrevOperationFailed);

            try
            {
                m_scene.Close(m_vib_project, cancel);
            }
            catch (Exception e)
            {
                res = new ResultInfo(amazon.lib.Result.EUnhandled, e.Message);
                // A failed scene close forces the project close below to run in cancel mode.
                cancel = true;
            }

            ResultInfo r = vim.Vimexp2.InitialProject.Close(cancel, true);
            // A scene error takes precedence; the project close error is returned only when the
            // scene closed without error.
            if (res.IsOk && !r.IsOk)
                res = r;

            return res;
        }
    }
}
