/*
 * Sets up and tears down one export project through static state shared by both methods.
 * InitProject stores the export arguments, opens the project in feet, sets its base transform from
 * the given location, and registers a single scene derived from the file name. Close finishes
 * every registered scene, then closes the project, keeping a scene error ahead of a save error.
 * Close reads export_args, so InitProject must run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;


using vim;
using ralveto;
using vimexp;
using DorviLin;
using amazon.lib;

namespace Evvirel
{
    static class vimexpProject
    {
        /// <summary>
        /// Keyed by the scene id returned from AddScene. It stays null until InitProject runs, and
        /// Close skips closing scenes while it is null.
        /// </summary>
        static private Dictionary<string, Scene> m_scenes;
        static public vimexp.Project m_vib_project;
        static private ExportArgs export_args;

        static public void InitProject(string scene_name, ExportArgs axport_args, SProjectLocation pl, out UInt64 sceneId)
        {
            export_args = axport_args;

            vim.Vimexp2.SceneDescriptor scene_data = new vim.Vimexp2.SceneDescriptor();
            // The units are set before GetUnitScale is read, so the global scale is the one for
            // feet.
            scene_data.data.units = Units.FEET;
            ralveto.Utils.SetUnitScale(scene_data.GetUnitScale());

            m_vib_project = vim.Vimexp2.InitialProject.OpenProject(axport_args, scene_data.data, null);

            // Clearing the stack keeps properties from an earlier project out of this one.
            m_ProjectProps.Clear();

            m_scenes = new Dictionary<string, Scene>();
            ModelBasePoints cpt = new ModelBasePoints {
                survey_point = pl };
            m_vib_project.UpdateCurrentCadBasePoints(cpt);
            m_vib_project.BaseTransform = ralveto.Utils.GetModelAbsoluteLocation(cpt, export_args.export_params.positioning);

            string scene_id;
            // Only the file name is hashed, so "C:\a\model.pln" and "D:\b\model.pln" get the same
            // scene id.
            scene_id = Hash.Long(Path.GetFileName(scene_name)).ToString();

            // Only the first merge model is used, and it is null when no merge parameters are
            // given.
            CadModelMergeData md = export_args.scene_merge_params != null ?
                export_args.scene_merge_params.models[0] : null;

            vimexp.Project.Scene sc = m_vib_project.AddScene(scene_id, scene_name, Transform_d.CreateIdentity(), null, md);
            m_current_scene = new Scene(sc);
            m_current_scene.SceneDesc = new SceneDesc();
            // A fresh dictionary is created just above, so this Add holds the only entry and
            // cannot hit a duplicate key.
            m_scenes.Add(sc.sceneId, m_current_scene);
            sceneId = sc.node.unique_id;
        }

        public static ResultInfo Close(bool cancel)
        {
            // The result stays NoMesh when no scenes exist or no scene closes cleanly.
            ResultInfo total_close_res = new ResultInfo(Result.NoMesh, null);

            if (m_scenes != null)
            {
                Utilites.CreatePreview();
                foreach (KeyValuePair<string, Scene> sc in m_scenes)
                {
                    try
                    {
                        ResultInfo close_res = sc.Value.Close(m_vib_project, cancel);
                        // A scene with no meshes still counts as a successful close.
                        if (close_res.IsOk || close_res.res == Result.NoMesh)
                        {
                            total_close_res = ResultInfo.Ok;
                        }
                    }
                    catch (System.Exception e)
                    {
                        Log.WriteError("scene.Close", e);
                        total_close_res = new ResultInfo(Result.ExportError, e.Message);

                        // Once one scene throws, the remaining scenes are closed in cancel mode.
                        cancel = true;
                    }
                }
            }
            // The first argument is true whenever scene closing did not end Ok.
            ResultInfo save_res = vim.Vimexp2.InitialProject.Close(!total_close_res.IsOk, export_args.export_params.model3d);

            if (total_close_res.IsOk && (!save_res.IsOk))
            {
                total_close_res = save_res;
            }

            return total_close_res;
        }

        static public Scene m_current_scene = null;

        static private Stack<PropComponent> m_ProjectProps = new Stack<PropComponent>();

    }

}
