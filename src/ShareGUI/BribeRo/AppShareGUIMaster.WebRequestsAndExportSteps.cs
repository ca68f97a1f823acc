using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DorviLin;
using static DorviLin.RPC;
using System.IO;
using amazon.lib;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using ralveto.db;
using vim;
using vimexp;
using amazon.lib.WebSocketWrap;
using static amazon.lib.Web;
using ralveto;
using WebSocketSharp;
using LitJson;
using Result = amazon.lib.Result;
using Utils = amazon.lib.Utils;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
        public void rpcRequestUploaderStart(AppCommon from, Byte[] data, Action<Byte[]> answer)
        {
            // The rest of the startup runs on the WPF dispatcher, so the RPC thread returns at
            // once and the answer is sent from the UI thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => {
                try
                {
                    active = true;
                    App.THIS.HostStartup("gui_uploader", false, true);
                    uploader_viewer_app = from;
                    SLog.Write("Start Uploader");
                    // If the viewer that started the uploader disconnects, this process exits. The
                    // handler is never removed and stays active for the process lifetime.
                    Action<AppClient> handler = (AppClient app) =>
                    {
                        if (app == uploader_viewer_app)
                        {
                            vim.MainThreadActions.Add(() =>
                            {
                                SLog.Write("Uploader: Host Viewer ended");
                                 App.OpAppExit(-1);
                            });
                        }
                    };
                    OnAppDisconnected += handler;
                    // The answer waits for the online state request. If the host viewer has
                    // already disconnected by then, the disconnect handler may have fired before
                    // it could act, so the exit is repeated here.
                    webShareOnlineRequestState(() =>
                    {
                        answer(null);
                        if ( !uploader_viewer_app.IsConnected )
                        {
                            App.OpAppExit(-1);
                        }
                    });
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    answer(null);
                    App.OpAppExit(-1);
                }
            }));
        }

        /// <summary>
        /// The stop request is answered first and the exit is queued for the main thread, so the
        /// caller gets its reply before the process closes.
        /// </summary>
        public void rpcRequestUploaderStop(AppCommon from, Byte[] data, Action<Byte[]> answer)
        {
            answer(null);
            vim.MainThreadActions.Add(()=>{
                App.OpAppExit(-1);
            });
        }

        public void rpcTaskUploaderWebSocket(AppCommon from, Byte[] _data, Action<Byte[]> answer, ralveto.ProgressAsyncInterface progress, TaskPipeHost taskPipeHost)
        {
            IWebSocketWrap socket = null;
            
            try
            {
                var socketData = MsgWebSocket.Deserialize(_data);
                try
                {
                    // If the .NET 4.5 socket wrapper cannot be built for this URL, the
                    // websocket-sharp wrapper is used instead, and only that path applies the
                    // proxy settings from the message.
                    socket = new WebSocketWrapNet45(socketData.url);
                }
                catch
                {
                    socket = new WebSocketWrapSharp(socketData.url);
                    (socket.InternalImpl as WebSocket).SetProxy(socketData.proxy_url, socketData.proxy_login, socketData.proxy_pwd);
                }
                
                // Every socket handler checks socket for null because OnClose and the catch block
                // set it to null. Late events after close must not write to the pipe or answer a
                // second time.
                socket.LogOutput += (string log_msg) =>
                {
                    if ( socket != null )
                    {
                        MsgWebSocket msg = new MsgWebSocket{ code = MsgWebSocket.Code.log, log_msg = log_msg };
                        taskPipeHost.PutControl(MsgWebSocket.SerializeToBytes(msg));
                    }
                };
                
                socket.LogLevel = (WebSocketWrapLogLevel)socketData.log_level;
                // TimeSpan(long) reads the value as ticks of 100 ns, so a wait_time of 10,000,000
                // means one second.
                socket.WaitTime = new TimeSpan(socketData.wait_time);
               
                // Data from the pipe is sent from the main thread via MainThreadActions, so sends
                // are serialized with the control handler that may close the socket.
                taskPipeHost.OnGet += (byte[] data) =>
                {
                    vim.MainThreadActions.Add(()=>{
                        if (socket != null)
                        {
                            socket.Send(data);
                        }
                    });
                };
                socket.OnMessage += (byte[] data) =>
                {
                    if (socket != null)
                    {
                        taskPipeHost.Put(data);
                    }
                };
                socket.OnOpen += () =>
                {
                    if (socket != null)
                    {
                        MsgWebSocket msg = new MsgWebSocket { code = MsgWebSocket.Code.open };
                        taskPipeHost.PutControl(MsgWebSocket.SerializeToBytes(msg));
                    }
                };
              
                // Only a close control message is acted on, and only while the socket is
                // connecting or open, so a repeated close request does nothing.
                taskPipeHost.OnGetControl += (byte[] data) =>
                {
                   vim.MainThreadActions.Add(() =>
                   {
                     if (socket != null)
                        if (MsgWebSocket.Deserialize(data).code == MsgWebSocket.Code.close)
                            if (socket.ReadyState == WebSocketWrapState.Connecting || socket.ReadyState == WebSocketWrapState.Open)
                            {
                                socket.Close();
                            }
                   });
                };

                // The task is answered here once, when the socket closes. Clearing socket first
                // stops later callbacks from forwarding data and stops a second answer.
                socket.OnClose += () =>
                {
                    if ( socket != null )
                    {
                        MsgWebSocket msg = new MsgWebSocket{ code = MsgWebSocket.Code.close };
                        taskPipeHost.PutControl(MsgWebSocket.SerializeToBytes(msg));
                        socket = null;
                        answer(null);
                    }
                };
                
                // The connection opens asynchronously, so this method returns before the socket
                // opens. The task stays pending until OnClose answers it.
                socket.ConnectAsync();
            }
            catch (Exception e)
            {
                // Clearing socket here makes any handler already attached ignore later events from
                // the failed socket.
                socket = null;
                
                SLog.Write(e.ToString());
                MsgWebSocket msg = new MsgWebSocket{ code = MsgWebSocket.Code.log, log_msg = e.ToString() };
                taskPipeHost.PutControl(MsgWebSocket.SerializeToBytes(msg));
                
                answer(null);
            }
        }

        public void rpcRequestUploaderWebRequestSimple(AppCommon from, Byte[] data, Action<Byte[]> answer)
        {
            MsgWebRequestSimple _req = MsgWebRequestSimple.Deserialize(data);
          
            IWebRequestSimpleWrap req = WebRequestSimpleFactory.New();
            req.Url = _req.Url;
            req.KeepAlive = _req.KeepAlive;
            req.Timeout = _req.Timeout;
            req.UserAgent = _req.UserAgent;
            req.ContentType = _req.ContentType;
            req.ContentData = _req.ContentData;
            req.RequestAsync((ask_req) =>
            {
                MsgWebRequestSimple msg = new MsgWebRequestSimple
                {
                    ResponceData = ask_req.ResponceData,
                    ExceptionMessage = ask_req.ExceptionMessage
                };

                answer(MsgWebRequestSimple.SerializeToBytes(msg));
            });
        }

        public void rpcTaskUploaderWebRequest(AppCommon from, Byte[] data, Action<Byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            MsgWebRequest _req = MsgWebRequest.Deserialize(data);
            IWebRequestWrap req = WebRequestWrapFactory.New(_req.Url);    
            req.ContentString = _req.ContentString;

            req.ContentFilePath = _req.ContentFilePath;

            // A timeout of zero or less keeps the default timeout of the wrapper.
            if (_req.Timeout > 0)
            {
                req.Timeout = _req.Timeout;
            }
            req.UserAgent = _req.UserAgent;
            
            req.Progress = progress;

            req.ResponseFilePath = _req.ResponseFilePath;

            if ( _req.Metadata != null )
            {  
                req.Metadata = new System.Collections.Specialized.NameValueCollection();
                foreach( MsgNameValue m in _req.Metadata )
                {
                    req.Metadata.Add( m.name, m.value );
                }
            }

            // The option bits are cast through int, so the numeric values of the message enum and
            // WebRequestWrapOptionsEnum must stay the same.
            req.Options = (WebRequestWrapOptionsEnum)(int)_req.Options;

            // A response metadata collection is always set up so response headers can be copied
            // back below.
            req.ResponseMetadata = new System.Collections.Specialized.NameValueCollection();

            if ( _req.ContentData != null && _req.ContentData.Count > 0 )
            {
				req.ContentData = new List<MultipartFormDataItem>();
                foreach( var item in _req.ContentData)
                {
					var newItem = new MultipartFormDataItem()
					{
						name = item.name,
                        filename = item.filename,
						content_type = item.content_type,
						content_file_path = item.content_file_path,
					};

					if(item.content != null)
					{
						// The stream is read-only over the received bytes. Position is reset so
						// the multipart writer reads from the start.
						newItem.content = new MemoryStream(item.content, 0, item.content.Length, false);
						newItem.content.Position = 0;
					}
					
					req.ContentData.Add(newItem);
                }
            }

            if (_req.asResponseStream)
            {
                req.ResponseStream = new MemoryStream();
            }
            
            req.RequestAsync((ask_req) =>
            {
                MsgWebRequest msg = new MsgWebRequest
                {
                    ResponseStatusCode = (int)ask_req.ResponseStatusCode,
                    ResponseType = ask_req.ResponseType,
                    Response = ask_req.Response,
                    Error = (int)ask_req.Error,
                    ErrorMessage = ask_req.ErrorMessage,
                    ErrorInfo = ask_req.ErrorInfo,
                    webExceptionStatus = (int)ask_req.webExceptionStatus,
                };

                if (ask_req.ResponseStream != null)
                {
                    // The whole response stream is copied into a byte array from position 0, since
                    // the writer may leave the position at the end. This assumes the stream fits
                    // in one array and that Read returns all bytes at once, which holds for a
                    // MemoryStream.
                    msg.ResponseStream = new byte[ask_req.ResponseStream.Length];
                    ask_req.ResponseStream.Position = 0;
                    ask_req.ResponseStream.Read(msg.ResponseStream, 0, msg.ResponseStream.Length);
                }

                if (ask_req.ResponseMetadata != null && ask_req.ResponseMetadata.Count > 0)
                {
                    // Headers are copied by index so repeated keys keep their order. Get(i) joins
                    // several values of one key with commas.
                    int n = ask_req.ResponseMetadata.Count;
                    msg.ResponseMetadata = new List<MsgNameValue>(n);
                    for (int i = 0; i < n; ++i)
                    {
                        msg.ResponseMetadata.Add(
                            new MsgNameValue
                            {
                                name = ask_req.ResponseMetadata.GetKey(i),
                                value = ask_req.ResponseMetadata.Get(i)
                            }
                        );
                    }
                }
                answer(MsgWebRequest.SerializeToBytes(msg));
            });
        }


        #region Export

        public partial class Export
        {
            private AppShareGUIMaster THIS;
            private AppCadMirrorClient appCad;
            private IntPtr hwnd;
            private AppShareGUIMaster.ExportType exportType;
            private ProjectReference arg_projectReference;
            private Action<Byte[]> answer;


            private ralveto.db.ProjectLink dbProjectLinkRec;
            private ralveto.ProgressAsyncInterface lockDBProgress;
 
            private ralveto.Project project;            
            private ralveto.Project.Cad cadScene;
            private MoveImportToViewerArgs moveImportToViewerArgs;

            /// <summary>
            /// This finishes an export exactly once: answer is swapped for null before any other
            /// step, so a second call returns early. res below zero means failure, and
            /// viewer_peerid is -1 when no viewer was opened.
            /// </summary>
            private void end_data(int res, int viewer_peerid)
            {
                SLog.Write("RequestExport.Stage: end_data");

                if (answer == null)
                {
                    return;
                }

                Action<byte[]> local_answer = answer;
                answer = null;
                
                if (lockDBProgress != null)
                {
                    lockDBProgress.CancelRequest();
                    lockDBProgress = null;
                }
                if (project != null)
                {
                    // On failure the project branch is deleted unless the global config says to
                    // keep failed branches. The project is disposed either way.
                    if ( res < 0 && !ralveto.Utils.GlobalConfig.IsKeepBranchOnFail() )
                    {
                        THIS.doDeleteBranch(project);
                    }
                    project.Dispose();
                }

                // Only these editor types are told to exit. Other CAD hosts stay running after the
                // export.
                AppType t = appCad.config.type;
                if (t == AppType.appClassicEditor ||
                    t == AppType.appClassicEditorLocalServer ||
                    t == AppType.appSnapshotModelCompare)
                {
                    if (appCad.IsConnected)
                    {
                        appCad.rpc.action("rpcActionExit", null, appCad);
                    }
                }

                // The caller is answered before the exit, so it receives the viewer peer id even
                // though the process then closes.
                local_answer(MsgArg.SerializeToBytes(new MsgArg{asInt= new MsgArgInt{val = viewer_peerid} }));

                if (App.THIS.markersWindow != null)
                {
                    // While the markers window shows an error, the process stays open so the user
                    // can read it. The window then decides when to close.
                    if (App.THIS.markersWindow.error_show)
                    {
                        return;
                    }
                    App.THIS.markersWindow.close();
                }
              
                App.OpAppExit(res);
            }

            private void end(int res)
            {
                SLog.Write("RequestExport.Stage: end {0}", res);
                end_data(res, -1);
            }

            void exportOk(ExportParams exportParams)
            {
                SLog.Write("RequestExport.Stage: exportOk");

                // After a successful export the import is moved into the viewer. On success the
                // viewer is opened with markers for this CAD peer. On any failure the export ends
                // with -1.
                THIS.moveImportToViewer(project, moveImportToViewerArgs, (ResultInfo res, AppViewerMirrorClient viewer) =>
                {
                    MainThreadActions.Add(() =>
                    {                        
                        if (!res.IsOk)
                        {
                            SLog.Write("commit changes error: {0}", res.ToString());

                            THIS.showError(res);
                            end(-1);
                            return;
                        }
                        else
                        {
                            // The DB lock progress is cancelled before the viewer launches so the
                            // lock is released.
                            if (lockDBProgress != null)
                            {
                                lockDBProgress.CancelRequest();
                                lockDBProgress = null;
                            }
                            {
                                if ( App.THIS.markersWindow != null )
                                {
                                    App.THIS.markersWindow.close();
                                }
                                
                                // The stored positioning of the project link is sent to the CAD
                                // only when the project allows user positioning.
                                if (AllowUserPositioning(project))
                                {
                                    MsgArgInt msgArgInt = new MsgArgInt { val = dbProjectLinkRec.positioning };
                                    appCad.rpc.action("rpcActionSetPositioning", MsgArgInt.SerializeToBytes(msgArgInt));
                                }

                                THIS.launchViewer(project.GetProjectReference(), null, (ResultInfo resInfo, AppViewerMirrorClient _viewer) =>
                                {
                                    if ( _viewer != null )
                                    {
                                       _viewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes( new MsgArg {  asInt = new MsgArgInt{ val = appCad.PeerID } }));
                                        end_data(0, _viewer.PeerID);
                                    }
                                    else
                                    {
                                        end_data(-1, -1);
                                    }
                                }
                                );
                            }

                            return;
                        }
                    });
                });
            }

            void markersOk()
            {
                SLog.Write("RequestExport.Stage: markersOk");

                if (App.THIS.markersWindow != null)
                {
                    App.THIS.markersWindow.close();
                }
                
                if (AllowUserPositioning(project))
                {
                    MsgArgInt msgArgInt = new MsgArgInt { val = dbProjectLinkRec.positioning };
                    appCad.rpc.action("rpcActionSetPositioning", MsgArgInt.SerializeToBytes(msgArgInt));
                }

                THIS.launchViewer(project.GetProjectReference(), null, (ResultInfo resInfo, AppViewerMirrorClient _viewer) =>
                {
                    if ( _viewer != null )
                    {
                       _viewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes( new MsgArg {  asInt = new MsgArgInt{ val = appCad.PeerID } }), _viewer);
                        end_data(0, _viewer.PeerID);
                    }
                    else
                    {
                        end_data(-1, -1);
                    }
                }
                );
            }

            void clashesOk()
            {
                SLog.Write("RequestExport.Stage: clashesOk");

                // Issue export needs all five marker rights. If any is missing, the user may
                // renew, which starts over with a new or existing project, or end with failure.
                if (!project.IsEnable(vim.Marker.OP.voiceWrite) || !project.IsEnable(vim.Marker.OP.clashMatrixWrite) ||
                    !project.IsEnable(vim.Marker.OP.changeStatus) || !project.IsEnable(vim.Marker.OP.assignedToMeched) ||
                    !project.IsEnable(vim.Marker.OP.assigneeChange))
                {
                    string pName = string.Format(LocResources.Resources.Info_NotEnoughRightsIssues, project.Title);

                    App.THIS.markersWindow.show_renew(pName, (bool renew) =>
                    {
                        if (renew)
                        {
                            doRenew();
                        }
                        else
                        {
                            end(-1);
                        }
                    });

                    return;
                }

                THIS.doExportClashes(appCad, project, (int res, int viewer_peerid) =>
                {
                    end_data(res, viewer_peerid);
                }
                );
            }

            /// <summary>
            /// Night mode moves the import and asks the share app to run its import scheduler. No
            /// viewer is launched, so end_data gets -1 as the peer id.
            /// </summary>
            void nightOk()
            {
                SLog.Write("RequestExport.Stage: nightOk");

                {
                    THIS.moveImportToViewer(project, moveImportToViewerArgs, (ResultInfo res, AppViewerMirrorClient viewer) =>
                    {
                        MainThreadActions.Add(() =>
                        {
                            if (!res.IsOk)
                            {
                                SLog.Write("commit changes error: {0}", res.ToString());

                                THIS.showError(res);
                                end(-1);
                                return;
                            }
                            else
                            {
                                if (lockDBProgress != null)
                                {
                                    lockDBProgress.CancelRequest();
                                    lockDBProgress = null;
                                }

                                if (THIS.appShare != null)
                                {
                                    THIS.appShare.rpc.action("rpcActionActivateImportSheduler", null, THIS.appShare);
                                }

                                end_data(0, -1);
                            }
                        });
                    });
                }
            }

            /// <summary>
            /// Renew throws away the current link, branch and scene, and releases the DB lock, then
            /// returns to project selection.
            /// </summary>
            private void doRenew()
            {
                SLog.Write("RequestExport.Stage: doRenew");

                dbProjectLinkRec = null;

                if (project != null)
                {
                    THIS.doDeleteBranch(project);
                    project.Dispose();
                }

                cadScene = null;

                if (lockDBProgress != null)
                {
                    lockDBProgress.CancelRequest();
                    lockDBProgress = null;
                }

                selectNewOrExist();
            }
            
            
            
            /// <summary>
            /// Any non-empty CAD scene in the project older than format 43 triggers a conversion.
            /// The scene being exported is checked first. Otherwise the other scenes are scanned
            /// and the first hit stops the scan. If nothing needs converting, the answer is ok at
            /// once.
            /// </summary>
            void tryConvertEditorSceneTo44(ralveto.Project.Cad excludeCad, DorviLin.RPC.ProgressAsync progress, Action<DorviLin.RPC.Result, ResultInfo> answer)
            {
                bool convert = false;
                int fm_version = 43;
                var cads = project.Prj4_GetCads();
                
                if (excludeCad.body != null && excludeCad.body.Pathes() > 0)
                {
                    var cad_vimed_ver = Utils.GetVimedVersion(excludeCad);
                    if (convert = Utils.IsNeedConvert(fm_version, cad_vimed_ver))
                    {
                        Log.Write("tryConvert (version {0} > cad_vimed_ver {1} (excludeCad)", fm_version, cad_vimed_ver);
                    }
                }

                if ( !convert )
                {
                    foreach (var cad in cads)
                    {
                        if (excludeCad.UUID == cad.UUID || cad.body == null || cad.body.Pathes() <= 0)
                        {
                            continue;
                        }
                        
                        var cad_vimed_ver = Utils.GetVimedVersion(cad);
                        if (convert = Utils.IsNeedConvert(fm_version, cad_vimed_ver))
                        {
                            Log.Write("tryConvert (version {0} > cad_vimed_ver {1}", fm_version, cad_vimed_ver);
                            break;
                        }
                    }
                }
                
                if ( !convert)
                {
                    answer(DorviLin.RPC.Result.Ok, ResultInfo.Ok);
                    return;
                }
                
                SLog.Write("RequestExport.Stage: doExport - convertTo44");          

                if (App.THIS.markersWindow != null)
                {
                    // The conversion fills the first quarter of the progress bar and the callback
                    // moves it on to the second quarter.
                    App.THIS.markersWindow.set_progress(0.0f, 0.25f);
                }
                
                List<string> strings = new List<string>();
                    // A null bucket name is sent as an empty string. The true flag in the message
                    // requests conversion mode of the edit task.
                    strings.Add(project.GetProjectReference().BucketName ?? "");
                    strings.Add(project.GetProjectReference().FilePath);

                THIS.rpc.task(THIS.appShare, "rpcTaskEdit",
                MsgArg.SerializeToBytes(new MsgArg{ asBool = new MsgArgBool{ val = true }, asStrings = new MsgStrings{list = strings}}), 
                (DorviLin.RPC.Result rpcRes, byte[] data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        ResultInfo res;
                        if (rpcRes != DorviLin.RPC.Result.Ok)
                        {
                            SLog.Write("LaunchEditorForApplyChanges rpc.error: {0}", rpcRes);
                            res = new ResultInfo(Result.rpcError, rpcRes.ToString());
                        }
                        else
                        {
                            MsgArg ret = MsgArg.Deserialize(data);
                            res = new ResultInfo((Result) ret.asInt.val, ret.asString);

                            if (!res.IsOk)
                            {
                                SLog.Write("LaunchEditorForApplyChanges error: {0}", res.ToString());
                            }
                        }

                        if (App.THIS.markersWindow != null)
                        {
                            App.THIS.markersWindow.set_progress(0.25f, 0.25f);
                        }
                        
                        answer(rpcRes, res);
                    });
                }, progress);
            }
            
            
            /// <summary>
            /// Launches the editor, connects to it over TCP on the reported port and opens the
            /// exported CAD. low_mem selects the hidden low-memory mode and is used on a retry
            /// after a template read error.
            /// </summary>
