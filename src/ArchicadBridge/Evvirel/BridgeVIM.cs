/*
 * Connects a CAD host to an export service and an issue tracker through COM. It exports model data
 * and sheets, and it creates and shows issue markers. OnStartUp stores this object and the calling
 * thread's dispatcher, then starts the service client. ShowExportDialog stores the host callbacks
 * and the scene name, then asks the service for an export. That export comes back through
 * OnExport, which runs OnExport2 on a worker task. OnExport2 prepares the project, calls the host
 * on the dispatcher for 3D data and then for each sheet, and ends in Finish. Many static fields
 * carry callbacks, scene ids, the sheet tree and marker data between calls, so the host must
 * register them before export or marker requests read them.
 */
using LocResources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Resources;
using vim.Vimexp2;
using DorviLin;
using amazon.lib;
using System.Windows.Threading;
using System.Windows;
using LitJson;
using System.Diagnostics;

namespace Evvirel
{
    [ComVisible(true), // Must be for COM exposure
     ClassInterface(ClassInterfaceType.None),
     ComDefaultInterface(typeof(IBridgeVIM)), Guid("0490E147-F2D2-4909-A4B8-3533D2F264D1")]

    public partial class BridgeVIM : IBridgeVIM, IProgressBarHolder, IMarkersApp
    {
        /// <summary>
        /// Assigned in OnStartUp and stays null until then.
        /// </summary>
        public static BridgeVIM Instance = null;
        /// <summary>
        /// Rebuilt from the new project on each OnExport2 run. CreateViewPoints, CreateSheet and
        /// Finish read it, so they depend on an export having reached that point.
        /// </summary>
        static private VSHEETS vsheets;

        /// <summary>
        /// Captured in OnStartUp from the thread that calls it. MarkersApp.Instance is set to this
        /// object there too, so the InvokeAndWait calls made through MarkersApp.Instance.dispatcher
        /// run on this dispatcher.
        /// </summary>
        public System.Windows.Threading.Dispatcher dispatcher { get; private set; }

        private static AppArchiCADMaster appMaster;
        /// <summary>
        /// Static backing store for exportProgress, so every instance sees the same bar. Non-null
        /// means an export owns it, and OnExport2 rejects a second request while that is so.
        /// </summary>
        private static ProgressBar s_exportProgress;

        public ProgressBar exportProgress
        {
            get
            {
                return s_exportProgress;
            }
            set
            {
                s_exportProgress = value;
            }
        }

        /// <summary>
        /// Set to true only on the paths where OnExport2 answers and returns before creating the
        /// progress bar.
        /// </summary>
        public bool onExportReceive = false;

        /// <summary>
        /// The export, marker-view, project-location and sheet callbacks are set by
        /// ShowExportDialog, BR_IssueTrackerStart or OnButtonNewIssue. The code calls them without
        /// null checks, so they must be registered before an export or a marker request reaches
        /// them.
        /// </summary>
        public static ExportCallback exportCallback =  null;
        public static ITOnMarkerViewCallback itOnMarkerViewCallback    = null;
        public static GetSheetCallback getSheets_Callback = null;
        public static OpenSheetCallback openSheetCallback = null;
        public static IsSheetOpenCallback isSheetOpenCallback = null;
        public static GetProjectLocationCallback GetProjectLocation = null;
        /// <summary>
        /// Set in ShowExportDialog to a hash of the scene file name and sent by OnGetMergeData as
        /// the model's file_name. It stays null until then.
        /// </summary>
        private static string m_docId = null;
        /// <summary>
        /// Reset at the start of each OnExport2 run. It counts only meshes that have positions and
        /// is logged in Finish.
        /// </summary>
        private static uint m_objects_count = 0u;
        /// <summary>
        /// Filled as the out value of vimexpProject.InitProject, then passed to viewpoint and sheet
        /// creation.
        /// </summary>
        private static ulong m_sceneId = 0L;

        private vim.Vector3d survey_point;

        public static string m_scene_name    = String.Empty;
        /// <summary>
        /// Both flags default to true and are overwritten from the export arguments on every
        /// export. CreateViewPoints returns early when the first is false, and CreateRoom does
        /// nothing when the second is false.
        /// </summary>
        private static bool   m_export_viewpoints = true;
        private static bool   m_export_rooms      = true;

        /// <summary>
        /// Deserialized per export. The dispatcher lambda in OnExport2 reads it, so it must be set
        /// before that call.
        /// </summary>
        private vim.ExportArgs export_args = null;
        /// <summary>
        /// Set by Finish from vimexpProject.Close. The END command of ProgressBar reuses it as the
        /// final result.
        /// </summary>
        private ResultInfo exportRes;
        /// <summary>
        /// Parsed from JSON in OnButtonNewIssue and kept until the next parse. A later MARKER_NEW
        /// arriving through disassemble is therefore built from the most recent data.
        /// </summary>
        private static ArchMarker m_arch_marker = null;

        /// <summary>
        /// Root of the sheet tree built by CreateSheetsArray, null until then. An all-sheets export
        /// and the OnSheets dialog both need it.
        /// </summary>
        static private vim.SSheets m_sheetComponents = null;
        public BridgeVIM()
        {
        }

