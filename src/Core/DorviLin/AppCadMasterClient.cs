/*
 * Links a CAD-side master client to a viewer peer and a preview-generator peer over the service
 * RPC layer, and serves RPC requests that those peers send to it. A marker or activation goes to
 * the linked viewer once that viewer is connected and has a project. Until then at most one marker
 * is held in linkedWaitMarker and sent later by the GUI-ready handler, the project-change handler
 * or the link-request callback. Preview tasks are queued under previewLock and flushed once the
 * shared app names a generator peer. User commands go through tryCmdExec, incoming RPCs run on
 * MarkersApp's dispatcher, and registry helpers map this executable's path to a client subkey
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using vim;
using DorviLin;
using Evvirel;
using ralveto;
using static ralveto.Utils;

namespace DorviLin
{

    /// <summary>
    /// Link state is guarded by lock(this), and preview state by previewLock.
    /// </summary>
    public class AppCadMasterClient : AppMasterClient {

        #region linkedViewer
        public string documentActive;       // name of opened document in current app
        public string modelActive;          // name of opened file in app in current document

        /// <summary>
        /// Project reported by the linked viewer. PostMarker and ActivateViewer treat the link as
        /// usable only when this is non-null and the viewer is connected.
        /// </summary>
        ProjectRef linkedProjectRef;
        /// <summary>
        /// Passed to the convertToWorld callback before a marker is sent, and returned by
        /// rpcRequestPositioning. It is set through ProjectPositioning, or written directly by
        /// rpcActionSetPositioning and CheckActiveViewer.
        /// </summary>
        int linkedProjectPositioning;
        bool onlyUserPositioning;       // if user change project positioning manually always use them

        /// <summary>
        /// True while a link request is outstanding, or while the linked viewer has no project or
        /// its GUI is not ready. While it is true, PostMarker stores a marker instead of starting
        /// another activation.
        /// </summary>
        bool linkedViewerWaitLoading;
        /// <summary>
        /// At most one marker held until the link becomes usable. It is cleared on document change,
        /// clear-link, own disconnect, and when another viewer reports a project while one is
        /// known.
        /// </summary>
        SMarkerApi linkedWaitMarker = null;
        /// <summary>
        /// Converter stored together with linkedWaitMarker and applied when that marker is finally
        /// posted.
        /// </summary>
        Action<SMarker, int> linkedWaitConvertToWorld;

        AppViewerMirrorClient _linkedViewer;
        /// <summary>
        /// The setter keeps the GUI-ready subscription on exactly one viewer: it detaches from the
        /// old viewer before attaching to the new one. Assigning the same viewer again returns
        /// early, so the handler is never added twice.
        /// </summary>
        public AppViewerMirrorClient linkedViewer {
            get {
                return _linkedViewer; 
            }
            private set {
                if (_linkedViewer == value)
                    return;

                if (_linkedViewer != null)
                    _linkedViewer.OnGuiReadyChaged -= OnViewerGuiReadyChaged;
                _linkedViewer = value;
                if (_linkedViewer != null)
                    _linkedViewer.OnGuiReadyChaged += OnViewerGuiReadyChaged;
            }
        }

        /// <summary>
        /// Takes the held marker and nulls the field before calling PostMarker. If the link is
        /// still not usable, PostMarker can store the marker again, and it does not also see a
        /// stale copy.
        /// </summary>
        void OnViewerGuiReadyChaged(bool ready) {
            if (ready && linkedWaitMarker != null) {
                var issue = linkedWaitMarker;
                linkedWaitMarker = null;
                PostMarker(issue, linkedWaitConvertToWorld);
            }
        }

        /// <summary>
        /// Writes are ignored once a user has chosen a positioning (onlyUserPositioning). Only
        /// rpcActionClearLink and a change of active document lift that lock.
        /// </summary>
        public int ProjectPositioning {
            get { return linkedProjectPositioning; }
            set {
                if (!onlyUserPositioning) {
                    linkedProjectPositioning = value;
                    SLog.Write("Set current positioning to: {0}", value);
                } else {
                    SLog.Write("Ignore set positioning to: {0}", value);
                }
            }
        }

        /// <summary>
        /// Called when a viewer reports its project. The lock decides between three cases:
        /// finishing a pending link, dropping a link whose viewer switched projects, or adopting
        /// another viewer that opened the same project. Any marker or activation is sent after the
        /// lock is released.
        /// </summary>
        public void onViewerChangeProject(AppViewerMirrorClient viewer, ProjectRef projectRef, int projectPositioning) {
            SMarkerApi marker = null;
            bool cmdActivate = false;
            lock (this) {
                if (linkedViewer == viewer) {
                    // A pending link completes here. The held marker is only taken if the viewer
                    // GUI is ready; otherwise it stays for OnViewerGuiReadyChaged. When no marker
                    // is taken, the viewer is activated instead.
                    if (linkedViewerWaitLoading) {
                        linkedViewerWaitLoading = false;
                        linkedProjectRef = projectRef;
                        ProjectPositioning = projectPositioning;
                        if (viewer.isGuiReady) {
                            marker = linkedWaitMarker;
                            linkedWaitMarker = null;
                        }
                        cmdActivate = marker == null;
                    } else {
                        // The linked viewer changed project without a pending link, so the link is
                        // dropped. The next ActivateViewer or PostMarker asks the shared app for a
                        // viewer again.
                        linkedViewer = null;
                        linkedViewerWaitLoading = false;
                        linkedWaitMarker = null;
                    }
                } else {
                    // Another viewer matches only when both bucketName and filePath are equal to
                    // the linked project's. The waiting flag and held marker are cleared whenever
                    // both refs exist, whether or not the viewer matched.
                    if (projectRef != null && linkedProjectRef != null) {
                        if (string.Equals(projectRef.bucketName, linkedProjectRef.bucketName) &&
                            string.Equals(projectRef.filePath, linkedProjectRef.filePath))
                            linkedViewer = viewer;

                        linkedViewerWaitLoading = false;
                        linkedWaitMarker = null;                        
                    }
                }
            }
            // Only one of the two actions runs. A taken marker is posted, which also brings the
            // viewer forward; otherwise, if a pending link just completed, the viewer is
            // activated.
            if (marker != null)
                PostMarker(marker, linkedWaitConvertToWorld);
            else if (cmdActivate) {
                ActivateViewer();
            }
        }

        /// <summary>
        /// Acts only when the document name differs from the stored one. For example, announcing
        /// the same document twice leaves the link intact, while a close (null) or a new name drops
        /// the link and the user positioning lock.
        /// </summary>
        void onDocumentActive(string documentActive, string modelActive, bool renamed) {
            if (!string.Equals(this.documentActive, documentActive)) {
                this.documentActive = documentActive;
                this.modelActive = modelActive;
                lock (this) {
                    linkedViewer = null;
                    linkedProjectRef = null;
                    linkedViewerWaitLoading = false;
                    linkedWaitMarker = null;
                    onlyUserPositioning = false;
                }
            }
        }

        /// <summary>
        /// Peer-requested reset of all link state, including the user positioning lock. The active
        /// document and model names are kept.
        /// </summary>
        public void rpcActionClearLink(AppCommon from, byte[] data) {
            lock (this) {
                linkedViewer = null;
                linkedProjectRef = null;
                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;
                onlyUserPositioning = false;
            }
        }

        /// <summary>
        /// Writes the field directly, bypassing ProjectPositioning's check. It then sets
        /// onlyUserPositioning, so later viewer-reported positionings are ignored until the link is
        /// cleared or the document changes.
        /// </summary>
        public void rpcActionSetPositioning(AppCommon from, byte[] data) {
            int positioning = MsgArgInt.Deserialize(data).val;
            linkedProjectPositioning = positioning;
            onlyUserPositioning = true;
            SLog.Write("Set current user positioning to: {0}", positioning);
        }

        /// <summary>
        /// Answers with the current positioning as a serialized MsgArgInt; the request data is not
        /// read.
        /// </summary>
        public void rpcRequestPositioning(AppCommon from, byte[] data, Action<byte[]> answer) {
            MsgArgInt msg = new MsgArgInt() {
                val = linkedProjectPositioning
            };
            answer(MsgArgInt.SerializeToBytes(msg));
        }

        /// <summary>
        /// Does nothing without a service connection, a shared app or an active document. Otherwise
        /// it either reactivates a usable link or starts a new link request.
        /// </summary>
        public void ActivateViewer() {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
                return;
            if (string.IsNullOrEmpty(documentActive))
                return;

            lock (this) {
                // A pending link with a connected viewer is left alone. If the viewer is gone, the
                // pending state is stale and is reset so a new request can start.
                if (linkedViewerWaitLoading) {
                    if (linkedViewer != null && linkedViewer.IsConnected)
                        return;
                    else
                        linkedViewerWaitLoading = false;
                }
                // With a usable link, the viewer is told to activate markers for this client's
                // PeerID, and its window is brought to the foreground.
                if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null) {
                    MsgArg bg = new MsgArg() {
                        asInt = new MsgArgInt() {
                            val = this.PeerID
                        }
                    };

                    linkedViewer.rpc.action("rpcActivateMarkers",
                                            MsgArg.SerializeToBytes(bg),
                                            linkedViewer);

                    AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
                    return;
                }
                // The link is dropped and marked pending before the request is sent. The main
                // window handle is passed to rpcRequestLinkViewer.
                linkedViewer = null;
                linkedViewerWaitLoading = true;
                Process process = Process.GetCurrentProcess();
                MsgArg msg = new MsgArg() {
                    asUInt64 = new MsgArgUInt64() {
                        val = (ulong)process.MainWindowHandle
                    }
                };

                ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare,
                                            "rpcRequestLinkViewer",
                                            MsgArg.SerializeToBytes(msg),
                                            (res, _data) => {
                                                // An empty answer, a negative peer id or a peer that
                                                // is not an AppViewerMirrorClient ends the pending
                                                // state without a link.
                                                if (_data != null) {
                                                    int viewer = MsgArg.Deserialize(_data).asInt.val;
                                                    if (viewer >= 0) {
                                                        var linkedViewer = ServiceClient.Singleton.GetApp(viewer) as AppViewerMirrorClient;
                                                        if (linkedViewer != null) {
                                                            SMarkerApi marker = null;
                                                            lock (this) {
                                                                this.linkedViewer = linkedViewer;
                                                                linkedProjectRef = linkedViewer.projectRef;
                                                                ProjectPositioning = linkedViewer.projectPositioning;

                                                                // The link stays pending if the viewer has no
                                                                // project or its GUI is not ready.
                                                                // onViewerChangeProject or OnViewerGuiReadyChaged
                                                                // then completes it and sends the held marker.
                                                                linkedViewerWaitLoading = linkedProjectRef == null || !linkedViewer.isGuiReady;

                                                                if (!linkedViewerWaitLoading && linkedWaitMarker != null) {
                                                                    marker = linkedWaitMarker;
                                                                    linkedWaitMarker = null;
                                                                }
                                                            }
                                                            if (marker != null)
                                                                PostMarker(marker, linkedWaitConvertToWorld);
                                                        } else
                                                            linkedViewerWaitLoading = false;
                                                    } else {
                                                        linkedViewerWaitLoading = false;
                                                        return;
                                                    }
                                                } else
                                                    linkedViewerWaitLoading = false;
                                            });
            }
        }

        /// <summary>
        /// Adopts the viewer peer returned by an export or clash request. Positioning is written
        /// directly, so it replaces a user-set value even though onlyUserPositioning stays set. The
        /// link is marked pending only when the viewer has no project yet.
        /// </summary>
        public void CheckActiveViewer(int peerId) {
            if (peerId >= 0) {
                var linkedViewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
                if (linkedViewer != null) {
                    lock (this) {
                        this.linkedViewer = linkedViewer;
                        linkedProjectRef = linkedViewer.projectRef;
                        linkedProjectPositioning = linkedViewer.projectPositioning;
                        linkedViewerWaitLoading = (linkedProjectRef == null);
                        SLog.Write("Set current positioning (after export) to: {0}", linkedProjectPositioning);
                    }
                }
            }
        }
        /// <summary>
        /// Sends a marker to a usable link. Otherwise it holds the marker and, unless a link is
        /// already pending, starts ActivateViewer so that the link callbacks can post the marker
        /// later.
        /// </summary>
        public void PostMarker(SMarkerApi marker, Action<SMarker, int> convertToWorld) {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
                return;
            if (marker == null)
                return;

            if (string.IsNullOrEmpty(documentActive))
                return;

            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null) {
                // The converter receives the inner marker and the current positioning before the
                // marker is serialized, so the viewer gets world coordinates for the linked
                // project.
                if (convertToWorld != null && marker.marker != null)
                    convertToWorld(marker.marker, linkedProjectPositioning);

                linkedViewer.rpc.action("rpcMarker",
                                       SMarkerApi.SerializeToBytes(marker),
                                       linkedViewer);

                AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
            } else {
                lock (this) {
                    // While a link is pending, only the first marker is kept; later markers posted
                    // before the link is ready are dropped.
                    if (linkedViewerWaitLoading) {
                        if (linkedWaitMarker == null) {
                            linkedWaitMarker = marker;
                            linkedWaitConvertToWorld = convertToWorld;
                        }
                        return;
                    } else {
                        // ActivateViewer runs before the marker is stored, and this code still
                        // holds lock(this). If the link callback runs on another thread, its own
                        // lock waits until the marker and converter are in place.
                        ActivateViewer();
                        linkedWaitMarker = marker;
                        linkedWaitConvertToWorld = convertToWorld;
                    }
                }
            }
        }
        #endregion

        #region preview generator
        /// <summary>
        /// Subclasses fix the RPC command name and fill SerializedParams in their constructors. Do
        /// sends them as a one-way action to the generator peer.
        /// </summary>
        private abstract class BasePreviewGeneratorTask
        {
            protected abstract string RpcCommandName { get; }
            protected byte[] SerializedParams;

            public void Do(AppMirrorClient previewGenApp)
            {
                previewGenApp.rpc.action(
                    RpcCommandName,
                    SerializedParams,
                    previewGenApp);
            }
        }

        private sealed class CreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcMakePreview";

            /// <summary>
            /// The generator receives a string list in the order DWFx path, then thumbnail path.
            /// </summary>
            public CreatePreviewTask(string dwfxPath, string thumbPath)
            {
                SerializedParams = MsgArg.SerializeToBytes(new MsgArg()
                {
                    asStrings = new MsgStrings()
                    {
                        list = new List<string> { dwfxPath, thumbPath }
                    }
                });
            }
        }

        private sealed class ConvertDwfToPdfAndCreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcConvertToPdfAndMakePreview";
            
            /// <summary>
            /// The string list order is DWF path, PDF path, thumbnail path.
            /// </summary>
            public ConvertDwfToPdfAndCreatePreviewTask(string dwfPath, string pdfPath, string thumbPath)
            {
                SerializedParams = MsgArg.SerializeToBytes(new MsgArg()
                {
                    asStrings = new MsgStrings()
                    {
                        list = new List<string> { dwfPath, pdfPath, thumbPath }
                    }
                });
            }
        }

        /// <summary>
        /// Tasks wait here until a generator peer is known. previewLock guards this queue,
        /// linkedPreviewGen, previewGenIsLoading and callbackAfterWait.
        /// </summary>
        readonly Queue<BasePreviewGeneratorTask> previewQueue = new Queue<BasePreviewGeneratorTask>();
        AppMirrorClient linkedPreviewGen = null;
        readonly object previewLock = new object();
        /// <summary>
        /// Keeps at most one rpcRequestPreviewGenerator outstanding; tasks arriving meanwhile are
        /// only queued.
        /// </summary>
        bool previewGenIsLoading = false;

        /// <summary>
        /// A CmdWaitPreview callback deferred while the generator is loading; it is reissued after
        /// the queue is flushed.
        /// </summary>
        Action callbackAfterWait = null;

        /// <summary>
        /// Used only to shorten paths in log lines.
        /// </summary>
        string projectPath;
        public string ProjectPath {
            set {
                projectPath = value;
            }
        }

        /// <summary>
        /// Dropped silently when the service is not connected. Otherwise the task is queued first,
        /// then either the whole queue is flushed to a connected generator or a single generator
        /// request is started.
        /// </summary>
        void CmdRequestPreview(BasePreviewGeneratorTask task) {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
                return;

            lock (previewLock) {
                previewQueue.Enqueue(task);
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected) {
                    ContinueRequestPreview();
                } else {
                    if(!previewGenIsLoading) {
                        previewGenIsLoading = true;
                        ActivatePreviewGenerator();
                    }
                }
            }
        }

        /// <summary>
        /// Queues a preview of a DWFx file; the log shows paths relative to projectPath.
        /// </summary>
        public void CmdRequestPreview(string dwfxPath, string thumbPath)
        {
            CmdRequestPreview(new CreatePreviewTask(dwfxPath, thumbPath));

            SLog.Write($"CmdRequestPreview: {ralveto.Utils.SafeMakeRelativePath(projectPath, dwfxPath)}, {ralveto.Utils.SafeMakeRelativePath(projectPath, thumbPath)}");
        }

        /// <summary>
        /// Queues a DWF-to-PDF conversion followed by a preview.
        /// </summary>
        public void CmdRequestConvertDwfToPdf(string dwfPath, string pdfPath, string thumbPath)
        {
            CmdRequestPreview(new ConvertDwfToPdfAndCreatePreviewTask(dwfPath, pdfPath, thumbPath));

            SLog.Write($"CmdRequestConvertDwfToPdf: {ralveto.Utils.SafeMakeRelativePath(projectPath, dwfPath)} {ralveto.Utils.SafeMakeRelativePath(projectPath, pdfPath)} {ralveto.Utils.SafeMakeRelativePath(projectPath, thumbPath)}");
        }
        
        /// <summary>
        /// Callers hold previewLock. Tasks are sent in FIFO order, then any deferred wait is
        /// reissued. For example, three tasks queued during loading plus one wait produce three
        /// actions followed by one rpcWaitPreview.
        /// </summary>
        private void ContinueRequestPreview() {
            while (previewQueue.Count > 0)
                previewQueue.Dequeue().Do(linkedPreviewGen);
            if (callbackAfterWait != null)
                CmdWaitPreview(callbackAfterWait);
        }

        /// <summary>
        /// Sends rpcClosePreview only to a connected generator; otherwise nothing happens.
        /// </summary>
        public void CmdClosePreview() {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
                return;

            lock (previewLock) {
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                    linkedPreviewGen.rpc.action("rpcClosePreview",
                                            null,
                                            linkedPreviewGen);
            }
        }

        /// <summary>
        /// Drops tasks not yet sent and asks a connected generator to cancel its current work.
        /// </summary>
        public void CmdCancelPreview() {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
                return;

            lock(previewLock) {
                previewQueue.Clear();
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                    linkedPreviewGen.rpc.action("rpcCancelPreview", 
                                            null, 
                                            linkedPreviewGen);
            }
        }

        /// <summary>
        /// Runs answer immediately when there is no connection, or no generator and none loading.
        /// With a connected generator, answer runs when rpcWaitPreview replies.
        /// </summary>
        public void CmdWaitPreview(Action answer) {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null) {
                answer();
                return;
            }
            lock (previewLock) {
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected) {
                    linkedPreviewGen.rpc.request("rpcWaitPreview", null, (res, data) => {
                        answer();
                    });
                    // A stored callback is served by this request, so later queue flushes do not
                    // issue the wait request again.
                    callbackAfterWait = null;
                } else {
                    // During loading only the latest deferred callback is kept; an earlier one is
                    // replaced.
                    if (previewGenIsLoading) {
                        callbackAfterWait = answer;
                        return;
                    }
                    SLog.Write("CmdWaitPreview : linkedPreviewGen detached");
                    answer();
                }
            }
        }

        /// <summary>
        /// The callback fills linkedPreviewGen and flushes the queue. If the answer is empty,
        /// negative or names an unknown peer, previewGenIsLoading is cleared so CmdRequestPreview
        /// can request again, and a stored wait callback runs.
        /// </summary>
        void ActivatePreviewGenerator() {
            ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare,
                                            "rpcRequestPreviewGenerator",
                                            null,
                                            (res, _data) => {
                                                if (_data != null) {
                                                    int peerId = MsgArgInt.Deserialize(_data).val;
                                                    if (peerId >= 0) {
                                                        var linkedPreviewGen = ServiceClient.Singleton.GetApp(peerId);
                                                        if (linkedPreviewGen != null) {
                                                            lock (previewLock) {
                                                                this.linkedPreviewGen = linkedPreviewGen;
                                                                this.previewGenIsLoading = false;
                                                                ContinueRequestPreview();
                                                            }
                                                            return;
                                                        }
                                                    }
                                                }
                                                // Queued tasks stay in the queue after a failed
                                                // generator request, until a later CmdRequestPreview
                                                // flushes them or CmdCancelPreview clears them. The
                                                // pending wait callback runs outside the lock.
                                                Action pending;
                                                lock (previewLock) {
                                                    previewGenIsLoading = false;
                                                    pending = callbackAfterWait;
                                                    callbackAfterWait = null;
                                                }
                                                if (pending != null)
                                                    pending();
                                            });
        }
        #endregion

        /// <summary>
        /// A disconnecting viewer loses its link, this client's own disconnect clears
        /// pending-marker state, and a disconnecting generator is forgotten so the next preview
        /// request asks for one again.
        /// </summary>
        public override void OnDisconnected(AppClient app) {
            base.OnDisconnected(app);
            if (app == linkedViewer) {
                linkedViewer = null;
                linkedProjectRef = null;
            }
            if (app == this) {
                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;
            }
            lock(previewLock) {
                if (app == linkedPreviewGen)
                    linkedPreviewGen = null;
            }
        }
        /// <summary>
        /// On its own reconnect the client re-announces the active document, if one is set, through
        /// PostAsBroadcast. The document name is unchanged, so the local link state is kept.
        /// </summary>
        public override void OnConnected(AppClient app) {
            base.OnConnected(app);
            if (this == app) {
                if(!string.IsNullOrEmpty(documentActive))
                    PostAsBroadcast(new SMarkerApi() {
                        code = SMarkerApi.Code.CD_ACTIVE_FILE,
                        file_name = documentActive,     // only filename, no path
                        model_name = modelActive,       // only modelname, no path
                        result = 0
                    });
            }
        }
        
        /// <summary>
        /// Updates local document state from the marker code, then always broadcasts the serialized
        /// marker. For example, CD_CLOSED_FILE naming the current document calls
        /// onDocumentActive(null, ...), which clears the names and the link.
        /// </summary>
        public void PostAsBroadcast(SMarkerApi In) {
            switch (In.code) {
                case SMarkerApi.Code.CD_ACTIVE_FILE :
                    onDocumentActive(In.file_name, In.model_name, false);
                    break;
                case SMarkerApi.Code.CD_ACTIVE_RENAMED_FILE:
                    // A rename is applied only when the previous name matches the active document.
                    if(string.Equals(documentActive, In.file_name_prev))
                        onDocumentActive(In.file_name, In.model_name, true);
                    break;
                case SMarkerApi.Code.CD_CLOSED_FILE :
                    if (string.Equals(documentActive, In.file_name))
                        onDocumentActive(null, null, false);
                    break;
            }
            PostBroadcast(SMarkerApi.SerializeToBytes(In));
        }

        public AppCadMasterClient(AppConfig config) : base(config) {
            
        }

        #region cmd
        /// <summary>
        /// Set by tryCmdExec and cleared by each command's body or RPC callback. Every command must
        /// clear it, or later commands are refused.
        /// </summary>
        public bool isCmdBusy;
        /// <summary>
        /// Set by setRpcActive while an incoming RPC is being handled; it blocks tryCmdExec.
        /// </summary>
        protected bool isRpcActive;

        /// <summary>
        /// Silently refuses while a command or incoming RPC is active. Exceptions thrown by cmd are
        /// logged, not rethrown. Without a connection, the service is started first and cmd
        /// receives the connection result.
        /// </summary>
        public void tryCmdExec(Action<bool> cmd) {
            if (isCmdBusy || isRpcActive)
                return;
            isCmdBusy = true;

            Action<bool> doCmd = connected => {
                try {
                    cmd(connected);
                } catch (Exception ex) {
                    SLog.Write(ex.ToString());
                }
            };
            if (ServiceClient.Singleton.IsConnected) {
                doCmd(true);
            } else {
                ServiceClient.Singleton.Begin(60, true, connected => {
                    doCmd(connected);
                });
            }
        }
        /// <summary>
        /// Requests an export, passing the main window handle with asBool false. On reply it clears
        /// busy, adopts any returned viewer peer through CheckActiveViewer, then calls ended.
        /// </summary>
        public void CmdExport(Action ended = null) {

            tryCmdExec(connected => {
                SLog.Write("CmdExport {0}", connected);
                if (!connected) {
                    isCmdBusy = false;
                    return;
                }

                Process process = Process.GetCurrentProcess();
                
                rpc.request(appShare,
                                     "rpcRequestExport",
                                     MsgArg.SerializeToBytes(new MsgArg() {
                                         asUInt64 = new MsgArgUInt64() {
                                             val = (ulong)process.MainWindowHandle
                                         },
                                         asBool = new MsgArgBool() {
                                             val = false
                                         }
                                     }),
                                     (res, _data) => {
                                         // Busy is cleared on every reply, including an empty one.
                                         isCmdBusy = false;
                                         if (_data != null) {
                                             CheckActiveViewer(MsgArg.Deserialize(_data).asInt.val);
                                         }

                                         SLog.Write("CmdExport end");
                                         if (ended != null) ended();
                                     });
            });
        }
        /// <summary>
        /// Requests a project link for this window; the reply only clears busy.
        /// </summary>
        public void CmdProjectLink() {
            tryCmdExec(connected => {
                SLog.Write("CmdProjectLink {0}", connected);
                if (!connected) {
                    isCmdBusy = false;
                    return;
                }

                Process process = Process.GetCurrentProcess();

                rpc.request(appShare,
                                     "rpcRequestProjectLink",
                                     MsgArg.SerializeToBytes(new MsgArg() {
                                         asUInt64 = new MsgArgUInt64() {
                                             val = (ulong)process.MainWindowHandle
                                         }
                                     }),
                                     (res, _data) => {
                                         isCmdBusy = false;
                                         SLog.Write("CmdProjectLink end");
                                     });
            });
        }

        /// <summary>
        /// Blocks the calling thread until the peer answers, logging every five seconds while
        /// waiting. It returns true for retry. Cancel is the default, so a failed or empty reply
        /// returns false; a reply with asBool false returns true.
        /// </summary>
        public bool CmdRequestRetryCancel(AppCommon _from, string text) {
            if (_from == null) {
                SLog.Write("CmdRequestRetryCancel : '_app_from' is null");
                return false;
            }

            bool cancel = true;      // default
            System.Threading.ManualResetEvent evnt = new System.Threading.ManualResetEvent(false);

            _from.rpc.request(_from,
                                      "rpcRequestRetryCancel",
                                      MsgArg.SerializeToBytes(new MsgArg() {
                                          asString = text
                                      }),
                                      (res, _data) => {
                                          SLog.Write("CmdRequestRetryCancel end");
                                          if (res == RPC.Result.Ok && _data != null) {
                                              var msg = MsgArg.Deserialize(_data);
                                              cancel = msg.asBool.val;
                                          }
                                          evnt.Set();
                                      });

            while (!evnt.WaitOne(5000)) // wait while done, check every n sec
                SLog.Write("wait for CmdRequestRetryCancel end");
            return !cancel;
        }
        /// <summary>
        /// Uses the same rpcRequestExport as CmdExport, but with asBool true and an optional list
        /// of project references.
        /// </summary>
        public void CmdNight(List<string> projectRef = null) {
            tryCmdExec(connected => {
                SLog.Write("CmdNight {0}", connected);
                if (!connected) {
                    isCmdBusy = false;
                    return;
                }

                Process process = Process.GetCurrentProcess();

                MsgArg msg = new MsgArg() {
                    asUInt64 = new MsgArgUInt64() {
                        val = (ulong)process.MainWindowHandle
                    },
                    asBool = new MsgArgBool {
                        val = true
                    }
                };
                // The caller's list is attached as-is to the message.
                if (projectRef != null) {
                    msg.asStrings = new MsgStrings();
                    msg.asStrings.list = projectRef;
                }

                rpc.request(appShare,
                                         "rpcRequestExport",
                                         MsgArg.SerializeToBytes(msg),
                                         (res, _data) => {
                                             isCmdBusy = false;
                                             SLog.Write("CmdNight end");
                                         });
            });
        }
        /// <summary>
        /// Busy is cleared before activating because ActivateViewer has no reply that tryCmdExec
        /// waits for.
        /// </summary>
        public void CmdActivate() {
            tryCmdExec(connected => {
                SLog.Write("CmdActivate {0}", connected);
                isCmdBusy = false;

                if (connected) {
                    ActivateViewer();
                }
            });
        }
        /// <summary>
        /// Busy is cleared at once; PostMarker either sends the marker or holds it for a later
        /// link.
        /// </summary>
        public void CmdNewIssue(SMarkerApi sMarkerApi, Action<SMarker, int> convertToWorld = null) {
            tryCmdExec(connected => {
                SLog.Write("CmdNewIssue {0}", connected);
                isCmdBusy = false;

                if (connected) {
                    PostMarker(sMarkerApi, convertToWorld);
                }
            });
        }
        /// <summary>
        /// Requests a clash export for this window; a returned peer id is adopted as the linked
        /// viewer.
        /// </summary>
        public void CmdClashes() {
            tryCmdExec(connected => {
                SLog.Write("CmdClashes {0}", connected);
                if (!connected) {
                    isCmdBusy = false;
                    return;
                }


                Process process = Process.GetCurrentProcess();

                MsgArg msg = new MsgArg() {
                    asUInt64 = new MsgArgUInt64() {
                        val = (ulong)process.MainWindowHandle
                    }
                };
                rpc.request(appShare,
                                     "rpcRequestExportClashes",
                                     MsgArg.SerializeToBytes(msg),
                                     (res, _data) => {
                                         isCmdBusy = false;
                                         if (_data != null) {
                                             CheckActiveViewer(MsgArg.Deserialize(_data).asInt.val);
                                         }
                                         SLog.Write("CmdClashes end");
                                     });
            });
        }
        #endregion

        #region rpc
        /// <summary>
        /// Test-and-set under lock(this); returns false when another incoming RPC is already in
        /// progress.
        /// </summary>
        protected bool setRpcActive() {
            lock(this) {
                if (isRpcActive)
                    return false;
                isRpcActive = true;
            }
            return true;
        }
        protected void clearRpcActive() {
            lock(this) {
                isRpcActive = false;
            }
        }
        /// <summary>
        /// A busy client answers ExportArgs with res -6 and "Busy". Otherwise the work moves to
        /// MarkersApp's dispatcher, and doAnswer clears the RPC flag before replying.
        /// </summary>
        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress) {
            if (!setRpcActive()) {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() {
                    res = -6,
                    error_message = "Busy"
                }));
                return;
            }
            Action<byte[]> doAnswer = b => {
                clearRpcActive();
                answer(b);
            };
            MarkersApp.Instance.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    if (MarkersApp.Instance == null) return;
                    MarkersApp.Instance.OnExport(from, data, doAnswer, progress);
                }));
        }
        /// <summary>
        /// Same busy check and dispatch as rpcExport, forwarding to the same OnExport handler.
        /// </summary>
        public void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress) {
            if (!setRpcActive()) {
                answer(ExportArgs.SerializeToBytes(new ExportArgs()
                {
                    res = -6,
                    error_message = "Busy"
                }));
                return;
            }
            Action<byte[]> doAnswer = b => {
                clearRpcActive();
                answer(b);
            };
            MarkersApp.Instance.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    if (MarkersApp.Instance == null) return;
                    MarkersApp.Instance.OnExport(from, data, doAnswer, progress);
                }));
        }
        /// <summary>
        /// On the dispatcher, reads an optional string list from the message and starts CmdNight
        /// through the service's master client. It does not take the RPC busy flag.
        /// </summary>
        public void rpcActionNightOptions(AppCommon from, byte[] data) {
            MarkersApp.Instance.dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                if (MarkersApp.Instance == null) return;
                List<string> projectUrn = null;
                if (data != null) {
                    MsgArg msg = MsgArg.Deserialize(data);
                    if (msg.asStrings != null && msg.asStrings.list != null)
                        projectUrn = msg.asStrings.list;
                }
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNight(projectUrn);
            }));
        }
        /// <summary>
        /// Working set in whole MiB using integer division; for example, 157,286,400 bytes gives
        /// 150.
        /// </summary>
        public void rpcRequestProcessMemory(AppCommon from, byte[] data, Action<byte[]> answer) {
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt() {
                val = (int)(Process.GetCurrentProcess().WorkingSet64 / (1024*1024))
            }));
        }
        /// <summary>
        /// A busy client answers null; otherwise OnGetViews answers through doAnswer, which clears
        /// the flag.
        /// </summary>
        public void rpcRequestGetViews(AppCommon from, byte[] data, Action<byte[]> answer) {
            if (!setRpcActive()) {
                answer(null);
                return;
            }

            Action<byte[]> doAnswer = b => {
                clearRpcActive();
                answer(b);
            };
            MarkersApp.Instance.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    if (MarkersApp.Instance == null) return;
                    MarkersApp.Instance.OnGetViews(from, data, doAnswer);
                }));        }
        /// <summary>
        /// Same pattern as rpcRequestGetViews, forwarding to OnGetMergeData.
        /// </summary>
        public void rpcRequestGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) {
            if (!setRpcActive()) {
                answer(null);
                return;
            }

            Action<byte[]> doAnswer = b => {
                clearRpcActive();
                answer(b);
            };
            MarkersApp.Instance.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    if (MarkersApp.Instance == null) return;
                    MarkersApp.Instance.OnGetMergeData(from, data, doAnswer);
                }));
        }
        /// <summary>
        /// Same pattern, forwarding to OnSheets.
        /// </summary>
        public void rpcRequestSheets(AppCommon from, byte[] data, Action<byte[]> answer) {
            if (!setRpcActive()) {
                answer(null);
                return;
            }

            Action<byte[]> doAnswer = b => {
                clearRpcActive();
                answer(b);
            };
            MarkersApp.Instance.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    if (MarkersApp.Instance == null) return;
                    MarkersApp.Instance.OnSheets(from, data, doAnswer);
                }));
        }
        /// <summary>
        /// The marker is deserialized on the calling thread before dispatch. A null result from
        /// disassemble is answered as null.
        /// </summary>
        public void rpcRequestMarker(AppCommon from, byte[] data, Action<byte[]> answer) {
            if (!setRpcActive()) {
                answer(null);
                return;
            }

            Action<byte[]> doAnswer = b => {
                clearRpcActive();
                answer(b);
            };
            SMarkerApi In = SMarkerApi.Deserialize(data);
            
            MarkersApp.Instance.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    if (MarkersApp.Instance == null) return;
                    MarkersApp.Instance.disassemble(In, result => {
                        if (result != null) {
                            doAnswer(SMarkerApi.SerializeToBytes(result));
                        } else
                            doAnswer(null);
                    });
                }));
        }
        #endregion

        #region RpcCall
        /// <summary>
        /// Returns the name of the first subkey whose regValueLocation value equals app_path,
        /// ignoring case. It returns an empty string for a null key or when nothing matches.
        /// </summary>
        static string getClientRegestryName(Microsoft.Win32.RegistryKey rKey, string app_path) {
            if(rKey != null) {
                foreach (string subkey in rKey.GetSubKeyNames()) {
                    Microsoft.Win32.RegistryKey testKey = rKey.OpenSubKey(subkey);
                    if (testKey != null) {
                        string path = testKey.GetValue(regValueLocation) as string;

                        if (string.Equals(path, app_path, StringComparison.InvariantCultureIgnoreCase))
                            return subkey;
                    }
                }
            }
            return string.Empty;
        }

        public static string GetClientRegestryName() {
            return GetCheckClientRegistryName(null);
        }

        /// <summary>
        /// Searches the current-user root first, then the local-machine root. If neither has this
        /// executable and subkey is given, a current-user record is written and subkey is returned.
        /// Any exception is logged and yields an empty string.
        /// </summary>
        public static string GetCheckClientRegistryName(string subkey) {
            string app_path = System.Windows.Forms.Application.ExecutablePath;
            string sRootKey = @"SOFTWARE\Daltalia LLC\Evvirel4\CADs";
            try {
                // OpenSubKey yields null when the root is absent, which getClientRegestryName
                // treats as no match.
                var rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sRootKey);
                string id = getClientRegestryName(rKey, app_path);
                if (string.IsNullOrEmpty(id)) {
                    rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sRootKey);
                    id = getClientRegestryName(rKey, app_path);
                }
                if (string.IsNullOrEmpty(id)) {     // not found registry record for this process, try add
                    SLog.Write($"GetClientRegestryName: app_path '{app_path}' not found");
                    if (!string.IsNullOrEmpty(subkey)) {
                        if (TryWriteClientRegistryName(subkey, app_path))
                            return subkey;
                        else
                            SLog.Write($"ACTHUNG! cad_id is empty!!! Scheduler will not work! (No registry record found?)");
                    }
                }
                return id;
            } catch (Exception ex) {
                SLog.Write($"GetClientRegestryName error: {ex.ToString()}");
            }
            return string.Empty;
        }
        /// <summary>
        /// Opens the current-user root for writing, creating it if it is absent. It then creates or
        /// opens subkey and stores app_path as its location value.
        /// </summary>
        static bool TryWriteClientRegistryName(string subkey, string app_path) {
            if (string.IsNullOrEmpty(subkey)) {
                SLog.Write($"TryWriteClientRegistryName subkey is null");
                return false;
            }

            string sRootKey = @"SOFTWARE\Daltalia LLC\Evvirel4\CADs";
            try {
                var divyRootKey = Microsoft.Win32.Registry.CurrentUser;
                var rKey = divyRootKey.OpenSubKey(sRootKey, true);
                if (rKey == null)
                    rKey = divyRootKey.CreateSubKey(sRootKey);
                var testKey = rKey.CreateSubKey(subkey);
                if (testKey != null) {
                    testKey.SetValue(regValueLocation, app_path);
                    SLog.Write($"Successfully adding subKey '{subkey}', location : {app_path}");
                    return true;
                } else
                    SLog.Write($"Failed creating subKey '{subkey}'");
            } catch (Exception ex) {
                SLog.Write($"GetClientRegestryName error: {ex.ToString()}");
            }
            return false;
        }
        #endregion

        #region log_files
        /// <summary>
        /// Delegates collection of log file paths to the shared log helper.
        /// </summary>
        public override void RequestLogFiles(Action<List<string>> answer) {
            Utils.LogHelper.RequestLogFiles(answer);
        }
        #endregion
    }
}