#if false
            void doLaunchEditor(ExportArgs exportArgs, DorviLin.RPC.ProgressAsync progress, Action<DorviLin.RPC.Result, ResultInfo, string> doAnswer, bool low_mem )
            {
                var export_params = exportArgs.export_params;

                progress.set(progress.Get(), LocResources.Resources.Status_SecondStage);

                string param_show = export_params.show_editor ? "/cad" : "/hide";
                if ( low_mem )
                {
                    param_show = "/hide_low_mem";
                    Log.Write("try to run editor in low memory mode");
                }

                THIS.rpc.request(THIS.appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg {  asString = param_show } ), (DorviLin.RPC.Result launchRes, byte[] data) =>
                {
                    THIS.rpc.result(launchRes, data, (ResultInfo _resInfo, int port,string user_data) =>
                    {
                        int cad_vimed_ver = Utils.GetVimedVersion(THIS.caches.cad);
                        // Scenes older than version 42 also get the tunnel URI and the JSON and
                        // HTML data before opening.
                        if (Utils.IsNeedConvert(42, cad_vimed_ver))
                        {
                            exportArgs.tunnel_scene_uri = (string)user_data.Clone();
                            provideJsonAndHtmlToCad(exportArgs);
                        }

                        if (_resInfo.IsOk)
                        {
                            Log.Write("open tcp://:{0}", port);
                            AppCadTcpClient _appCad = new AppCadTcpClient();

                            if (App.THIS.markersWindow != null)
                            {
                                App.THIS.markersWindow.set_progress(1.0f * port, 0);
                            }

                            _appCad.ConnectByPort(port,
                                new DorviLin.RPC.TaskCallTable().Merge(THIS.task_table_appshare).Merge(DorviLin.RPC.RPCTaskTableBase.Instance),
                                new DorviLin.RPC.ActionCallTable().Merge(THIS.action_table_appshare),
                                (RevizdiffInterface)THIS, THIS.site, (_resInfo2,data2) =>
                                {

                                    progress.set(progress.Get(), LocResources.Resources.Status_OpenProject);

                                    _appCad.require_cad_loaded = true;

                                    THIS.rpc.request(_appCad, "rpcRequestOpenLocalCAD",
                                        MsgArg.SerializeToBytes(new MsgArg{ asBool = new MsgArgBool{val = false} }), (res,data3) =>
                                        {
                                            MsgArg arg3 = MsgArg.Deserialize(data3);
                                            ResultInfo _resInfo3 = new ResultInfo();
                                            _resInfo3.res = (Result)arg3.asInt.val;
                                            _resInfo3.stringData = arg3.asString;
                                            exportArgs.cad_session_id = ((MsgArgLong)arg3.asStateObject).val;

                                            Debug.Assert(AppCad.GetFileAccess(_appCad.openData.cacheFile) == false);

                                            // This replaces any earlier disconnect handler. If the
                                            // editor drops before rpcTaskOpenCad answers, the
                                            // export ends with the editor exit code and a crash
                                            // message. The handler is cleared when the task
                                            // answers.
                                            THIS.OnAppDisconnected = (AppClient app) =>
                                            {
                                                if (app != _appCad)
                                                {
                                                    return;
                                                }

                                                Debug.Assert(AppCad.GetFileAccess(_appCad.openData.cacheFile) == false);

                                                ResultInfo resInfo = new ResultInfo((Result)_appCad.exitData.res,_appCad.exitData.error_details);
                                                string USER_MESSAGE_FOR_CRASH = "CRASH";

                                                if (lockDBProgress != null)
                                                {
                                                    lockDBProgress.CancelRequest();
                                                    lockDBProgress = null;
                                                }

                                                doAnswer((DorviLin.RPC.Result) _appCad.error, resInfo, USER_MESSAGE_FOR_CRASH);
                                            };

                                            // Appearance data is loaded only when
                                            // render_appearance is set, except for the local-file
                                            // mode, which always reads it. The load tasks ignore
                                            // their results.
                                            Action<vim.ExportArgs> action_on_open = null;
                                            switch (exportArgs.export_params.render_appearance_type)
                                            {
                                                case EditorRenderAppearanceType.BY_SCENE_NORMALS:
                                                    {
                                                        if(!exportArgs.export_params.render_appearance)
                                                        {
                                                            break;
                                                        }

                                                        action_on_open = (vim.ExportArgs exp_args) =>
                                                            THIS.rpc.task(_appCad, "rpcTaskLoadSceneMixData",
                                                              MsgArg.SerializeToBytes(new MsgArg() { asString = exportArgs.cad_file_path }),
                                                              (res_lsmd, data_lsmd) =>
                                                              {
                                                                  
                                                              },
                                                              (ralveto.ProgressAsyncInterface)progress);

                                                    }
                                                    break;
                                                case EditorRenderAppearanceType.BY_MODEL_CAM_PARAMS:
                                                    {
                                                        if(!exportArgs.export_params.render_appearance)
                                                        {
                                                            break;
                                                        }
                                                        
                                                        action_on_open = (vim.ExportArgs exp_args) =>
                                                            THIS.rpc.task(_appCad, "rpcTaskLoadSceneAppearanceData",
                                                              MsgArg.SerializeToBytes(new MsgArg() { asString = exportArgs.cad_file_path }),
                                                              (res_lsmd, data_lsmd) =>
                                                              {
                                                                  
                                                              },
                                                              (ralveto.ProgressAsyncInterface)progress);
                                                    }
                                                    break;
                                                case EditorRenderAppearanceType.BY_REND_APPEARANCE_LOCAL_FILE:
                                                    {
                                                        action_on_open = (vim.ExportArgs exp_args) =>
                                                        {
                                                            Debug.Assert(exp_args.export_params.render_appearance_type == EditorRenderAppearanceType.BY_REND_APPEARANCE_LOCAL_FILE);
                                                            Plugins.Utils.ReadRendAppearanceDataFromCad(appCad);
                                                        };
                                                    }
                                                    break;

                                                default:
                                                    break;
                                            }

                                            SLog.Write("RequestExport.Stage: doExport - rpcTaskOpenCad");

                                            if (_resInfo3.IsOk)
                                            {
                                                Log.Write("OpenCad ok");
                                                exportArgs.cad_version = _appCad.openData.version;

                                                Log.Write("call rpcTaskOpenCad with data:{0}", DorviLin.AppCommon.DumpArray(exportArgs.cad_package_data));
                                                Log.Write("tunnel_scene_uri: {0}", exportArgs.tunnel_scene_uri);

                                                // The appearance action runs before rpcTaskOpenCad,
                                                // so the load is requested before the CAD is opened.
                                                action_on_open?.Invoke(exportArgs);

                                                THIS.rpc.task( _appCad, "rpcTaskOpenCad",
                                                    ExportArgs.SerializeToBytes(exportArgs),
                                                    (res4, data4) =>
                                                    {
                                                        THIS.OnAppDisconnected = null;

                                                        MainThreadActions.Add(() =>
                                                        {
                                                            if (res4 != 0)
                                                            {
                                                                SLog.Write("import plugin rpc.error: {0}", res4);
                                                                doAnswer( res4, ResultInfo.Ok, null);
                                                            }
                                                            else
                                                            {
                                                                if (data4 == null)
                                                                {
                                                                    SLog.Write("RequestExport.Stage: doExport exporter return data == null");
                                                                    doAnswer( DorviLin.RPC.Result.Ok, new ResultInfo(Result.exportResultDataNull, "exporter return data == null"), null);
                                                                }
                                                                else
                                                                {
                                                                    ExportArgs exportArgsRes = ExportArgs.Deserialize(data4);
                                                                    if (exportArgsRes.res != (int) Result.ok || progress.isCancelRequest())
                                                                    {
                                                                        if (progress.isCancelRequest())
                                                                        {
                                                                            SLog.Write("RequestExport.Stage: doExport cancel");

                                                                            doAnswer( DorviLin.RPC.Result.Ok,
                                                                                new ResultInfo(Result.cancel, exportArgsRes.error_message), null);
                                                                        }
                                                                        else
                                                                        {
                                                                            SLog.Write(
                                                                                "RequestExport.Stage: doExport error {0} {1} {2}",
                                                                                (Result) exportArgsRes.res, exportArgsRes.error_message,
                                                                                exportArgsRes.user_message);

                                                                            doAnswer( DorviLin.RPC.Result.Ok,
                                                                                new ResultInfo((Result) exportArgsRes.res,
                                                                                    exportArgsRes.error_message), exportArgsRes.user_message);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        SLog.Write("RequestExport.Stage: doImport");
                                                                        try
                                                                        {
                                                                            doAnswer(DorviLin.RPC.Result.Ok, ResultInfo.Ok, null);
                                                                        }
                                                                        catch( Exception e)
                                                                        {
                                                                            Log.Write(e.ToString());
                                                                            doAnswer( DorviLin.RPC.Result.Ok, new ResultInfo(Result.exportImportException, e.Message + " \n " + e.ToString()), null);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        });
                                                    }, (ralveto.ProgressAsyncInterface)progress);
                                            }
                                            else
                                            {
                                                // A failed open caused by a template read error is
                                                // retried once in low-memory mode. Any other error
                                                // ends the export with the editor message.
                                                System.Threading.Thread.Sleep(500);
                                                // A template error in low-memory mode is not
                                                // retried again and ends the export.
                                                if (!low_mem && (Result)_appCad.error == Result.editor_template_read_error)
                                                {
                                                    doLaunchEditor(exportArgs, progress, doAnswer, true);
                                                }
                                                else
                                                {
                                                    SLog.Write("RequestExport.Stage: doExport openCad error {0} {1}", _resInfo3.res, _resInfo3.stringData);
                                                    doAnswer( DorviLin.RPC.Result.Ok, _resInfo3,
                                                        _resInfo3.stringData);
                                                }
                                            }

                                        },(ralveto.ProgressAsyncInterface)progress);
                                });
                        }
                        else
                        {
                            SLog.Write("RequestExport.Stage: doExport Result error {0} {1}", _resInfo.res, _resInfo.stringData);
                            doAnswer(launchRes, _resInfo, _resInfo.stringData);
                            arg_projectReference = null;
                        }
                    });
                });


            }
#endif // rival of AppShareGUIMaster.UpdateAndEdit.cs doLaunchEditor (the editor launch there is built)
            /// <summary>
            /// The params objects are taken out while logging so they stay out of the JSON, then
            /// put back, leaving exportArgs unchanged.
            /// </summary>
            private void logExportArgs(ExportArgs exportArgs)
            {
                var export_params = exportArgs.export_params;
                var scene_merge_params = exportArgs.scene_merge_params;

                exportArgs.export_params = null;
                exportArgs.scene_merge_params = null;

                SLog.Write("exportArgs : {0}", JsonMapper.ToJson(exportArgs));

                exportArgs.export_params = export_params;
                exportArgs.scene_merge_params = scene_merge_params;
            }

            /// <summary>
            /// This is the export pipeline: convert old scenes, fix the scene name, run the CAD
            /// exporter, then the editor. Every outcome goes through doAnswer, which records
            /// statistics with the elapsed time and then either continues to exportOk or shows an
            /// error and ends.
            /// </summary>
            void  doExport(DorviLin.RPC.ProgressAsync progress, bool only_selected, bool isSaveChanges)
            {
                ExportParams export_params = moveImportToViewerArgs.import_local.export_params;

                DateTime startExportTime = DateTime.UtcNow;
                Dictionary<string, string> statProps = new Dictionary<string, string>();

                statProps.Add("cad",            appCad.config.custom_id);
                statProps.Add("model3d",        export_params.model3d.ToString());
                statProps.Add("render_appearance", export_params.render_appearance.ToString());
                statProps.Add("sheets",         export_params.sheets.ToString());
                statProps.Add("views",          export_params.views.ToString());
                statProps.Add("rooms",          export_params.rooms.ToString());
                statProps.Add("grids",          export_params.grids.ToString());
                statProps.Add("levels",         export_params.levels.ToString());
                statProps.Add("positioning",    export_params.positioning.ToString());

                Statistic.Add(StatActionType.StartExportAction, 0, statProps);

                Action<DorviLin.RPC.Result, ResultInfo, string> doAnswer = (DorviLin.RPC.Result rpcRes, ResultInfo resInfo, string custom) =>
                {
                    float exportTime = Convert.ToSingle((DateTime.UtcNow - startExportTime).TotalSeconds);

                    if (rpcRes != DorviLin.RPC.Result.Ok)
                    {
                        // statProps is shared across the run, so a second doAnswer call
                        // overwrites the existing key.
                        statProps["rpcRes"] = rpcRes.ToString();
                        Statistic.Add(StatActionType.EndExportError, exportTime, statProps);
                    }
                    else if (!resInfo.IsOk)
                    {
                        statProps["resInfo"] = resInfo.ToString();
                        Statistic.Add(resInfo.res == Result.cancel ? StatActionType.CancelExport : StatActionType.EndExportError, exportTime, statProps);
                    }
                    else
                    {
                        Statistic.Add(StatActionType.EndExportSuccess, exportTime, statProps);
                    }

                    // A user message counts as failure even when both result codes are ok.
                    if (rpcRes == DorviLin.RPC.Result.Ok && resInfo.IsOk && string.IsNullOrEmpty(custom))
                    {
                        exportOk(export_params);
                    }
                    else
                    {
                        THIS.showError(rpcRes, resInfo, custom);
                        end(-1);
                    }
                };

                tryConvertEditorSceneTo44(cadScene, progress, (DorviLin.RPC.Result _rpcRes, ResultInfo _resInfo) =>
                {
                    if (_rpcRes != DorviLin.RPC.Result.Ok)
                    {
                        SLog.Write("export covert44 rpc.error: {0}", _rpcRes);
                        doAnswer(_rpcRes, ResultInfo.Ok, null);
                        return;
                    }
                
                    if (!_resInfo.IsOk)
                    {
                        SLog.Write("export covert44 error: {0}", _resInfo);
                        doAnswer(DorviLin.RPC.Result.Ok, _resInfo,  null);
                        return;
                    }

                    var cadPath = cadScene.path[0];
                    var requestedEditorSceneName = Path.GetFileName(moveImportToViewerArgs.import_local.cad_file_path);

                    // The first scene path is set to the requested file name so the stored scene
                    // matches the file the editor opens.
                    if (cadPath!= requestedEditorSceneName)
                    {
                        cadScene.path[0] = requestedEditorSceneName;                        
                    }
                    cadScene.UpdateModelName(Path.GetFileName(appCad.ModelName));
                    
                    cadScene.SaveChanges();

                        ExportArgs exportArgs = new ExportArgs
                    {
                        project_folder_name     = project.GetProjectReference().FolderName,
                        project_revision_id     = project.currentProjectRev.id,
                        document_cad_id         = cadScene.id,
                        export_params           = export_params,
                        bucket_name             = project.GetProjectReference().BucketName,
                        only_selected           = only_selected,
                        save_changes            = isSaveChanges,
                        scene_merge_params      = moveImportToViewerArgs.import_local.scene_merge_params
                    };

                    SLog.Write("RequestExport.Stage: doExport");
                logExportArgs(exportArgs);

                    appCad.rpc.task("rpcExport", ExportArgs.SerializeToBytes(exportArgs),
                        (DorviLin.RPC.Result res, Byte[] data) =>
                        {
                            // The disconnect handler is cleared once the exporter answers, so a
                            // later editor exit does not end the export again.
                            THIS.OnAppDisconnected = null;
                            MainThreadActions.Add(() =>
                            {
                                if (res != DorviLin.RPC.Result.Ok)
                                {
                                    SLog.Write("export plugin rpc.error: {0}", res);
                                    doAnswer(res, ResultInfo.Ok, null);
                                }
                                else
                                {
                                    if (data == null)
                                    {
                                        SLog.Write("RequestExport.Stage: doExport exporter return data == null");
                                        doAnswer(DorviLin.RPC.Result.Ok, new ResultInfo(Result.exportResultDataNull, "exporter return data == null"), null);
                                    }
                                    else
                                    {
                                        ExportArgs exportArgsRes = ExportArgs.Deserialize(data);
                                        // Cancel is checked after the exporter returns, so a
                                        // cancelled run is recorded as cancel even when the
                                        // exporter reported success.
                                        if (exportArgsRes.res != (int) Result.ok || progress.isCancelRequest())
                                        {
                                            if (progress.isCancelRequest())
                                            {
                                                SLog.Write("RequestExport.Stage: doExport cancel");

                                                doAnswer(DorviLin.RPC.Result.Ok,
                                                    new ResultInfo(Result.cancel, exportArgsRes.error_message), null);
                                            }
                                            else
                                            {
                                                SLog.Write("RequestExport.Stage: doExport error {0} {1} {2}",
                                                    (Result) exportArgsRes.res, exportArgsRes.error_message,
                                                    exportArgsRes.user_message);

                                                doAnswer(DorviLin.RPC.Result.Ok,
                                                    new ResultInfo((Result) exportArgsRes.res, exportArgsRes.error_message), exportArgsRes.user_message);
                                            }
                                        }
                                        else
                                        {
                                            SLog.Write("RequestExport.Stage: doImport");
                                            THIS.doLaunchEditor(project, moveImportToViewerArgs, new MsgArg { asBool = new MsgArgBool { val = !exportArgs.export_params.show_editor } }, progress, doAnswer, false);
                                        }
                                    }
                                }
                            });
                        }, progress);
                });
            }

            /// <summary>
            /// Starts an export with its own cancellable progress. If the project has vimSettings
            /// content, that content is downloaded first. Cancelling the export also cancels the
            /// download, and a cancel during download ends with -1.
            /// </summary>
            void doDoExport(bool only_selected)
            {
                DorviLin.RPC.ProgressAsync progress = new DorviLin.RPC.ProgressAsync(null, true);
                    
                bool isSaveChanges = false;
                if (App.THIS.markersWindow != null)
                {
                    App.THIS.markersWindow.show_progress(progress);
                    App.THIS.markersWindow.set_progress(0.0f, 0.5f);
                    isSaveChanges = App.THIS.markersWindow.isSaveChanges;
                }

                ralveto.Project.IContent contentE = project.GetContent(ralveto.db.ContentType.vimSettings);
                if (contentE != null)
                {
                    ralveto.ProgressAsync progress_local = new ralveto.ProgressAsync((ralveto.ProgressAsyncInterface prs) =>
                    {

                    }, false);

                    Action progressCancel = () =>
                    {
                        progress_local.CancelRequest();
                    };
                    progress.AddCancelRequestListener(progressCancel);

                    SLog.Write("RequestExport.Stage: request e_settings");
                    // The download result is ignored, and the export goes ahead even if the
                    // settings could not be fetched.
                    amazon.lib.RevisionControl.Prj4_RequestContentByIndex(contentE, 0, (ResultInfo _ignoreRes, string _ignorePath) =>
                    {
                        progress.RemCancelRequestListener(progressCancel);
                        if (progress.isCancelRequest())
                        {
                            SLog.Write("RequestExport.Stage: request e_settings canceled");
                            end(-1);
                            return;
                        }
                        doExport(progress, only_selected, isSaveChanges);
                    }, progress_local);
                }
                else
                {
                    doExport(progress, only_selected, isSaveChanges);
                }
            }
        }
        #endregion
    }
}
