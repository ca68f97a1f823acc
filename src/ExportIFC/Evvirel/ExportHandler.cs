/*
 * Receives export callbacks for scenes, groups, levels, meshes and objects, and passes each one to
 * a scene model that builds IFC entities. There are two parallel handlers, one for IFC4 geometry
 * and one for IFC2x3. OnSceneBegin creates the scene model, so it must run before any group,
 * level, mesh or object callback of that scene. In federated mode each scene gets its own new
 * store, which OnSceneEnd saves to dir_project and disposes; otherwise every scene writes into the
 * one store given to the constructor, and OnSceneEnd only logs. Per scene, the start step (0.01),
 * all meshes (0.6) and all objects (0.34) add up to 0.95 of progress_factor.
 */
using amazon.lib;

using System;
using System.Collections.Generic;
using System.IO;
using Xbim.Ifc4.ActorResource;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.UtilityResource;
using Xbim.Ifc;
using Xbim.Ifc2x3;
using Xbim.Ifc2x3.Kernel;
using Xbim.Ifc2x3.Interfaces;
using Xbim.Ifc2x3.ProductExtension;
using vim;
using vimexp;
using vimed;
using Xbim.Ifc2x3.PropertyResource;
using System.Threading;

using MeshObject = vimed.MeshObject;
namespace Evvirel
{
    /// <summary>
    /// IFC4 handler: scene geometry is built through SCModel4 on the current store.
    /// </summary>
    internal class ExportHandler4 : IExporHandler, vimed.IExporter
    {
        private static object locker = new object();
        /// <summary>
        /// Store that the current scene writes into. Without federation it is the constructor's
        /// store; with federation it is a per-scene store made in OnSceneBegin and dropped by
        /// Clear.
        /// </summary>
        private IfcStore m_model;
        private ArgsExportIFC.IFCType m_ifc_type;
        private IfcStore federated_model;
        private ISCModel<TriangulatedFaceSet> current_scene;
        private bool b_federate;
        private string dir_project;
        private ralveto.ProgressAsyncInterface progress;
        /// <summary>
        /// Share of the overall progress this handler may use; every progress.inc below is
        /// multiplied by it.
        /// </summary>
        private double progress_factor;

        private double progress_mesh_factor;
        private double progress_obj_factor;

        private int mesh_count;
        private int obj_count;

        /// <summary>
        /// A null list selects every scene. Otherwise only names that match an entry exactly
        /// (ordinal, case-sensitive string equality) pass, so an empty list selects none.
        /// </summary>
        public bool haveToProcess(string scene_name)
        {
            if (scenes_for_export == null)
                return true;

            foreach (var s in scenes_for_export)
                if (s == scene_name)
                    return true;

            return false;
        }

        public List<string> scenes_for_export { get; set; }
        public bool IsCancel { get; set; }

        /// <summary>
        /// Splits 0.34 of the share evenly over the objects: with 200 objects each OnObject adds
        /// 0.0017 × progress_factor. A count of 0 gives an infinite factor, because double division
        /// does not throw; OnObject's obj_count &gt; 0 check keeps it from being applied there.
        /// </summary>
        public void OnSetObjectsCount(int count)
        {
            obj_count = count;
            progress_obj_factor = 0.34 / count;           
        }
        /// <summary>
        /// Splits 0.6 of the share over the meshes: 300 meshes give 0.002 each, before scaling by
        /// progress_factor.
        /// </summary>
        public void OnSetMeshCount(int count)
        {
            mesh_count = count;
            progress_mesh_factor = 0.6 / count;
        }

        /// <summary>
        /// The given store becomes the working model only when not federating; in federated mode a
        /// store is created per scene in OnSceneBegin.
        /// </summary>
        public ExportHandler4(IfcStore model, ArgsExportIFC.IFCType ifc_type, string dir_project, bool federate, List<string> scenes_for_export,
            double progress_factor, ralveto.ProgressAsyncInterface progress, CancellationToken token)
        {
            m_ifc_type = ifc_type;

            this.progress = progress;
            // The listener sets IsCancel and then calls ThrowIfCancellationRequested, which throws
            // OperationCanceledException from inside the callback if the token is already
            // cancelled.
            if (progress != null)
                progress.AddCancelRequestListener(() => { IsCancel = true; token.ThrowIfCancellationRequested(); });
            this.progress_factor = progress_factor;


            this.dir_project = dir_project;
            this.scenes_for_export = scenes_for_export;

            b_federate = federate;
            if (federate)
                federated_model = model;
            else
                m_model = model;


            IsCancel = false;
        }

        /// <summary>
        /// Needs current_scene from OnSceneBegin. Unlike the mesh and object callbacks, any
        /// exception here reaches the caller.
        /// </summary>
        public bool OnGroupBigin(ObjectDescripData gr_props)
        {
            current_scene.GroupBigin(gr_props);
            
            return true;
        }

