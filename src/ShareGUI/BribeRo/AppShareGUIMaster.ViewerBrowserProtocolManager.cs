/*
 * Handles a launch request that names a project bucket and a command. It reuses a running viewer
 * for that bucket, or else fetches the project list and launches one. For the "issue_tracker"
 * command it then polls the viewer until the given issue can be read, and may offer to delete that
 * issue. The State setter drives the lifecycle: becoming Noninitialized runs Activate and becoming
 * Finished runs Dispose, which releases the mutex, closes the splash screen and exits the app.
 * Callers construct the manager and then call Start.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Windows;

using DorviLin;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
        #region ViewerBrowserProtocolManager
        public partial class Export
        {
            /// <summary>
            /// Holds three independent boolean flags; no code shown here reads or writes them.
            /// </summary>
            struct exportAccessRights
            {
                public bool enable3d;
                public bool enable2d;
                public bool enableView;
            }
        }

        private partial class ViewerBrowserProtocolManager : IDisposable
        {
            private readonly SplashScreen splashScreen;
            private readonly Mutex mutex;
            private readonly string bucketName;
            private readonly string command;
            private readonly string[] parameters;

            public int ExitCode { get; private set; }
            /// <summary>
            /// Assigning the current value is ignored, so repeated assignments of Finished call
            /// Dispose only once through this setter. Other states, such as Unlogged, only record
            /// the value.
            /// </summary>
            public StateEnum State {
                get { return _state; }
                private set {
                    if (_state == value) return;

                    _state = value;
                    switch (_state) {
                    case StateEnum.Noninitialized:
                        Activate();
                        break;
                    case StateEnum.Finished:
                        Dispose();
                        break;
                    }
                }
            }

            /// <summary>
            /// Filled by ProjectsListAddedHandler; each delivered list is appended, so entries from
            /// earlier lists stay and Find returns the first match.
            /// </summary>
            private readonly List<amazon.lib.RevisionControl.ProjectItem> projectItems = new List<amazon.lib.RevisionControl.ProjectItem>();
            private StateEnum _state = StateEnum.Noninitialized;

            /// <summary>
            /// The parameters array must have at least three elements: index 1 is the bucket id and
            /// index 2 is the command. A shorter array throws IndexOutOfRangeException here.
            /// </summary>
            public ViewerBrowserProtocolManager(string[] parameters, Mutex mutex, SplashScreen splashScreen)
            {
                this.parameters = parameters;
                this.mutex = mutex;
                this.splashScreen = splashScreen;

                bucketName = parameters[1];
                command = parameters[2];

                // Subscribing here keeps any project lists that arrive before Start; Dispose
                // removes the handler.
                amazon.lib.RevisionControl.OnProjectsListAdded += ProjectsListAddedHandler;

                // This value is what Dispose hands to App.OpAppExit.
                ExitCode = -1;

                App.ShareGUI.active = true;
            }

            public void Start() {
                // _state starts as Noninitialized, so assigning Noninitialized here would not
                // trigger Activate through the setter; in that case Activate is called directly.
                if (vim.UserInfo.IsLogin && State == StateEnum.Noninitialized) Activate();
                else State = vim.UserInfo.IsLogin ? StateEnum.Noninitialized : StateEnum.Unlogged;
                // When not logged in, State becomes Unlogged, which calls neither Activate nor
                // Dispose, so only this message follows.
                if (!vim.UserInfo.IsLogin) {
                    SLog.Write("user isn't logged in");
                    MessageBox.Show("You aren't logged in Evvirel", "Evvirel");
                }
            }

            /// <summary>
            /// Unsubscribes first so no further project lists are appended. ReleaseMutex throws
            /// unless the calling thread owns the mutex, so this must run on the thread that
            /// acquired it. App exit comes last, after the splash screen is closed and the active
            /// flag is cleared.
            /// </summary>
            public void Dispose()
            {
                amazon.lib.RevisionControl.OnProjectsListAdded -= ProjectsListAddedHandler;

                mutex.ReleaseMutex();
                mutex.Dispose();

                // hide window
                splashScreen.Close(TimeSpan.MinValue);

                App.ShareGUI.active = false;

                App.OpAppExit(ExitCode);
            }

            /// <summary>
            /// Returns null for a null or empty id or when no item matches. Matching ignores case,
            /// so "Abc" finds an item whose bucket name is "abc".
            /// </summary>
            private ralveto.ProjectReference FindProjectReference(string id)
            {
                if (string.IsNullOrEmpty(id)) return null;

                var item = projectItems.Find(i => {
                    return string.Equals(i.Reference.BucketName, id, StringComparison.InvariantCultureIgnoreCase);
                });
                if (item == null) return null;

                return item.Reference;
            }

            private void Activate()
            {
                App.ShareGUI.active = true;

                DorviLin.AppViewerMirrorClient viewer = null;
                // The callback returns true for apps that don't match and false for the first
                // viewer whose project bucket equals bucketName. This comparison is
                // case-sensitive, unlike FindProjectReference, so "Abc" does not match a viewer
                // opened for "abc".
                ServiceClient.Singleton.EnumerateApps((AppClient app) => {
                    var viewerRev = app as AppViewerMirrorClient;
                    if (viewerRev?.projectRef == null) return true;
                    if (viewerRev.projectRef.bucketName != bucketName) return true;

                    viewer = viewerRev;
                    return false;
                });

                if (viewer != null) {
                    ViewWasFoundHandler(amazon.lib.ResultInfo.Ok, viewer);
                    return;
                }

                // not optimal but we need to get the latest projects list
                var req = amazon.lib.RevisionControl.Request_GetProjectsList(vim.UserInfo.CurrentTicket);
                // The handler runs when the worker ends and searches projectItems. If
                // ProjectsListAddedHandler has not received the list by then, the project is
                // reported as not found.
                req.OnEnded += OnGetProjectsWorkerIsEnded;
            }

            private void OnGetProjectsWorkerIsEnded(vim.WorkersQueue.Worker worker) {
                var projRef = FindProjectReference(bucketName);
                if (projRef == null) {
                    // Finishing before the message releases the mutex and closes the splash screen
                    // before the box is shown.
                    State = StateEnum.Finished;
                    MessageBox.Show(string.Format("project (id: {0}) was not found", bucketName), "Evvirel");
                    return;
                }

                var filter = string.Empty;
                App.ShareGUI.launchViewer(projRef, filter, ViewWasFoundHandler);
            }

            /// <summary>
            /// Reached either directly from Activate with an already running viewer or as the
            /// launchViewer callback. Only "issue_tracker" with a parsable fourth parameter keeps
            /// the manager alive; any other outcome sets Finished.
            /// </summary>
            private void ViewWasFoundHandler(amazon.lib.ResultInfo resInfo, DorviLin.AppViewerMirrorClient viewer)
            {
                splashScreen.Close(TimeSpan.MinValue);
                if (!resInfo.IsOk) {
                    State = StateEnum.Finished;
                    MessageBox.Show("Can't launch Evvirel", "Evvirel");
                    return;
                }

                var cmd = command;
                switch(cmd) {
                    case "issue_tracker":
                    // For example, ["x", "bucket", "issue_tracker"] has length 3, so there is no
                    // issue id and the manager finishes.
                    if (parameters.Length <= 3) {
                        State = StateEnum.Finished;
                        return;
                    }

                    // A fourth parameter that does not parse finishes this manager, as when no
                    // issue id is given.
                    var issueId = -1;
                    if (!int.TryParse(parameters[3], out issueId)) {
                        State = StateEnum.Finished;
                        return;
                    }

                    // Ignores its res and data arguments and reads the comment again. Every RPC
                    // reply is queued onto MainThreadActions before it touches State or shows a
                    // message.
                    Action<DorviLin.RPC.Result, byte[]> doAction = (DorviLin.RPC.Result res, byte[] data) => {
                        vim.MainThreadActions.Add(() => {
                            viewer.rpc.request("rpcRequestCommentRead",
                                               vim.Id_holder.SerializeToBytes(new vim.Id_holder(0, (ulong)issueId)),
                                               (DorviLin.RPC.Result resCmt, byte[] dataCmt) => {
                                vim.MainThreadActions.Add(() => {
                                    if (resCmt != RPC.Result.Ok || dataCmt == null) {
                                        State = StateEnum.Finished;
                                        return;
                                    }

                                    try {
                                        var issue = vim.VimComment.Deserialize(dataCmt);
                                        // A flagged issue prompts the user. Yes sends a delete and
                                        // finishes when its reply arrives, whatever the result.
                                        // No, an unflagged issue, or a deserialization exception,
                                        // which is logged, falls through to Finished.
                                        if (issue.isSentInEmail()) {
                                            MessageBoxResult result =
                                                MessageBox.Show("This Issue was created automatically as the Revit model content was not recognized (maybe content was not supported or moved to another document).\nThis is not ISSUE in model, just this view you are trying to open.\nPlease create new view with this Issue (maybe, move to appropriate model position).\n\nRemove this Issue from this project?\n",
                                                                "Evvirel",
                                                                MessageBoxButton.YesNo);
                                            if (result == MessageBoxResult.Yes) {
                                                viewer.rpc.request("rpcRequestCommentDelete",
                                                                    vim.Id_holder.SerializeToBytes(new vim.Id_holder(0, (ulong)issueId)),
                                                                    (DorviLin.RPC.Result resDel, byte[] dataDel) => {
                                                                        vim.MainThreadActions.Add(() => {
                                                                            State = StateEnum.Finished;
                                                                        });
                                                                    });
                                                return;
                                            }
                                        }
                                    }
                                    catch (Exception ex) {
                                        SLog.Write(ex.ToString());
                                    }
                                    State = StateEnum.Finished;
                                });
                            });
                        });
                    };

                    // Declared as null first so the lambda can refer to itself for the retry
                    // below.
                    Action checker = null;
                    checker = () => {
                        viewer.rpc.request("rpcRequestCommentRead",
                                           vim.Id_holder.SerializeToBytes(new vim.Id_holder(0, (ulong)issueId)),
                                           (DorviLin.RPC.Result res, byte[] data) => {
                            vim.MainThreadActions.Add(() => {
                                // A successful read hands over to doAction. A failed read closes
                                // the control panel and then runs checker again; no counter limits
                                // these retries.
                                if (res == RPC.Result.Ok) {
                                    doAction?.Invoke(res, data);
                                }
                                else viewer.rpc.request("rpcRequestCloseControlPanel", null, (DorviLin.RPC.Result res1, byte[] data1) => {
                                    vim.MainThreadActions.Add(() => checker?.Invoke());
                                });
                            });
                        });
                    };
                    // Only this first check is scheduled with the 0.3 delay argument; retries are
                    // queued without it.
                    vim.MainThreadActions.Add(0.3, checker);
                    return;
                }

                // Any command other than "issue_tracker" finishes right after the viewer is found.
                State = StateEnum.Finished;
            }

            private void ProjectsListAddedHandler(List<amazon.lib.RevisionControl.ProjectItem> lst)
            {
                projectItems.AddRange(lst);
            }
        }
        #endregion
    }
}
