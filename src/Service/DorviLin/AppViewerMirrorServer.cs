/*
 * Extends the app mirror with state for a viewer app: its window handle, the open project's
 * reference, title and positioning, and a GUI-ready flag. OnInputMsg fills this state from
 * MsgViewer messages that the viewer posts. OnReplicated posts the same state to another app, so a
 * newly replicated peer starts with the current window handle and project. rpcRequestImport
 * chooses an importer by file extension, reads its location from the registry and launches it as a
 * CAD app. It then polls until the importer reports an active document and asks the service GUI to
 * export into the viewer's open project.
 */
using System;
using System.Collections.Generic;


using amazon;
using vim;

using amazon.lib;

namespace DorviLin
{
    public class AppViewerMirrorServer : AppMirrorServer
    {
        /// <summary>
        /// Window handle set by a SetHwnd message. It stays 0 until one arrives and is posted as-is
        /// by OnReplicated.
        /// </summary>
        public UInt64 hwnd;
        public ralveto.ProjectReference projectReference;
        public string projectTitle;
        public int projectPositioning;
        public bool isGuiReady;
        /// <summary>
        /// Invoked by rpcOnGuiReady with the new flag value. A null delegate means no one is
        /// listening.
        /// </summary>
        public Action<bool> OnGuiReadyChaged;
        /// <summary>
        /// Invoked after each CurProjectOpen or CurProjectClose message, once the project fields
        /// are updated.
        /// </summary>
        public Action OnProjectOpenned;

        public AppViewerMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }

        /// <summary>
        /// Serves both open and close. A null projectRef clears projectReference, and the title and
        /// positioning are overwritten either way; close passes null and 0. The third
        /// ProjectReference argument is passed as null.
        /// </summary>
        void onProjectOpen(ProjectRef projectRef, string projectTitle, int projectPositioning)
        {
            if (projectRef != null)
                projectReference = new ralveto.ProjectReference(projectRef.bucketName, projectRef.filePath, null);
            else
                projectReference = null;

            this.projectTitle = projectTitle;
            this.projectPositioning = projectPositioning;
            if(OnProjectOpenned != null)
                OnProjectOpenned();
        }

        /// <summary>
        /// Sends the window handle to the target app first. Then, only if a project is open, it
        /// sends a CurProjectOpen message rebuilt from projectReference, so the target ends up with
        /// the state this mirror last received.
        /// </summary>
        override public void OnReplicated(AppServer to)
        {
            base.OnReplicated(to);

            Post(MsgViewer.SerializeToBytes( new MsgViewer{ code = MsgViewer.Code.SetHwnd, hwnd = this.hwnd}), 0, to);
            if (projectReference != null)
            {
                Post(MsgViewer.SerializeToBytes(new MsgViewer
                {
                    code = MsgViewer.Code.CurProjectOpen,
                    projectRef = new ProjectRef { bucketName = projectReference.BucketName, filePath = projectReference.FilePath },
                    projectTitle = this.projectTitle,
                    projectPositioning = this.projectPositioning
                }), 0, to);
            }
        }

        /// <summary>
        /// A positioning update only changes the stored value. No event fires and nothing is
        /// posted.
        /// </summary>
        public void rpcOnPositioning(AppCommon from, byte[] data)
        {
            this.projectPositioning = MsgArg.Deserialize(data).asInt.val;
        }

        public void rpcOnGuiReady(AppCommon from, byte[] data)
        {
            this.isGuiReady = MsgArg.Deserialize(data).asBool.val;
            if (OnGuiReadyChaged != null)
                OnGuiReadyChaged(this.isGuiReady);
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);

            // Only messages whose low six bits are zero are parsed as MsgViewer. For example, type
            // 64 is handled because 64 & 63 = 0, while type 65 is skipped. base.OnInputMsg has
            // already been given every message.
            if ((msg.type & 63) == 0)
            {
                try
                {
                    var arg = MsgViewer.Deserialize(msg.buf);
                    switch (arg.code)
                    {
                        case MsgViewer.Code.CurProjectOpen:
                            onProjectOpen(arg.projectRef, arg.projectTitle, arg.projectPositioning);
                            break;
                        case MsgViewer.Code.CurProjectClose:
                            onProjectOpen(null, null, 0);
                            break;
                        case MsgViewer.Code.SetHwnd:
                            this.hwnd = arg.hwnd;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A message that fails to deserialize or to apply is logged and dropped
                    // instead of throwing to the caller.
                    SLog.Write("{0}", e.ToString());
                }

            }

        }

        public void rpcRequestImport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var importFilePath = MsgArg.Deserialize(data).asString;
            string cad_id = null;
            // The extension match ignores case. .fbx, .ifc, .ifczip, .obj and any point-cloud
            // extension each map to an importer id. Any other path gets an "Unknown import type"
            // error and nothing is launched.
            if (importFilePath.EndsWith(".fbx", StringComparison.InvariantCultureIgnoreCase)) cad_id = "ImportFBX";
            else if (importFilePath.EndsWith(".ifc", StringComparison.InvariantCultureIgnoreCase)) cad_id = "ImportIFC";
            else if (importFilePath.EndsWith(".ifczip", StringComparison.InvariantCultureIgnoreCase)) cad_id = "ImportIFC";
            else if (importFilePath.EndsWith(".obj", StringComparison.InvariantCultureIgnoreCase) || ralveto.Utils.PointCloud.IsPointCloudExt(importFilePath)) cad_id = "ImportOBJ";
            else
            {
                answer(
                    resInfoToMsgArg(new ResultInfo(Result.Error, "Unknown import type", null))
                );
                return;
            }