        public bool OnGroupEnd()
        {
            current_scene.GroupEnd();
            return true;
        }

        public bool OnMeshData(MeshData mesh)
        {
            // Any failure while reporting progress or adding the mesh is swallowed without
            // logging, and true is still returned, so the export goes on with the next mesh.
            try
            {
                if (progress != null)
                {
                    mesh_count--;
                    progress.inc((float)(progress_mesh_factor * progress_factor), "mesh parse");
                }

                current_scene.AddMeshToModel(mesh);
            }
            catch (Exception)
            {
            }

            return true;
        }

        public bool OnObject(MeshObject obj)
        {
            try
            {
                // Objects past the announced count are still created but no longer advance
                // progress.
                if (progress != null && obj_count > 0)
                {
                    obj_count--;
                    progress.inc((float)(progress_obj_factor * progress_factor), "obj parse");
                }

                current_scene.CreateObject(obj);
            }
            catch (Exception)
            {
            }

            return true;
        }

        public bool OnSceneBegin(SceneInst sceneInst, double unit_scale)
        {
            // Federated export gets a fresh store per scene, named after SceneName, so each scene
            // ends up in its own file.
            if (b_federate)
            {
                Utils.WriteToLog($"Create modele for Federated model: {sceneInst.node.SceneName}");
                m_model = Utils.CreateandInitModel(sceneInst.node.SceneName, false, m_ifc_type);
            }
            
            if (progress != null)
                progress.inc((float)(0.01*progress_factor), "Scene started");
            Utils.WriteToLog($"OnSceneBegin: {sceneInst.node.SceneName}");
            // Replaces the previous scene model; all later callbacks for this scene go to this
            // one.
            current_scene = new SCModel4(m_model, sceneInst, unit_scale);
                     
            return true;
        }

        public bool OnSceneEnd(SceneInst sceneInst)
        {
            // The file name comes from display_name, not SceneName: display_name "Tower.rvt" gives
            // "Tower.ifc", which is written into dir_project.
            string file_name = Path.GetFileNameWithoutExtension(sceneInst.node.display_name) + ".ifc";
            if (b_federate)
            {
                // If saving fails, the error is logged and printed, the store is neither disposed
                // nor cleared, and true is still returned.
                try
                {
                    file_name = Path.Combine(dir_project, file_name);
                    Utils.WriteToLog($"Scene {file_name} start writing");
                    // Saves in IFC format, then disposes the store and clears references, so the
                    // next OnSceneBegin starts from a new store.
                    m_model.SaveAs(file_name, Xbim.IO.StorageType.Ifc);
                    Utils.WriteToLog($"{file_name} has been successfully written");
                    m_model.Dispose();
                    Clear();
                }
                catch (Exception e)
                {
                    Utils.WriteToLog($"Failed to save {file_name}");
                    Utils.WriteToLog(e.Message);
                    Console.WriteLine("Failed to save {0}", file_name);
                }
            }
            else
            {
                Utils.WriteToLog($"OnSceneEnd: {sceneInst.node.SceneName}");
            }

            return true;
        }

        /// <summary>
        /// Requires current_scene; exceptions from CreateLevels are not caught.
        /// </summary>
        public bool OnLevels(Dictionary<int, Level> levels)
        {
            Utils.WriteToLog("OnLevels started...");
            current_scene.CreateLevels(levels);

            Utils.WriteToLog("OnLevels finished.");

            return true;
        }

        /// <summary>
        /// Drops the store reference and lets the scene model release its own state. current_scene
        /// itself stays set until the next OnSceneBegin replaces it.
        /// </summary>
        public void Clear()
        {
            m_model = null;
            if (current_scene != null)
                current_scene.Clear();
        }
    }



    /// <summary>
    /// IFC2x3 handler with the same callback flow as ExportHandler4. It builds geometry through
    /// SCModel2x3, logs the exceptions it swallows, and can pick a different save format.
    /// </summary>
    internal class ExportHandler2x3 : IExporHandler, vimed.IExporter
    {
        private static object locker = new object();
        private static int count_obj = 0;
        private IfcStore m_model;
        private ArgsExportIFC.IFCType m_ifc_type;
        private IfcStore federated_model;
        private ISCModel<TriangulatedFaceSet2x3> current_scene;
        private bool b_federate;
        private string dir_project;
        private ralveto.ProgressAsyncInterface progress;
        private double progress_factor;
        private double progress_mesh_factor;
        private double progress_obj_factor;
        private int mesh_count;
        private int obj_count;

        public bool haveToProcess(string scene_name)
        {
            if (scenes_for_export == null)
                return true;

            foreach (var s in scenes_for_export)
                if (s == scene_name)
                    return true;

            return false;
        }

        public List<string> scenes_for_export { get; set; }
        public bool IsCancel { get; set; }

