using System;
using System.Threading;
using DorviLin;

namespace Service.Tests
{
    /// <summary>
    /// An app of the service for the tests: the test process's own app, and the other apps that
    /// the tests start as child processes (Program).
    /// </summary>
    public class TestApp : AppViewerMaster
    {
        public void rpcRequestEcho(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(MsgArg.SerializeToBytes(new MsgArg { asString = config.type + ":" + MsgArg.Deserialize(data).asString }));
        }

        /// <summary>Takes the project lock named in data and answers once it is held; keeps it.</summary>
        public void rpcRequestLock(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            appShare.rpc.requestLock("rpcLockHostProject", data, res => answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = (int)res } })));
        }

        /// <summary>As the ShareGUI asked to export a CAD document: answers the CAD app's peer id.</summary>
        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(MsgArg.SerializeToBytes(new MsgArg { asInt = MsgArg.Deserialize(data).asInt }));
        }

        /// <summary>Sends the request named in asString (its data: asBinary) to the service as this app's own (as AppCadMasterClient's commands do) and answers its answer.</summary>
        public void rpcRequestRelay(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var arg = MsgArg.Deserialize(data);
            rpc.request(appShare, arg.asString, arg.asBinary ?? new MsgArg { asUInt64 = new MsgArgUInt64 { val = 7 } }.SerializeToBytes(), (res, answerData) => answer(answerData));
        }

        /// <summary>As the ShareGUI writing a project's issues: writes the arguments it got to the output file.</summary>
        public void rpcRequestExportToExcel(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var args = UpdaterArgs.Deserialize(data);
            System.IO.File.WriteAllText(args.path, string.Join("|", args.bucket, args.folder, args.cr_name, string.Join(",", args.names)));
            answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs { result = 0 }));
        }

        /// <summary>As the ShareGUI's import scheduler: the next run is in four seconds.</summary>
        public void rpcRequestImportShedule(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(MsgArg.SerializeToBytes(new MsgArg { asUInt64 = new MsgArgUInt64 { val = (ulong)DateTime.Now.AddSeconds(4).Ticks } }));
        }

        /// <summary>As the ShareGUI's edit task: answers the project it got and whether the service says its DB is locked already.</summary>
        public void rpcTaskEdit(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            var project = string.Join("|", MsgArg.Deserialize(data).asStrings.list);
            appShare.rpc.request("rpcRequestCheckDBState", null, (res, state) => answer(new MsgArg { asString = project, asBinary = state }.SerializeToBytes()));
        }

        int previewFor = -1;

        /// <summary>As the ShareGUI made a CAD app's preview generator: keeps the CAD's peer id.</summary>
        public void rpcPreviewInit(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            previewFor = MsgArgInt.Deserialize(data).val;
            answer(null);
        }

        /// <summary>As the preview generator's wait: answers the CAD it was set up for (-1: none, it would wait for ever).</summary>
        public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = previewFor }));
        }

        MsgOnline lastOnline = new MsgOnline();

        /// <summary>The last online state the service sent this app.</summary>
        public void rpcRequestOnlineSeen(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(MsgOnline.SerializeToBytes(lastOnline));
        }

        /// <summary>Takes the service's online state into this process (webShareOnlineRequestState): the user signed in here then.</summary>
        public void rpcRequestSignedIn(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            webShareOnlineRequestState(() => answer(MsgArg.SerializeToBytes(new MsgArg { asString = vim.UserInfo.IsLogin ? vim.UserInfo.CurrentUserEMail : null })));
        }

        /// <summary>Signs in (asStrings: e-mail, password), or out without them, through this process's RevisionControl, as an app's sign-in screen does; answers the result.</summary>
        public void rpcRequestSignIn(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var login = MsgArg.Deserialize(data).asStrings;
            Action<amazon.lib.ResultInfo> done = res => answer(new MsgArg { asInt = new MsgArgInt { val = (int)res.res } }.SerializeToBytes());
            webShareOnlineRequestState(() =>
            {
                if (login == null)
                    amazon.lib.RevisionControl.RequestLogout(done);
                else
                    amazon.lib.RevisionControl.RequestLogin(login.list[0], login.list[1].ToCharArray(), null, false, (region, res) => done(res));
            });
        }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            if (app is AppShareMirrorClient)
                ((AppShareMirrorClient)app).eventOnOnline += msg => lastOnline = msg;
        }

        /// <summary>Connects this process to the service; false when it did not answer in time.</summary>
        public static bool Connect(AppType type)
        {
            var connected = new ManualResetEvent(false);
            ServiceClient.Singleton.Init(new TestApp(type));
            ServiceClient.Singleton.Begin(60, false, ok => { if (ok) connected.Set(); });
            return connected.WaitOne(ServiceFixture.Wait);
        }

        public TestApp(AppType type) : base(type.ToString(), 0)
        {
            config.type = type;
        }
    }

    static class Program
    {
        /// <summary>
        /// Runs as an app of the service: Service.Tests.exe TYPE [FILE]; a CAD app or importer
        /// announces FILE as its open document. It stays until the service drops it; exit code 2
        /// when it could not connect.
        /// </summary>
        static int Main(string[] args)
        {
            // Before connecting: the service may drop the app as soon as it has joined.
            ServiceClient.Singleton.router.OnDisconnect += () => Environment.Exit(0);
            if (!TestApp.Connect((AppType)Enum.Parse(typeof(AppType), args[0])))
                return 2;
            if (args.Length > 1)
                ServiceClient.Singleton.appMaster.PostBroadcast(new vim.SMarkerApi { code = vim.SMarkerApi.Code.CD_ACTIVE_FILE, file_name = args[1] }.SerializeToBytes());
            for (;;)
            {
                vim.WorkersQueue.update();
                Thread.Sleep(10);
            }
        }
    }
}
