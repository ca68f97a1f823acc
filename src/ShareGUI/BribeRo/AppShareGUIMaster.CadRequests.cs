using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using amazon.lib;
using DorviLin;
using ralveto;
using LocResources;
using ralveto.db;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient
    {
        public Usr usr = new Usr();

        public List<string> sessionLogFiles = new List<string>();

        /// <summary>
        /// Runs the lock request on the thread pool and answers exactly once through answer; when
        /// dbIsLocked the current clash branch is deleted and, for Link and Markers exports, a
        /// fresh branch is created and the editor launched.
        /// </summary>
#if false
        private void tryUpdate(ralveto.ProjectReference projectReference, ExportType exportType, bool dbIsLocked, Action<DorviLin.RPC.Result, amazon.lib.ResultInfo, ralveto.ProgressAsyncInterface, ralveto.Project> answer)
        {
            int viewerUpdateRan = 0;
            Action<ralveto.ProgressAsyncInterface, ralveto.Project> viewerUpdate = (progress, project) =>
            {
                if (Interlocked.Exchange(ref viewerUpdateRan, 1) != 0)
                {
                    return;
                }
                if (dbIsLocked)
                {
                    vim.MoveImportToViewerArgs moveImportToViewer = null;
                    doDeleteBranch(project);      // Удалить старую ветку
                    switch (exportType)
                    {
                        case ExportType.Link:
                        case ExportType.Markers:
                            moveImportToViewer = doCreateBranch(project); // Open Viewer в ветке
                            break;
                        default:
                            break;
                    }
                    if (moveImportToViewer != null)
                    {
                        // doLaunchEditor is passed null args here, so the editor starts in
                        // non-silent mode.
                        doLaunchEditor(project, moveImportToViewer, null, progress, (RPC.Result rpcRes, ResultInfo resLaunch, string sEditorStart) =>
                        {
                            answer(rpcRes, new ResultInfo { res = resLaunch.res, info = resLaunch.info }, progress, project);
                        }, false);
                    }
                    else
                    {
                        answer(RPC.Result.Ok, new ResultInfo(), progress, project);
                    }
                }
                else
                {
                    App.THIS.markersWindow?.close();
                    answer(RPC.Result.Ok, new amazon.lib.ResultInfo(), progress, project);
                }
            };

            // If the markers window is open, its wait callback also reads the project and runs
            // viewerUpdate, independently of the thread-pool path below, so viewerUpdate runs only
            // for whichever path reaches it first.
            if (App.THIS.markersWindow != null)
            {
                App.THIS.markersWindow.show_wait(() =>
                {
                    // Вернуть заблокированную DB
                    if (dbIsLocked)
                    {
                        if (OpLockDB(() =>
                        {
                            // Считываем project таким способом, чтобы никто не мешал
                            return ralveto.Project.readProjectForSave(projectReference, errorMsg: "viewerUpdate");
                        }, out Project updated_project))
                        {
                            viewerUpdate(null, updated_project);
                        }
                    }
                    else
                    {
                        viewerUpdate(null, null);
                    }
                }, MarkersWindow.WaitMessageId.LockingProject, true);
            }

            // Посылаем асинхронный запрос, чтоб освободить DB, сразу отвечаем для выполнения других задач
            void dbLocked(RPC.Result rpcRes, ralveto.ProgressAsyncInterface progress)
            {
                if (rpcRes == RPC.Result.Ok)
                {
                    if (OpLockDB(() =>
                    {
                        // Считываем project таким способом, чтобы никто не мешал
                        return ralveto.Project.readProjectForSave(projectReference, errorMsg: "viewerUpdate");
                    }, out Project project))
                    {
                        viewerUpdate(progress, project);
                    }
                    else
                    {
                        // A project that cannot be locked and read is still answered as ok with a
                        // null project.
                        answer(RPC.Result.Ok, new ResultInfo(), progress, null);
                    }
                }
                else
                {
                    answer(RPC.Result.Exception, new ResultInfo { res = ResultInfo.Result.Error, info = "Error request, rpcRes: " + rpcRes.ToString() }, progress, null);
                }
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Guards dbLocked so a second result callback from InstantRequest is ignored.
                bool dbLockedAnswered = false;
                void lockAnswer(RPC.Result rpcRes, ralveto.ProgressAsyncInterface progress)
                {
                    if (dbLockedAnswered)
                    {
                        return;
                    }
                    dbLockedAnswered = true;
                    dbLocked(rpcRes, progress);
                };
                try
                {
                    if (dbIsLocked)
                    {
                        InstantRequest(act: RequestState.locked_db, result: lockAnswer);
                    }
                    else
                    {
                        lockAnswer(RPC.Result.Ok, null);
                    }
                }
                catch (Exception ex)
                {
                    SLog.Write("Exception: {0}", ex);
                    answer(RPC.Result.Exception, new ResultInfo { res = ResultInfo.Result.Error, info = "Exception" }, null, null);
                }
            });
        }
