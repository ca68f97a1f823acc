/*
 * Sets up and tears down one export project for the active drawing, using static state.
 * InitProject must run first. It sets the unit scale, opens the project with a new scene
 * description, and fixes the base points and base transform. When 3D export is requested it also
 * registers one scene under its id and makes it m_current_scene, which drawing callbacks add
 * components to. Close then closes each registered scene and afterwards the project, folding their
 * results into one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using amazon;
using ralveto;
using vim;
using public_lib = amazon.lib;
using Log = amazon.lib.Log;

namespace Evvirel
{
    static class vimexpProject
    {
        /// <summary>
        /// Scenes keyed by scene id. Null until InitProject runs, which is why Close checks it
        /// before iterating.
        /// </summary>
        static Dictionary<string, Scene> m_scenes;
        /// <summary>
        /// Project opened by InitProject. Scenes are added to it, and it is passed to each Scene
        /// when that scene closes.
        /// </summary>
        public static vimexp.Project m_vib_project;
        /// <summary>
        /// Scene that export callbacks add components to. It is set only when model3d export is on.
        /// </summary>
        public static Scene m_current_scene = null;
        private static SceneDesc m_SceneDesc = null;
        static public void InitProject(ExportArgs export_args, Document _doc)
        {
            // The unit scale is set before the project opens, so later conversions already use it.
            ralveto.Utils.SetUnitScale(Utils.GetScale());
            // A new scene description per project. Its data goes to OpenProject and the same
            // object goes to each Scene built below.
            m_SceneDesc = new SceneDesc();
            m_vib_project = vim.Vimexp2.InitialProject.OpenProject(export_args, m_SceneDesc.data, null);

            vim.SProjectLocation projectLocation = GetProjectLocation();
            var base_points = new ModelBasePoints
            {
                survey_point = projectLocation,
                origin_transform =  Transform_d.CreateIdentity()
            };
            m_vib_project.UpdateCurrentCadBasePoints(base_points);


            // The base transform is derived from the same location that was set as the survey
            // point, so both describe one placement.
            Transform_d rtransform = ralveto.Utils.ConvertLocationToRelative(null, projectLocation);
            m_vib_project.BaseTransform = rtransform;
            // Clearing here keeps property components from a previous export out of this one.
            m_ProjectProps.Clear();

            m_scenes = new Dictionary<string, Scene>();

            // Only the file name, not the full path, becomes the document id and the scene id.
            docId = Path.GetFileName(_doc.Name);
            if (export_args.export_params.model3d)
            {
                // Only the first merge model is used; without merge parameters the scene gets
                // null.
                vim.CadModelMergeData scene_merge_data = export_args.scene_merge_params != null ? export_args.scene_merge_params.models[0] : null;
                vimexp.Project.Scene vscene = m_vib_project.AddScene(docId, _doc.Name, vim.Transform_d.CreateIdentity(), null, scene_merge_data);
                m_current_scene = new Scene(vscene, m_SceneDesc, export_args);
                m_scenes.Add(vscene.sceneId, m_current_scene);
            }
        }

        /// <summary>
        /// One scene closing Ok sets the scene result to Ok, and a failure is kept only while no
        /// scene has succeeded, but an exception always overwrites it. Example: A Ok, B throws, C
        /// Ok gives Failed then Ok, with C and the project closed cancelled.
        /// </summary>
        public static public_lib.ResultInfo Close(bool cancel, bool export3d)
        {
            public_lib.ResultInfo scenes_result = public_lib.ResultInfo.Ok;
            bool any_scene_ok = false;
            if (m_scenes != null)
            {
                foreach (var item in m_scenes)
                {
                    try
                    {
                        public_lib.ResultInfo res_info = item.Value.Close(m_vib_project, cancel);
                        if (res_info.IsOk)
                        {
                            scenes_result = public_lib.ResultInfo.Ok; // The idea is to have one valid scene.
                            any_scene_ok = true;
                        }
                        else if (!any_scene_ok)
                            scenes_result = res_info;
                    }
                    catch (System.Exception ex)
                    {
                        Log.WriteError("vimexpProject.Close", ex);
                        scenes_result = new public_lib.ResultInfo(public_lib.Result.Failed, ex.Message);
                        // The raised cancel flag reaches the remaining scenes and the project
                        // close below.
                        cancel = true;
                    }
                }
            }

            // Runs even when scenes failed or m_scenes is null, passing the possibly raised cancel
            // flag.
            public_lib.ResultInfo result = vim.Vimexp2.InitialProject.Close(cancel, export3d);

            // A project failure is reported only when the scenes themselves came out Ok, so a
            // scene error is not hidden by it.
            if (scenes_result.IsOk && !result.IsOk)
                scenes_result = result;
            return scenes_result;
        }       

        private static Stack<PropComponent> m_ProjectProps = new Stack<PropComponent>();

        public static string docId = string.Empty;
   
        /// <summary>
        /// Rotates the negated easting and northing by the angle to get a relative location. With
        /// every input fixed at zero, cos is 1 and sin is 0, so each returned field is zero.
        /// </summary>
        public static SProjectLocation GetProjectLocation()
        {
            double LocE = 0;
            double LocN = 0;
            double LocH = 0;
            double RotAngle = 0;

            double localE = -LocE;
            double localN = -LocN;
            RotAngle = 0;

            // rotate coordinates by angle
            double cosTheta = Math.Cos(RotAngle);
            double sinTheta = Math.Sin(RotAngle);

            double relE = localE * cosTheta + localN * sinTheta;
            double relN = localE * -sinTheta + localN * cosTheta;

            return new SProjectLocation
            {
                EastWest = relE,
                NorthSouth = relN,

                Angle = -RotAngle,
                Elevation = -LocH
            };
        }


    }
}