        [ComVisible(true)]
        public void OnStartUp()
        {
            // The embedded-assembly resolver is hooked before logging and locale setup, which may
            // load the localization assembly.
            AppDomain.CurrentDomain.AssemblyResolve +=
                ResolveEmbeddedLocAssembly.GetEventHandler("BridgeVIM");

            Logging.InitializeTraceListener();

            Log.Write("Archicad plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
                
            LocaleUtils.InitLocale();
            Trace.WriteLine(string.Format("OnStartUp"));

            // The worker task started by OnExport marshals host callbacks back onto this
            // dispatcher.
            dispatcher = Dispatcher.CurrentDispatcher;

            BridgeVIM.Instance = this;
            MarkersApp.Instance = this;
            appMaster = new DorviLin.AppArchiCADMaster();

            // Initializes and starts the shared service client with this app master. Later
            // commands reach it through ServiceClient.Singleton.appMaster.
            ServiceClient.Singleton.Init(appMaster, null);                        // initialize service
            ServiceClient.Singleton.Begin(30, false, null);

            Assembly executingAssembly = Assembly.GetExecutingAssembly();
        }

        // this function will be called on cad application shutdown
        [ComVisible(true)]
        public void OnShutdown()
        {
            // Stops the service client that was started in OnStartUp.
            ServiceClient.Singleton.End();

            Trace.WriteLine(string.Format("OnShutdown"));
        }

        // this function will be called on cad application document open
        [ComVisible(true)]
        public void OnDocumentOpen(string fileName)
        {
            // Broadcasts a DOCUMENT_OPEN notice that carries the file name and a success result.
            // It does not depend on any export state.
            vim.SMarkerApi sMarkerApi = new vim.SMarkerApi();
            sMarkerApi.code = vim.SMarkerApi.Code.DOCUMENT_OPEN;
            sMarkerApi.file_name = fileName;
            sMarkerApi.result = (int)SResults.SUCCESS;
            appMaster.PostAsBroadcast(sMarkerApi);
        }

        // message for getting merge data
        public void OnGetMergeData(AppCommon from, byte[] data, System.Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            try
            {
                // The reply holds exactly one model, identified by m_docId, which is null if
                // ShowExportDialog has not run. If an exception is thrown, it is only logged and
                // answer is never called.
                var mergeData = new vim.CadMergeData
                {
                    models = new List<vim.CadModelMergeData>()
                    {
                        new vim.CadModelMergeData{ file_name = m_docId }
                    }
                };
                answer(vim.CadMergeData.SerializeToBytes(mergeData));
            } catch(Exception e)
            {
                SLog.Write("OnGetMergeData exception: {0}", e.ToString());
            }
        }

        // message for entering export dialog
        public void OnExport(AppCommon from, byte[] data, System.Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            Log.Write("ArchiCAD thread: {0}", System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
            // OnExport2 runs on a pool task, so its sleeps and waits do not block the calling
            // thread. Any exception ends the progress bar with a failure when one exists, or
            // otherwise is sent straight back as an error reply.
            Task.Factory.StartNew(() => {
                try
                {
                    OnExport2(from, data, answer, progress);
                }
                catch (Exception e)
                {
                    Log.WriteError("OnExport", e);
                    if (exportProgress != null)
                    {
                        exportProgress.End(new ResultInfo(Result.RESULT_FAIL_COMMON, e.Message, null), null);
                    }
                    else
                    {
                        answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = e.ToString() }));
                    }
                }
            });
        }