#endif // rival of AppShareGUIMaster.UpdateAndEdit.cs tryUpdate (the fuller copy is built)

        public string projectFolder(ralveto.ProjectReference projectReference)
        {
            string folder;
            // An empty bucket name means a local project addressed by file path; a bucket with no
            // path uses the bucket name as the folder.
            if (String.IsNullOrEmpty(projectReference.BucketName))
            {
                folder = ralveto.ProjectReference.GetFolderName(projectReference.FilePath);
            }
            else if (String.IsNullOrEmpty(projectReference.FilePath))
            {
                folder = projectReference.BucketName;
            }
            else
            {
                folder = ralveto.ProjectReference.GetFolderName(projectReference.FilePath);
            }
            return folder;
        }

        private static vim.MoveImportToViewerArgs doCreateBranch(ralveto.Project project)
        {
            // Existing clash branches are removed first so a new ClashInBranch is created from the
            // current revision; _doCreateBranch skips this step.
            project.DeleteBranches(ProjectBranchType.ClashInBranch);

            // A null result means no branch was created; the caller then answers ok without
            // launching the editor.
            if (!project.CreateRevisionBranch(ProjectBranchType.ClashInBranch, true, true))
                return null;

            var r = new vim.MoveImportToViewerArgs
            {
                import_revision_id = project.currentProjectRev.id
            };
            return r;
        }

        private static vim.MoveImportToViewerArgs _doCreateBranch(ralveto.Project project)
        {
            if (!project.CreateRevisionBranch(ProjectBranchType.ClashInBranch, true, true))
                return null;

            var r = new vim.MoveImportToViewerArgs
            {
                import_revision_id = project.currentProjectRev.id
            };
            return r;
        }

        private void doDeleteBranch(ralveto.Project project)
        {
            // Only a current revision of type ClashInBranch is deleted, so an ordinary revision is
            // never removed here.
            if (project.currentProjectRev is ralveto.db.ProjectRev currentRev)
            {
                if (currentRev.branch_type == ProjectBranchType.ClashInBranch)
                {
                    project.DeleteBranch(currentRev, true);
                }
            }
        }

        private ralveto.db.ProjectLink findCadLink(
            string cad_id,
            string cad_file_path)
        {
            try
            {
                using (var wdb = new ralveto.WorkingFolderDB())
                {
                    return wdb.FindCadLink(cad_id, cad_file_path);
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                return null;
            }
        }

        private ralveto.db.ProjectLink updateCadLink(
            string bucketName,
            string folderName,
            int positioning,
            AppCadMirrorClient cad,
            out bool? relink)
        {
            var external_document_id = cad.config.custom_id;
            var cad_file_path = cad.documentActive;

            var import = new ralveto.db.ProjectLink
            {
                bucketName = bucketName,
                folderName = folderName,
                cad_id = external_document_id,
                cad_file_path = cad_file_path,
                positioning = positioning
            };
            import.Normalise();

            // The document link is stored before clients are told to clear their link, and the
            // broadcast is sent only when the link was changed or newly inserted.
            updateCadLink(import, out relink, out bool inserted);
            if (relink == true || inserted == true)
            {
                cad.rpc.actionBroadcast("rpcActionClearLink", null);
            }
            return import;
        }
        /// <summary>
        /// Database errors are logged and swallowed, leaving updated null and inserted false, so
        /// callers then skip the broadcast.
        /// </summary>
        private void updateCadLink(ralveto.db.ProjectLink import, out bool? updated, out bool inserted)
        {
            updated = null;
            inserted = false;
            try
            {
                using (var wdb = new ralveto.WorkingFolderDB())
                {
                    wdb.UpdateCadLink(import, out updated, out inserted);
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }
        }

        private void updateCadLink(ralveto.db.ProjectLink import)
        {
            updateCadLink(import, out _, out _);
        }

        private void deleteCadLink(ralveto.db.ProjectLink import)
        {
            try
            {
                using (var wdb = new ralveto.WorkingFolderDB())
                {
                    wdb.DeleteCadLink(import);
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }
        }

        public void rpcAnswerClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Merging runs on the main thread, as addClashesParts does, so both touch
            // answerClashesParts from the same thread.
            vim.MainThreadActions.Add(new Action(() =>
            {
                var ans = vim.SMarkerApi.Deserialize(data);
                // Partial results arrive before the final response and are merged here; each Op
                // method resets answerClashesParts before sending so parts from an earlier request
                // are not mixed in.
                if (answerClashesParts == null)
                {
                    answerClashesParts = ans;
                }
                else
                {
                    if (ans.clash_tests != null)
                    {
                        if (answerClashesParts.clash_tests == null)
                            answerClashesParts.clash_tests = ans.clash_tests;
                        else
                            answerClashesParts.clash_tests.AddRange(ans.clash_tests);
                    }
                    if (ans.markers != null)
                    {
                        if (answerClashesParts.markers == null)
                            answerClashesParts.markers = ans.markers;
                        else
                            answerClashesParts.markers.AddRange(ans.markers);
                    }
                }
                answer(null);
            }));
        }

        private vim.SMarkerApi addClashesParts(vim.SMarkerApi In)
        {
            // The accumulated parts are taken and cleared in one step so the next request starts
            // empty; with no earlier parts the final response is returned as is.
            var data = answerClashesParts;
            answerClashesParts = null;
            if (data == null)
            {
                data = In;
            }
            else
            {
                if (In.clash_tests != null)
                {
                    if (data.clash_tests == null)
                        data.clash_tests = In.clash_tests;
                    else
                        data.clash_tests.AddRange(In.clash_tests);
                }
                if (In.markers != null)
                {
                    if (data.markers == null)
                        data.markers = In.markers;
                    else
                        data.markers.AddRange(In.markers);
                }
            }
            return data;
        }

        public void OpClashesGetPreview(AppCadMirrorClient appCad, Action<bool, List<vim.ClashTest>, List<vim.SMarker>> opEnded)
        {
            answerClashesParts = null;
            appCad.rpc.request($"rpcRequestClashes", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.GetHtmlClashesPreview
            }
            ), (rpcRes, data) =>
            {
                vim.MainThreadActions.Add(new Action(() =>
                {
                    if (rpcRes != DorviLin.RPC.Result.Ok)
                    {
                        SLog.Write("OpClashesGetPreview rpc error: " + rpcRes.ToString());
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }
                    else
                    {
                        if (data == null)
                        {
                            SLog.Write($"{nameof(OpClashesGetPreview)} return null");
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }
                        var p = vim.SMarkerApi.Deserialize(data);
                        var ca_p = addClashesParts(p);
                        // Success means the merged result code is 0; the lists may still be null
                        // when the host sent none.
                        opEnded(ca_p.result == 0, ca_p.clash_tests, ca_p.markers);
                    }
                }));
            });
        }

        public void OpClashesGet(AppCadMirrorClient appCad, List<vim.SMarker> clashes, bool import_xml, bool box_height_as_level, int clash_box_scale, Action<bool, List<vim.ClashTest>, List<vim.SMarker>> opEnded)
        {
            answerClashesParts = null;
            appCad.rpc.request($"rpcRequestClashes", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.GetHtmlClashes,
                markers = clashes,
                clash_import_xml = import_xml,
                clash_box_height_as_level = box_height_as_level,
                clash_box_scale = clash_box_scale * 0.01f
            }
            ), (rpcRes, data) =>
            {
                // Работаем в основном потоке, т.к. экраны указывают родительское окно
                vim.MainThreadActions.Add(new Action(() =>
                {
                    if (rpcRes != DorviLin.RPC.Result.Ok)
                    {
                        SLog.Write("OpClashesGet rpc error: " + rpcRes.ToString());
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }
                    else
                    {
                        if (data == null)
                        {
                            SLog.Write($"{nameof(OpClashesGet)} return null");
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }
                        var p = vim.SMarkerApi.Deserialize(data);
                        var ca_p = addClashesParts(p);
                        opEnded(ca_p.result == 0, ca_p.clash_tests, ca_p.markers);
                    }
                }));
            });
        }

        public void OpClashesUpdate(AppCadMirrorClient appCad, List<vim.SMarker> clashes, List<vim.ClashTest> tests, Action<bool, List<vim.ClashTest>, List<vim.SMarker>> opEnded)
        {
            answerClashesParts = null;
            appCad.rpc.request($"rpcRequestClashes", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.FinalizeImportExport,
                markers = clashes,
                clash_tests = tests
            }
            ), (rpcRes, data) =>
            {
                vim.MainThreadActions.Add(new Action(() =>
                {
                    if (rpcRes != DorviLin.RPC.Result.Ok)
                    {
                        SLog.Write("OpClashesUpdate rpc error: " + rpcRes.ToString());
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }
                    if (data == null)
                    {
                        SLog.Write($"{nameof(OpClashesUpdate)} return null");
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }
                    var p = vim.SMarkerApi.Deserialize(data);
                    var ca_p = addClashesParts(p);
                    opEnded(ca_p.result == 0, ca_p.clash_tests, ca_p.markers);
                }));
            });
        }

        public AppShareGUIMaster(AppConfig config) : base(config)
        {
            App.ShareGUI = this;
        }

