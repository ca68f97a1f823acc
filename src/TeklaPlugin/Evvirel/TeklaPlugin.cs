/*
 * Acts as the plugin end of an RPC link: the constructor registers the host, fills static
 * singletons and starts the service client, and later requests arrive as serialized byte arrays
 * that are answered through an answer callback. An export runs on its own thread. It first
 * initializes the project, then exports the 3D model and/or sheets and waits for thumbnails. It
 * closes the project, then exports each visible IFC reference model by launching a separate
 * importer and polling until that importer has the file open. Progress, cancellation and the final
 * answer all flow through the shared exportProgress bar, and OnExport refuses a new request while
 * that bar is non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Tekla.Structures.Plugins;
using Tekla.Structures.Geometry3d;

using amazon.lib;
using DorviLin;
using ralveto;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using System.IO;
using Tekla.Structures.Datatype;
using Tekla.Structures.Model.Operations;
using System.Windows;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ProgressAsync = DorviLin.RPC.ProgressAsync;
using vim;
using System.Windows.Threading;
using Result = amazon.lib.Result;

namespace Evvirel
{
    public partial class TeklaPlugin : IProgressBarHolder
    {
        /// <summary>
        /// Set by the constructor, so it always refers to the most recently constructed plugin.
        /// </summary>
        public static TeklaPlugin Instance = null;
        /// <summary>
        /// Dispatcher of the thread that ran the constructor; OpMarkerView posts marker display
        /// onto it.
        /// </summary>
        public Dispatcher dispatcher = null;
        /// <summary>
        /// Created in the constructor and handed to the service client; DocumentOpened broadcasts
        /// through it, so that call needs a constructed plugin first.
        /// </summary>
        public static AppTeklaMaster appMaster = null;

        /// <summary>
        /// Set to true only on the two early-return paths of OnExport: a conflicting export, or a
        /// request that failed to deserialize.
        /// </summary>
        public bool onExportReceive = false;
        /// <summary>
        /// The request being exported; it is cleared at the start of each OnExport and read by the
        /// export thread.
        /// </summary>
        ExportArgs export_args = null;

        /// <summary>
        /// Performs the 3D model export and marker display; OpMarkerView skips the display when it
        /// is null.
        /// </summary>
        TalbeRexExport m_TalbeRex = null;

        /// <summary>
        /// Forwards to the static MarkersApp.exportProgress, so the value OnExport checks for a
        /// conflict is the one this property sets.
        /// </summary>
        public ProgressBar exportProgress { get { return MarkersApp.exportProgress; } set { MarkersApp.exportProgress = value; } }

        public void ExitApp(bool isOk)
         {
        }

        /// <summary>
        /// The assembly resolve handler is attached before logging and the service client are set
        /// up, so assembly loads in those later calls can already reach it.
        /// </summary>
        public TeklaPlugin(TalbeRexExport TalbeRex)
        {
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Tekla, false);

            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("TalbeRex");

            Instance = this;

            m_TalbeRex = TalbeRex;

            dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            DorviLin.MarkersApp.Instance = this;

            Logging.InitializeTraceListener();

            // Logs the version of the assembly that contains ralveto.Utils.
            SLog.Write("Tekla plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            appMaster = new AppTeklaMaster(AppType.Tekla);
            // The service client must be given appMaster before Begin starts it; other methods
            // later reach the master through ServiceClient.Singleton.appMaster.
            ServiceClient.Singleton.Init(appMaster);
            ServiceClient.Singleton.Begin(30, false);

            var exec_asm = System.Reflection.Assembly.GetExecutingAssembly();
        }

        /// <summary>
        /// Exports reference models one at a time. A model is exported only when it is visible and
        /// its file extension contains the lowercase text "ifc", a case-sensitive check, so an
        /// extension written as ".IFC" is skipped. For each match, the progress bar is stepped and
        /// a child request is built from the current project identifiers, the model's placement
        /// matrix and a 3D-only flag. DoPartExport is then started on a task, and this thread
        /// blocks until it answers.
        /// </summary>
        public void ExportReferenceModels(List<ReferenceModel> ref_models, ExportArgs current_args, ProgressBar pb)
        {
            bool b_answer = false;
            Result res_ref = Result.OK;
            string message_ref = null;

            Log.Write("Count of reference models count is: {0}", ref_models.Count.ToString());

            // Callback passed to DoPartExport. It stores the result and message and raises the
            // flag that the polling loop below waits on.
            Action<Result, string> doAnswer = (Result res, string message) =>
            {
                res_ref = res;
                message_ref = message;
                b_answer = true;
            };
            // One ProgressAsync is shared by every part export; DoPartExport asks it whether
            // cancellation was requested.
            ProgressAsync progress_async = new ProgressAsync(null, true);

            foreach (Tekla.Structures.Model.ReferenceModel rmodel in ref_models)
            {
                if (Path.GetExtension(rmodel.Filename).Contains("ifc") && rmodel.Visibility == ReferenceModel.VisibilityEnum.VISIBLE)
                {
                    pb.PerformStep(string.Format("Export reference model {0}", Path.GetFileName(rmodel.Filename)));

                    ExportArgs export_part_args = new ExportArgs()
                    {
                        project_folder_name = current_args.project_folder_name,
                        document_cad_id = current_args.document_cad_id,
                        project_revision_id = current_args.project_revision_id,
                        sceneReferenceLocation = Utils.GenerateReferenceModelMatrix(rmodel),
                        export_params = new ExportParams() { model3d = true }
                    };

                    // Reset before each model so that the wait below ends on this model's answer,
                    // not an earlier one.
                    b_answer = false;

                    Task.Factory.StartNew(() => { DoPartExport(rmodel.Filename, export_part_args, progress_async, doAnswer); });
                    // Checks once a second. Each error path and the success path in DoPartExport
                    // call the callback, and so end this wait.
                    while (!b_answer) { Thread.Sleep(1000); }
                }
            }
        }

        /// <summary>
        /// Sleeps 500 ms, then asks the master client to signal when previews are done. Until it
        /// does, the method wakes once a second and calls Step with 0 and the waiting text on the
        /// progress bar.
        /// </summary>
        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool finished = false;
            Thread.Sleep(500); // give 500 ms to start perform in cad
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdWaitPreview(() => finished = true);
            while (!finished)
            {
                Thread.Sleep(1000);
                pb.Step(0, LocResources.Resources.WaitingForThumbnails);
            }
        }

        /// <summary>
        /// Returns at once after starting the export thread. The requester's answer is not sent
        /// here but through the ProgressBar built from answer, which the thread ends with the final
        /// ResultInfo. Both rejections reply with res -3 straight away.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // Flushes pending log output before a new export begins.
            SLog.Flush();

            if (MarkersApp.exportProgress != null)
            {
                answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3/*Conflict*/, error_message = "Protocol conflict" }));

                onExportReceive = true;
                return;
            }

            export_args = null;
            try
            {
                export_args = ExportArgs.Deserialize(data);
            }
            catch (Exception ex)
            {
                string Error = ex.ToString();
                SLog.Write(Error);

                answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3/*Conflict*/, error_message = Error }));

                onExportReceive = true;
                return;
            }

            // Assigning here sets the static MarkersApp.exportProgress, so any OnExport arriving
            // while it is set gets the conflict answer.
            exportProgress = new ProgressBar(this, answer, progress);

            Thread exportThread = new Thread
            (
                new ThreadStart
                (
                    () =>
                    {

                    // Shared by the model export, the sheet thread and the close step. The sheet
                    // thread keeps an earlier failure unless the user cancelled, in which case it
                    // replaces it.
                    Result res = Result.OK;

                    ResultInfo end_info = ResultInfo.Ok;

                        StringBuilder log = new StringBuilder();
                        Exception ex = null;
                        try
                        {
                            // Must run before EvvirelSceneUniqueId is read and before Close in the
                            // finally block.
                            vimexpProject.InitProject(new Tekla.Structures.Model.Model(), export_args);

                            List<ReferenceModel> ref_models = new List<ReferenceModel>();

                            try
                            {
                                // The same scene id is given to both the model export and the
                                // sheet export.
                                ulong SceneId = vimexpProject.EvvirelSceneUniqueId;
                            if (export_args.export_params.model3d)
                            {
                                // Besides the result, ExportModel fills ref_models with the
                                // reference models that are exported after the close.
                                res = m_TalbeRex.ExportModel(export_args, export_args.export_params.view, SceneId, ref ref_models);
                            }

                            if (export_args.export_params.sheets)
                            {
                                // Reuses the sheet exporter kept on InitialProject when it is a
                                // VSHEETS, otherwise creates one; the exporter returned by Export
                                // is stored back at the end.
                                VSHEETS exp = vim.Vimexp2.InitialProject.planesExp as VSHEETS;

                                if (exp == null)
                                    exp = new VSHEETS(vimexpProject.m_vib_project);

                                Sheets tekla_sheets = new Sheets(exp, SceneId);

                                // Sheet export runs on a separate thread while this export thread
                                // blocks on the event until that thread sets it.
                                ManualResetEvent syncEvent = new ManualResetEvent(false);

                                Thread t = new Thread
                                (
                                    new ThreadStart
                                    (
                                        () =>
                                        {
                                            exp = tekla_sheets.Export(export_args.export_params, export_args.export_params.model3d);
                                            // A cancel on the progress bar turns res into
                                            // ERR_USER_CANCEL; otherwise res keeps the model
                                            // export's value.
                                            res = (exportProgress.isCanceled) ? Result.ERR_USER_CANCEL : res;

                                            vim.Vimexp2.InitialProject.planesExp = exp;
                                            syncEvent.Set();
                                        }
                                    )
                                );

                                t.Start();

                                syncEvent.WaitOne();

                                // MarkersApp.Instance was set to this plugin in the constructor,
                                // so this waits for thumbnails on the shared progress bar.
                                MarkersApp.Instance.Previews_WaitUntilFinished(exportProgress);
                            }
                        }
                        finally
                            {
                                // Closing the project runs even when the model or sheet export
                                // throws, and it is told whether res failed; a failed res, the first
                                // error, is the answer (the close then reports only its cancel).
                                // Reference models are
                                // exported only after the close.
                                end_info = vimexpProject.Close(res != Result.OK);
                                if (res != Result.OK)
                                    end_info = new ResultInfo(res, string.Format("Export: {0}", res));

                            ExportReferenceModels(ref_models, export_args, exportProgress);
                            }
                        }
                        catch (Exception exp)
                        {
                            // The catch is the only place that writes to log, so a report is sent
                            // only after an exception here, and with isInfo false because ex is
                            // set at the same time.
                            ex = exp;
                            log.AppendLine("ERROR while exporting : " + exp.ToString());
                            // Any exception, including one thrown by the close or by reference
                            // model export, becomes a CAD result carrying the exception message.
                            end_info = new ResultInfo(Result.CAD, string.Format("Export 3D: exception: {0}", exp.Message));
                        }
                        finally
                        {
                            // Runs on every path, so the progress bar always receives a final
                            // result.
                            exportProgress.End(end_info);

                            if (log.Length > 0)
                            {
                                Log.Write(log.ToString());
                                doSendReport(log, ex == null);
                            }
                        }
                    }
                )
            );

            exportThread.Start();


        }

        /// <summary>
        /// Runs proc on a new thread and logs any exception, so a failure inside it does not escape
        /// the thread. RPC callbacks use it to move their work off the calling thread.
        /// </summary>
        void doThread(ThreadStart proc)
        {
            Thread t = new Thread
            (
                new ThreadStart
                (
                    () =>
                    {
                        try
                        {
                            proc.Invoke();
                        }
                        catch (Exception exp)
                        {
                            amazon.lib.Log.Write("{0}", exp.ToString());
                        }
                    }
                )
            );
            t.Start();
        }

        /// <summary>
        /// Looks up the importer's location in the current-user registry, then in the local-machine
        /// registry, and fails with a CAD result if neither has it. It asks the service to launch
        /// the importer with the quoted IFC path, then polls until the importer reports that file
        /// as its active document. Next it sends rpcPartExport with the child request and maps the
        /// reply to a Result for answer.
        /// </summary>
        void DoPartExport(string ifc_file, ExportArgs export_part_args,
            ProgressAsync progress_async, Action<Result, string> answer)
        {
            // Logs the message before forwarding it. The success path and the exporter-error path
            // call answer directly instead.
            Action<Result, string> do_answer = (Result res, string msg) => { Log.Write(msg); answer.Invoke(res, msg); };

            const string IMPORTER = "ImportIFC";
            string hkey_root_path = "Software\\Daltalia LLC\\Evvirel4\\CADs\\" + IMPORTER;
            string importer_location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, hkey_root_path, "Location", false);
            if (string.IsNullOrEmpty(importer_location))
            {
                importer_location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, hkey_root_path, "Location", false);
                if (string.IsNullOrEmpty(importer_location))
                {
                    string msg = string.Format("Location '{0}' not found", IMPORTER);
                    Log.Write(msg);
                    answer.Invoke(Result.CAD, msg);
                    return;
                }
            }

            MsgArg msg_arg = new MsgArg();
            msg_arg.asStrings = new MsgStrings() { list = new List<string>(2) };
            msg_arg.asStrings.list.Add(importer_location);
            // Quoting keeps a path containing spaces as a single argument to the launched
            // importer.
            msg_arg.asStrings.list.Add(string.Format("\"{0}\"", ifc_file)); // make path with spaces

            ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(msg_arg),
            (DorviLin.RPC.Result res_launch, byte[] data_launch) =>
            {
                doThread(() =>
                {
                    if (res_launch != DorviLin.RPC.Result.Ok)
                    {
                        do_answer.Invoke(Result.CAD, string.Format("DoPartExport: Error launch {0} '{1}'", importer_location, ifc_file));
                        return;
                    }

                    // A negative peer id in the launch reply is treated as a failed launch.
                    int peer_id_cad = MsgArgInt.Deserialize(data_launch).val;
                    if (peer_id_cad < 0)
                    {
                        do_answer.Invoke(Result.CAD, string.Format("DoPartExport: Error launch {0} '{1}'", importer_location, ifc_file));
                        return;
                    }

                    AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(peer_id_cad) as AppCadMirrorClient;

                    Log.Write("DoPartExport: LoadingCad: {0}", DateTime.Now);
                    DateTime started_at = DateTime.Now;
                    // Each pass checks, in order: whether the file is loaded, whether 60 minutes
                    // have elapsed, and whether the importer has disconnected.
                    for (; ; )
                    {
                        // Compares with the unquoted path, ignoring case, so "C:\A.ifc" matches
                        // "c:\a.ifc".
                        if (string.Equals(appCad.documentActive, ifc_file, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            Log.Write("DoPartExport: LoadedCad: {0}", DateTime.Now);
                            appCad.rpc.task("rpcPartExport", ExportArgs.SerializeToBytes(export_part_args),
                            (DorviLin.RPC.Result export_rpc_res, byte[] export_data) =>
                            {
                                doThread(() =>
                                {
                                    // The close request is sent before the reply is inspected, so
                                    // the importer is closed on both success and failure; clearing
                                    // appCad prevents a second close.
                                    if (appCad.IsConnected)
                                    {
                                        ServiceClient.Singleton.appMaster.rpc.action("rpcActionCloseCad",
                                            MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = appCad.PeerID } }),
                                            ServiceClient.Singleton.appMaster.appShare);
                                        appCad = null; // to exclude repeat call
                                    }

                                    if (export_rpc_res != DorviLin.RPC.Result.Ok)
                                    {
                                        do_answer.Invoke(Result.CAD, string.Format("DoPartExport: {0} '{1}' RPC error: {2}", importer_location, ifc_file, export_rpc_res));
                                        return;
                                    }
                                    if (export_data == null)
                                    {
                                        do_answer.Invoke(Result.ERR_PROTOCOL, "DoPartExport: exporter return data == null");
                                        return;
                                    }

                                    ExportArgs export_args = ExportArgs.Deserialize(export_data);
                                    // A failing exporter result is reported as a user cancel when
                                    // cancellation was requested. Otherwise the exporter's own
                                    // result and error_message are passed through unchanged.
                                    if ((Result)export_args.res != Result.OK)
                                    {
                                        if(progress_async.isCancelRequest())
                                        {
                                            do_answer.Invoke(Result.ERR_USER_CANCEL, "DoPartExport: export canceled");
                                            return;
                                        }

                                        Log.Write("DoPartExport: export error {0} '{1}' '{2}'", (Result)export_args.res, export_args.error_message, export_args.user_message);
                                        answer.Invoke((Result)export_args.res, export_args.error_message);
                                        return;
                                    }

                                    Log.Write("DoPartExport: EndedCad: {0}", DateTime.Now);
                                    answer.Invoke(Result.OK, null);
                                });
                            },
                            progress_async);
                            return;
                        }

                        // For example, a load that starts at 10:00 and is still not done after
                        // 11:00 is given up as a timeout.
                        if (DateTime.Now - started_at > TimeSpan.FromMinutes(60))
                        {
                            do_answer.Invoke(Result.CAD, "DoPartExport: Timeout Cad loading scene");
                            return;
                        }

                        if (!appCad.IsConnected)
                        {
                            do_answer.Invoke(Result.CAD, "DoPartExport: Cad ended on open scene");
                            return;
                        }
                    }
                });
            });



        }

        /// <summary>
        /// Ignores the request data and answers true when the current Tekla selection holds at
        /// least one object.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnIsSelected");
            bool isAnythingSelected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects().GetSize() > 0;
            answer.Invoke(MsgArg.SerializeToBytes(new MsgArg() { asBool = new MsgArgBool() { val = isAnythingSelected } }));
        }

        /// <summary>
        /// Wraps each view point name as an ExportWorkset in the views list; when there are no
        /// names, the answer carries an empty list.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            List<string> sview_nameList = ViewPoints.GetViewListOfViewPoints();

            vim.ExportNightViewsAndWorksets export_info = new vim.ExportNightViewsAndWorksets();
            export_info.views = new List<vim.ExportWorkset>();
            foreach (var sview_name in sview_nameList)
            {
                export_info.views.Add(new vim.ExportWorkset() { name = sview_name });
            }
            answer.Invoke(vim.ExportNightViewsAndWorksets.SerializeToBytes(export_info));
        }

        public void Unloading()
        {
        }

        public void doShutdown()
        {
            // Ends the shared service client that the constructor started.
            ServiceClient.Singleton.End();
        }

        public void DocumentOpened(string fileName)
        {
            // Blank or whitespace names are not broadcast.
            if (string.IsNullOrWhiteSpace(fileName))
                return;

            appMaster.PostAsBroadcast(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.DOCUMENT_OPENED,
                file_name = fileName,
                result = 0 // success
            });
        }

        /// <summary>
        /// Deserializes the request, then posts the sheet dialog at background priority to the
        /// dispatcher of the calling thread. The answer is sent only after the dialog closes. A
        /// deserialization failure is only traced, and no answer is sent.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                vim.ExportSheetsDialog args = vim.ExportSheetsDialog.Deserialize(data);

                vim.ExportParams exportParams = args.export_params;

                Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(
                                    () =>
                                    {
                                        List<string> sheetGuidList = new List<string>();
                                        // Sheets named in the request start out preselected;
                                        // otherwise the dialog starts with an empty list.
                                        if (exportParams.string_sheets != null) sheetGuidList = exportParams.string_sheets;
                                        vim.SSheets ssheets = new vim.SSheets("Project"); ; // model name

                        ssheets.sheets = Sheets.GetListSheets();

                                        SheetsWindow win = new SheetsWindow(ssheets, sheetGuidList);
                                        win.sing0.updateProperties(args.is_online, args.avatarUrl);

                        bool? dialogResult = win.ShowDialog();

                                        List<vim.SSheet> sel_sheets = win.GetSelectedSheets();

                                        // An empty selection clears both the guid list and the
                                        // all-sheets flag.
                                        if (sel_sheets.Count == 0)
                                        {
                                            exportParams.string_sheets = null;
                                            exportParams.all_sheets = false;
                                        }
                                        else
                                        {
                                            exportParams.string_sheets = new List<string>(sel_sheets.Count);
                                            foreach (vim.SSheet s in sel_sheets)
                                            {
                                                exportParams.string_sheets.Add(s.guid);
                                            }

                                            int count = ssheets.sheets.Count;
                                            // True only when every listed sheet was chosen: 5 of 5
                                            // gives true, 4 of 5 gives false.
                                            exportParams.all_sheets = count == exportParams.string_sheets.Count;
                                        }

                            // A closed dialog counts as a cancel unless prev was set. With prev
                            // set, is_cancel is false and is_prev is true, whatever the dialog
                            // returned.
                            vim.ExportSheetsDialog answ = new vim.ExportSheetsDialog() { export_params = exportParams, is_cancel = dialogResult != true && !win.prev, is_prev = win.prev };

                                        answer.Invoke(vim.ExportSheetsDialog.SerializeToBytes(answ));

                                    }
                            )
                  );

            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.TraceError(string.Format("OnSheets: {0}, stack: {1}", exp.Message, exp.StackTrace));
            }
        }

        /// <summary>
        /// Routes by code. MARKER_VIEW is handled by OpMarkerView, RPC_LOCKSTATE gets no answer,
        /// and every other code is answered with null.
        /// </summary>
        public void disassemble(vim.SMarkerApi In, Action<vim.SMarkerApi> answer)
        {
            switch (In.code)
            {
                case vim.SMarkerApi.Code.MARKER_VIEW:
                    OpMarkerView(In.marker, (vim.SMarkerViewFlags)In.changed_fields, answer);
                    break;
                case vim.SMarkerApi.Code.RPC_LOCKSTATE:
                    break;
                default:
                    answer.Invoke(null);
                    break;
            }
        }

        /// <summary>
        /// While the master client reports a busy command, it answers with result -1 and shows
        /// nothing. Otherwise it posts OnShowMarker to the stored dispatcher and answers with
        /// success straight away, without waiting for the marker to be shown.
        /// </summary>
        void OpMarkerView(vim.SMarker marker, vim.SMarkerViewFlags viewflags, Action<vim.SMarkerApi> answer)
        {
            if (((AppCadMasterClient)(ServiceClient.Singleton.appMaster)).isCmdBusy)
            {
                answer.Invoke(new vim.SMarkerApi() { code = vim.SMarkerApi.Code.MARKER_VIEW, marker = marker, result = -1 /*busy*/});
                return;
            }

            if(m_TalbeRex != null)
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(
                                    () =>
                    {
                        m_TalbeRex.OnShowMarker(marker, viewflags);
                    }
                )
        );

            answer.Invoke(new vim.SMarkerApi() { code = vim.SMarkerApi.Code.MARKER_VIEW, marker = marker, result = 0 /*success*/});
        }
        /// <summary>
        /// Always answers with an empty model list; if serializing or answering throws, the error
        /// is only logged.
        /// </summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");

            try
            {
                CadMergeData cad_models = new CadMergeData()
                {
                    models = new List<CadModelMergeData>()
                };

                answer.Invoke(CadMergeData.SerializeToBytes(cad_models));
            }
            catch (Exception exp)
            {
                SLog.Write("OnGetMergeData exception: {0}", exp.ToString());
            }
        }

        /// <summary>
        /// Builds a subject only for info reports; other reports pass a null subject. Sending runs
        /// on the thread pool with logs attached, so the export thread does not wait for it.
        /// </summary>
        void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            string product = "Tekla ";

            string report_subject = isInfo ? ExceptionSubmit.MakeSubjectString(product, true) : null;
            ThreadPool.QueueUserWorkItem((object _state) =>
            {
                ExceptionSubmit.Send(report_subject, error_sb.ToString(),
                   product: product, attachLogs: true);
            });
        }
    }
}
