/*
 * Exposes the plugin to the host through COM and passes its calls into the scene being exported.
 * Lifecycle calls go to a SketchUPClient made in OnStartUp. The dll_* calls add cameras,
 * materials, groups, faces, images, lights, viewpoints and the preview to
 * vimexpProject.m_current_scene, and dll_Finish closes it. Groups nest through TransformStack:
 * dll_CreatePositionComponent pushes and dll_PopTransform pops. The host is signalled through
 * OnExportEvent and OnCancelEvent, and ProgressBar returns 1 to ask it to stop.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;

using vim;
using vim.Vimexp2;
using System.Diagnostics;
using ralveto;

using vimexp;
using amazon.lib;
using DorviLin;
using Trace = System.Diagnostics.Trace;

namespace Evvirel
{
    /// <summary>
    /// The addin.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(UserEvents))]
    public class skAddin : IskAddin
    {
        #region ICameraableSkAddin Members
        /// <summary>
        /// Set in OnStartUp, which must run before OnOpen, OnButtonExport, OnLinkSettings, OnQuit
        /// or dll_Finish, since they use it directly.
        /// </summary>
        private SketchUPClient client;
        #endregion

        /// <summary>
        /// OnExportEvent is fired by RunEvent. OnCancelEvent is fired by RunCancelEvent and by
        /// dll_AddFace on cancel. Both reach the host through the UserEvents source interface.
        /// </summary>
        public event EventDel OnExportEvent;
        public event EventDel OnCancelEvent;

        /// <summary>
        /// Created by dll_AddCamera and handed to both the SceneDesc and dll_CreateViewpoints, so
        /// viewpoints need the camera call first.
        /// </summary>
        private VSHEETS sheets;
        private float prev_progress = 0;

        public skAddin()
        {
        }

        #region COM Registration
        /// <summary>
        /// This function used when application starts
        /// </summary>
        [ComVisible(true)]
        public void OnStartUp()
        {
            // Host identity and logging are set up first; the version logged is the ralveto
            // assembly version.
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Sketchup); //set custom host application parameters
            Logging.InitializeTraceListener();
            Log.Write("Sketchup plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            Trace.WriteLine("OnStart");
            this.client = new SketchUPClient();
            this.client.OnStartUP();
        }

        [ComVisible(true)]
        public void OnOpen(string path)
        {
            Trace.WriteLine("OnOpen");
            client.OnOpen(path);
        }

        /// <summary>
        /// This function used when user presses the export button (info about file, shadows information and north angle)
        /// </summary>
        [ComVisible(true)]
        public void OnButtonExport(int number_faces_in_model, long shadowinfo, double Latitude, double Longitude, double NorthAngle)
        {
            client.OnButtonExport(this, number_faces_in_model, shadowinfo, Latitude, Longitude, NorthAngle);
        }

        [ComVisible(true)]
        public void OnLinkSettings()
        {
            client.OnButtonProjectLink();
        }

        public void RunEvent()
        {
            // Both events pass 10; dll_AddFace raises OnCancelEvent with 1 instead.
            OnExportEvent(10);
        }

        public void RunCancelEvent()
        {
            OnCancelEvent(10);
        }
        #endregion
        [ComVisible(true)]
        public void OnQuit()
        {
            Trace.WriteLine("OnQuit");
            client.OnQuit();
        }

        /// <summary>
        /// Create Sketchup's group With name and position.
        /// Once called, the position is pushed into stack.
        /// "dll_PopTransform" function removes a position from stack.
        /// More calls of this function means more levels in tree.
        /// </summary>
        [ComVisible(true)]
        public void dll_CreatePositionComponent(object obj_transform, object obj_name)
        {
            // The pushed transform becomes m_curpos and gets a prop named from obj_name; a
            // non-string name becomes "unnamed". It is added to the scene and stays current until
            // dll_PopTransform.
            vimexpProject.m_current_scene.m_curpos = TransformStack.PushTransform(obj_transform);         
            PropComponent prop = new PropComponent(obj_name as string);
            vimexpProject.m_current_scene.Add(prop);
            vimexpProject.m_current_scene.m_curpos.data_prop_id = prop.Id;
            vimexpProject.m_current_scene.Add(vimexpProject.m_current_scene.m_curpos);
        }

        /// <summary>
        /// The "dll_CreatePositionComponent" must be called before this function.
        /// </summary>
        [ComVisible(true)]
        public void dll_PopTransform()
        {
            // Popping also closes the mesh being built and clears m_sk_def_active.
            vimexpProject.m_current_scene.m_curpos = TransformStack.PopTransform();
            vimexpProject.m_current_scene.CloseCurrentMesh();
            vimexpProject.m_current_scene.m_sk_def_active = String.Empty;
        }

        [ComVisible(true)]
        public bool dll_hasMaterial(string material_name)
        {
            // True only when m_materials already holds this name.
            if (vimexpProject.m_current_scene.m_materials.ContainsKey(material_name))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Create the new material for Daltalia3D if it is not exist. 
        /// </summary>
        [ComVisible(true)]
        public void dll_AddMaterial(object obj_material)
        {
            try
            {
                Array _mat = obj_material as Array;
                // Three input shapes: null adds the default material, a one-element array selects
                // an existing material as m_matId, and a longer array builds a full material from
                // the host data.
                if (_mat == null)
                {
                    MaterialDesc material = new MaterialDesc();
                    vimexpProject.m_current_scene.Add(material);
                    return;
                }

                if (_mat.Length == 1)
                {
                    // Selection only: nothing is added, and the material is looked up by the name
                    // in element 0.
                    vimexpProject.m_current_scene.m_matId = vimexpProject.m_current_scene.m_materials[_mat.GetValue(0) as string];
                    return;
                }

                MaterialDesc material2 = new MaterialDesc(obj_material);
                vimexpProject.m_current_scene.Add(material2);
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll Material: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Create default Camera and apply parameters to perspective camera and create default isometric
        /// camera. The camera created once when document is saved.
        /// </summary>
        [ComVisible(true)]
        public void dll_AddCamera(
            object obj_pos,
            object obj_dir,
            object obj_up,
            long shadowinfo
            )
        {
            try
            {
                // sheets is replaced on each call, so dll_CreateViewpoints uses the one from the
                // latest camera.
                sheets = new VSHEETS();
                SceneDesc scene = new SceneDesc(obj_pos, obj_dir, obj_up, shadowinfo, sheets);
                // The global unit scale is taken from the scene description.
                ralveto.Utils.SetUnitScale(scene.GetUnitScale());
                vimexpProject.m_current_scene.SceneDesc = scene;

                PropComponent prop = new PropComponent(vimexpProject.m_current_scene.m_scene_name);
                vimexpProject.m_current_scene.Add(prop);
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll AddCamera: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_AddFace(int polygon_count, object obj_face, string def_guid)
        {
            try
            {
                // Faces are added first; the progress step after them may end the export.
                vimexpProject.m_current_scene.AddFace(polygon_count, obj_face, def_guid);

                // A positive result means canceled or no export running. The host then gets
                // OnCancelEvent(1), and the export is ended with a Canceled result.
                if (ProgressBar("Export faces ...", 0, (int)PB_command.STEP) > 0)
                {
                    OnCancelEvent(1);
                    client.exportProgress.End(new ResultInfo(amazon.lib.Result.Canceled, "Export was canceled"));
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll AddFace: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Close the opened Mesh part
        /// </summary>
        [ComVisible(true)]
        public void dll_Finish()
        {
            // Pops one transform and closes the last open mesh before the project itself is
            // closed. End gets "Sketchup", so a failed close queues a bug report.
            vimexpProject.m_current_scene.m_curpos = TransformStack.PopTransform();
            vimexpProject.m_current_scene.CloseCurrentMesh();
            amazon.lib.ResultInfo closeres = vimexpProject.Close();
            client.exportProgress.End(closeres, "Sketchup");
        }

        /// <summary>
        /// Create the Image as a box. Image is using as a material.
        /// The "ImageComponent" parameter contains JPG img of preview image. 
        /// </summary>
        [ComVisible(true)]
        public void dll_CreateImage(string filename, object obj_img, object obj_transf)
        {
            try
            {
                // Exceptions here, as in the other dll_* wrappers, are traced and not passed back
                // to the host.
                Images.CreateImage(filename, obj_img, obj_transf);

            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll CreateImage: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_CreateLight(object obj_light, string s_guid)
        {
            try
            {
                Lights.AddLights(obj_light, s_guid);
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll CreateLight: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_CreateViewpoints(object obj_viewpoints)
        {
            try
            {
                Viewpoints.CreateViewpoints(obj_viewpoints, sheets);
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll CreateViewpoints: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Create JPEG preview image. The size of image is 100x56.
        /// </summary>
        [ComVisible(true)]
        public void dll_CreatePreview(string jpg_preview)
        {
            // A missing file is skipped. The file is deleted only after its contents were written
            // to the preview, so a failed write leaves it in place.
            if (!File.Exists(jpg_preview))
                return;
            try
            {
                using (FileStream imageStream = new FileStream(jpg_preview, FileMode.Open))
                {
                    InitialProject.WritePreview(imageStream);
                }
                File.Delete(jpg_preview);
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll CreatePreview: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public int ProgressBar(string message, int progress, int command)
        {
            // Returns 1 (stop) when no client or export is active, so calls outside an export tell
            // the host to stop.
            if (client == null || client.exportProgress == null)
                return 1;

            // Kept because End, reached through the END command, clears client.exportProgress, and
            // the cancel check below still needs the object.
            ProgressBar lastprgs = client.exportProgress;
            try
            {
                switch ((PB_command)command)
                {
                    // START sets the maximum from progress and resets the counter; STEP ignores
                    // progress and advances by one.
                    case PB_command.START:
                        client.exportProgress.m_elements_count = progress;
                        client.exportProgress.m_current_element = 0;
                        client.exportProgress.Begin(message);
                        prev_progress = 0;
                        break;

                    case PB_command.END:
                        client.exportProgress.End(ResultInfo.Ok);
                        break;

                    case PB_command.STEP:
                        client.exportProgress.PerformStep(message);
                        break;
                };
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("dll ProgressBar: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }

            // isCanceled is refreshed by each Step, so after START or END it holds the last value
            // seen.
            if (lastprgs.isCanceled)
                return 1;
            else
                return 0;
        }

    }
}
