/*
 * Bridges a Vectorworks export between the native host, which calls the COM methods, and the
 * service client, which delivers requests such as OnExport, OnGetViews and OnSheets. OnStartUp
 * wires things up once, and OnGetListOfViews caches view, sheet and plan names. ShowExportDialog
 * stores the native callbacks and asks the client to export. OnExport then builds the project,
 * writes an options JSON and passes it back through the stored export callback. The host then
 * feeds OnStories, OnMesh, OnViewPoints, OnSheets and OnSheetProgress, and OnFinish closes the
 * project. Most state is static, and a non-null progress bar marks an export in progress. TRACE is
 * defined so the Trace.WriteLine calls are compiled.
 */
#define TRACE

using amazon.lib;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ralveto;
using vim;

namespace Evvirel
{
    public partial class VWBridge
    {
        /// <summary>
        /// Rebuilt by every OnExport from the new project. ViewPoints and sheet export fill it, and
        /// OnFinish hands it to InitialProject.
        /// </summary>
        private static VSHEETS vsheets;
        /// <summary>
        /// Set only on the two early-reply paths of OnExport.
        /// </summary>
        public bool onExportReceive;
        /// <summary>
        /// Captured in OnStartUp from the thread that called it. OnSheets shows its WPF dialog
        /// through MarkersApp.Instance.dispatcher, and OnStartUp points MarkersApp.Instance at this
        /// object.
        /// </summary>
        public System.Windows.Threading.Dispatcher dispatcher;

        /// <summary>
        /// Holds the request OnExport is handling. It is reset to null before each deserialization.
        /// </summary>
        private vim.ExportArgs export_args;
        /// <summary>
        /// Temporary texture folder, wiped and recreated by each OnExport.
        /// </summary>
        private string tmp_textures;
        /// <summary>
        /// The three name lists stay null until OnGetListOfViews first runs. OnExport and the
        /// OnSheets request read m_sheets_list.Count without a null check, so that call must come
        /// first.
        /// </summary>
        private static List<string> m_view_list;
        private static List<string> m_sheets_list;
        private static List<string> m_plans_list;

        /// <summary>
        /// Scene id returned by InitProject and passed to the view point and sheet exporters.
        /// </summary>
        private static ulong m_sceneId;
        /// <summary>
        /// These callbacks are kept static so OnExport and the marker handlers can call into native
        /// code after the COM call that delivered them has returned.
        /// </summary>
        public static ExportCallback m_exportCallback = null;
        public static ProjectOriginCallback m_projectOriginCallback = null;
        public static ITOnMarkerViewCallback m_OnMarkerViewCallback = null;
        /// <summary>
        /// Selection flag from the last ShowExportDialog. OnIsSelected reports it to the service.
        /// </summary>
        private static bool m_IsSelected;

        /// <summary>
        /// Created once in OnStartUp. OnDocumentChanged skips its broadcast while this is null.
        /// </summary>
        private static AppVectorWorksADMaster appMaster;

        /// <summary>
        /// An instance property over a static field, so every VWBridge instance sees the same
        /// progress bar.
        /// </summary>
        public ProgressBar exportProgress
        {
            get { return s_exportProgress; }
            set
            {
                s_exportProgress = value;
            }
        }

        private static ProgressBar s_exportProgress = null;

        #region API

