/*
 * Runs the plugin's side of the exchange with an external exporter service inside MicroStation.
 * The BentleyToEvvirel constructor must run first. It registers the host, logging and assembly
 * resolution, publishes itself as Instance and MarkersApp.Instance, captures the creating thread's
 * dispatcher and starts the service client with an AppBentleyCADMaster. The handlers take
 * serialized request bytes and reply through an answer callback. OnExport runs sheet, viewpoint
 * and 3D export in order and always closes the project and ends the progress bar; OnSheets moves
 * its dialog onto the captured dispatcher and replies from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using amazon.lib;
using vim;
using System.Threading;
using ralveto;
using System.Windows.Controls;
using System.Windows;
using System.Diagnostics.Tracing;
using System.Windows.Threading;
//Bentley 
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
//EVVIREL
using vim.Vimexp2;
using DorviLin;
//Microstation
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using System.Windows.Interop;
using System.Windows.Forms;


namespace Evvirel
{
    /// <summary>
    /// Routes the shared log helper through an SLogTraceListener under the host name Bentley
    /// Microstation.
    /// </summary>
    class Logging
    {
        public static void InitializeTraceListener()
        {
            SLogTraceListener listener = new SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("Bentley Microstation", null, listener);
        }
    }

    public partial class BentleyToEvvirel: IProgressBarHolder
    {
        public BentleyToEvvirel()
        {
            // _docId keeps this value for the life of the instance and is the only model name
            // OnGetMergeData reports.
            _docId = "Empty_scene_On_Merge";
            vim.HostApp.set(vim.HostApp.Runtime.PC, vim.HostApp.Id.Bentley, false);

            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("VelraLia");
            Instance = this;
            DorviLin.MarkersApp.Instance = this;
            // This is the constructing thread's dispatcher; OnSheets posts its dialog work to it
            // through MarkersApp.Instance.
            dispatcher = Dispatcher.CurrentDispatcher;
            Logging.InitializeTraceListener();
            SLog.Write("Bentley plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
            SLog.Write("Bentley Microstation version: {0}", Utilities.ComApp.Version);

            appMaster = new AppBentleyCADMaster();

            // Init receives appMaster, so the client starts only once it exists;
            // OnModelRefActivated_del reads the same static field.
            ServiceClient.Singleton.Init(appMaster, null);
            ServiceClient.Singleton.Begin(30, false, null);
        }

        /// <summary>
        /// Holds the last constructed instance; each constructor call overwrites it.
        /// </summary>
        public static BentleyToEvvirel Instance;
        public Dispatcher dispatcher;
        /// <summary>
        /// The backing field is static, so the busy state that OnExport checks is shared by every
        /// instance.
        /// </summary>
        static ProgressBar s_exportProgress;
        public ProgressBar exportProgress { get { return s_exportProgress; } set { s_exportProgress = value; } }
        static AppBentleyCADMaster appMaster;
        string _docId;

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            SLog.Write("OnExport");
            SLog.Flush();
            // A non-null progress bar is treated as an export in progress, and the request is
            // refused with res -3 instead of running alongside it.
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                return;
            }
            ExportArgs eargs = null;
            try
            {
                // A request that cannot be deserialized gets res -3 with the exception text, and
                // no progress bar is created.
                eargs = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string answer_s = e.ToString();
                SLog.Write(answer_s);
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = answer_s }));
                return;
            }
            exportProgress = new ProgressBar(this, answer, progress);
            UInt64 ProjectId;
            try
            {
                // The steps run in order: project init, sheet export if requested, viewpoints
                // always, then 3D export if requested and a thumbnail. An exception skips the
                // remaining steps but not the finally block.
                vimexpProject.InitProject(eargs, out ProjectId);
                VSHEETS planes = new VSHEETS(vimexpProject.m_vib_project);
                if (eargs.export_params.sheets)
                {
                    BenlteySheets BScene = new BenlteySheets(exportProgress);
                    BScene.ExportSheets(planes, eargs.export_params, ProjectId);
                }
                ViewInformation view = ViewPoints.ExportViewPoints(eargs.export_params, planes, ProjectId);
                InitialProject.planesExp = planes;
                Export exp = new Export(view);
                if (eargs.export_params.model3d)
                {
                    exp.Export3D(s_exportProgress);
                }
                Utils.CreateThumbnail();
            }
            catch (Exception e)
            {
                SLog.Write("OnExport exception occurred: {0}", e.ToString());
            }
            finally
            {
                // Runs whether or not the export succeeded: it waits for previews, closes the
                // project with the parsed arguments and reports the result through the progress
                // bar.
                MarkersApp.Instance.Previews_WaitUntilFinished(exportProgress);
                ResultInfo res = vimexpProject.Close(false, eargs);
                exportProgress.End(res, null);
            }
        }

        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            // The callback passed to CmdWaitPreview sets Finished. The loop polls every second,
            // stepping the progress bar with a waiting message, and does not return until that
            // callback has run.
            bool Finished = false;
            Thread.Sleep(500);
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdWaitPreview(() => { Finished = true; });
            while (!Finished)
            {
                Thread.Sleep(1000);
                pb.Step(0, LocResources.Resources.WaitingForThumbnails);
            }
        }

        public void OnModelRefActivated_del(DgnModelRef newModelRef, DgnModelRef oldModelRef)
        {
            // Uses the active model's file rather than newModelRef and broadcasts its path as a
            // GetActiveFile message.
            DgnFile dgnFile = Session.Instance.GetActiveDgnModel().GetDgnFile();
            if (dgnFile != null)
            {
                string path = dgnFile.GetFileName();
                Log.Write("OnMoodelActivated: {0}", path);
                if (appMaster != null)
                    appMaster.PostAsBroadcast(new SMarkerApi { 
                        code = SMarkerApi.Code.GetActiveFile, 
                        file_name = path, 
                        result = 0 
                    });
                else
                    Log.Write("It seems there was no initialization of the plugin before, appMaster is null");
            }
        }

        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetViews");
            vim.ExportNightViewsAndWorksets fin = ViewPoints.GetListOfView();
            // An empty list gets a single Current View entry, so the reply always holds at least
            // one view.
            if (fin.views.Count == 0)
            {
                fin.views.Add(new vim.ExportWorkset { name = "Current View" });
            }
            byte[] answerBin = vim.ExportNightViewsAndWorksets.SerializeToBytes(fin);
            answer(answerBin);
        }

        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            try
            {
                vim.CadMergeData merge_data = new vim.CadMergeData() { models = new List<vim.CadModelMergeData>() };
                merge_data.models.Add(new vim.CadModelMergeData() { file_name = _docId });
                byte[] answerBin = vim.CadMergeData.SerializeToBytes(merge_data);
                answer(answerBin);
            }
            catch (Exception e)
            {
                SLog.Write("OnGetMergeData exception: {0}", e.ToString());
            }
        }

        public void disassemble(vim.SMarkerApi In, Action<vim.SMarkerApi> answer)
        {
            // MarkerView is passed to IssueTracker together with answer, NavisworksViews returns
            // without calling answer, and any other code gets answer(null).
            switch (In.code)
            {
                case SMarkerApi.Code.MarkerView:
                    IssueTracker.OpMarkerView(In.marker, (SMarkerViewFlags)In.changed_fields, answer);
                    break;
                case SMarkerApi.Code.NavisworksViews:
                    break;
                default:
                    answer(null);
                    break;
            }
        }

        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ExportSheetsDialog args = ExportSheetsDialog.Deserialize(data);
            ExportParams ep = args.export_params;
            // Deserializes on the calling thread, then queues the dialog asynchronously on the
            // dispatcher. OnSheets returns at once and answer is called later from the dispatcher
            // thread; if MarkersApp.Instance is null by then, no answer is sent.
            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (MarkersApp.Instance == null)
                    return;
                BenlteySheets BS = new BenlteySheets(null);
                SSheets sheets = BenlteySheets.GetSheetList();

                if (sheets != null)
                {
                    List<string> slist = new List<string>();
                    // Previously chosen sheets preselect the dialog; without them the list starts
                    // empty.
                    if (ep.string_sheets != null)
                    {
                        slist = ep.string_sheets;
                    }
                    SheetsWindow sheetsW = new SheetsWindow(sheets, slist, ep);
                    sheetsW.sing0.updateProperties(args.is_online, args.avatarUrl);
                    bool? dialogResult = sheetsW.ShowDialog();
                    bool all = true;
                    // all starts true and is passed by ref, so GetSelectedSheets sets the value
                    // later copied to all_sheets.
                    List<vim.SSheet> sh_list = sheetsW.GetSelectedSheets(ref all);
                    // An empty selection clears string_sheets; otherwise each sheet is encoded as
                    // filePath|name.
                    if (sh_list.Count == 0)
                    {
                        ep.string_sheets = null;
                    }
                    else
                    {
                        ep.string_sheets = new List<string>(sh_list.Count);
                        foreach (vim.SSheet sh in sh_list)
                        {
                            ep.string_sheets.Add(sh.filePath + "|" + sh.name);
                        }
                    }
                    ep.all_sheets = all;
                    ep.sheets_from_linked_docs = sheetsW.proceedLinkedDocs;
                    // is_cancel holds only when the dialog did not return true and sheetsW.prev is
                    // false; is_prev carries prev itself.
                    ExportSheetsDialog dialog = new ExportSheetsDialog() { export_params = ep, is_cancel = dialogResult != true && !sheetsW.prev, is_prev = sheetsW.prev };
                    byte[] answerBin = ExportSheetsDialog.SerializeToBytes(dialog);
                    answer(answerBin);
                    return;
                }
                // Without a sheet list the selection is cleared and a non-cancelled reply is sent,
                // so the caller continues with no sheets.
                ep.all_sheets = false;
                ep.int_sheets = null;
                ep.string_sheets = null;
                ExportSheetsDialog noSheetsDialog = new ExportSheetsDialog() { export_params = ep, is_cancel = false, is_prev = false };
                var noSheetsAnswer = ExportSheetsDialog.SerializeToBytes(noSheetsDialog);
                answer(noSheetsAnswer);
            }));
        }

        public void ExitApp(bool isOk)
        {
        }
    }
}
