/*
 * Runs one import for the host. The constructor keeps the file path from the first argument and
 * broadcasts IMPORT_FILE_LOAD with it. OnExport runs on the UI thread: it deserializes ExportArgs,
 * creates the ProgressBar and calls DoExport. DoExport loads .obj or point cloud files through
 * ImnportOBJ.LoadOBJ, gathers logged errors and any failure text into a report, and ends the
 * progress bar with the result. OnActionExit and ExitApp only queue DoExit.
 */
using amazon.lib;
using Evvirel;
using DorviLin;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using vim;

namespace MellaLor
{
    public class Importer : IProgressBarHolder
    {
        string imported_file_path;

        public ProgressBar exportProgress { get; set; }

        /// <summary>
        /// With isInfo set, a subject is built by MakeSubjectString; otherwise the subject passed
        /// is null.
        /// </summary>
        void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            string src = "OBJ import";
            ralveto.ExceptionSubmit.Send(isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(src, true) : null, error_sb.ToString(), src, null, null, true);
        }

        void DoExport(string ifc_file_path, vim.ExportArgs exportArgs, ProgressBar pb)
        {
            SLog.Flush();
            // Starting as ReadingError means an unknown extension ends as a failure with the
            // extension in info.
            var res = new ResultInfo(Result.ReadingError);
            string ext = Path.GetExtension(ifc_file_path);
            if (ext == ".obj" || ralveto.Utils.PointCloud.IsPointCloudExt(ifc_file_path))
            {
                res = ImnportOBJ.LoadOBJ(exportArgs, ifc_file_path, pb);
            }
            else
            {
                Log.Write($"Unknown file extension : '{ext}'");
                res.info = $"Unknown file extension : '{ext}'";
            }
            StringBuilder sb = new StringBuilder();
            // Errors logged so far come first; on failure, the result text and the exception
            // message follow.
            Log.GetErrorsString(sb);
            if (!res.IsSucceeded)
            {
                sb.AppendLine(res.ToString());
                if (res.ex != null)
                {
                    sb.AppendLine(res.ex.Message);
                }
            }
            Log.ClearErrors(); // clear after send
            if (sb.Length != 0)
            {
                // The report is sent as info whenever no exception is attached, including failed
                // results without one.
                doSendReport(sb, res.ex == null);
            }
            pb.End(res, null);
        }

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // exportProgress is set once and never cleared, so any second export request gets
                // ProtocolConflict and the app exits with -1.
                if (exportProgress != null)
                {
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = (int)Result.ProtocolConflict, error_message = "Protocol conflict" }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }
                ExportArgs exportArgs = null;
                try
                {
                    exportArgs = ExportArgs.Deserialize(data);
                }
                catch (Exception ex)
                {
                    string msg = ex.ToString();
                    SLog.Write(msg);
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = (int)Result.ProtocolConflict, error_message = msg }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }
                // The progress bar receives the answer callback; DoExport finishes it through
                // pb.End.
                exportProgress = new Evvirel.ProgressBar(this, answer, progress);
                
                DoExport(imported_file_path, exportArgs, exportProgress);
            }));
        }

        public void OnActionExit(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                (Application.Current as App).DoExit(-1);
            }));
        }

        public void ExitApp(bool isOk)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                (Application.Current as App).DoExit(isOk ? 0 : -1);
            }));
        }

        public Importer(string[] args)
        {
            // With no arguments, the supported point cloud types are logged, shutdown is requested
            // and imported_file_path stays null.
            if (args.Length == 0)
            {
                // Supported point clouds
                string exts = ralveto.Utils.PointCloud.GetTypes();
                DorviLin.SLog.Write("Supported point clouds : " + exts);
                Application.Current.Shutdown();
                return;
            }
            imported_file_path = args[0];
            (ServiceClient.Singleton.appMaster as AppMaster).PostAsBroadcast(new vim.SMarkerApi { code = vim.SMarkerApi.Code.IMPORT_FILE_LOAD, file_name = imported_file_path, result = 0 });
        }
    }
}