            // The importer's Location value is read from the current-user key first, and from the
            // local-machine key only when that value is missing or empty.
            string keySoftware = string.Format(@"Software\Daltalia LLC\Evvirel4\CADs\{0}", cad_id);
            var locationPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, keySoftware, "Location");
            if (string.IsNullOrEmpty(locationPath))
            {
                locationPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, keySoftware, "Location");
                if (string.IsNullOrEmpty(locationPath))
                {
                    answer(
                        resInfoToMsgArg(new ResultInfo(Result.Error, string.Format("Location {0} not found", cad_id), null))
                    );
                    return;
                }
            }

            // Poll counter shared by every CheckCadLoading call. Because of the post-increment,
            // checks run with the counter at 0 to 59 are re-queued, and the 61st empty check sends
            // the loading error.
            int countWait = 0;

            // Declared as null first so the lambda can refer to itself when it re-queues.
            Action<AppCadMirrorServer> CheckCadLoading = null;
            CheckCadLoading = (AppCadMirrorServer appCad) =>
            {
                // An empty documentActive means the importer has not finished loading. The check
                // is queued again on MainThreadActions with a delay argument of 1 rather than
                // waiting in place.
                if (string.IsNullOrEmpty(appCad.documentActive))
                {
                    if ((countWait++) < 60)//sec
                        vim.MainThreadActions.Add(1, () => { CheckCadLoading(appCad); });
                    else
                        answer(resInfoToMsgArg(new ResultInfo(Result.Error, string.Format("Error loading {0}", importFilePath), null)));
                    return;
                }

                ServiceServer.Singleton.appShare.LaunchServiceGUI((AppServer appGUI) =>
                {
                    if (appGUI == null)
                    {
                        answer(resInfoToMsgArg(new ResultInfo(Result.Error, "Error launch BribeRo", null)));
                        return;
                    }

                    // projectReference is read only now, after the importer has loaded. If the
                    // viewer closed its project in the meantime, the caller gets an error and no
                    // export is requested.
                    if (projectReference == null)
                    {
                        answer(resInfoToMsgArg(new ResultInfo(Result.Error, "Viewer close project", null)));
                        return;
                    }

                    // Export request sent to the GUI: asInt targets the importer's peer, and
                    // asStrings carries the bucket name (empty string if null) and the file path
                    // of the viewer's open project.
                    var arg = new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = 0 },
                        asBool = new MsgArgBool { val = false },
                        asInt = new MsgArgInt { val = appCad.PeerID },//target appCad
                        asStrings = new MsgStrings()
                    };
                    arg.asStrings.list = new List<string>(2);
                    arg.asStrings.list.Add(projectReference.BucketName ?? "");
                    arg.asStrings.list.Add(projectReference.FilePath);

                    appGUI.rpc.request("rpcRequestExport", MsgArg.SerializeToBytes(arg), (RPC.Result res, byte[] _data) =>
                    {
                        // Success needs a reply whose asInt is present and not -1. A null reply, a
                        // missing asInt or -1 all produce an error with no info text, whatever res
                        // is.
                        if (_data != null)
                        {
                            var arg2 = MsgArg.Deserialize(_data);
                            if (arg2.asInt != null && arg2.asInt.val != -1)
                            {
                                answer(resInfoToMsgArg(ResultInfo.Ok));
                                return;
                            }
                        }
                        answer(resInfoToMsgArg(new ResultInfo(Result.Error, null, null)));

                    });
                });
            };
            // Quote characters are removed from the import path and the result is wrapped in one
            // pair of quotes. For example, C:\my file.obj becomes "C:\my file.obj", which keeps
            // the space inside one argument. The importer is launched with no project path and no
            // focus.
            ServiceServer.Singleton.appShare.LaunchCad(locationPath, string.Format("\"{0}\"", importFilePath.Replace("\"", "")), null, false, (AppServer appCad) =>
            {
                if (appCad == null)
                {
                    answer(resInfoToMsgArg(new ResultInfo(Result.Error, string.Format("Error launch importer {0}", cad_id), null)));
                    return;
                }
                // Polling starts right away. The launched app is cast to AppCadMirrorServer so
                // that its documentActive can be checked.
                CheckCadLoading(appCad as AppCadMirrorServer);
            });
        }

        /// <summary>
        /// Replies with the service GUI's peer id, or -1 if no GUI was launched. The success reply
        /// is queued on MainThreadActions instead of being sent inside the launch callback.
        /// </summary>
        public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((AppServer appGUI) =>
            {
                if (appGUI == null)
                {
                    answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
                    return;
                }

                //dispatch
                vim.MainThreadActions.Add(() =>
                {
                    answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = appGUI.PeerID } }));
                });
            });
        }
    }
}
