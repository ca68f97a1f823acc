using System;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace Evvirel
{
    // This is copy from vimexp.dll'c# code
    // it's need project   dependend data

    static class vimexpProject
    {
        public static vimexp.Project m_vib_project;
        public static Scene m_scene;

        /// <summary>
        /// Limit is held in feet and converted on each read, so it follows whatever scale SceneDesc
        /// reports.
        /// </summary>
        private const double _maxFarSceneDistFt = 100000;
        public static double maxFarSceneDist { get { return _maxFarSceneDistFt * SceneDesc.GetScale(); } }
        /// <summary>
        /// Squared form lets callers compare against squared distances without a square root.
        /// </summary>
        public static double maxFarSceneDistSq { get { return maxFarSceneDist * maxFarSceneDist; } }

        public static ulong EvvirelSceneUniqueId { get; private set; }


        /// <summary>
        /// The offset is fixed at the origin, so rotating it by the north angle always gives zero
        /// east-west and north-south; only the angle carries information.
        /// </summary>
        public static vim.SProjectLocation GetProjectLocation(Model currentModel)
        {
            double northDirection = currentModel.GetInfo().NorthDirection;
            const double x = 0;
            const double y = 0;
            const double z = 0;
            double cos = Math.Cos(northDirection);
            double sin = Math.Sin(northDirection);
            double x1 = x * cos + y * sin;
            double y1 = x * (-sin) + y * cos;

            // Angle and elevation are negated to turn the model's north into the project's
            // rotation.
            return new vim.SProjectLocation
            {
                EastWest = x1,
                NorthSouth = y1,
                Angle = -northDirection,
                Elevation = -z
            };
        }       

        /// <summary>
        /// Must run before Close, which uses the project and scene set here.
        /// </summary>
        public static void InitProject(Model model, vim.ExportArgs axport_args)
        {
            // without site location: open project

            SceneDesc scene_desc = new SceneDesc();
            m_vib_project = vim.Vimexp2.InitialProject.OpenProject(axport_args, scene_desc.data, null);


            // Base points are pushed to the project before the base transform is derived from
            // them.
            vim.ModelBasePoints szb = Evvirel.vimexpProject.GetModelBasePoints();
            m_vib_project.UpdateCurrentCadBasePoints(szb);

            vim.Transform_d xform = ralveto.Utils.GetModelAbsoluteLocation(szb, axport_args.export_params.positioning);
            m_vib_project.BaseTransform = xform;


            ModelInfo modelInfo = model.GetInfo();
            // A model with no path still gets a scene, named "unnamed".
            string path = !string.IsNullOrEmpty(modelInfo.ModelPath) ? modelInfo.ModelPath : "unnamed";
            string name = System.IO.Path.GetFileName(path);
            m_scene = new Scene(
                m_vib_project.AddScene(name, path, null),
                scene_desc
                );
            // Takes the id from the first scene, which is the one just added when the project
            // starts empty.
            EvvirelSceneUniqueId = m_vib_project.Scenes[0].node.unique_id;
        }

        /// <summary>
        /// Model axes are swapped to Y-up: model Z becomes y, and model X and Y become -x and -z.
        /// </summary>
        private static vim.ModelBasePoints GetModelBasePoints()
        {
            // dims: inch>ft; tekla forge

            // inverted transform (change sections yz, invert x):
            //(m11, m12, m13, m14)    (m11, m13, m12, m14)    (-m11, m13, -m12, -m14)
            //(m21, m22, m23, m24) -> (m31, m33, m32, m34) -> (-m31, m33, -m32, -m34)
            //(m31, m32, m33, m34)    (m21, m23, m22, m24)    (-m21, m23, -m22, -m24)
            //(m41, m42, m43, m44)    (m41, m43, m42, m44)    (-m41, m43, -m42, -m44)

            //Project Base Point offset from global 0,0,0
            BasePoint projectBasePoint = ProjectInfo.GetProjectBasePoint();

            //!!! in feet
            double conv_scale = SceneDesc.GetScale();

            //used from Revit exporter:
            // https://forge.autodesk.com/blog/announcing-revit-exporter-forge-design-automation
            // https://github.com/Autodesk-Forge/revit.exporter/blob/0889385450b881ba43ed7f8ceab14e9cea94ff3f/Exporters/DirectExporter/InteropExplorer/Exporters/DirectExporter/Shared/SiteLocationUtils.cs#L129

            vim.SProjectLocation PBP = new vim.SProjectLocation();
            // The survey point stays at default values when the model has no project base point.
            vim.ModelBasePoints mbp = new vim.ModelBasePoints() { survey_point = PBP };
            if (projectBasePoint != null)
            {
                Point global_pbp = projectBasePoint.ConvertToBasePoint(new Point(0, 0, 0));

                // Dividing by the scale turns model units into scene feet, e.g. 3048 / 304.8 = 10
                // when the scale is 304.8.
                PBP.EastWest = global_pbp.X / conv_scale;
                PBP.NorthSouth = global_pbp.Y / conv_scale;
                // Turns the angle to north into its complement of a full turn: 0.5 rad becomes
                // about 5.78 rad.
                PBP.Angle = Math.PI * 2 - projectBasePoint.AngleToNorth;
                PBP.Elevation = global_pbp.Z / conv_scale;
                mbp.project_base_point = new vim.Vector3d
                {
                    x = -projectBasePoint.LocationInModelX / conv_scale,
                    y = projectBasePoint.LocationInModelZ / conv_scale,
                    z = -projectBasePoint.LocationInModelY / conv_scale
                };
                
            }

            return mbp;
        }

       

        public static amazon.lib.ResultInfo Close(bool cancel)
        {
            amazon.lib.ResultInfo ret = amazon.lib.ResultInfo.Ok;
            // The scene is closed before the project it belongs to.
            m_scene.Close(m_vib_project, cancel);
            amazon.lib.ResultInfo project_ret = vim.Vimexp2.InitialProject.Close(cancel, true);
            // Keeps the first failure; a project close error is reported only if nothing failed
            // earlier.
            if (ret.IsOk && !project_ret.IsOk)
                ret = project_ret;
            return ret;
        }
    }
}