        /// <summary>
        /// Same split as the IFC4 handler: 0.34 of progress_factor spread over all objects.
        /// </summary>
        public void OnSetObjectsCount(int count)
        {
            obj_count = count;
            progress_obj_factor = 0.34 / count;
        }
        /// <summary>
        /// 0.6 of progress_factor spread over all meshes.
        /// </summary>
        public void OnSetMeshCount(int count)
        {
            mesh_count = count;
            progress_mesh_factor = 0.6 / count;
        }

        public ExportHandler2x3(IfcStore model, ArgsExportIFC.IFCType ifc_type, string dir_project, bool federate, List<string> scenes_for_export,
            double progress_factor, ralveto.ProgressAsyncInterface progress, CancellationToken token)
        {
            m_ifc_type = ifc_type;

            this.progress = progress;
            if (progress != null)
                progress.AddCancelRequestListener(() => { IsCancel = true; token.ThrowIfCancellationRequested(); });
            this.progress_factor = progress_factor;

            this.dir_project = dir_project;
            this.scenes_for_export = scenes_for_export;

            b_federate = federate;
            if(federate)
                federated_model = model;
            else
                m_model = model;

            IsCancel = false;
        }

        public bool OnGroupBigin(ObjectDescripData gr_props)
        {
            current_scene.GroupBigin(gr_props);

            return true;
        }

        public bool OnGroupEnd()
        {
            current_scene.GroupEnd();
            return true;
        }

        public bool OnMeshData(MeshData mesh)
        {
            // Exceptions are logged in full and swallowed; the method still returns true so the
            // export continues.
            try
            {
                if (progress != null)
                {
                    mesh_count--;
                    progress.inc((float)(progress_mesh_factor * progress_factor), "mesh parse");
                }

                current_scene.AddMeshToModel(mesh);
            }
            catch (Exception e)
            {
                Utils.WriteToLog($"OnMeshData2x3 exception: {e}");
            }            

            return true;
        }

        public bool OnObject(MeshObject obj)
        {
            try
            {
                // Past the announced count, objects are still created but progress stops moving.
                if (progress != null && obj_count > 0)
                {
                    obj_count--;
                    progress.inc((float)(progress_obj_factor * progress_factor), "obj parse");
                }

                current_scene.CreateObject(obj);
            }
            catch (Exception e)
            {
                Utils.WriteToLog($"OnObject2x3 exception: {e}");
            }

            return true;
        }

        public bool OnSceneBegin(SceneInst sceneInst, double unit_scale)
        {
            // One new store per scene when federating; it is saved and disposed in OnSceneEnd.
            if (b_federate)
            {
                Utils.WriteToLog($"Create modele for Federated model: {sceneInst.node.SceneName}");
                m_model = Utils.CreateandInitModel(sceneInst.node.SceneName, false, m_ifc_type);
            }

            if (progress != null)
                progress.inc((float)(0.01 * progress_factor), "Scene started");
            Utils.WriteToLog($"OnSceneBegin: {sceneInst.node.SceneName}");
            // The scene model must exist before groups, levels, meshes or objects arrive.
            current_scene = new SCModel2x3(m_model, sceneInst, unit_scale);

            return true;
        }

        public bool OnSceneEnd(SceneInst sceneInst)
        {                       
            // Same naming rule as the IFC4 handler: display_name without its extension, plus
            // ".ifc".
            string file_name = Path.GetFileNameWithoutExtension(sceneInst.node.display_name) + ".ifc";
            if (b_federate)
            {
                try
                {
                    file_name = Path.Combine(dir_project, file_name);
                    Utils.WriteToLog($"Scene {file_name} start writing");
                    // For kFederateXML the storage type is the numeric value 64 cast to
                    // StorageType; every other type saves as Ifc.
                    m_model.SaveAs(file_name, m_ifc_type == ArgsExportIFC.IFCType.kFederateXML ? (Xbim.IO.StorageType)64 : Xbim.IO.StorageType.Ifc);
                    Utils.WriteToLog($"{file_name} has been successfully written");
                    m_model.Dispose();
                    Clear();
                }
                catch (Exception e)
                {
                    Utils.WriteToLog($"Failed to save {file_name}");
                    Utils.WriteToLog(e.Message);
                    Console.WriteLine("Failed to save {0}", file_name);
                }
            }
            else
            {
                Utils.WriteToLog($"OnSceneEnd: {sceneInst.node.SceneName}");
            }

            return true;
        }

        public bool OnLevels(Dictionary<int, Level> levels)
        {
            Utils.WriteToLog("OnLevels started...");
            current_scene.CreateLevels(levels);

            Utils.WriteToLog("OnLevels finished.");

            return true;
        }

        /// <summary>
        /// Clears only the store reference and the scene model's state; the scene model object is
        /// kept until it is replaced.
        /// </summary>
        public void Clear()
        {
            m_model = null;
            if (current_scene != null)
                current_scene.Clear();
        }
    }
}