        #region Manage plugin life
        [ComVisible(true)]
        public void OnStartUp(string json_source)
        {
            // Later calls do nothing, so a repeated startup does not register handlers or start
            // the client twice.
            if (!isPluginActivated)
            {
                isPluginActivated = true;


                // Registered before the logging and locale setup below, which may load assemblies
                // that only this handler can resolve.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("VWBridge");

                // The trace listener must exist before the first Log.Write.
                Logging.InitializeTraceListener();
                Log.Write("VectorWorks plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
                LocaleUtils.InitLocale();

                // Starts with an empty set of merged images. OnExport clears it again for each
                // export.
                MaterialDesc.m_merged_images = new HashSet<string>();
                System.Diagnostics.Trace.WriteLine(string.Format("OnStartUp"));
                // Dispatcher.CurrentDispatcher belongs to the host thread making this call, which
                // is the thread later used for dialogs.
                dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                Instance = this;
                MarkersApp.Instance = this;



                // The same master object is broadcast to by OnDocumentChanged and handed to the
                // service client. Other methods get it back by casting
                // ServiceClient.Singleton.appMaster to AppCadMasterClient.
                appMaster = new AppVectorWorksADMaster();
                ServiceClient.Singleton.Init(appMaster, null);
                ServiceClient.Singleton.Begin(30);
                System.Reflection.Assembly currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            }
        }

        [ComVisible(true)]
        public void OnDocumentChanged(string fileName)
        {
            Log.Write("OnDocumentChanged: {0}", fileName);
            // For example, "C:\proj\House.vwx" is stored as "House.vwx", while the broadcast below
            // still carries the full path.
            m_scene_name = System.IO.Path.GetFileName(fileName);

            if (appMaster != null)
            {
                appMaster.PostAsBroadcast(new vim.SMarkerApi()
                {
                    code = SMarkerApi.Code.UpDocument,
                    file_name = fileName,
                    result = 0
                });
            }
            else
            {
                // Reached when the host reports a document before OnStartUp, so nothing is
                // broadcast.
                Log.Write("It seems there was no initialization of the plugin before, appMaster is null");
            }
        }
       

        [ComVisible(true)]
        public void ShowExportDialog(ExportCallback _exportCallback, ITOnMarkerViewCallback issueCallback, ProjectOriginCallback projectOriginCallback, bool isSelected)
        {
            // The callbacks are stored before CmdExport because the resulting OnExport request
            // uses m_exportCallback to return to native code.
            m_projectOriginCallback = projectOriginCallback;

            m_exportCallback = _exportCallback;

            m_OnMarkerViewCallback = issueCallback;

            m_IsSelected = isSelected;


            Log.Write("OnShowExportDialog");
            // Failures are logged and not passed back to the COM caller.
            try
            {
                var cli = ((AppCadMasterClient)ServiceClient.Singleton.appMaster);

                cli.CmdExport();
            }
            catch(Exception ex)
            {
                Log.WriteError("ShowExportDialog", ex);
            }
        }
        #endregion


        #region Export Json Parser
        [ComVisible(true)]
        public void OnGetListOfViews(string json_source)
        {
            try
            {
                // The lists are replaced on each call, not extended. If parsing fails partway, the
                // lists filled before the failure keep their entries.
                m_view_list = new List<string>();
                m_sheets_list = new List<string>();
                m_plans_list = new List<string>();
                // Expects an object with "VIEW", "SHEETS" and "PLANS2D" arrays of strings.
                LitJson.JsonData Jreader = LitJson.JsonMapper.ToObject(json_source);
                for (int i = 0; i < Jreader["VIEW"].Count; i++)
                {
                    m_view_list.Add((string)Jreader["VIEW"][i]);
                }
                for (int i = 0; i < Jreader["SHEETS"].Count; i++) 
                {
                    m_sheets_list.Add((string)Jreader["SHEETS"][i]);
                }
                for (int i = 0; i < Jreader["PLANS2D"].Count; i++)
                {
                    m_plans_list.Add((string)Jreader["PLANS2D"][i]);
                }
            }
            catch(Exception ex)
            {
                amazon.lib.Log.WriteError("OnGetListOfViews", ex);
            }
        }

        [ComVisible(true)]
        public void OnStories(string json_source)
        {
            try
            {
                // Elevations arrive in millimetres and are divided by 304.8 mm per foot. For
                // example, 3048 mm gives 10 ft.
                double cutter = 304.8; // Convert to foot mm->ft
                LitJson.JsonData Jreader = LitJson.JsonMapper.ToObject(json_source);

                vim.Vimexp2.vLevels level = new vim.Vimexp2.vLevels();
                // Stories are de-duplicated by NAME. The first story with a given name is kept and
                // later ones are dropped, even when their IDs differ.
                HashSet<string> table = new HashSet<string>();
                foreach (LitJson.JsonData DataItem in Jreader["STORIES"])
                {
                    string s = (string)DataItem["NAME"];
                    if (!table.Contains(s))
                    {
                        table.Add(s);
                        // The ID is read as an int and widened to ulong, so a negative ID
                        // sign-extends. For example, -1 becomes 0xFFFFFFFFFFFFFFFF before
                        // LongToGUID.
                        level.Add(new vimexp.Level()
                        {
                            Id = vimexp.Utils.LongToGUID((ulong)(int)DataItem["ID"], 0),
                            name = s,
                            elevation = (float)(DataItem["ELEVATION"].AsDouble() / cutter),
                            project_elevation = (float)(DataItem["ELEVATION"].AsDouble() / cutter)
                        });
                    }
                }

                // All stories go into one level collection that is added to the scene once, even
                // when it is empty.
                vimexpProject.m_current_scene.Add(level);
            }
            catch(Exception ex)
            {
                Log.WriteError("OnStories", ex);
            }
        }


        [ComVisible(true)]
        public int OnMesh(string json_source)
        {
            Mesh newMesh = new Mesh(json_source);
            // The mesh's property dictionary supplies the name for the progress text, and "object"
            // is used when there is none.
            string material = newMesh.m_porps.ContainsKey("Category name") ? newMesh.m_porps["Category name"] : "None";
            string name = newMesh.m_porps.ContainsKey("name") ? newMesh.m_porps["name"] : "object";
            // Every call steps the bar, including invalid meshes, so the step count matches the
            // total set in OnProgressBarInit.
            exportProgress.PerformStep(string.Format("Export: {0}", name));

            if (newMesh.isValid)
            {
                // The property record is added first so its Id can be linked from the position.
                PropComponent prop = new PropComponent(newMesh.m_porps);
                {
                    vimexpProject.m_current_scene.Add(prop);
                }

                Position_Component pos = newMesh.m_pos;
                pos.data_prop_id = prop.Id;

                vimexpProject.m_current_scene.Add(newMesh);
                vimexpProject.m_current_scene.Add(newMesh.m_matLiker);

                // The model entry ties together the mesh, its material and its properties. Its Id
                // is then set on the position.
                MeshObjectDesc model = new MeshObjectDesc(newMesh.Id, newMesh.m_matLiker.Id, prop.Id);
                vimexpProject.m_current_scene.Add(model);
                pos.data_model_id = model.Id;
                // The bounding-box point is taken before any offset is applied to the position.
                vimexpProject.m_current_scene.AddBBoxPoint(newMesh, pos);

                // Any non-zero offset vector moves the position. A zero offset leaves it
                // unchanged.
                if (newMesh.vOffset.LenghtSquared != 0.0)
                {
                    pos.UpdateByOffset(newMesh.vOffset);
                }

                // The position is added last, after both its prop and model ids are set.
                vimexpProject.m_current_scene.Add(pos);
            }
            // Returning 1 tells the native caller the user cancelled, and 0 lets it continue.
            return exportProgress.isCanceled ? 1 : 0;
        }

        [ComVisible(true)]
        public void OnViewPoints(string json_source)
        {
            // Uses the vsheets and m_sceneId created by OnExport, so an export must already have
            // started.
            ViewPoints.AddViewPoints(json_source, vsheets, m_sceneId);
        }


        [ComVisible(true)]
        public void OnSheets(string json_source)
        {
            SheetsExport.AddSheets(json_source, vsheets, m_sceneId);
        }

        [ComVisible(true)]
        public int OnSheetProgress(string sheet_name)
        {
            // Each sheet steps the bar once, and the return value has the same meaning as in
            // OnMesh.
            exportProgress.PerformStep(string.Format("Export sheet: {0}", sheet_name));
            return exportProgress.isCanceled ? 1 : 0;
        }

        [ComVisible(true)]
        public void OnFinish(bool isCancel)
        {
            // Sheets are attached to the project and previews are awaited before the project is
            // closed.
            Utils.UpdatePreview();

            vim.Vimexp2.InitialProject.planesExp = vsheets;
            Previews_WaitUntilFinished(null);

            vimexpProject.Close(isCancel);

            // The bar ends with Ok whatever isCancel is. The cancel flag goes only to Close.
            exportProgress.End(amazon.lib.ResultInfo.Ok, "Vectorworks");
        }

        [ComVisible(true)]
        public void OnShutdown()
        {
            ServiceClient.Singleton.End();
            System.Diagnostics.Trace.WriteLine(string.Format("OnShutdown"));
        }

        [ComVisible(true)]
        public void OnIssueTracker(ITOnMarkerViewCallback _itOnMarkerViewCallback)
        {
            // The callback is replaced before CmdActivate so marker answers go to the latest
            // native function.
            m_OnMarkerViewCallback = _itOnMarkerViewCallback;
            AppCadMasterClient cli = ((AppCadMasterClient)ServiceClient.Singleton.appMaster);
            cli.CmdActivate();
        }

        [ComVisible(true)]
        public void OnNewIssue(ITOnMarkerViewCallback issueCallback, string json_source)
        {
            m_OnMarkerViewCallback = issueCallback;
            System.Diagnostics.Trace.WriteLine(string.Format("OnNewIssue from Vectorworks"));
            IssueTracker.OnNewIssueFromCAD(json_source);
        }

        [ComVisible(true)]
        public void OnProgressBarInit(int countObjects)
        {
            // Each OnMesh call advances the bar by one toward this count.
            exportProgress.Maximum = countObjects;
        }


        /// <summary>
        /// Routes marker requests by code. Any code not handled here is answered with null.
        /// </summary>
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.MarkerView: // DoView
                    // changed_fields is reinterpreted as SMarkerViewFlags.
                    IssueTracker.OpMarkerView(In.marker, (SMarkerViewFlags)In.changed_fields, answer);
                    break;
                case SMarkerApi.Code.MarkerNew: // DoNew
                    // The answer is sent only when a marker comes back. It is converted to world
                    // coordinates with the client's ProjectPositioning first. If no marker comes
                    // back, answer is never called.
                    IssueTracker.OpMarkerNew((sMarkerApi) =>
                    {
                        if (sMarkerApi != null && sMarkerApi.marker != null)
                        {
                            IssueTracker.markerConvertToWorld(sMarkerApi.marker, ((AppCadMasterClient)ServiceClient.Singleton.appMaster).ProjectPositioning);

                            answer(sMarkerApi);
                        }
                    });
                    break;
                default:
                    answer(null);
                    break;
            }
        }

