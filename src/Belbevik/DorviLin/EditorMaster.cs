/*
 * Serves editor requests that arrive over the service client's RPC channel. rpcImport and rpcEdit
 * both wait for the web share online state through webShareOnlineRequestState, deserialize their
 * payload, hand the work to Belbevik.Program and reply through the answer callback with a
 * serialized result. Malformed payloads are answered with res -3 and the exception text. An
 * isImporting flag rejects a second import while one is running. During non-night imports, a
 * low-disk-space prompt is sent back to the requesting app as a blocking RPC.
 */
using DorviLin;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLin
{
    public class EditorMaster : AppEditorMasterClient
    {
        // Singleton access
        public static EditorMaster instance
        {
            get
            {
                // The as cast yields null when the service client's appMaster is not an
                // EditorMaster.
                return ServiceClient.Singleton.appMaster as EditorMaster;
            }
        }

        public void rpcImport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            webShareOnlineRequestState(() =>
            {
                // Only one import runs at a time; an overlapping request gets res -3 without
                // touching the running one.
                if (isImporting)
                {
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
                    {
                        res = -3,
                        error_message = "Protocol conflict"
                    }));
                    return;
                }

                vim.ExportArgs In = null;

                try
                {
                    In = vim.ExportArgs.Deserialize(data);
                }
                catch (Exception e)
                {
                    string msg = e.ToString();
                    SLog.Write(msg);
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
                    {
                        res = -3,
                        error_message = msg
                    }));
                    return;
                }
                // if not "Night Pack"
                if (!In.is_night)
                {
                    // The handler is a shared static, so a night-pack import keeps whatever
                    // handler an earlier import installed.
                    amazon.lib.Utils.LowDiskSpaceWarningHandler = (neededSize, driveName) => { return CmdRequestLowDiskSpace(from, driveName, neededSize); };
                }
                // The flag is cleared in the completion callback before answering, so the next
                // import is accepted only after the previous one reports its result.
                isImporting = true;
                Belbevik.Program.doImport(In, (res) =>
                {
                    isImporting = false;
                    answer(vim.ExportArgs.SerializeToBytes(res));
                }, progress);
            });
        }

        private bool isImporting = false;

        private bool CmdRequestLowDiskSpace(AppCommon from, string driveName, long neededSize)
        {
            // cancel starts true, so a failed RPC or an empty reply makes the method return false.
            // For example, an Ok reply whose asBool is false yields true.
            bool cancel = true;

            if (from == null)
            {
                SLog.Write("CmdRequestLowDiskSpace : from == null. strange..");
                return false;
            }

            var evnt = new System.Threading.ManualResetEvent(false);
            from.rpc.request(from, "rpcShowLowDiskSpace", MsgArg.SerializeToBytes(new MsgArg()
            {
                asString = driveName,
                asUInt64 = new MsgArgUInt64() { val = (UInt64)neededSize }
            }), (res, _data) =>
            {
                SLog.Write("CmdRequestLowDiskSpace end, res=[{0}]", res);
                if (res == RPC.Result.Ok && _data != null)
                {
                    var resArg = MsgArg.Deserialize(_data);
                    cancel = resArg.asBool.val;
                }
                evnt.Set();
            });

            // Blocks the calling thread in 5-second waits, logging each timeout, until the reply
            // callback sets the event; there is no overall limit.
            while (!evnt.WaitOne(5000))
            {
                SLog.Write("wait for CmdRequestLowDiskSpace end");
            }

            return !cancel;
        }

        public void rpcEdit(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            webShareOnlineRequestState(() =>
            {
                // deserialize
                ralveto.ProjectReference project = null;
                int mode = 0;
                bool updateScene = false;
                vim.CameraTransform camera = null;

                try
                {
                    MsgArg In = MsgArg.Deserialize(data);
                    // The payload must hold two strings, an int mode and a bool; a missing field
                    // throws inside the try and is answered as res -3.
                    project = new ralveto.ProjectReference(In.asStrings.list[0], In.asStrings.list[1], null);
                    mode = In.asInt.val;
                    updateScene = In.asBool.val;
                    // The camera is optional: a null or empty binary leaves it null.
                    if (In.asBinary != null && In.asBinary.Length != 0)
                    {
                        camera = vim.CameraTransform.Deserialize(In.asBinary);
                    }
                }
                catch (Exception e)
                {
                    string msg = e.ToString();
                    SLog.Write(msg);
                    answer(MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = -3 },
                        asString = msg
                    }));
                    return;
                }

                var name = project.FolderName; // don't have name yet...

                // do
                Belbevik.Program.doEdit(mode, project, camera, progress, (resInfo) =>
                {
                    // The edit result code is cast to int and sent with the info text.
                    answer(MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = (int)resInfo.res },
                        asString = resInfo.info
                    }));
                    return;
                });
            });
        }

        private void onInputMsg(MsgEditor m)
        {
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            // Only types whose low six bits are zero are editor messages: 0x40 gives 0 and is
            // handled, while 0x41 gives 1 and is ignored.
            if ((msg.type & 0x3f) == 0)
            {
                try
                {
                    MsgEditor In = MsgEditor.Deserialize(msg.buf);
                    // Deserialization happens on the receiving thread, but handling is queued to
                    // the main thread; deserialization errors are only logged.
                    vim.MainThreadActions.Add(() =>
                    {
                        onInputMsg(In);
                    });
                }
                catch (Exception e)
                {
                    SLog.Write("{0}", e.ToString());
                }
            }
        }

        // called from Service Thread
        public static AppMirrorClient newAppMirror(MsgConnect msgConnect)
        {
            // App passes this as the mirror factory to ServiceClient.Singleton.Init.
            return ServiceClient.NewAppMirror(msgConnect);
        }

        // called from Service Thread
        public override void RequestLogFiles(Action<List<string>> answer)
        {
            Belbevik.Program.doRequestLogFiles(answer);
        }
        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            // The base connection handling runs before webShareOnlineOnConnected is given the app.
            webShareOnlineOnConnected(app);
        }
        /// <summary>
        /// Registers as a WEB-type application with version 1.0.
        /// </summary>
        public EditorMaster()
            : base(new AppConfig
            {
                type = AppType.WEB,
                major_version = 1,
                minor_version = 0
            })
        {
        }
    }
}
