using System;
using System.Collections.Generic;
using amazon.lib;

namespace DorviLin
{
    /// <summary>
    /// The app of a program that opens projects as the viewer does (the console tool): it joins as
    /// a Viewer named by custom_id, and has the ShareGUI (started by the service when needed) do
    /// the jobs it cannot do itself.
    /// </summary>
    public class AppViewerMaster : AppMasterClient
    {
        /// <summary>Makes the mirrors of the other apps (ServiceClient.Init's second argument).</summary>
        public static AppMirrorClient newAppMirror(MsgConnect msgConnect)
        {
            return ServiceClient.NewAppMirror(msgConnect);
        }

        /// <summary>
        /// Writes the project's issues (all, or those whose ids are in names) to the spreadsheet
        /// outFile through the ShareGUI; done gets its result.
        /// </summary>
        public void RequestExportToExcel(ralveto.ProjectReference projectReference, string title, List<string> names, string outFile, Action<ResultInfo> done)
        {
            rpc.request(appShare, "rpcRequestUploaderStart", null, (res, data) =>
            {
                var gui = data == null ? null : ServiceClient.Singleton.GetApp(MsgArg.Deserialize(data).asInt.val);
                if (gui == null)
                {
                    done(new ResultInfo(Result.Error, "ShareGUI not started: " + res));
                    return;
                }
                var args = new UpdaterArgs
                {
                    bucket = projectReference.BucketName,
                    folder = projectReference.FolderName,
                    shared_location_path = projectReference.LocalStoragePath,
                    names = names,
                    path = outFile,
                    cr_name = title,
                };
                gui.rpc.request("rpcRequestExportToExcel", UpdaterArgs.SerializeToBytes(args), (exportRes, answer) =>
                {
                    var result = answer == null ? null : UpdaterArgs.Deserialize(answer);
                    var resultInfo = result == null ? new ResultInfo(Result.Error, "rpcRequestExportToExcel: " + exportRes) : new ResultInfo((Result)result.result, result.result_info);
                    // The ShareGUI was started for this job: it ends with it.
                    gui.rpc.request("rpcRequestUploaderStop", null, (stopRes, stopAnswer) => done(resultInfo));
                });
            });
        }

        readonly long hwnd;

        /// <summary>Once joined, tells the other apps (and the service's mirror) its window, as a viewer does.</summary>
        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            if (app == this)
                PostBroadcast(MsgViewer.SerializeToBytes(new MsgViewer { code = MsgViewer.Code.SetHwnd, hwnd = (ulong)hwnd }));
        }

        /// <summary>name: the app's custom_id ("console"); hwnd: its window, 0 for none.</summary>
        public AppViewerMaster(string name, long hwnd) : base(new AppConfig { type = AppType.Viewer, major_version = 1, custom_id = name })
        {
            this.hwnd = hwnd;
        }
    }
}