        public void Unloading()
        {
        }
        #endregion

        #endregion

        #region Public

        public void ExitApp(bool isOk)
        {
        }

        #endregion

        #region Internal

        /// <summary>
        /// Waiting for thumbnails creation with GUI restoring.
        /// If pb is not null, show a progress bar.
        /// </summary>
        /// <param name="pb"></param>
        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            // Blocks the calling thread. It first waits 500 ms, then polls every second, and stops
            // only when the CmdWaitPreview callback sets finished.
            bool finished = false;
            // Let's wait a bit when Sheets begin rendering to call the command "CmdWaitPreview(callback)"
            // In most cases it works for medium sheets without wainting, and for heavy sheets too!
            System.Threading.Thread.Sleep(500);
            AppCadMasterClient cli = ((AppCadMasterClient)ServiceClient.Singleton.appMaster);
            cli.CmdWaitPreview(() => { finished = true; });
            while (!finished)
            {
                System.Threading.Thread.Sleep(1000);
                if (pb != null)
                    pb.Step(0, LocResources.Resources.WaitingForThumbnails);
            }
        }

       
        /// <summary>
        /// Fixed file name reported as the only model in OnGetMergeData.
        /// </summary>
        private string m_docId = "Empty_scene_On_Merge";

        /// <summary>
        /// Handles the service's export request and answers asynchronously through the progress
        /// bar. It also tells native code what to export by passing an options JSON to
        /// m_exportCallback.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            SLog.Write("OnExport");
            LitJson.JsonData Jwriter = new LitJson.JsonData();
            SLog.Flush();
            // A bar that already exists means another export holds the slot. The request is
            // refused with res -3 and nothing is reset.
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs()
                {
                    res = -3,
                    error_message = "Protocol conflict"
                }));
                onExportReceive = true;
                return;
            }
            export_args = null;
            try
            {
                export_args = vim.ExportArgs.Deserialize(data);
            }
            catch (Exception ex)
            {
                // The full exception text becomes the error message in the reply.
                string str = ex.ToString();
                SLog.Write(str);
                answer(ExportArgs.SerializeToBytes(new ExportArgs()
                {
                    res = -3,
                    error_message = str
                }));
                onExportReceive = true;
                return;
            }

            // answer goes to the new ProgressBar instead of being called here, and later checks
            // see the non-null bar.
            exportProgress = new ProgressBar(this, answer, progress);
            vim.SProjectLocation location = Utils.GetProjectLocation(export_args.export_params);
            vimexpProject.InitProject(m_scene_name, export_args, location, out m_sceneId);
            // The sheet collector is tied to the project that InitProject just created.
            vsheets = new VSHEETS(vimexpProject.m_vib_project);
            string folderPath = vimexpProject.m_vib_project.GetSheetFolderPath();
            // Thumbnails go in a ".thumbnails" folder inside the sheet folder.
            string thumbnails_folder = System.IO.Path.Combine(folderPath, ".thumbnails");
            // These keys make up the options JSON read by the native export.
            Jwriter["IS3DEXPORT"] = (LitJson.JsonData)export_args.export_params.model3d;
            Jwriter["VIEW_FOR_EXPORT"] = (LitJson.JsonData)export_args.export_params.view;
            Jwriter["EXPORT_ONLY_SELECTED"] = (LitJson.JsonData)export_args.only_selected;
            
            this.tmp_textures = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EvvirelTextures");
            MaterialDesc.m_merged_images = new HashSet<string>();
            // Textures from an earlier export are deleted so only this run's files remain.
            if (System.IO.Directory.Exists(this.tmp_textures))
            {
                System.IO.Directory.Delete(this.tmp_textures, true);
            }
            System.IO.Directory.CreateDirectory(this.tmp_textures);
            Jwriter["TEXTURE_PATH"] = (LitJson.JsonData)this.tmp_textures;
            System.IO.Directory.CreateDirectory(folderPath);
            System.IO.Directory.CreateDirectory(thumbnails_folder);
            Jwriter["PDF_PATH"] = (LitJson.JsonData)folderPath;
            Jwriter["THUMB_PATH"] = (LitJson.JsonData)thumbnails_folder;

            Jwriter["SHEETS"] = new LitJson.JsonData();
            Jwriter["IS_ALL_SHEETS_EXPORT"] = (LitJson.JsonData)export_args.export_params.all_sheets;
            Jwriter["IS_SHEETS_EXPORT"] = (LitJson.JsonData)export_args.export_params.sheets;
            // SHEETS rule. With all_sheets and sheets, every cached sheet name is sent, or
            // ["none"] when there are none. With sheets and a non-null list, that list is sent.
            // Otherwise ["none"] is sent. For example, sheets=true with string_sheets=["A1","A2"]
            // sends ["A1","A2"].
            if (export_args.export_params.all_sheets && export_args.export_params.sheets)
            {
                if (m_sheets_list.Count == 0) 
                {
                    Jwriter["SHEETS"].Add("none");
                }
                else
                {
                    foreach (string sheet in m_sheets_list)
                    {
                        Jwriter["SHEETS"].Add(sheet);
                    }
                }
            }
            else
            {
                if (export_args.export_params.sheets && export_args.export_params.string_sheets != null)
                {
                    foreach (string sheet in export_args.export_params.string_sheets)
                    {
                        Jwriter["SHEETS"].Add(sheet);
                    }
                }
                else 
                {
                    Jwriter["SHEETS"].Add("none");
                }
            }
            // For a 2D-only export, the bar counts sheet entries, so a lone "none" gives a maximum
            // of 1. 3D exports get their count from OnProgressBarInit.
            if (export_args.export_params.model3d == false)
            {
                exportProgress.Maximum = Jwriter["SHEETS"].Count;
            }
            // Relies on ShowExportDialog having stored the export callback.
            m_exportCallback.Invoke(Jwriter.ToJson());
        }

        /// <summary>
        /// Reports one model whose name is m_docId. On an exception only a log entry is written and
        /// answer is not called.
        /// </summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            try
            {
                vim.CadMergeData merge_data = new vim.CadMergeData
                {
                    models = new List<vim.CadModelMergeData>()
                };

                merge_data.models.Add(new vim.CadModelMergeData { file_name = m_docId });

                answer(vim.CadMergeData.SerializeToBytes(merge_data));
            }
            catch (Exception e)
            {
                SLog.Write("OnGetMergeData exception: {0}", e.ToString());
            }
        }

        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetViews");


            ExportNightViewsAndWorksets views = new ExportNightViewsAndWorksets();

            views.views = new List<ExportWorkset>();
            // When no view names are cached, a single "Current View" entry is offered.
            if (m_view_list != null && m_view_list.Count > 0)
            {
                foreach (string view in m_view_list)
                {
                    views.views.Add(new ExportWorkset { name = view });
                }
            }
            else 
            {
                views.views.Add(new ExportWorkset { name = "Current View" });
            }

            answer(ExportNightViewsAndWorksets.SerializeToBytes(views));
        }
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnIsSelected");

            answer(MsgArg.SerializeToBytes(new MsgArg()
            {
                asBool = new MsgArgBool()
                {
                    val = m_IsSelected
                }
            }));
        }

        /// <summary>
        /// Returns at once. The dialog runs on the host dispatcher and answer is called from there.
        /// If MarkersApp.Instance is null by then, no answer is sent.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ExportSheetsDialog args = ExportSheetsDialog.Deserialize(data);

            ExportParams exportParams = args.export_params;
            MarkersApp.Instance.dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (MarkersApp.Instance == null)
                    return;

                List<string> selected_sheets = new List<string>();
                if (exportParams.string_sheets != null)
                {
                    selected_sheets = exportParams.string_sheets;
                }
                
                // With no cached sheets, the parameters are returned unchanged and no dialog is
                // shown.
                if (m_sheets_list.Count == 0)
                {
                    ExportSheetsDialog ret = new ExportSheetsDialog
                    {
                        export_params = exportParams,
                        is_cancel = false,
                        is_prev = false
                    };
                    answer(vim.ExportSheetsDialog.SerializeToBytes(ret));
                    return;
                }
                // Builds a tree with a "Project" root and two child nodes, "Sheets" and "Plans2D".
                // Each entry uses its name as its guid.
                SSheets project = new SSheets("Project");
                SSheets sheets = new SSheets("Sheets");
                SSheets plans = new SSheets("Plans2D");
                List<SSheet> sList = new List<SSheet>();

                foreach (string sheet in m_sheets_list)
                {
                    SSheet ss = new SSheet()
                    {
                        name = sheet,
                        guid = sheet,
                    };
                    sList.Add(ss);
                }
                sheets.sheets = sList;
                List<SSheet> pList = new List<SSheet>();

                foreach (string plan in m_plans_list)
                {
                    SSheet pp = new SSheet()
                    {
                        name = plan,
                        guid = plan,
                    };
                    pList.Add(pp);
                }
                plans.sheets = pList;
                project.nodes.Add(sheets);
                project.nodes.Add(plans);

                SheetsWindow sWindow = new SheetsWindow(project, selected_sheets);

                sWindow.sing0.updateProperties(args.is_online, args.avatarUrl);
                bool? dialogResult = sWindow.ShowDialog();

                List<SSheet> sSheets = sWindow.GetSelectedSheets();
                // An empty selection clears string_sheets and turns all_sheets off.
                if (sSheets.Count == 0)
                {
                    exportParams.string_sheets = null;
                    exportParams.all_sheets = false;
                }
                else
                {

                    exportParams.string_sheets = new List<string>(sSheets.Count);
                    foreach (SSheet sheet in sSheets)
                    {
                        exportParams.string_sheets.Add(sheet.name);
                    }
                    // all_sheets is true only when the number chosen equals project.sheets.Count.
                    // For example, 3 of 3 gives true and 2 of 3 gives false.
                    int number_of_all_sheets = project.sheets.Count;
                    exportParams.all_sheets = (number_of_all_sheets == exportParams.string_sheets.Count);
                }
                // Any dialog result other than true counts as a cancel, including null.
                ExportSheetsDialog ret2 = new ExportSheetsDialog
                {
                    export_params = exportParams,
                    is_cancel = dialogResult != true,
                    is_prev = false
                };
                answer(vim.ExportSheetsDialog.SerializeToBytes(ret2));
            }));

        }

        /// <summary>
        /// Sends the report on a thread-pool thread so the caller does not wait. error_sb is read
        /// when the work item runs, not when it is queued.
        /// </summary>
        private void doSendReport(System.Text.StringBuilder error_sb, bool isInfo)
        {
            string product = "VectorWorks";
            // Only informational reports get a generated subject. Error reports pass null.
            string report_subject = isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(product, true) : null;

            System.Threading.ThreadPool.QueueUserWorkItem((object _state) =>
            {
                ralveto.ExceptionSubmit.Send(report_subject, error_sb.ToString(), product, null, null, true);
            });
        }

        #endregion
    }
}
