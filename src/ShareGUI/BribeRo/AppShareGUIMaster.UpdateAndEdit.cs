/*
 * Drives an edit request through project sync and an external editor. rpcTaskEdit reads the
 * project reference from the request, checks login and calls tryUpdate. tryUpdate checks or takes
 * the database lock, then opens a local project or syncs a cloud one on a worker thread, and
 * refreshes the viewer revision branch. Once a project comes back, an import branch is created and
 * doLaunchEditor starts the editor, sends it rpcEdit, may retry once, and moves the import to the
 * viewer. Results cross threads through vim.MainThreadActions, and rpcTaskEdit sends one answer
 * and then ends the process with exit code 0 or -1.
 */
#define debug_verbose

#region Using Directives

using System;
using System.Collections.Generic;
using ralveto;
using amazon.lib;
using Web = amazon.lib.Web;
using DorviLin;
using System.Threading;
using System.Windows;

#endregion

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
        /// <summary>
        /// Reports a ready project through answer, or a null project with an error code. The answer
        /// also carries the lock progress so the caller can cancel it later. The first step runs on
        /// the main thread and later steps move between the thread pool and the main thread, so
        /// answer can be called from either.
        /// </summary>
        public void tryUpdate(ProjectReference projectReference, ExportType exportType, bool viewerMirror, Action<RPC.Result, amazon.lib.ResultInfo, ProgressAsyncInterface, ralveto.Project> answer)
        {
            // Stays false when the state check fails, so a failed check falls through to taking
            // the lock.
            bool dbIsLocked = false;

            // The wait's Cancel and the background sync may both answer; only the first answer
            // is passed on.
            int answered = 0;
            var answerFirst = answer;
            answer = (rpcRes, resInfo, lockProgress, project) =>
            {
                // Interlocked.Exchange reads and sets the flag in one atomic step, which matters
                // because answers can come from the main thread and a pool thread at the same
                // time.
                if (Interlocked.Exchange(ref answered, 1) == 0)
                    answerFirst(rpcRes, resInfo, lockProgress, project);
            };

            // Refreshes the viewer revision branch for a synced project, then answers. A found
            // viewer mirror is asked over RPC first. If that RPC or its result fails, the error is
            // logged and the local project.UpdateViewerRevizionBranch(false) is used instead; only
            // a failure there gives -29 with a null project.
            Action<ProgressAsyncInterface, ralveto.Project> viewerUpdate = (lockProgress, project) =>
            {
                findViewerMirror(projectReference, viewerMirror, (AppViewerMirrorClient viewer) =>
                {
                    if (viewer != null)
                    {
                        viewer.rpc.request("rpcRequestUpdateViewerRevizionBranch", null, (res, data) =>
                        {
                            // The RPC reply is handled on the main thread, where the fallback
                            // update and the answer also run.
                            vim.MainThreadActions.Add(() =>
                            {
                                if (res != RPC.Result.Ok)
                                {
                                    SLog.Write("rpcRequestUpdateViewerRevizionBranch rpc.error {0} -  ignore", res.ToString());
                                }
                                else
                                {
                                    var res_args = MsgArg.Deserialize(data);
                                    // The reply carries a result code in asInt and a message in
                                    // asString.
                                    var resInfo = new ResultInfo((amazon.lib.Result)res_args.asInt.val, res_args.asString);
                                    if (resInfo.IsOk)
                                    {
                                        answer(RPC.Result.Ok, ResultInfo.Ok, lockProgress, project);
                                        return;
                                    }
                                    SLog.Write("rpcRequestUpdateViewerRevizionBranch error {0} -  ignore", resInfo.ToString());
                                }
                                if (!project.UpdateViewerRevizionBranch(false))
                                {
                                    var resInfoBranch = new ResultInfo((amazon.lib.Result)(-29), "can't update viewer revision");
                                    SLog.Write("UpdateViewerRevizionBranch error {0}", resInfoBranch.ToString());
                                    answer(RPC.Result.Ok, resInfoBranch, lockProgress, null);
                                    return;
                                }
                                answer(RPC.Result.Ok, ResultInfo.Ok, lockProgress, project);
                            });
                        });
                        return;
                    }
                    // No viewer mirror was found, so the branch is updated locally straight away.
                    if (!project.UpdateViewerRevizionBranch(false))
                    {
                        answer(RPC.Result.Ok, new ResultInfo((amazon.lib.Result)(-29), "can't update viewer revision"), lockProgress, null);
                        return;
                    }
                    answer(RPC.Result.Ok, ResultInfo.Ok, lockProgress, project);
                });
            };

            // Continues once the lock step is done. A failed lock RPC is passed on as rpcRes
            // together with an OK ResultInfo, so callers must check both values. Otherwise it
            // chooses between a local file, an offline cached copy and a cloud sync.
            Action<RPC.Result, ProgressAsyncInterface> dbLocked = (rpcRes, lockProgress) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if (rpcRes != RPC.Result.Ok)
                    {
                        answer(rpcRes, ResultInfo.Ok, lockProgress, null);
                    }
                    else
                    {
                        try
                        {
                            ralveto.Project project = null;
                            // only export files
                            if (projectReference.IsCloudProject() == false)
                            {
                                // Local, non-cloud projects are opened straight from FilePath and
                                // never go through viewerUpdate.
                                project = ralveto.Project.TryOpen(projectReference.FilePath, null, false);
                                if (project == null)
                                {
                                    answer(RPC.Result.Ok, new ResultInfo((amazon.lib.Result)(-2), "Local evvirel project not found"), lockProgress, null);
                                    return;
                                }
                                // Versions are compared as text, not as numbers. For example,
                                // "v3.50" sorts below "v4.00" and is refused with -13, while
                                // "v4.00" and "v4.10" pass.
                                if (string.Compare(project.Params.version, "v4.00") >= 0)
                                {
                                    answer(RPC.Result.Ok, ResultInfo.Ok, lockProgress, project);
                                }
                                else
                                {
                                    // As on the cloud paths, no project goes with the -13 error.
                                    answer(RPC.Result.Ok, new ResultInfo((amazon.lib.Result)(-13), string.Format("Not supported project version: {0}", project.Params.version)), lockProgress, null);
                                }
                                return;
                            }

                            // When offline, Clashes and Markers exports can use the cached copy at
                            // FilePath. Any other export type, or an empty FilePath, falls through
                            // to the sync below, which answers -21 while the connection is still
                            // down.
                            if (Web.IsConnected != true)
                            {
                                switch (exportType)
                                {
                                    case ExportType.Clashes:
                                    case ExportType.Markers:
                                        if (!string.IsNullOrEmpty(projectReference.FilePath))
                                        {
                                            project = RevisionControl.TryOpenProject(projectReference, false);
                                            if (project == null)
                                            {
                                                answer(RPC.Result.Ok, new ResultInfo((amazon.lib.Result)(-2), "Local evvirel project not found"), lockProgress, null);
                                            }
                                            else if (project.IsCleared == true)
                                            {
                                                // A cleared local copy cannot be used offline and is
                                                // reported with -1 and a null project.
                                                var resInfo = new ResultInfo((amazon.lib.Result)(-1), "Project cleared. Needs Update");
                                                SLog.Write("BribeRo: Sync error {0}", resInfo.ToString());
                                                answer(RPC.Result.Ok, resInfo, lockProgress, null);
                                            }
                                            else if (string.Compare(project.Params.version, "v4.00") >= 0)
                                            {
                                                answer(RPC.Result.Ok, ResultInfo.Ok, lockProgress, project);
                                            }
                                            else
                                            {
                                                var resInfo = new ResultInfo((amazon.lib.Result)(-13), string.Format("Not supported project version: {0}", project.Params.version));
                                                SLog.Write("BribeRo: Sync error {0}", resInfo.ToString());
                                                answer(RPC.Result.Ok, resInfo, lockProgress, null);
                                            }
                                            return;
                                        }
                                        break;
                                }
                            }
                            // The callback passed to show_wait answers OK with no project. This
                            // sits alongside the background sync, whose later answer is dropped.
                            if (App.THIS.markersWindow != null)
                            {
                                App.THIS.markersWindow.show_wait(() =>
                                {
                                    answer(RPC.Result.Ok, ResultInfo.Ok, lockProgress, null);
                                }, MarkersWindow.WaitMessageId.UpdateProject, true);
                            }
                            // The sync runs on a pool thread so the blocking RevisionControl calls
                            // do not hold up the main thread. The do/while(false) lets each failed
                            // step answer and then break out.
                            ThreadPool.QueueUserWorkItem(_ =>
                            {
                                bool suspended, archived;
                                try
                                {
                                    do
                                    {
                                        // The connection is checked again because this path is
                                        // also reached while offline with an export type other
                                        // than Clashes or Markers, or with an empty FilePath.
                                        if (Web.IsConnected != true)
                                        {
                                            var resInfo = new ResultInfo((Result)(-21));
                                            SLog.Write("BribeRo: Sync error {0}", resInfo.ToString());
                                            answer(RPC.Result.Ok, resInfo, lockProgress, null);
                                            break;
                                        }
                                        // A copy of the reference is synced, so the caller's
                                        // object is changed only later on the main thread, where
                                        // LocalStoragePath is copied back.
                                        var prjRef = new ProjectReference(
                                            projectReference.BucketName,
                                            projectReference.FilePath,
                                            projectReference.LocalStoragePath
                                        );
                                        // With no FilePath, one is built from the bucket name
                                        // alone.
                                        if (string.IsNullOrEmpty(projectReference.FilePath))
                                        {
                                            prjRef.FilePath = ProjectReference.MakeFilePath(projectReference.BucketName);
                                        }
                                        // User capability info is refreshed before the access
                                        // check; any failure is answered as it is.
                                        var resInfoSync = RevisionControl.WaitUpdateUserCapsInfo(null);
                                        if (!resInfoSync.IsOk)
                                        {
                                            SLog.Write("BribeRo: WaitUpdateUserCapsInfo error {0}", resInfoSync.ToString());
                                            answer(RPC.Result.Ok, resInfoSync, lockProgress, null);
                                            break;
                                        }
                                        var access = ProjectAccess.Unknown;
                                        suspended = archived = false;
                                        // GetAccessLevel runs inside RevisionControl.Try, whose
                                        // outcome comes back as a ResultInfo and is checked below.
                                        resInfoSync = amazon.lib.RevisionControl.Try(delegate () 
                                        {
                                            access = amazon.lib.BelbevikProjectInfo.GetAccessLevel(prjRef, out suspended, out archived);
                                            return ResultInfo.Ok;
                                        }, "BribeRo:GetAccessLevel");
                                        if(!resInfoSync.IsOk)
                                        {
                                            SLog.Write("BribeRo: GetAccessLevel error {0}", resInfoSync.ToString());
                                            answer(RPC.Result.Ok, resInfoSync, lockProgress, null);
                                            break;
                                        }
                                        // Both flags give -31. When both are set, the suspended
                                        // message wins because it is assigned last.
                                        if(suspended || archived)
                                        {
                                            var msg = "Project is archived";
                                            if(suspended)
                                                msg = "Project is suspended";

                                            resInfoSync = new ResultInfo((amazon.lib.Result)(-31), msg);
                                            SLog.Write("BribeRo: Sync error {0}", resInfoSync.ToString());
                                            answer(RPC.Result.Ok, resInfoSync, lockProgress, null);
                                            break;
                                        }

                                        bool updateNeeded;
                                        // Update runs synchronously on the pool thread and reports
                                        // through resInfoSync and updateNeeded.
                                        project = RevisionControl.Update(
                                            prjRef,
                                            out resInfoSync,
                                            out updateNeeded,
                                            false,
                                            -1,
                                            null
                                        );
                                        // The sync outcome is judged on the main thread.
                                        vim.MainThreadActions.Add(() =>
                                        {
                                            projectReference.LocalStoragePath = prjRef.LocalStoragePath;
                                            // Negative codes always fail, and a positive code
                                            // fails unless it is 2 or accepted by IsOk. For
                                            // example, code 2 goes on to the version check even
                                            // though IsOk is false, while any negative code is
                                            // answered as an error with a null project.
                                            if ((int)resInfoSync.res < 0 ||
                                                resInfoSync.res != (amazon.lib.Result)2 && !resInfoSync.IsOk)
                                            {
                                                SLog.Write("BribeRo: Sync error {0}", resInfoSync.ToString());
                                                answer(RPC.Result.Ok, resInfoSync, lockProgress, null);
                                                return;
                                            }
                                            // Only a supported version goes on to the viewer
                                            // branch update, which gives the final answer.
                                            if (string.Compare(project.Params.version, "v4.00") >= 0)
                                            {
                                                viewerUpdate(lockProgress, project);
                                            }
                                            else
                                            {
                                                resInfoSync = new ResultInfo((Result)(-13), string.Format("Not supported project version: {0}", project.Params.version));
                                                SLog.Write("BribeRo: Sync error {0}", resInfoSync.ToString());
                                                answer(RPC.Result.Ok, resInfoSync, lockProgress, null);
                                            }
                                        });
                                    }
                                    while (false);
                                }
                                catch (Exception exc)
                                {
                                    // An exception anywhere in the sync step is answered as
                                    // Result.EXCEPTION with a null project.
                                    SLog.Write(exc.ToString());
                                    answer(RPC.Result.Ok, new ResultInfo(Result.EXCEPTION, exc.Message), lockProgress, null);
                                }
                            });

                        }
                        catch (Exception exc)
                        {
                            SLog.Write(exc.ToString());
                            answer(RPC.Result.Ok, new ResultInfo(Result.EXCEPTION, exc.Message), lockProgress, null);
                        }
                    }
                });
            };

            // The lock state is checked on the main thread first, and the choice that follows is
            // made on a pool thread.
            vim.MainThreadActions.Add(() =>
            {
                rpcRequestCheckDBState((rpcRes, data) =>
                {
                    if (rpcRes == RPC.Result.Ok)
                    {
                        // The reply bytes decode to one bool that tells whether the database is
                        // already locked.
                        dbIsLocked = amazon.lib.Text.Uncompress.ByteArrayToBool(data);
                    }
                    else
                    {
                        DBG(string.Format("rpcRequestCheckDBState error rpcRes = {0}", rpcRes.ToString()));
                    }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // An already locked database goes straight on with no lock progress, so
                        // answers from this path carry a null lockProgress.
                        if (dbIsLocked)
                        {
                            DBG("dbIsLocked");
                            dbLocked(RPC.Result.Ok, null);
                            return;
                        }
                        // Otherwise lockDB takes the lock. Its result and progress are handed to
                        // dbLocked, and rpcTaskEdit later cancels that progress.
                        lockDB(projectReference, (rpcRes_cdb, cancelProgress) =>
                        {
                            dbLocked(rpcRes_cdb, cancelProgress);
                        });
                    });
                }
                );
            });
        }

        /// <summary>
        /// Starts an editor app, has it edit the project over RPC, and then moves the import into
        /// the viewer. Every outcome reaches doAnswer on the main thread with a null custom string.
        /// low_mem marks the retry after a -19 result, and it stops a second retry.
        /// </summary>
        public void doLaunchEditor(
            ralveto.Project project,
            vim.MoveImportToViewerArgs moveImportToViewerArgs,
            MsgArg args,
            ProgressAsyncInterface progress,
            Action<DorviLin.RPC.Result, amazon.lib.ResultInfo, string> doAnswer,
            bool low_mem
        )
        {
            // A missing bool means not silent. The optional binary payload is passed to the editor
            // unchanged.
            bool silent = args.asBool != null && args.asBool.val;
            var camData = args.asBinary;
            rpcRequestLaunchEditor((res_launch, data_launch) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if (res_launch != DorviLin.RPC.Result.Ok)
                    {
                        SLog.Write("editor rpc.error: {0}", res_launch);
                        doAnswer(res_launch, ResultInfo.Ok, null);
                        return;
                    }
                    // The reply holds the editor app id. A negative id means there is no editor
                    // and is answered as RPC.Result.NotFound.
                    var editorId = DorviLin.MsgArgInt.Deserialize(data_launch).val;
                    if (editorId < 0)
                    {
                        SLog.Write("editor not found");
                        doAnswer(RPC.Result.NotFound, ResultInfo.Ok, null);
                        return;
                    }

                    var editor = ServiceClient.Singleton.GetApp(editorId);
                    // The edit request carries the current revision id, the bucket name (a null
                    // name is sent as empty), the file path, the silent flag and the binary
                    // payload.
                    var args_edit = new MsgArg();
                    args_edit.asInt = new MsgArgInt() { val = project.currentProjectRev.id };
                    args_edit.asStrings = new MsgStrings() { list = new List<string>(2) };
                    args_edit.asStrings.list.Add(project.GetProjectReference().BucketName ?? "");
                    args_edit.asStrings.list.Add(project.GetProjectReference().FilePath);
                    args_edit.asBool = new MsgArgBool() { val = silent };
                    args_edit.asBinary = camData;
                    SLog.Write("rpcEdit");
                    // rpcEdit runs as a task, so the progress object follows it when one is given.
                    editor.rpc.task(
                        "rpcEdit",
                        MsgArg.SerializeToBytes(args_edit),
                        (res_edit, data_edit) =>
                        {
                            vim.MainThreadActions.Add(() =>
                            {
                                if (res_edit != DorviLin.RPC.Result.Ok)
                                {
                                    SLog.Write("editor import rpc.error: {0}", res_edit);
                                    doAnswer(res_edit, ResultInfo.Ok, null);
                                    return;
                                }
                                var res_edit_args = MsgArg.Deserialize(data_edit);
                                var resInfo = new ResultInfo((amazon.lib.Result)res_edit_args.asInt.val, res_edit_args.asString);
                                if (!resInfo.IsOk)
                                {
                                    SLog.Write("doEdit error: {0}", resInfo);
                                    // A -19 result gets one retry with low_mem set: progress moves
                                    // to half way and the whole launch runs again. A second -19 is
                                    // answered as an error.
                                    if (resInfo.res == (amazon.lib.Result)(-19) && low_mem == false)
                                    {
                                        if (progress != null)
                                            progress.set(0.5f);
                                        doLaunchEditor(project, moveImportToViewerArgs, args, progress, doAnswer, true);
                                        return;
                                    }

                                    doAnswer(DorviLin.RPC.Result.Ok, resInfo, null);

                                    return;
                                }
                                // After a successful edit the import is moved to the viewer. A
                                // failure there is only logged, and the editor's OK result is
                                // still answered.
                                moveImportToViewer(project, moveImportToViewerArgs, (amazon.lib.ResultInfo res, AppViewerMirrorClient viewer) =>
                                {
                                    vim.MainThreadActions.Add(() =>
                                    {
                                        if (res.IsOk == false)
                                        {
                                            SLog.Write("commit changes error: {0}", res.ToString());
                                        }

                                        doAnswer(DorviLin.RPC.Result.Ok, resInfo, null);
                                    });
                                });
                            });
                        },
                        progress != null ? progress : null
                    );
                });
            });
        }

        /// <summary>
        /// Shows the retry/cancel dialog and answers with a serialized bool that is true only for
        /// Retry. Returns true once the dialog is queued. Returns false, without calling answer,
        /// when there is no markers window. The progress view is shown again after the choice.
        /// </summary>
        bool OutOfMemoryRetryCancel(string text, Action<byte[]> answer)
        {
            if (App.THIS.markersWindow != null)
            {
                // The window is hidden before the dialog is queued on the main thread.
                App.THIS.markersWindow.hide_for_dialog();
                DorviLin.SLog.Write("MEMORY_RETRY_CANCEL");
                vim.MainThreadActions.Add(() =>
                {
                    App.THIS.markersWindow.show_retrycancel(text, (res_dlg) =>
                    {
                        bool result = false;
                        if (res_dlg == MarkersWindow.OutOfMemoryRes.Retry)
                        {
                            result = true;
                        }
                        if (App.THIS.markersWindow != null)
                        {
                            App.THIS.markersWindow.show_progress(null);
                        }

                        MsgArg args = new MsgArg();
                        args.asBool = new MsgArgBool { val = result };
                        answer(MsgArg.SerializeToBytes(args));

                    }, null);
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the same flow as OutOfMemoryRetryCancel for the disk space dialog. Here the
        /// answer is true when the dialog returns false, and false when it returns true.
        /// </summary>
        bool StorageYesNoRetryCancel(string text, Action<byte[]> answer)
        {
            if (App.THIS.markersWindow != null)
            {
                App.THIS.markersWindow.hide_for_dialog();
                DorviLin.SLog.Write("RETRY_CANCEL");
                vim.MainThreadActions.Add(() =>
                {
                    App.THIS.markersWindow.show_disk_space(text, (res_dlg) =>
                    {
                        bool result = false;

                        if (res_dlg == false)
                        {
                            result = true;
                        }
                        if (App.THIS.markersWindow != null)
                        {
                            App.THIS.markersWindow.show_progress(null);
                        }

                        MsgArg args = new MsgArg();
                        args.asBool = new MsgArgBool { val = result };
                        answer(MsgArg.SerializeToBytes(args));
                    });
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a callback that copies a finished web request into a MsgWebRequest and answers
        /// with its serialized bytes. Enum values are sent as ints.
        /// </summary>
        static Action<IWebRequestWrap> answerWebRequest(Action<byte[]> answer)
        {
            return ask_req =>
            {
                var msgRequest = new MsgWebRequest()
                {
                    ResponseStatusCode = (int)ask_req.ResponseStatusCode,
                    ResponseType = ask_req.ResponseType,
                    Response = ask_req.Response,
                    Error = (int)ask_req.Error,
                    ErrorMessage = ask_req.ErrorMessage,
                    ErrorInfo = ask_req.ErrorInfo,
                    webExceptionStatus = (int)ask_req.webExceptionStatus
                };
                if (ask_req.ResponseStream != null)
                {
                    // The stream is rewound and read in a single call into a buffer of its full
                    // length.
                    msgRequest.ResponseStream = new byte[ask_req.ResponseStream.Length];
                    ask_req.ResponseStream.Position = 0;
                    ask_req.ResponseStream.Read(msgRequest.ResponseStream, 0, msgRequest.ResponseStream.Length);
                }
                // Metadata is copied by index, which keeps its order. With no entries,
                // ResponseMetadata is not assigned.
                if (ask_req.ResponseMetadata != null && ask_req.ResponseMetadata.Count > 0)
                {
                    int count = ask_req.ResponseMetadata.Count;
                    msgRequest.ResponseMetadata = new List<MsgNameValue>(count);
                    for (int i = 0; i < count; i++)
                    {
                        msgRequest.ResponseMetadata.Add(new MsgNameValue()
                        {
                            name = ask_req.ResponseMetadata.GetKey(i),
                            value = ask_req.ResponseMetadata.Get(i)
                        });
                    }
                }
                answer(MsgWebRequest.SerializeToBytes(msgRequest));
            };
        }

        /// <summary>
        /// Handles an edit request: works out the project reference, syncs it through tryUpdate,
        /// creates an import branch and launches the editor. The reply is a serialized result code
        /// and message, after which the process exits with 0 on success or -1 on failure.
        /// </summary>
        public void rpcTaskEdit(AppCommon from,
            byte[] data,
            Action<byte[]> answer,
            ProgressAsyncInterface progress)
        {
            // project, doAnswer and lockDBProgress are shared by the closures below and are filled
            // in as the steps complete.
            ralveto.Project project = null;
            Action<RPC.Result, amazon.lib.ResultInfo, string> doAnswer = null;
            ProgressAsyncInterface lockDBProgress = null;

            // Packs a ResultInfo as its code in asInt and its message in asString, the same shape
            // the editor's reply uses.
            Func<ResultInfo, byte[]> resInfoToMsgArg = resInfo =>
            {
                var res = new MsgArg();
                res.asInt = new MsgArgInt() { val = (int)resInfo.res };
                res.asString = resInfo.info;
                return MsgArg.SerializeToBytes(res);
            };
            doAnswer = (rpcRes, resInfo, custom) =>
            {
                // On success the project is disposed, the lock progress is cancelled, the answer
                // is sent and the process exits with 0.
                if (rpcRes == RPC.Result.Ok && resInfo.IsOk)
                {
                    project.Dispose();
                    if (lockDBProgress != null)
                    {
                        lockDBProgress.CancelRequest();
                    }
                    answer(resInfoToMsgArg(resInfo));
                    App.OpAppExit(0);
                }
                else
                {
                    // On failure, doDeleteBranch runs on the project before it is disposed.
                    if (project != null)
                    {
                        doDeleteBranch(project);
                        project.Dispose();
                    }
                    if (lockDBProgress != null)
                    {
                        lockDBProgress.CancelRequest();
                    }
                    // A failed RPC that comes with an OK ResultInfo would otherwise answer as
                    // success, so it is turned into Result.EXCEPTION with "rpc error".
                    if (!resInfo.IsOk)
                    {
                        answer(resInfoToMsgArg(resInfo));
                    }
                    else
                    {
                        answer(resInfoToMsgArg(new ResultInfo(Result.EXCEPTION, "rpc error")));
                    }
                    App.OpAppExit(-1);
                }
            };

            // Creates the import branch on the synced project and launches the editor. A null
            // result from _doCreateBranch gives -29.
            Action edit = () =>
            {
                var moveImportToViewerArgs = _doCreateBranch(project);
                if (moveImportToViewerArgs == null)
                {
                    var resInfoBranch = new ResultInfo((amazon.lib.Result)(-29), "Not create import branch");
                    SLog.Write(resInfoBranch.ToString());
                    doAnswer(RPC.Result.Ok, resInfoBranch, null);
                    return;
                }
                // The request is decoded again here; its bool and binary parts become the editor's
                // silent flag and payload.
                var args = MsgArg.Deserialize(data);
                doLaunchEditor(project, moveImportToViewerArgs, args, progress, doAnswer, false);
            };

            vim.MainThreadActions.Add(() =>
            {
                try
                {
                    // The request's asInt is an app id, and asStrings holds the bucket name and
                    // then the file path.
                    var args = MsgArg.Deserialize(data);
                    var prj = args.asStrings.list;
                    var editorId = args.asInt.val;
                    var viewer = ServiceClient.Singleton.GetApp(editorId) as AppViewerMirrorClient;

                    // If the id names a viewer mirror, its reference is used instead of the
                    // strings in the request.
                    var projectReference = viewer != null ?
                        new ProjectReference(viewer.projectRef.bucketName, viewer.projectRef.filePath, null) :
                        new ProjectReference(prj[0], prj[1], null);

                    active = true;
                    App.THIS.HostStartup("gui_edit", false, true);
                    
                    // Login is checked only after the online state request completes; a logged-out
                    // user gets -8.
                    webShareOnlineRequestState(() =>
                    {
                        if (App.ShareGUI.usr.IsLogin() == false)
                        {
                            doAnswer(RPC.Result.Ok, new ResultInfo((amazon.lib.Result)(-8)), null);
                            return;
                        }
                        // tryUpdate runs with ExportType.Edit, so even offline it skips the
                        // cached-copy branch and goes to the sync.
                        tryUpdate(projectReference, ExportType.Edit, viewer == null, (rpcRes, resInfo, lockProgress, prj_) =>
                        {
                            // The lock progress is kept even for failures so that doAnswer can
                            // cancel it.
                            lockDBProgress = lockProgress;
                            vim.MainThreadActions.Add(() =>
                            {
                                // A null project comes from a failed step or from the wait's
                                // cancel callback, and the result is passed on as it is.
                                if (prj_ == null)
                                {
                                    doAnswer(rpcRes, resInfo, null);
                                    return;
                                }
                                project = prj_;
                                edit();
                            });
                        });
                    });
                }
                catch (Exception exc)
                {
                    // A failure while reading the request answers through resInfoToMsgArg and
                    // exits with -1 without going through doAnswer.
                    SLog.Write(exc.ToString());
                    answer(resInfoToMsgArg(ResultInfo.FromException(exc, "Convert")));
                    App.OpAppExit(-1);
                }
            });
        }

    }
}
