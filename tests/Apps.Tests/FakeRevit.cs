using System;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using LitJson;
using ralveto;
using vim;

namespace Apps.Tests
{
    /// <summary>
    /// The Revit that the service starts for WelraRio's export (this program with the argument
    /// "revit"): joins the service as the Revit app, tells the other apps that the model named in
    /// the night-export environment (EVVIREL_EXPORT_FILE) is open, and exports it: marks the 3D
    /// model (and a batch of its two sheets) done in the export's state file (in the branch folder) and answers OK.
    /// </summary>
    class FakeRevit : AppCadMasterClient, IMarkersApp
    {
        public Dispatcher dispatcher { get; private set; }

        FakeRevit() : base(new AppConfig { type = AppType.Revit, major_version = 1 })
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            MarkersApp.Instance = this;
        }

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            var args = ExportArgs.Deserialize(data);
            var state = new vimexp.ExportStateFile(args.branch_folder);
            state.SetModel3D();
            // Two sheets, one batch (of the state's size) per request.
            if (args.export_params.sheets)
            {
                state.SetSheetIndex(state.sheet_index + state.sheet_batch_size);
                state.SetHasMoreSheets(state.sheet_index < 2);
            }
            answer(ExportArgs.SerializeToBytes(new ExportArgs { res = 0 }));
        }

        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer) { answer(null); }

        static int Main(string[] args)
        {
            if (args.Length != 1 || args[0] != "revit")
                return 1;
            var env = JsonMapper.ToObject<ExportNightEnv>(Environment.GetEnvironmentVariable("EVVIREL_EXPORT_FILE"));
            var revit = new FakeRevit();
            var joined = new ManualResetEvent(false);
            ServiceClient.Singleton.Init(revit);
            ServiceClient.Singleton.Begin(60, false, ok => { if (ok) joined.Set(); });
            if (!joined.WaitOne(60000))
                return 2;
            ServiceClient.Singleton.router.OnDisconnect += () => Environment.Exit(0);
            revit.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.CD_ACTIVE_FILE, file_name = env.path });
            new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal, (s, e) => WorkersQueue.update(), revit.dispatcher);
            Dispatcher.Run();
            return 0;
        }
    }
}