        public void OnExport2(AppCommon from, byte[] data, System.Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            // Each export starts its statistics count from zero.
            m_objects_count = 0u;

            SLog.Flush();

            // An existing bar means an export is already running. The request is refused with an
            // error reply, and no export state is touched.
            if (exportProgress != null)
            {
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = "Protocol conflict" }));
                onExportReceive = true;
                return;
            }

            export_args = null;
            try
            {
                // If the arguments cannot be parsed, the exception text is sent back and the
                // method returns before a progress bar exists.
                export_args = vim.ExportArgs.Deserialize(data);
            } catch(Exception e)
            {
                string m = e.ToString();

                SLog.Write(m);
                
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = m }));
                onExportReceive = true;
                return;
            }
            // Creating the bar marks the export as active. Finish ends it, and ShowExportDialog
            // clears it before the next export.
            exportProgress = new ProgressBar(this, answer, progress);
           
            // The sheet list is chosen in one of three ways. With all_sheets and a sheet tree,
            // Utilites.GetSheetNamesFromNode fills both the JSON list and sheets_for_export. With
            // explicit sheets, each guid is added to both. Otherwise the JSON list gets a single
            // "none" entry, and sheets_for_export stays empty, so no sheet is opened later.
            JsonData jArgsExport = new JsonData();
            jArgsExport["sheets"] = new JsonData();
            List<string> sheets_for_export = new List<string>();
            if (export_args.export_params.all_sheets && m_sheetComponents != null)
            {
                jArgsExport = Utilites.GetSheetNamesFromNode(m_sheetComponents.nodes, jArgsExport, sheets_for_export);
            }
            else if (export_args.export_params.sheets && export_args.export_params.string_sheets != null)
            {
                foreach (string guid in export_args.export_params.string_sheets)
                {
                    jArgsExport["sheets"].Add(guid);
                    sheets_for_export.Add(guid);
                }
            }
            else
            {
                jArgsExport["sheets"].Add("none");
            }
            m_export_viewpoints = export_args.export_params.views_within_model;
            m_export_rooms = export_args.export_params.rooms;

            // InitProject produces m_sceneId and the project that vsheets wraps. Both must exist
            // before the host's export callback runs.
            var project_location = Utilites.GetProjectLocation();
            vimexpProject.InitProject(m_scene_name, export_args, project_location, out m_sceneId);
            vsheets = new VSHEETS(vimexpProject.m_vib_project); 

            // The sheet folder and its .thumbnails subfolder are created if missing, and their
            // paths are passed to the host in the JSON arguments.
            string sheet_folder_path = vimexpProject.m_vib_project.GetSheetFolderPath();
            string thumbs_folder_path = Path.Combine(sheet_folder_path, ".thumbnails");
            jArgsExport["sheets_location"] = sheet_folder_path;
            jArgsExport["thumbs_location"] = thumbs_folder_path;
            if (!Directory.Exists(sheet_folder_path))
            {
                Directory.CreateDirectory(sheet_folder_path);
            }
            if (!Directory.Exists(thumbs_folder_path))
            {
                Directory.CreateDirectory(thumbs_folder_path);
            }
            jArgsExport["isSheetExport"] = export_args.export_params.sheets;
            jArgsExport["is3dExport"] = export_args.export_params.model3d;
            // InvokeAndWait blocks the worker until the host's export callback returns. The
            // callback is made only for a 3D export.
            MarkersApp.Instance.dispatcher.InvokeAndWait(DispatcherPriority.Normal,
               new Action(() =>
               {
                   if (export_args.export_params.model3d)
                   {
                       exportCallback(jArgsExport.ToJson());
                   }
               }));
            // The sheet phase is skipped if the user cancelled during the 3D phase or if sheets
            // were not requested. The bar range is one step per sheet.
            if (!exportProgress.isCanceled && export_args.export_params.sheets)
            {
                exportProgress.Maximum = sheets_for_export.Count;
                exportProgress.Value = 0;

                JsonData jArgsOpenSheet = new JsonData();
                jArgsOpenSheet["sheets_location"] = sheet_folder_path;
                jArgsOpenSheet["thumbs_location"] = thumbs_folder_path;

                foreach (string sheet_for_open in sheets_for_export)
                {
                    int res = 0;

                    // The display name is looked up by guid when a tree exists. Otherwise the guid
                    // itself is shown.
                    string sheet_name = m_sheetComponents != null ? Utilites.GetNameByGuid(m_sheetComponents.nodes, sheet_for_open) : sheet_for_open;

                    // PerformStep returns true on cancel. The loop then stops, the remaining
                    // sheets are skipped, and Finish still runs.
                    if (exportProgress.PerformStep($"Printing : {sheet_name}"))
                    {
                        Log.Write("Sheet export was canceled");
                        break;
                    }
                    
                    MarkersApp.Instance.dispatcher.InvokeAndWait(DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            // Polling for the printed sheet happens only when OpenSheetInCAD
                            // returns 0. Any other value moves on to the next sheet.
                            res = Sheets.OpenSheetInCAD(sheet_for_open);
                        }));

                    // attemp runs from 0 to 20, which gives 21 polls, each after a 10-second
                    // sleep, so one sheet can take about 210 seconds. force_export is true only on
                    // the last poll, when attemp is 20. A result below -1 or equal to 1 ends the
                    // polling. A result of -1 keeps waiting and is logged as skipped on the last
                    // poll. Other values poll again without logging.
                    int attemps = 20;
                    if (res == 0)
                    {
                        for(int attemp = 0; attemp <= attemps; attemp ++)
                        {
                            System.Threading.Thread.Sleep(10000);
                            jArgsOpenSheet["force_export"] = attemps == attemp;
                            MarkersApp.Instance.dispatcher.InvokeAndWait(DispatcherPriority.Normal,
                                new Action(() =>
                            {
                                res = isSheetOpenCallback(jArgsOpenSheet.ToJson());
                            }));
                            if (res < -1){
                                Log.Write("Cant'open sheet {0} , ERROR:{1}", sheet_name, res.ToString());
                                break;
                            }
                            else if (res == 1)
                            {
                                Log.Write("Sheet {0} was printed", sheet_name);
                                break;
                            }
                            else if (res == -1)
                            {
                                if(attemps == attemp)
                                {
                                    Log.Write("sheet {0} was not updated and skipp", sheet_name);
                                }
                                else
                                {
                                    Log.Write(" Waitng sheet {0} for update", sheet_name);
                                }
                            }
                        }
                    }
                }
            }
            // Finish runs after both a cancelled export and a completed one.
            Finish();
        }

        // message for opening export dialog
        [ComVisible(true)]
        public void ShowExportDialog(ExportCallback _exportCallback, ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback, OpenSheetCallback _OpenSheetCallback, IsSheetOpenCallback _IsSheetOpenCallback, string scene_name)
        {

            try
            {
                string path = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

                // The callbacks are stored statically so that the later export thread and the
                // marker code can use them.
                exportCallback   = _exportCallback;
                openSheetCallback = _OpenSheetCallback;
                isSheetOpenCallback = _IsSheetOpenCallback;
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                m_scene_name = scene_name;
                // Only the file-name part of scene_name is hashed, so scenes with the same file
                // name in different folders get the same document id.
                m_docId = vim.Hash.Long(Path.GetFileName(scene_name)).ToString();

                // The bar is cleared so that the export this request starts is not rejected by
                // OnExport2 as a protocol conflict.
                exportProgress = null;
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdExport(null);
            }
            catch (Exception ex)
            {
                Log.WriteError("ShowExportDialog", ex);
            }
        }

        [ComVisible(true)]
        public void Finish()
        {
            // Sheets are handed to InitialProject before closing, previews are waited on before
            // Close, and the bar is ended with Close's result. exportProgress must be non-null
            // here.
            Log.Write("Objects was created: {0}", m_objects_count);

            vim.Vimexp2.InitialProject.planesExp = vsheets;
            Previews_WaitUntilFinished(null);
            exportRes = vimexpProject.Close(false);
            exportProgress.End(exportRes, null);
        }

        // export Camera information to sceneId
        [ComVisible(true)]
        public void ExportCamera(object obj_array)
        {
            try
            {
                // The scene description comes from the host's array. A property component named
                // after the scene is added, followed by the fixed phase filters.
                vimexpProject.m_current_scene.SceneDesc = new SceneDesc(obj_array);
                PropComponent prop = new PropComponent(vimexpProject.m_current_scene.m_scene_name);
                vimexpProject.m_current_scene.Add(prop);

                ExportPhaseFilters("");

            }
            catch (Exception ex)
            {
                Log.WriteError("ExportCamera", ex);
            }
        }

        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            // The method sleeps 500 ms, then asks the service to report when previews are done. It
            // then polls the flag once a second with no time limit. Finish passes null for pb, so
            // no step is shown from there.
            bool finished = false;

            // быстро прочитаем все запросы. Все следующее будем читать медленнее, проверяя готовность картинок
            System.Threading.Thread.Sleep(500);
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdWaitPreview(() =>
            {
                finished = true;
            }
            );

            while (!finished)
            {
                System.Threading.Thread.Sleep(1000);
                if (pb != null)
                {
                    pb.Step(0, LocResources.Resources.WaitingForThumbnails);
                }
            }
        }

        [ComVisible(true)]
        public void ExportTexture(string texture_path, int index)
        {
            try
            {
                // Failures are logged and not passed back to the host.
                Materials.ExportTexture(texture_path, index);
            }
            catch (Exception ex)
            {
                Log.WriteError("ExportTexture", ex);
            }
        }

        // export materials to sceneId
        [ComVisible(true)]
        public void ExportMaterial(string name, object obj_array, int index)
        {
            try
            {
                Materials.ExportMaterial(name, obj_array, index);
            }
            catch (Exception ex)
            {
                Log.WriteError("ExportMaterial", ex);
            }
        }

        // export levels to sceneId
        [ComVisible(true)]
        public void ExportLevels(object obj_names, object obj_elevations)
        {
            // names and elevations are parallel arrays, and names drives the loop length. Each id
            // hashes the name joined with the elevation text. For example, "L1" at 3.0 hashes
            // "L13", so identical name and elevation pairs share an id. Elevations are narrowed
            // from double to float.
            vLevels levels = new vLevels();
            System.Array names = obj_names as System.Array;
            System.Array elevations = obj_elevations as System.Array;
            for (int i = 0; i < names.Length; i++)
            {
                vimexp.Level level = new vimexp.Level();
                level.Id = vimexp.Utils.IntToGUID((uint)((string)names.GetValue(i) + ((double)elevations.GetValue(i)).ToString()).GetHashCode());
                level.name = (string)names.GetValue(i);
                level.elevation = (float)(double)elevations.GetValue(i);
                level.project_elevation = level.elevation;
                levels.Add(level);
            }

            // The levels are built even when no scene exists, but they are added only if a current
            // scene is set.
            if (vimexpProject.m_current_scene != null)
                vimexpProject.m_current_scene.Add(levels);
        }

        // creates mesh position
        [ComVisible(true)]
        public void CreateMeshPos(object obj_transform)
        {
            try
            {
                // This must be called before CreateMesh. It sets the current position and an
                // "unnamed" prop that CreateMesh attaches the mesh to unless CreateMesh receives
                // its own properties.
                PropComponent prop = new PropComponent("unnamed");
                vimexpProject.m_current_scene.Add(prop);

                Position_Component meshPos = new Position_Component(obj_transform);
                meshPos.data_prop_id = prop.Id;
                vimexpProject.m_current_scene.m_prop = prop.Id;
                vimexpProject.m_current_scene.m_curren_pos = meshPos;
            }
            catch (Exception ex)
            {
                Log.WriteError("CreateMeshPos", ex);
            }
        }

        [ComVisible(true)]
        public void CreateMesh(Object obj_pos, Object obj_uv, Object obj_surf, Object obj_prop, Object v_objType, Object v_ahash)
        {
            try
            {
                // v_ahash must box an int, or the cast throws and the call is only logged. Meshes
                // with the same hash reuse the stored mesh instead of being rebuilt.
                long ahash = (int)v_ahash;

                Mesh mesh = null;
                if (!vimexpProject.m_current_scene.m_meshes.TryGetValue(ahash, out mesh))
                {
                    // A new mesh with no positions is not stored, and nothing is placed for it
                    // further down.
                    mesh = new Mesh(obj_pos, obj_uv, obj_surf);
                    if (mesh.Positions.Count > 0)
                    {
                        vimexpProject.m_current_scene.Add(mesh, ahash);
                    }
                }

                System.Array props = obj_prop as System.Array;
                PropComponent prop = null;
                // A property array with more than one element replaces the prop from
                // CreateMeshPos. With fewer elements, the earlier prop and a null IFC id are used.
                if (props != null && props.Length > 1)
                {
                    prop = new PropComponent(props);
                    vimexpProject.m_current_scene.Add(prop);
               
                    vimexpProject.m_current_scene.m_prop = prop.Id;
                    vimexpProject.m_current_scene.m_curren_pos.data_prop_id = prop.Id;
                    vimexpProject.m_current_scene.m_curren_pos.data_authoring_tool_id = prop.authoring_tool_id;
                }

                // The position is shifted by the mesh offset before being linked to a new object
                // description and added to the bounding box and the scene.
                if (mesh.Positions.Count > 0)
                {
                    // count model that will be exported, for stastistics only
                    m_objects_count++;

                    vimexpProject.m_current_scene.m_curren_pos.UpdateByOffset(mesh.vOffset);
                    MeshObjectDesc meshObjDesc = new MeshObjectDesc(mesh.Id, mesh.m_linker_guid, vimexpProject.m_current_scene.m_prop, v_objType);
                    vimexpProject.m_current_scene.Add(meshObjDesc);
                    vimexpProject.m_current_scene.m_curren_pos.data_model_id = meshObjDesc.Id;
                    vimexpProject.m_current_scene.AddBBoxPoint(mesh, vimexpProject.m_current_scene.m_curren_pos);
                    vimexpProject.m_current_scene.Add(vimexpProject.m_current_scene.m_curren_pos, prop == null ? null : prop.ifc_globalId);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("CreateMesh", ex);
            }
        }

        [ComVisible(true)]
        public void CreateLight(Object obj_light)
        {
            try
            {
                PropComponent prop = null;
                System.Array light = obj_light as System.Array;
                // A non-array argument returns silently. Element 6 being exactly 0.0 selects a
                // point light, and any other value selects a spot light. Elements 0 to 2 give the
                // position.
                if (light == null)
                {
                    return;
                }
                if ((double)light.GetValue(6) == 0.0)
                {
                    prop = new PropComponent("POINT Light");
                }
                else
                {
                    prop = new PropComponent("SPOT Light");
                }
                vimexpProject.m_current_scene.Add(prop);

                Position_Component lightPos = new Position_Component((double)light.GetValue(0), (double)light.GetValue(1), (double)light.GetValue(2), prop.Id);
                vimexpProject.m_current_scene.Add(lightPos, null);
                Light_Component lightCom = new Light_Component(light, prop.Id);
                vimexpProject.m_current_scene.Add(lightCom);
                // A light has no mesh, so an empty guid takes the mesh slot. The light component's
                // id takes the slot that CreateMesh fills with the mesh's linker guid.
                MeshObjectDesc meshObjDesc = new MeshObjectDesc((vimexp.Guid)Guid.Empty, lightCom.Id, prop.Id, SurfaceType.Light);
                vimexpProject.m_current_scene.Add(meshObjDesc);
                lightPos.data_model_id = meshObjDesc.Id;
                vimexpProject.m_current_scene.AddBBoxPoint(null, lightPos);

            }
            catch (Exception ex)
            {
                Log.WriteError("CreateLight", ex);
            }
        }

        // updated meshes and bounding box
        [ComVisible(true)]
        public void CreateRoom(Object obj_transform, Object obj_prop)
        {
            // Unlike the other export methods, this one has no try/catch, so an exception reaches
            // the host. The whole room is skipped when rooms are not being exported.
            if(m_export_rooms)
            {
            PropComponent prop = new PropComponent(obj_prop as System.Array);
            vimexpProject.m_current_scene.Add(prop);

            Position_Component meshPos = new Position_Component(obj_transform);
            meshPos.data_prop_id = prop.Id;
            vimexpProject.m_current_scene.Add(meshPos, prop.ifc_globalId);

            Mesh mesh = new Mesh();
            vimexpProject.m_current_scene.Add(mesh, 100);

            // One material is put in the linker before CalculateGuid is called, then the linker is
            // added to the scene and referenced by the room's object description.
            MaterialDesc material = new MaterialDesc(1f);
            MaterialLinker link = new MaterialLinker();
            link.data.materials.Add(material.Id);
            link.CalculateGuid();
            vimexpProject.m_current_scene.Add(link);

            MeshObjectDesc meshObjDesc = new MeshObjectDesc(mesh.Id, link.Id, prop.Id, SurfaceType.Room);
            vimexpProject.m_current_scene.Add(meshObjDesc);
            meshPos.data_model_id = meshObjDesc.Id;

            vimexpProject.m_current_scene.AddBBoxPoint(mesh, meshPos);
            }
        }

        // create viewPoints data if export_viewpoints==true
        [ComVisible(true)]
        public void CreateViewPoints(Object obj_viewpoints, Object obj_names)
        {
            try
            {
            // This check sits inside the try, so the early return and any failure are both handled
            // without reaching the host.
            if(!m_export_viewpoints)
            {
                return;
            }

            ViewPoints.AddViewpoints(obj_viewpoints, obj_names, vsheets, m_sceneId);
            }
            catch (Exception ex)
            {
                Log.WriteError("CreateViewPoints", ex);
            }
        }

        // create sheet data
        [ComVisible(true)]
        public void CreateSheet(string jstring)
        {
            try
            {
                // This uses the vsheets, m_sceneId and m_scene_name set by the current export.
                Sheets.AddSheet(jstring, vsheets, m_sceneId, m_scene_name);
            }
            catch (Exception ex)
            {
                Log.WriteError("CreateSheet", ex);
            }
        }

        public void ExitApp(bool isOk)
        {
        }


        // marker operations
        //
        private void markerConvertToWorld(vim.SMarker marker, int iProjectPositioning)
        {
            // Conversion happens only when ProjectPositioning is 0. It runs on the dispatcher and
            // blocks until the project location has been applied.
            if (iProjectPositioning == 0) // no export, update local coordinate
            {
                MarkersApp.Instance.dispatcher.InvokeAndWait(DispatcherPriority.Normal,
                new Action(() =>
                {
                    marker.ConvertPositioning(new vim.ProjectLocation(Utilites.GetProjectLocation()), false);
                }));
            }
        }

        private void markerConvertToLocal(vim.SMarker marker, int iProjectPositioning)
        {
            if (iProjectPositioning == 0) // no export, update local coordinate
            {
                // Unlike the world conversion, this one runs on the calling thread. It calls the
                // GetProjectLocation callback, which must already be registered.
                double lx = 0;
                double ly = 0;
                double degree=0;
                double height = 0;

                BridgeVIM.GetProjectLocation(ref lx, ref ly, ref degree, ref height);

                marker.ConvertPositioning(new vim.ProjectLocation(Utilites.GetProjectLocation()), true);
            }
        }

        public void disassemble(vim.SMarkerApi In, System.Action<vim.SMarkerApi> answer)
        {
            // MARKER_NEW answers only with a non-null marker, after converting it to world
            // coordinates. MARKER_VIEW answers from OpMarkerView. ACTIVATE and unknown codes
            // answer null. MARKER_REFRESH sends no answer at all.
            vim.SMarkerApi.Code cmd = In.code;
            switch (cmd)
            {
                case vim.SMarkerApi.Code.MARKER_NEW:
                    {
                        OpMarkerNew((vim.SMarkerApi sMarkerApi) =>
                        {
                            if (sMarkerApi != null && sMarkerApi.marker != null)
                            {
                                markerConvertToWorld(sMarkerApi.marker, (ServiceClient.Singleton.appMaster as AppCadMasterClient).ProjectPositioning);


                                answer(sMarkerApi);
                            }
                        });
                    }
                    break;
                case vim.SMarkerApi.Code.MARKER_VIEW:
                    OpMarkerView(In.marker, (vim.SMarkerViewFlags)In.changed_fields, answer);
                    break;
                case vim.SMarkerApi.Code.ACTIVATE:
                    answer(null);
                    break;
                case vim.SMarkerApi.Code.MARKER_REFRESH:
                    break;
                default:
                    answer(null);
                    break;
            }
        }

        // message that notify module for user click on issueTracker icon
        [ComVisible(true)]
        public void BR_IssueTrackerStart(ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback)
        {
            try
            {
                // The callbacks are stored before activation so that marker-view requests that
                // follow can reach the host.
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdActivate(); // notify BCM  ( View.trword : issue_open )
            }
            catch (Exception ex)
            {
                Log.WriteError("BR_IssueTrackerStart ", ex);
            }
        }

        // message that notify module for user click on button for create new issue
        [ComVisible(true)]
        public void OnButtonNewIssue(string jstring, ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback)
        {
            try
            {
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                // The marker data is replaced before the busy check, so a refused request still
                // changes what the next MARKER_NEW is built from.
                m_arch_marker = JsonMapper.ToObject<ArchMarker>(jstring);

                if ((ServiceClient.Singleton.appMaster as AppCadMasterClient).isCmdBusy)
                {
                    return;
                }

                // The new marker and the world-conversion function are handed to the service,
                // which receives the marker in local coordinates.
                OpMarkerNew((vim.SMarkerApi sMarkerApi) =>
                    {
                        (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNewIssue(sMarkerApi, markerConvertToWorld);
                    });
            }
            catch (Exception ex)
            {
                Log.WriteError("BR_IssueTrackerStart ", ex);
            }
        }


        void OpMarkerView(vim.SMarker marker, vim.SMarkerViewFlags viewflags, System.Action<vim.SMarkerApi> answer)
        {
            // While the service is busy, the original marker comes back with result -1, and the
            // host is not called.
            if ((ServiceClient.Singleton.appMaster as AppCadMasterClient).isCmdBusy)
            {
                answer(new vim.SMarkerApi { code = vim.SMarkerApi.Code.MARKER_VIEW, marker = marker, result = -1 });
                return;
            }
            // The marker is converted in place, so the success answer carries the local-coordinate
            // marker that the host was shown.
            markerConvertToLocal(marker, (ServiceClient.Singleton.appMaster as AppCadMasterClient).ProjectPositioning);

            string json = JsonMapper.ToJson(marker);

            bool hide_scene = (viewflags  & vim.SMarkerViewFlags.HIDE_SCENE) != 0;

            itOnMarkerViewCallback(json, hide_scene);

            answer(new vim.SMarkerApi { code = vim.SMarkerApi.Code.MARKER_VIEW, marker = marker, result = (int)SResults.SUCCESS });
        }
        void OpMarkerNew(System.Action<vim.SMarkerApi> answer)
        {

            // Each marker gets a fresh GUID. If there is no stored data, this bare marker is
            // answered with success.
            vim.SMarker marker = new vim.SMarker
            {
                GUID = Guid.NewGuid(),
                version = 1
            };

            if(m_arch_marker != null)
            {
                try
                {
                    // fill the basic data
                    if (!String.IsNullOrEmpty(m_arch_marker.thumb) && !String.IsNullOrEmpty(m_arch_marker.screen))
                    {
                        marker.snapshot = new vim.SMarker.Snapshot
                        {
                            filename      = "snapshot.png",
                            buffer_original = System.IO.File.ReadAllBytes(m_arch_marker.screen),
                            buffer_small  = System.IO.File.ReadAllBytes(m_arch_marker.thumb),
                            sub_markups_type = 7,
                        };
                    }

                    if (!String.IsNullOrEmpty(m_arch_marker.sheet_name))
                    {
                        // The sheet id is the hash of the sheet number. The view is centred at
                        // (0.5, 0.5) at scale 1.
                        marker.sheet = new vim.SMarker.Sheet
                        {
                            name   = m_arch_marker.sheet_name,
                            number = m_arch_marker.sheet_number,
                            id     = m_arch_marker.sheet_number.GetHashCode(),
                            guid   = m_arch_marker.sheet_guid
                        };

                        marker.sheet.viewCenter = new vim.SMarker.Vector2
                        {
                            x = 0.5f,
                            y = 0.5f
                        };

                        marker.sheet.viewMarker = marker.sheet.viewCenter;
                        marker.sheet.viewScale = 1;
                        marker.sheet.aspect = 0.8f;
                    }

                    // copy camera
                    marker.camera = new vim.SMarker.CameraTransform
                    {
                        type = vim.SMarker.CameraTransform.CameraType.Perspective,
                        position_bind = new vim.Vector3d
                        {
                            x = m_arch_marker.CamPos.x,
                            y = m_arch_marker.CamPos.y,
                            z = m_arch_marker.CamPos.z
                        },
                        forward_bind = new vim.Vector3
                        {
                            x = (float)m_arch_marker.CamDir.x, y = (float)m_arch_marker.CamDir.y, z = (float)m_arch_marker.CamDir.z
                        },
                        up_bind = new vim.Vector3
                        {
                            x = 0, y = 1,  z = 0
                        },
                        fov = 45f,
                        viewToWorldScale = 1f,
                        exist_bind = true
                    };

                    marker.camera.position   = marker.camera.position_bind.ToVector3();
                    marker.camera.forward    = marker.camera.forward_bind;
                    marker.camera.up         = marker.camera.up_bind;

                    // Each Vector4 becomes a plane with normal (x,y,z) and offset w. The cuts are
                    // then adjusted against the stored bounding box.
                    if (m_arch_marker.sections != null)
                    {
                        marker.sectioncuts = new List<vim.SMarker.Plane>();
                        foreach (vim.Vector4 vect in m_arch_marker.sections)
                        {
                            var normal = new vim.Vector3();
                            normal.x = vect.x;
                            normal.y = vect.y;
                            normal.z = vect.z;
                            var plane = vim.SMarker.Plane.Create(normal, vect.w);
                            marker.sectioncuts.Add(plane);
                        }

                        Utilites.UpdatedSectionsToBox(marker.sectioncuts, m_arch_marker.BoundingBox_Max, m_arch_marker.BoundingBox_Min);
                    }

                    if (m_arch_marker.selections != null)
                    {
                        // Each selected element id becomes one selection, keeping the input order.
                        marker.selections = new List<vim.SMarker.Selection>();
                        foreach(string element_id in m_arch_marker.selections)
                        {
                            marker.selections.Add(new vim.SMarker.Selection
                            {
                                authoring_tool_id = element_id
                            });
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            answer(new vim.SMarkerApi { code = vim.SMarkerApi.Code.MARKER_NEW, marker = marker, result = (int)SResults.SUCCESS });
        }

        void OpMarkerNew()
        {
        }

        void OpMarkerView(vim.SMarker marker, bool hide_scene)
        {
        }

        void OpProjectLocation()
        {
        }

        void OpUpdateViewSheetPortMarker(vim.SMarker marker)
        {
        }

        [ComVisible(true)]
        public void ExportPhaseFilters(string jstring)
        {
            // jstring is not read. The same two phases, with ids 1 and 2, are added on every call.
            vim.Vimexp2.vPhases filterPhase = new vim.Vimexp2.vPhases();
            filterPhase.m_phases.Add(new vimexp.PhaseDesc{id = 1, name = "Existing Elements"});
            filterPhase.m_phases.Add(new vimexp.PhaseDesc{id = 2, name = "New Elements"});
            vimexpProject.m_current_scene.Add(filterPhase);
        }

        /// <param name="sheet_node">узел дерева</param>
        /// <param name="parent">id родительского элемента</param>
        /// <param name="current_node">текущий узел для обработки</param>
        /// <returns>TRUE, если вставили элемент</returns>
        private bool AddSheetNode(vim.SSheets sheet_node, string parent, vim.SSheets current_node = null)
        {
            // A parent of "-1" replaces the whole root with this node. Otherwise a depth-first
            // search from the root attaches the node under the first node whose index equals
            // parent. If none matches, it returns false and the node is dropped.
            if(parent == "-1")
            {
                m_sheetComponents = sheet_node;
                return true;
            }

            if(current_node == null)
            {
                current_node = m_sheetComponents;
            }

            if(parent == current_node.index)
            {
                current_node.m_components.Add(sheet_node);
                return true;
            }

            foreach(vim.SSheets node in current_node.m_components)
            {
                if (AddSheetNode(sheet_node, parent, node))
                {
                    return true;
                }
            }
            return false;
        }

        [ComVisible(true)]
        public void CreateSheetsArray(object ob_array)
        {
            try
            {
                // The input is a flat string array of records. Each record starts with "<new
                // object>", followed by parent, index and title, then (title, guid) pairs until
                // the next marker. For example,
                // [marker,"-1","0","Root",marker,"0","1","F","S","g1"] replaces the root with
                // Root, then puts F under it holding sheet S/g1. Entries before the first marker
                // are ignored.
                System.Array arr = ob_array as System.Array;

                // The tree is reset on every call, so it reflects only the latest array.
                m_sheetComponents = new vim.SSheets("Project");


                //has\not parent, если не имеет родителя => ставим его родителем корневую папку
                //если имеет, то берем по ид ноду-родителя

                for (int i = 0; i < arr.Length; i++)
                {
                    string parent = "-1";

                    if ((string)arr.GetValue(i) == "<new object>")
                    {
                        i++; //двигаемся на 1-ный по порядку элемент
                        parent = (string)arr.GetValue(i);
                        i++; //двигаемся на 2-ной по порядку элемент

                        string index = (string)arr.GetValue(i);

                        i++; //двигаемся на 3-ный по порядку элемент

                        //title
                        vim.SSheets sheet = new vim.SSheets((string)arr.GetValue(i)); //x:index, x:title
                        sheet.index = index;

                        //если дальше есть объекты то проглатываем их, пока не встретим object, но не заходя выходим(мы - указатели)
                        while (i + 1 < arr.Length && (string)arr.GetValue(i + 1) != "<new object>")
                        {
                            // After a sheet title, the guid is read without a bounds check. A
                            // trailing title with no guid throws, and the exception is traced,
                            // leaving the tree partly built.
                            i++; //двигаемся на n-ный по порядку элемент

                            vim.SSheet sh = new vim.SSheet((string)arr.GetValue(i), 0); //title - любой объект в объекте(i++)
                            i++;
                            sh.guid = (string)arr.GetValue(i);
                            sheet.m_sheets.Add(sh);
                        }
                        AddSheetNode(sheet, parent);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"CreateSheetsArray: {ex.Message}, stack: {ex.StackTrace}");
            }
        }

        [ComVisible(true)]
        public void ShowSheetSelectorDialog(object ob_array)
        {
            // The argument is not used. The call only asks the service to start an export command.
            try
            {
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdExport(null);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"ShowSheetSelectorDialog: {ex.Message}, stack: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Listener for receive answer from cad master
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, System.Action<byte[]> answer)
        {
            try
            {
                var args = vim.ExportSheetsDialog.Deserialize(data);
                var export_params = args.export_params;

                // The dialog is queued at Background priority on this thread's dispatcher, and the
                // answer is sent from there. The surrounding try does not catch exceptions thrown
                // inside the lambda. With no sheet tree, the lambda returns without ever
                // answering.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                        new Action(() => {

                List<string> sheets = new List<string>();
                if (export_params.string_sheets != null)
                {
                    sheets = export_params.string_sheets;
                }

                if (m_sheetComponents == null) return;
                //открытие диалога для выбора листов
                SheetsWindow sheetsEvvirel = new SheetsWindow(m_sheetComponents, sheets);

                sheetsEvvirel.sing0.updateProperties(args.is_online, args.avatarUrl);

                bool? dialogResult = sheetsEvvirel.ShowDialog();
                var selected = sheetsEvvirel.GetSelectedSheets();

                // An empty selection clears the list and all_sheets. Otherwise all_sheets is true
                // only when the selection count equals the root's sheet count. For example, 3
                // chosen out of 3 gives true.
                if (selected.Count == 0)
                {
                    export_params.string_sheets = null;
                    export_params.all_sheets = false;
                }
                else
                {
                    export_params.string_sheets = new List<string>(selected.Count);
                    foreach (var s in selected)
                    {
                        export_params.string_sheets.Add(s.guid);
                    }
                    var cnt = m_sheetComponents.sheets.Count;
                    export_params.all_sheets = cnt == export_params.string_sheets.Count;
                }

                // Pressing previous is reported separately and is never counted as a cancel. Any
                // other non-true dialog result counts as a cancel.
                vim.ExportSheetsDialog result = new vim.ExportSheetsDialog
                {
                    export_params = export_params,
                    is_cancel = dialogResult != true && !sheetsEvvirel.prev,
                    is_prev = sheetsEvvirel.prev
                };

                answer(vim.ExportSheetsDialog.SerializeToBytes(result));


                }));
            }
            catch (Exception e)
            {
                Trace.TraceError($"OnSheets: {e.Message}, stack: {e.StackTrace}");
            }
        }
        /// <summary>
        /// progressbar byuser event
        /// </summary>
        /// <returns>
        /// 0-carry on
        /// 1-request export cancel
        /// </returns>
        [ComVisible(true)]
        public int ProgressBar(string message, int progress, int command)
        {
            // This relies on an export having created the shared bar. START sets the range and
            // begins it. END closes it with the result stored by Finish. NOMESHES closes it as a
            // failure with the host's message. STEP closes it as cancelled when PerformStep
            // reports a cancel.
            ProgressBar pb = s_exportProgress;
            switch ((PB_command)command)
            {
                case PB_command.START:
                    pb.Maximum = progress;
                    pb.Value = 0;
                    pb.Begin(message);
                    break;
                case PB_command.END:
                    pb.End(exportRes, "ArchiCad");
                    break;
                case PB_command.NOMESHES:
                    pb.End(new ResultInfo(Result.RESULT_FAIL_COMMON, message, null), null);
                    break;
                case PB_command.STEP:
                    if (pb.PerformStep(message))
                    {
                        pb.End(new ResultInfo(Result.RESULT_CANCEL, "Export was canceled", null), null);
                    }
                    break;
                default: break;
            }
            // Any command that leaves the bar cancelled ends it with a cancel result and returns
            // 1, which tells the host to stop. Otherwise it returns 0.
            if (pb.isCanceled)
            {
                pb.End(new ResultInfo(Result.RESULT_CANCEL, "Export was canceled", null), null);
            }
            return pb.isCanceled == true ? 1 : 0;
        }
    }
}
