/*
 * Keeps the vim export project and its scenes in static state. InitProject must run first: it
 * creates the scene dictionary, opens the project from the active model with survey base points
 * and a base transform, and adds one scene keyed by a hash of the file path. That scene becomes
 * current, and ViewPoints.AddViewpoint reads its UOR per storage. AddScene, GetScene and
 * SetUpCurrentScene manage the dictionary. Close closes every scene and then the project.
 */
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;

using System;
using System.Collections.Generic;
using vim;
using vimexp;

namespace Evvirel
{
    internal class vimexpProject
    {
        public static Project m_vib_project;

        public static Scene m_current_scene { get; private set; }

        public static Dictionary<string, Scene> m_scenes { get; private set; }

        public static void InitProject(ExportArgs export_args, out ulong sceneId)
        {
            m_scenes = new Dictionary<string, Scene>();

            DgnModel model = Session.Instance.GetActiveDgnModel();

            string docPath = model.GetDgnFile().GetFileName();

            // The cleaned path is used both as the scene name and as the input to the hash, so the
            // same file always yields the same scene id.
            docPath = Utils.RemoveIllegalCharters(docPath);

            SProjectLocation project_location = GetProjectLocation();

            SceneDesc sceneDesc = new SceneDesc(model);
            ralveto.Utils.SetUnitScale(sceneDesc.GetUnitScale());

            m_vib_project = vim.Vimexp2.InitialProject.OpenProject(export_args, sceneDesc.data, (SiteLocation)null);

            var cadbasepoints = new ModelBasePoints()
            {
                survey_point = project_location,
            };
            m_vib_project.UpdateCurrentCadBasePoints(cadbasepoints);

            m_vib_project.BaseTransform = ralveto.Utils.GetModelAbsoluteLocation(cadbasepoints, export_args.export_params.positioning);

            string hashedSceneId = vim.Hash.Long(docPath).ToString();

            // Only the first model in scene_merge_params is passed to AddScene. When there are no
            // merge params, null is passed.
            var mergeModel = export_args.scene_merge_params != null ? export_args.scene_merge_params.models[0] : null;
            m_vib_project.findVimedTreeNode(hashedSceneId, Transform_d.CreateIdentity(), (CadModelMergeData)null);
            var scene = m_vib_project.AddScene(hashedSceneId, docPath, Transform_d.CreateIdentity(), (VimedTreeNode)null, mergeModel);
            m_current_scene = new Scene(scene, sceneDesc, docPath);

            // The dictionary key is scene.sceneId, while the out parameter returns the node's
            // unique_id, which is a different identifier.
            m_scenes.Add(scene.sceneId, m_current_scene);
            sceneId = scene.node.unique_id;
        }

        public static void AddScene(Scene scene, string docId)
        {
            // A duplicate docId is ignored, so the scene that was added first stays in place.
            if (!m_scenes.ContainsKey(docId))
            {
                m_scenes.Add(docId, scene);
            }
        }

        public static void SetUpCurrentScene(Scene scene)
        {
            m_current_scene = scene;
        }

        public static Scene GetScene(string sceneId)
        {
            // An unknown sceneId yields null rather than an exception.
            if (m_scenes.ContainsKey(sceneId))
            {
                return m_scenes[sceneId];
            }
            return null;
        }

        /// <summary>
        /// Each scene is closed before the project itself. The result is Ok unless the project
        /// close fails, and the scene closes contribute nothing to it.
        /// </summary>
        public static amazon.lib.ResultInfo Close(bool cancel, ExportArgs export_args)
        {
            amazon.lib.ResultInfo result = amazon.lib.ResultInfo.Ok;
            foreach (Scene scene in m_scenes.Values)
            {
                scene.Close(m_vib_project, cancel);
            }
            var loc = m_vib_project.LinkLoc;

            amazon.lib.ResultInfo closeResult = vim.Vimexp2.InitialProject.Close(cancel, true);
            if (result.IsOk && !closeResult.IsOk)
            {
                result = closeResult;
            }
            return result;
        }

        /// <summary>
        /// Latitude, longitude, elevation and angle are fixed at 0.0 here, so every field of the
        /// returned location is zero. With a nonzero alpha, the formula rotates the negated
        /// coordinates, and with alpha 0, easting would be -latitude and northing -longitude.
        /// </summary>
        public static SProjectLocation GetProjectLocation()
        {
            double latitude = 0.0;
            double longitude = 0.0;
            double elevation = 0.0;
            double angle = 0.0;

            double Y = -latitude;
            double X = -longitude;
            double alpha = angle;
            // -alpha because of the conventions differences between J3D library and Revit WCS:
            // positive alpha is clockwise in J3D and counterclockwise in Revit
            // as J3d stores a rotation angle between Survey Point and Project Base Point it needs reverse angle adjustment
            double easting = Y * Math.Cos(alpha) + X * Math.Sin(alpha);
            double northing = Y * -Math.Sin(alpha) + X * Math.Cos(alpha);
            var loc = new SProjectLocation
            {
                EastWest = easting,
                NorthSouth = northing,
                Angle = -alpha,
                Elevation = -elevation
            };
            return loc;
        }
    }
}
