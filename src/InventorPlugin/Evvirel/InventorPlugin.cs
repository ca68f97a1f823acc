/*
 * Hosts the add-in's side of a message protocol with the service client: it answers export,
 * view-list and sheet-selection requests and broadcasts document open and close events. The
 * constructor registers the instance as the shared singleton, captures the current thread's
 * dispatcher, sets up logging and assembly resolution, and starts the service client with an
 * AppInventorMaster. OnExport parses the request, creates the single ProgressBar that marks an
 * export as running, and queues the work on the captured dispatcher. There, 3D and sheet export
 * run, previews are awaited and the project file is closed. The reply is sent later through
 * ProgressBar.End, which also clears exportProgress so the next export can start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using amazon.lib;
using Inventor;
using LocResources;
using DorviLin;
using vim;
using ralveto;
using vim.Vimexp2;
using ExportArgs = vim.ExportArgs;
using ExportParams = vim.ExportParams;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Evvirel
{
    public partial class InventorPlugin : IProgressBarHolder
    {
        /// <summary>
        /// Result codes written into ExportArgs.res for a failed or cancelled export; ProgressBar
        /// uses the same value 4 for a cancel.
        /// </summary>
        private const int FailedResult = -3;
        private const int CanceledResult = 4;

        public static InventorPlugin        Instance;
        /// <summary>
        /// Dispatcher of the thread that built the plugin; OnExport posts the export work onto it
        /// through MarkersApp.Instance.
        /// </summary>
        public System.Windows.Threading.Dispatcher dispatcher;
        /// <summary>
        /// Non-null only while an export is running; set by OnExport and reset to null by
        /// ProgressBar.End.
        /// </summary>
        public ProgressBar                  exportProgress { get; set; }

        AppInventorMaster                   appMaster;
        ApplicationAddInSite                m_appSite;       // Inventor app exemplar
        
        public InventorPlugin(ApplicationAddInSite addInSiteObject)
        {
            Instance = this;
            DorviLin.MarkersApp.Instance = this;
            m_appSite = addInSiteObject;

            // Captured here so that export work later runs on the thread that constructed the
            // add-in, not on the thread that calls OnExport.
            dispatcher = Dispatcher.CurrentDispatcher; 

            ralveto.Utils.LogHelper.InitializeLog("Inventor", null);
            Log.Write("Autodesk Inventor " + addInSiteObject.Application.SoftwareVersion.DisplayName);
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Inventor, false);
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("VelraLia");

            appMaster = new AppInventorMaster();
            ServiceClient.Singleton.Init(appMaster);
            ServiceClient.Singleton.Begin(30, false);
        }

        // export and progress output

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Log.Write("OnExport");
            // While an export is running, a second request is rejected at once with FailedResult
            // and the current export is left untouched.
            if (MarkersApp.Instance.exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = FailedResult, error_message = "Protocol conflict" }));
                return;
            }

            ExportArgs export_args = null;
            try 
            {
                export_args = ExportArgs.Deserialize(data);
            }
            catch (Exception parse_error)
            {
                string the_message = parse_error.ToString();
                SLog.Write(the_message);
                // A parse failure is answered immediately with the exception text; no progress bar
                // is created, so the plugin stays free for the next request.
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = FailedResult, error_message = the_message }));
                return;
            }

            // Creating the bar blocks further exports and registers a cancel listener; from here
            // on the reply must come from exportProgress.End.
            exportProgress = new ProgressBar(this, answer, progress);

            // The work runs later on the plugin dispatcher; OnExport returns at once, and answer
            // is called from the outer finally below.
            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                StringBuilder error_sb = new StringBuilder();
                Exception except = null;

                ResultInfo final_res = ResultInfo.Ok;
                try 
                {
                    VimexpProject       vim_prj = new VimexpProject(export_args, m_appSite);

                    VSHEETS             ss = new VSHEETS(Evvirel.VimexpProject.m_vib_project);

                    if (exportProgress.isCanceled)
                    {
                        final_res = new ResultInfo((amazon.lib.Result)CanceledResult, "Export was canceled", null);
                        // Passing true deletes the project file that was just opened.
                        vim_prj.Close(/*delete_the_file*/ true, false);
                        // Returning inside the try still runs the outer finally, so End reports
                        // the cancel.
                        return;
                    }

                    InitialProject.planesExp = ss;

                    bool done_model3d = false;
                    try
                    {
                        // model3d and sheets are independent flags; with both set, the 3D export
                        // runs first and then sheets, sharing one progress bar.
                        if (export_args.export_params.model3d)
                        {
                            ViewPoint.CreateViewPoint(ss, m_appSite);
                            ViewPoint.CreatePreviewPicture(m_appSite);

                            InitialProject.planesExp = ss;
                            Export3d export3d = new Export3d(m_appSite, export_args, exportProgress);
                            final_res = export3d.Start();
                            // Set once Start returns, whatever its result, and passed to Close as
                            // its second argument.
                            done_model3d = true;
                        }
                        if (export_args.export_params.sheets)
                        {
                            SheetsInv sheetsInv = new SheetsInv(m_appSite, exportProgress);
                            sheetsInv.Export(export_args.export_params, ss);
                        }
                    }
                    finally
                    {
                        // Runs on every path out of the inner try, even when an export throws, so
                        // preview generation finishes before the project is closed.
                        Previews_WaitUntilFinished(exportProgress);
                        // The file is deleted when the export result is not Ok; a failed Close
                        // replaces an Ok result but never hides an earlier error.
                        ResultInfo close_res = vim_prj.Close(/*delete_the_file*/ !final_res.IsOk, done_model3d);
                        if (final_res.IsOk && !close_res.IsOk)
                            final_res = close_res;
                    }
                }
                catch (Exception ex)
                {
                    except = ex;
                    // error_sb is filled only here, so a report is sent only after an exception
                    // escapes the export.
                    error_sb.AppendLine("ERROR while exporting : " + ex.ToString());
                    final_res = new ResultInfo((amazon.lib.Result)FailedResult, "Export 3D: exception: " + ex.Message, null);
                }
                finally
                {
                    // End sends the reply, clears exportProgress and removes the cancel listener,
                    // so it runs on every path, including the early cancel return.
                    exportProgress.End(final_res);
                    // send report
                    if (error_sb.Length > 0)
                    {
                        Log.Write(error_sb.ToString());
                        doSendReport(error_sb, except == null);
                    }
                }
            }));
        }

        /// <summary>
        /// Replies with the view names of the active document and calls answer even after an
        /// exception; with no active document the list is never created.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer) {
            Log.Write("OnGetViews");
            ExportNightViewsAndWorksets ret = new ExportNightViewsAndWorksets();
            try {
                if (m_appSite.Application.ActiveDocument != null) {
                    ret.views = new System.Collections.Generic.List<ExportWorkset>();
                    // Fewer than two views give a single entry named Current View; otherwise there
                    // is one entry per view, named after its view type, so several views of one
                    // type share a name.
                    if (m_appSite.Application.ActiveDocument.Views.Count < 2) {
                        ret.views.Add(new ExportWorkset() { name = "Current View" });
                    } else {
                        foreach (Inventor.View eachView in m_appSite.Application.ActiveDocument.Views) {
                            ret.views.Add(new ExportWorkset() { name = eachView.Type.ToString() });
                        }
                    }
                }
            } catch (Exception e) {
                Log.Write("OnGetViews exception occurred: ", e.ToString());
            }
            answer(ExportNightViewsAndWorksets.SerializeToBytes(ret));
        }

        /// <summary>
        /// Only the kAfter timing is broadcast, so each close is reported once; the full document
        /// name fills both file_name and model_name.
        /// </summary>
        public void OnDocumentClose(Document doc, string fullDocName, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum hendlingCode)
        {
            hendlingCode = HandlingCodeEnum.kEventHandled;

            if (beforeOrAfter == EventTimingEnum.kAfter) {
                SLog.Write("OnDocumentClosed: {0}", fullDocName);
                appMaster.PostAsBroadcast(new vim.SMarkerApi() { code = vim.SMarkerApi.Code.file_close, file_name = fullDocName, model_name = fullDocName, result = (int)vim.SMarkerApi.Result.success });
            }
        }





        public void OnDocumentActivate(Document doc, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum hendlingCode)
        {
            hendlingCode = HandlingCodeEnum.kEventHandled;

            // Activation is broadcast as file_open, after the event and only when DisplayName is
            // set; the display name is sent, not the full path.
            if (beforeOrAfter == EventTimingEnum.kAfter && doc.DisplayName != null) {
                SLog.Write("OnDocumentActivated: {0}", doc.FullDocumentName);
                appMaster.PostAsBroadcast(new vim.SMarkerApi() { code = vim.SMarkerApi.Code.file_open, file_name = doc.DisplayName, result = (int)vim.SMarkerApi.Result.success });
            }
        }

        public void ExitApp(bool isOk) 
        {
            // all work done already
        }

        /// <summary>
        /// The report subject is built only when isInfo is true; sending runs on a thread-pool
        /// thread so the dispatcher is not held while it goes out.
        /// </summary>
        void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            string product      = "Invertor ";
            string report_subject = isInfo? ExceptionSubmit.MakeSubjectString(product, true) : null;

            ThreadPool.QueueUserWorkItem((_state) =>
                {
                    ExceptionSubmit.Send(report_subject, error_sb.ToString(), product, null, null, true);
                });
        }

        /// <summary>
        /// Shows the sheet selection dialog and answers with the updated ExportParams. The try
        /// covers only parsing and queueing; the dialog action runs later at Background priority on
        /// the current thread's dispatcher, outside this catch.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer) {
            try {
                vim.ExportSheetsDialog args = vim.ExportSheetsDialog.Deserialize(data);
                vim.ExportParams export_params = args.export_params;

                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                    List<string> sheets_ = new List<string>();
                    if (export_params.string_sheets != null)
                        sheets_ = export_params.string_sheets;

                    vim.SSheets prj_layout_sheets = new vim.SSheets("Project");
                    // A SheetsInv without a progress bar is enough to list the project's sheets.
                    SheetsInv sheetsInv = new SheetsInv(m_appSite, null);
                    prj_layout_sheets.sheets = sheetsInv.GetListOfSheets();

                    SheetsWindow win = new SheetsWindow(prj_layout_sheets, sheets_);
                    win.sing0.updateProperties(args.is_online,args.avatarUrl);
                    bool? dlg_res = win.ShowDialog();

                    List<vim.SSheet> sel = win.GetSelectedSheets();
                    // An empty selection clears the sheet list and all_sheets. Otherwise the
                    // chosen GUIDs are stored, and all_sheets is true only when every sheet was
                    // picked, e.g. 5 of 5 gives true and 3 of 5 gives false.
                    if (sel.Count == 0)
                    {
                        export_params.string_sheets = null;
                        export_params.all_sheets    = false;
                    } 
                    else
                    {
                        export_params.string_sheets = new List<string>(sel.Count);
                        foreach (var s in sel)
                            export_params.string_sheets.Add(s.guid);

                        int all_size                = prj_layout_sheets.sheets.Count;
                        export_params.all_sheets    = (all_size == export_params.string_sheets.Count);
                    }

                    // is_cancel is true when the dialog did not return true and the user did not
                    // ask to go back through win.prev; is_prev carries win.prev itself.
                    vim.ExportSheetsDialog update_ans = new vim.ExportSheetsDialog() { export_params = export_params, is_cancel = dlg_res != true && !win.prev, is_prev = win.prev };
                    answer.Invoke(vim.ExportSheetsDialog.SerializeToBytes(update_ans));
                }));
            } 
            catch (Exception e) {
                System.Diagnostics.Trace.TraceError(string.Format("OnSheets: {0}, stack: {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Blocks the calling thread, after a first 500 ms pause, until the app master's
        /// CmdWaitPreview callback fires. Each second it calls Step(0, ...), which shows fraction 0
        /// with the waiting text and polls for a cancel, but the loop ends only on the callback.
        /// </summary>
        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool inventor_mkcad_canceled_or_finished = false;

            Thread.Sleep(500);
            ((DorviLin.ServiceClient.Singleton.appMaster) as DorviLin.AppCadMasterClient).CmdWaitPreview(() =>
                {
                    inventor_mkcad_canceled_or_finished = true;
                });
                                        // until inventor_mkcad_canceled_or_finished
            while (!inventor_mkcad_canceled_or_finished)
            { 
                Thread.Sleep(1000);
                pb.Step(0, LocResources.Resources.WaitingForThumbnails);
            }
        }
    } // Inventor plugin
}