#if false
        private void doLaunchEditor(ralveto.Project project, vim.MoveImportToViewerArgs moveImportToViewerArgs, MsgArg args, ProgressAsyncInterface progress, Action<RPC.Result, ResultInfo, string> doAnswer, bool low_mem = false)
        {
            bool silent = args?.asBool.val ?? false;
            var camData = args?.asBinary;

            // Silent mode starts the editor hidden; low_mem adds a suffix to the chosen flag, for
            // example "-hide_low_mem".
            var arg = silent ? "-hide" : "-from_viewer";

            if (low_mem)
            {
                arg += "_low_mem";
                Log.Write("try to run editor in low memory mode");
            }
            SLog.Write("rpcRequestLaunchEditor");
            rpc.request(appShare, $"rpcRequestLaunchEditor",
                MsgArg.SerializeToBytes(new MsgArg { asString = arg }),
                (rpcRes, data) =>
                {
                    // The editor request completes only through AfterCloseEditor, which receives
                    // the project and branch arguments for post-close handling.
                    AfterCloseEditor(rpcRes, data, project, moveImportToViewerArgs, progress, doAnswer);
                }
            );
        }
#endif // rival of AppShareGUIMaster.UpdateAndEdit.cs doLaunchEditor (the fuller copy is built)

#if false
        public void rpcTaskEdit(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            SLog.Write("rpcTaskEdit");
            vim.ProjectBranchesWindow lockDBProgress = null;
            ralveto.Project project = null;

            Func<amazon.lib.ResultInfo, byte[]> resInfoToMsgArg = resInfo => DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg
            {
                asInt = new MsgArgInt { val = (int)resInfo.res },
                asString = resInfo.info
            });
            // A successful result carries the export error message, or "ok" when there is none;
            // with a progress object the reply is delayed through DelayedProgressAction.
            Action<RPC.Result, ResultInfo, string> doAnswer = (rpcRes, resEdit, error_message) =>
            {
                if (resEdit.res == ResultInfo.Result.Ok)
                {
                    resEdit.info = error_message ?? "ok";
                }
                if (progress != null)
                {
                    DelayedProgressAction(progress, resEdit.res, new Action(() =>
                    {
                        answer(resInfoToMsgArg(resEdit));
                    }));
                }
                else
                {
                    answer(resInfoToMsgArg(resEdit));
                }
            };
            Action edit = () =>
            {
                // The revision branch is created before the export and Usings is disposed after
                // it, so the export runs inside that branch.
                Usings.instance.CreateRevisionBranch();
                var project_dir = project.GetFullTempDir();
                PastExport.export(project, project_dir, MapTo.App(from), null, false, progress, out var export_params, out var error_message);
                Usings.instance.Dispose();
                doAnswer(RPC.Result.Ok, new ResultInfo { res = ResultInfo.Result.Ok, info = project.ToJSON() }, error_message);
            };
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (App.THIS.markersWindow != null)
                {
                    App.THIS.markersWindow.show_wait_and_move_parent(false);
                }
                // A non-empty argument other than "quiet" asks for confirmation unless a browser
                // is connected; Cancel answers Canceled and nothing is locked.
                if (!string.IsNullOrEmpty(data.parseString()) && !BrowserConnected && data.parseString() != "quiet")
                {
                    var res = MessageBox.Show($"{LocResources.Resources.StopWarn}\n Rel: {data.parseString()}", "Evvirel", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                    if (res != MessageBoxResult.OK)
                    {
                        doAnswer(RPC.Result.Ok, new ResultInfo { res = ResultInfo.Result.Canceled }, null);
                        return;
                    }
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        vim.MainThreadActions.Add(() =>
                        {
                            lockDBProgress?.Close();
                            // The project is reread under the DB lock from its reference; project
                            // is still null on entry here, since it is assigned only by this call.
                            if (OpLockDB(() =>
                            {
                                // Считываем project таким способом, чтобы никто не мешал
                                return ralveto.Project.readProjectForSave(project.reference);
                            }, out project))
                            {
                                edit();
                            }
                            else
                            {
                                doAnswer(RPC.Result.Exception, new ResultInfo { res = ResultInfo.Result.Error, info = "Project not found remotely" }, null);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        SLog.Write("Exception: {0}", ex);
                        doAnswer(RPC.Result.Exception, new ResultInfo { res = ResultInfo.Result.Error, info = "Exception" }, null);
                    }
                });
            }));
        }
