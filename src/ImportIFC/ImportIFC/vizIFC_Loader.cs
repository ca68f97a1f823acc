/*
 * Imports an IFC file into a vimexp project through the static LoadIfc method. LoadIfc loads the
 * model, builds an IFCSceneDesc, derives the site location and unit scale, and opens the project.
 * It then adds a scene placed by the optional reference matrix and runs the scene export, levels,
 * grids and a viewpoint. Its finally block closes the scene, if one was created, and then the
 * project, and combines their results. m_scene, m_vib_project and pb are static, so each call
 * overwrites the values left by the previous call.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;


using vim;
using vimexp;
using amazon.lib;

using Evvirel;

namespace ImportIFC
{
    public static class vizIFC_Loader
    {
        public static IFC_Scene m_scene;              // Процедура экспорта сцены

        /// <summary>
        /// Set by OpenProject and passed to m_scene.Close in the finally block.
        /// </summary>
        static vimexp.Project m_vib_project = null;

        /// <summary>
        /// The finally block reads isCanceled from this bar to close the scene and project as
        /// canceled or not.
        /// </summary>
        private static Evvirel.ProgressBar pb;

        // SceneLoaderIfc::LoadIfc
        // Convert Ifc to vimexp's scene format by m_vib_project
        //
        public static ResultInfo LoadIfc(vim.ExportArgs exportArgs, String ifc_file_path, Evvirel.ProgressBar _pb)
        {
            pb = _pb;
            m_scene = null;
            // A missing file returns before the try, so no project is opened or closed.
            if (!File.Exists(ifc_file_path))
                return new ResultInfo(Result.ERROR, "Scene file doesn't exist : " + ifc_file_path);

            ResultInfo res = new ResultInfo(Result.OK);

            // The try statement is the body of the using, so its finally block runs and sets
            // ExtInfo before the stopwatch is disposed.
            using (var sw = new ralveto.Utils.LogStopwatch("Loading IFC"))
                try
                {
                    IFCModel ifcmodel = new IFCModel();
                    if (ifcmodel.Load(ifc_file_path))  // 1. load geometry information from ifc_file_path (LoadModel)
                    {
                        // Each PerformStep then adds 1/count, for example 0.005 for 200 items.
                        // That is below Step's 0.01 threshold, so single steps mostly appear
                        // through the 200 ms timer.
                        _pb.Maximum = ifcmodel.Items.Count;
                    }
                    else
                    {
                        // This return and the one after OpenProject still run the finally block.
                        // m_scene is still null there, so only the project is closed, and the
                        // close result does not replace the error being returned.
                        ResultInfo resError = new ResultInfo(Result.ERROR, "Error open IFC file");
                        res = resError;
                        return resError;
                    }

                    IFCSceneDesc sceneDesc = new IFCSceneDesc(ifcmodel);   // 2. create scene descriptor for recursive descending LoadIfcData
                    
                    vim.SProjectLocation sceneLocation = GetProjectLocation(ifcmodel, sceneDesc.GetUnitScale());
                    ralveto.Utils.SetUnitScale(sceneDesc.GetUnitScale());


                    m_vib_project = vim.Vimexp2.InitialProject.OpenProject(exportArgs, sceneDesc.data, null);
                    if (m_vib_project == null)
                    {
                        var resError = new ResultInfo(amazon.lib.Result.ERROR, "Ifc import: can't open Daltalia Project. Operation aborted");
                        res = resError;
                        return resError;
                    }

                    
                    vim.ModelBasePoints base_points = new vim.ModelBasePoints() { survey_point = sceneLocation, origin_transform = vim.Transform_d.CreateIdentity() };
                    m_vib_project.UpdateCurrentCadBasePoints(base_points);
                    
                    String scene_name = Path.GetFileName(ifc_file_path); // имя сцены - это имя файла
                    vim.Transform_d parentTransform = ralveto.Utils.ConvertLocationToRelative(/*prjLoc*/null, sceneLocation, supportHistory: false); // tranform сцены относительно проекта (обычно identify без параметров)

                    m_vib_project.BaseTransform = parentTransform;

                    // When scene_merge_params is present, only models[0] is used, so its model
                    // list must not be empty.
                    var param = exportArgs.scene_merge_params != null ? exportArgs.scene_merge_params.models[0] : null; // Global Settings: used Advanced settings
                    vim.VimedTreeNode reference_node = exportArgs.sceneReferenceLocation != null ? m_vib_project.SetReferenceMode() : null;

                    // Entries m00 to m02, m10 to m12 and m20 to m22 become the X, Y and Z basis
                    // vectors, and m30 to m32 become the origin. Without a reference location the
                    // scene uses the identity, and reference_node is null.
                    vim.Transform_d sceneReferenceMatrix = exportArgs.sceneReferenceLocation == null ?
                                        vim.Transform_d.CreateIdentity() :
                                        new vim.Transform_d()
                    {
                        BasisX = new vim.Vector3d { x = exportArgs.sceneReferenceLocation.m00, y = exportArgs.sceneReferenceLocation.m01, z = exportArgs.sceneReferenceLocation.m02 },
                        BasisY = new vim.Vector3d { x = exportArgs.sceneReferenceLocation.m10, y = exportArgs.sceneReferenceLocation.m11, z = exportArgs.sceneReferenceLocation.m12 },
                        BasisZ = new vim.Vector3d { x = exportArgs.sceneReferenceLocation.m20, y = exportArgs.sceneReferenceLocation.m21, z = exportArgs.sceneReferenceLocation.m22 },
                        Orig = new vim.Vector3d { x = exportArgs.sceneReferenceLocation.m30, y = exportArgs.sceneReferenceLocation.m31, z = exportArgs.sceneReferenceLocation.m32 }
                    };

                    vimexp.Project.Scene cuting_options = m_vib_project.AddScene(scene_name, ifc_file_path, sceneReferenceMatrix, reference_node, param);

                    m_scene = new IFC_Scene(cuting_options);
                    m_scene.AddDescriptor(sceneDesc);

                    // StartExport gets the same bar that pb holds, so a cancel during the export
                    // reaches the Close calls in the finally block.
                    m_scene.StartExport(ifcmodel, _pb);       // выполнить процедуру экспорта сцены
                    m_scene.AddLevelsAndGrids();
                    ViewPoints.CreateViewPoint(m_scene, scene_name, cuting_options.node.unique_id);

                }
                catch (Exception e)
                {
                    sw.ExceptionWasThrown = true;
                    Log.WriteError("LoadIfc", e);
                    // The error result is returned, but the finally block may overwrite res
                    // afterwards; the value returned is the one computed here.
                    return res = ResultInfo.FromException(e, "Ifc import");
                }
                finally
                {
                    // m_scene is static and is reset at the start of each import, so it holds only
                    // a scene created by this run.
                    if (m_scene != null)
                        res = m_scene.Close(m_vib_project, pb.isCanceled);      // закрыть файл с информацией о сцене
                    // The project close result is kept only when the scene closed well, so a
                    // scene-close failure is reported.
                    ResultInfo project_res = vim.Vimexp2.InitialProject.Close(pb.isCanceled, true);
                    if (res.IsOk)
                        res = project_res;
                    sw.ExtInfo = res.ToString();
                }

            return res;
        }

        /// <summary>
        /// Divides elements 9, 10 and 11 by scale; for example, 5 with scale 0.001 gives 5000. The
        /// angle is atan2(mat[1], mat[0]), so mat[0] = 0 and mat[1] = 1 give π/2. The array needs
        /// at least 12 elements.
        /// </summary>
        static vim.SProjectLocation GetProjectLocation(IFCModel ifcmodel, double scale)
        {
            double[] mat = ifcmodel.GetSiteLocationMatrix();
            vim.SProjectLocation loc = new vim.SProjectLocation();
            loc.EastWest = mat[9] / scale;
            loc.NorthSouth = mat[10] / scale;
            loc.Elevation = mat[11] / scale;
            loc.Angle = Math.Atan2(mat[1], mat[0]);
            return loc;
        }

        static int m_products_count = 0;
        static IFC_Prop_Component m_header_prop = null;
    }
}