#endif // rival of AppShareGUIMaster.UpdateAndEdit.cs rpcTaskEdit (the edit job there is built)

        public static vim.HostApp.Id HostAppId(DorviLin.AppType appType)
        {
            switch (appType)
            {
                case AppType.Processing: return vim.HostApp.Id.ProcessingFramework;
                case AppType.Unreal: return vim.HostApp.Id.Unreal;
                case AppType.BIM360: return vim.HostApp.Id.BIM360;
                case AppType.Python: return vim.HostApp.Id.Python;
                case AppType.AutoCAD: return vim.HostApp.Id.AutoCAD;
                case AppType.MicroStation: return vim.HostApp.Id.MicroStation;
                case AppType.Navisworks: return vim.HostApp.Id.Navisworks;
                case AppType.ProjectWise: return vim.HostApp.Id.ProjectWise;
                case AppType.CMD: return vim.HostApp.Id.CMD;
                case AppType.CLI: return vim.HostApp.Id.CLI;
                case AppType.dRofus: return vim.HostApp.Id.Other;
                case AppType.Shotgrid: return vim.HostApp.Id.Shotgrid;
                case AppType.Tremble: return vim.HostApp.Id.Tremble;
                case AppType.Subworks: return vim.HostApp.Id.Subworks;
                case AppType.OpenProject: return vim.HostApp.Id.OpenProject;
                case AppType.Rhino: return vim.HostApp.Id.Rhino;
                case AppType.Revit: return vim.HostApp.Id.Revit;
                case AppType.Tekla: return vim.HostApp.Id.Tekla;
                case AppType.Civil3D: return vim.HostApp.Id.Civil3D;
                // Host types with no mapping return Invalid; dRofus maps to Other.
                default: return vim.HostApp.Id.Invalid;
            }
        }

        /// <summary>
        /// AutoCAD sends sheets as integers and the listed hosts as strings; any other host is
        /// never treated as having an empty sheet list.
        /// </summary>
        public static bool IsNullOrEmptySheetArray(vim.ExportParams exportParams, AppCadMirrorClient appCad)
        {
            switch (appCad.config.type)
            {
                case AppType.AutoCAD:
                    return exportParams.int_sheets == null || exportParams.int_sheets.Count == 0;

                case AppType.Navisworks:
                case AppType.ProjectWise:
                case AppType.CMD:
                case AppType.OpenProject:
                case AppType.Revit:
                case AppType.Civil3D:
                    return exportParams.string_sheets == null || exportParams.string_sheets.Count == 0;

                default:
                    return false;
            }
        }

        static long estimateNeededSize(string projectDir, vim.ExportParams export_params)
        {
            if (!Directory.Exists(projectDir))
            {
                return 0;
            }
            long siz = 0;
            // Scene size is assigned and sheet size added, so with both flags off the estimate is
            // 0.
            if (export_params.model3d)
            {
                var sceneDir = Path.Combine(projectDir, ".scene");
                siz = ralveto.Utils.DirectorySize(sceneDir, "", true);
            }
            if (export_params.sheets)
            {
                var sheetsDir = Path.Combine(projectDir, ".sheets");
                siz += ralveto.Utils.DirectorySize(sheetsDir, "", true);
            }

            return siz;
        }

        private static long getAvailMem()
        {
            try
            {
                var status = new MEMORYSTATUSEX();
                // GlobalMemoryStatusEx requires dwLength to be set to the structure size before
                // the call.
                status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                if (GlobalMemoryStatusEx(ref status))
                    return (long)status.dwAvailPhys;
            }
            catch
            {

            }
            // When the memory query fails, 64 GB is reported so callers treat memory as plentiful
            // rather than blocking.
            return 64L * 1024 * 1024 * 1024; // 64 G
        }

        static string checkDiskSize(string project_folder_name, vim.ExportParams export_params)
        {
            try
            {
                var projectDir = ralveto.ProjectReference.MakeProjectDir(project_folder_name);
                // The estimate is the size of the existing .scene and .sheets folders, so a
                // project never exported before yields 0 and the check cannot warn.
                var needSiz = estimateNeededSize(projectDir, export_params);
                var info = new DriveInfo(projectDir);
                var siz = info.AvailableFreeSpace;
                
                // Needed size is padded by half, for example a 200 MB previous project gives 300
                // MB required; the warning fires only when this exceeds free space by more than 10
                // MB.
                needSiz *= 3; needSiz /= 2;
                var delta = needSiz - siz;
                // Memory information is logged on a separate thread so a slow hardware query does
                // not delay the disk check; its failures are ignored.
                var mt = new System.Threading.Thread(() =>
                {
                    try
                    {
                        DorviLin.SLog.Write("RAM: " + ralveto.Utils.GetHardwareInfo().system_memory + " MB total, " + getAvailMem().ToMBString() + " avail");
                    }
                    catch
                    {

                    }
                });
                mt.Start();

                SLog.Write("{1} available on {2}, prev project size : {0}", needSiz.ToSizeString(false), siz.ToMBString(), info.Name);
                if (delta > 10L * 1024 * 1024) // if has 10 Mb less
                {
                    SLog.Write("Possible low disk space.");
                    return string.Format(LocResources.Resources.InsufficientDiskSpace, needSiz.ToMBString(), info.Name);
                }
            }
            catch (Exception e)
            {
                SLog.Write("Exception at checkDiskSize: " + e.Message);
            }
            return null;
        }

        static bool checkPointCloudSupport(AppCadMirrorClient appCad, vim.ExportParams exportParams)
        {
            if (!exportParams.point_cloud)
            {
                // Point cloud support is checked only when the export asks for it.
                return true; // don't check if not required
            }
            var hostAppId = HostAppId(appCad.config.type);
            if (vim.HostApp.IsPluginEnabledPointCloud(hostAppId))
            {
                return true;
            }
            SLog.Write($"==== Point cloud export for hostApp '{hostAppId}' disabled. Recap not installed?");
            return false;
        }

        private void requestExport(AppCadMirrorClient appCad, IntPtr hwnd, ExportType exportType, ralveto.ProjectReference _projectReference, Action<byte[]> answer)
        {
            export = new Export(this, appCad, hwnd, exportType, _projectReference, answer);
        }

        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var msgArg = MsgArg.Deserialize(data);
                int appTag = msgArg.asInt.val;
                ulong wndId = msgArg.asUInt64.val;
                // asBool: the CAD's night button (CmdNight) rather than its export button (CmdExport).
                bool night = msgArg.asBool.val;

                ralveto.ProjectReference _projectReference = default(ralveto.ProjectReference);
                // A project reference is built only when at least two strings are sent; otherwise
                // the default reference is passed on.
                if (msgArg.asStrings != null && msgArg.asStrings.list.Count >= 2)
                {
                    var list = msgArg.asStrings.list;
                    _projectReference = new ralveto.ProjectReference(list[0], list[1], null);
                }

                var appCad = DorviLin.ServiceClient.Singleton.GetApp(appTag) as AppCadMirrorClient;
                requestExport(appCad, (IntPtr)wndId, night ? ExportType.Night : ExportType.Export, _projectReference, answer);
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        public void rpcRequestRetryCancel(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var msgArg = MsgArg.Deserialize(data);
                var text = msgArg.asString;
                vim.MainThreadActions.Add(() =>
                {
                    var winText = new WinText();
                    winText.Title = "Evvirel Sync";
                    winText.btnOkClick = () =>
                    {
                        winText.Close();
                        // OK replies with the stored RetryAnswer; Exit clears it, replies null and
                        // shuts down the GUI.
                        answer(RetryAnswer);
                    };
                    winText.btnExitClick = () =>
                    {
                        winText.Close();
                        RetryAnswer = null;
                        answer(null);
                        App.OpPubExitGUI();
                    };
                    winText.tblMessage.Text = text;
                    winText.Show();
                    winText.SetSmoothScroll();
                });
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        public void rpcShowLowDiskSpace(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var msgArg = MsgArg.Deserialize(data);
                var neededSize = (long)msgArg.asUInt64.val;
                var text = string.Format(LocResources.Resources.InsufficientDiskSpace, neededSize.ToMBString(), msgArg.asString);
                vim.MainThreadActions.Add(() =>
                {
                    var winText = new WinText();
                    winText.Title = "Evvirel";
                    // Both buttons only close the window and reply null; the low-space notice
                    // never stops the process.
                    winText.btnOkClick = () =>
                    {
                        winText.Close();
                        answer(null);
                    };
                    winText.btnExitClick = () =>
                    {
                        winText.Close();
                        answer(null);
                    };
                    winText.tblMessage.Text = text;
                    winText.Show();
                    winText.SetSmoothScroll();
                });
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var msgArg = MsgArg.Deserialize(data);
                int appTag = msgArg.asInt.val;
                ulong wndId = msgArg.asUInt64.val;
                var appCad = DorviLin.ServiceClient.Singleton.GetApp(appTag) as AppCadMirrorClient;
                requestExport(appCad, (IntPtr)wndId, ExportType.Link, null, answer);
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var msgArg = MsgArg.Deserialize(data);
                int appTag = msgArg.asInt.val;
                ulong wndId = msgArg.asUInt64.val;
                var appCad = DorviLin.ServiceClient.Singleton.GetApp(appTag) as AppCadMirrorClient;
                requestExport(appCad, (IntPtr)wndId, ExportType.Clashes, null, answer);
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var msgArg = MsgArg.Deserialize(data);
                int appTag = msgArg.asInt.val;
                ulong wndId = msgArg.asUInt64.val;
                
                var appCad = DorviLin.ServiceClient.Singleton.GetApp(appTag) as AppCadMirrorClient;
                requestExport(appCad, (IntPtr)wndId, ExportType.Markers, null, answer);
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        // ** browser protocol ***************************

        public bool ExecuteBrowserProtocol(string url)
        {
            SLog.Warning("-browser_protocol {0}", url);
            if (url.StartsWith("evvirel://", StringComparison.InvariantCultureIgnoreCase))
            {
                url = url.Substring(10, url.Length - 10);
            }

            // Expected layout is action/versionId/projectName; extra segments after the third are
            // accepted and passed to the manager unchanged.
            var uri = url.Split('/');
            if (uri == null || uri.Length < 3)
            {
                SLog.Error("wrong paramerters: {0}", url);
                MessageBox.Show(string.Format("wrong paramerters: {0}", url), "Evvirel");
                return false;
            }

            var actionUri = uri[0];
            if (actionUri != "viewer")
            {
                SLog.Error("wrong paramerters: {0}", url);
                MessageBox.Show(string.Format("wrong paramerters: {0}", url), "Evvirel");
                return false;
            }

            var versionId = uri[1];
            if (string.IsNullOrEmpty(versionId))
            {
                SLog.Error("wrong paramerters: {0}", url);
                MessageBox.Show(string.Format("wrong paramerters: {0}", url), "Evvirel");
                return false;
            }

            var projectName = uri[2];
            if (string.IsNullOrEmpty(projectName))
            {
                SLog.Error("wrong paramerters: {0}", url);
                MessageBox.Show(string.Format("wrong paramerters: {0}", url), "Evvirel");
                return false;
            }

            // Taken only after the URL is validated, so a malformed link never holds the mutex or
            // shows the splash screen.
            var mutex = CreateMutex(url);
            if (mutex == null)
            {
                return false;
            }

            System.Windows.SplashScreen splashScreen = new System.Windows.SplashScreen("../pictures/splash_screen.png");
            splashScreen.Show(false, true);

            App.THIS.HostStartup("gui_browser_protocol", false, true);

            var manager = new ViewerBrowserProtocolManager(uri, mutex, splashScreen);
            // The manager starts on the main thread only after the online state request completes;
            // the splash screen stays up until then.
            ServiceClient.Singleton.appMaster.webShareOnlineRequestState(() =>
            {
                vim.MainThreadActions.Add(manager.Start);
            });
            return true;
        }

        private Mutex CreateMutex(string url)
        {
            // The mutex name is built from the whole URL after prefix stripping, so two launches
            // for the same link contend for one machine-wide mutex, while different links never
            // block each other.
            string mutexName = string.Format("Global\\{{{0}}}", url);
            // The mutex is created with a rule giving the world SID full control, which lets
            // processes in other sessions or under other accounts open the same Global name.
            var securitySettings = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl,
                AccessControlType.Allow);
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(securitySettings);

            try
            {
                bool createdNew;
                var mutex = new Mutex(false, mutexName, out createdNew, mutexSecurity);
                bool mutexTaked = false;
                try
                {
                    try
                    {
                        // Waits at most 2 seconds; if another process still holds the mutex for
                        // this URL, the method returns null and the browser link is rejected.
                        mutexTaked = mutex.WaitOne(2 * 1000, false);
                        if (false == mutexTaked)
                        {
                            SLog.Error("mutex: Timeout waiting for exclusive access");
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is owned by this thread once WaitOne throws, so it is
                        // treated as acquired rather than as a failure.
                        mutexTaked = true;
                    }
                    catch (Exception)
                    {
                        mutexTaked = false;
                    }
                }
                finally
                {
                    // Only a mutex that was actually acquired is returned; the caller hands it to
                    // the manager, which then owns it.
                    if (false == mutexTaked)
                    {
                        mutex.Dispose();
                        mutex = null;
                    }
                }
                return mutex;
            }
            catch (Exception ex)
            {
                SLog.Error("ex: " + ex.ToString());
                return null;
            }
        }

        public void rpcPreviewInit(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    App.THIS.HostStartup("preview_render", false, false);
                    active = true;

                    if (data != null)
                    {
                        var msgArgInt = MsgArgInt.Deserialize(data);
                        var appTag = msgArgInt.val;
                        // A negative tag means no host application is tracked, so disconnect
                        // handling never closes this process.
                        if (appTag >= 0)
                        {
                            preview_cad_app = ServiceClient.Singleton.GetApp(appTag);
                        }
                    }

                    Action<AppClient> trackDisconnected = (app) =>
                    {
                        // Only the disconnect of the tracked host ends the preview process,
                        // closing the generator first when it is active.
                        if (app == preview_cad_app)
                        {
                            vim.MainThreadActions.Add(() =>
                            {
                                SLog.Write("preview_render: Host Cad ended");
                                if (active)
                                {
                                    VectorSheetPreviewGenerator.CloseInstance();
                                }
                                App.OpAppExit(-1);
                            });
                        }
                    };

                    this.OnAppDisconnected += trackDisconnected;

                    answer(null);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    answer(null);
                    App.OpAppExit(-1);
                }
            }));
        }

        public void rpcMakePreview(AppCommon from, byte[] data)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    var rpcParam = MsgArg.Deserialize(data);
                    // Expects at least two strings, sheet path then PDF path; a shorter list
                    // throws and is only logged, and no reply is sent.
                    var webSheetPath = rpcParam.asStrings.list[0];
                    var pdfPath = rpcParam.asStrings.list[1];
                    DorviLin.SLog.Write("Add to queue (preview): " + webSheetPath + ", " + pdfPath);
                    VectorSheetPreviewGenerator.Instance.AddToQueueMakePreview(webSheetPath, pdfPath);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                }
            }));
        }

        public void rpcConvertToPdfAndMakePreview(AppCommon from, byte[] data)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    var msgArg = MsgArg.Deserialize(data);
                    var nativeDWGPath = msgArg.asStrings.list[0];
                    var desPDFPath = msgArg.asStrings.list[1];
                    // Expects three strings in order: source drawing, target PDF, preview JSON.
                    var previewJsonPath = msgArg.asStrings.list[2];
                    DorviLin.SLog.Write("Add to queue (convert): " + nativeDWGPath + ", " + desPDFPath + ", " + previewJsonPath);
                    VectorSheetPreviewGenerator.Instance.AddToQueueConvertToPdf(nativeDWGPath, desPDFPath, previewJsonPath);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                }
            }));
        }

        public void rpcClosePreview(AppCommon from, byte[] data)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (active)
                {
                    VectorSheetPreviewGenerator.CloseInstance();
                }
                DorviLin.SLog.Write("Close");
                // Closing previews always exits with code 0, even when the generator was never
                // activated.
                App.OpAppExit(0);
            }));
        }
    }
}
