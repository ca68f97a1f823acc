/*
 * Runs two asynchronous workflows of AppShareGUIMaster: starting and ending the import scheduler,
 * and loading a project's markers under a host project lock. ImportSheduler.Begin waits for the
 * online state and sends the user through a login window when the GUI is active and nobody is
 * logged in, then runs loop. doEnd clears the ended callback, disposes the working-folder database
 * and hands the callback an optional serialized wake-up time. loadMarkers chains RPC lock
 * requests, opening the markers project, list and comment sync and viewer cache flushes, and
 * reports outcomes through its answer callback. A helper copies marshalable structs to and from
 * byte arrays through unmanaged memory, and BITMAPFILEHEADER gives a packed bitmap file header
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using vim;
using ralveto;
using amazon.lib;
using DorviLin;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Microsoft.Win32;


namespace BribeRo
{
  public partial class AppShareGUIMaster : AppMasterClient
  {
	/* import sheduler */
	public partial class ImportSheduler {
		/* states */
		public enum State {
		start = 0,
		task,
		timeout,
		sleep,
		ended
		}
		/// <summary>
		/// The scheduler stays in ended until Begin moves it to start, and tryEnd() can park it in
		/// sleep instead of finishing.
		/// </summary>
		State state = State.ended;
		private HashSet<string> startedTaskSet = new HashSet<string>();

	  /// <summary>
	  /// Stores the owner and the completion callback; isEnded stays false until doEnd clears that
	  /// callback.
	  /// </summary>
	  public ImportSheduler(AppShareGUIMaster _THIS, Action<byte[]> ended) {
	    THIS = _THIS;
	    this.ended = ended;
	  }


	  /// <summary>
	  /// Shows the markers window only to host the login prompt; whatever res_login says, the
	  /// window is closed and cleared before loop(true) resumes, so a failed login still continues
	  /// the schedule.
	  /// </summary>
	  private void login()
	  {
		  SLog.Write("ImportSheduler.Stage: login");
		  THIS.showMarkersWindow(IntPtr.Zero, null);
		  App.THIS.markersWindow.show_login(
			  (bool res_login) =>
			  {
				  if (App.THIS.markersWindow != null)
				  {
					  App.THIS.markersWindow.Close();
					  App.THIS.markersWindow = null;
				  }
				  loop(true);
			  });
	  }

      /// <summary>
      /// Opens a new WorkingFolderDB, which doEnd releases, and decides only after the online-state
      /// request calls back; without activateGUI the login step is skipped and loop runs whether or
      /// not a user is logged in.
      /// </summary>
      public void Begin(bool activateGUI) {
	    wfDB = new WorkingFolderDB();
	    state = State.start;
		checkLongMarker = true;
	    SLog.Write("ImportSheduler.Stage: wait login");
	    THIS.webShareOnlineRequestState(() => {
	    if ((App.ShareGUI.usr.IsLogin()) || (!activateGUI)) {
	      loop(activateGUI);
	    }
	    else
	    {
				login();
	    }
	  });
	}
	bool isEnded() {
	  return ended == null;
	}
	/// <summary>
	/// Copies the callback to a local and nulls the field before disposing and invoking it, so
	/// isEnded already reports true while the callback runs.
	/// </summary>
	void doEnd(byte[] response = null) {
	  Action<byte[]> __end = ended;
	  ended = null;
	  if (wfDB != null) {
	    wfDB.Dispose();
	    wfDB = null;
	  }
	  state = State.ended;
	  __end(response);	  
	}

	void tryEnd(DateTime tWakeup) {
	// The wake-up time travels as its DateTime.Ticks count in the UInt64 field of a serialized
	// MsgArg.
	byte[] response = MsgArg.SerializeToBytes(new MsgArg() { asUInt64 = new MsgArgUInt64() { val = (ulong)tWakeup.Ticks } });
	doEnd(response);
	}

	void tryEnd() {	
	  // While a night window exists and is visible, the scheduler only moves to sleep and keeps
	  // both ended and wfDB, so nothing is reported yet.
	  if (hasNightWindow && nightWindowVisible()) {
		state = State.sleep;
		return;
	  };
	  doEnd();
	}

    }
    /* import sheduler */

    public static class BinaryStructConverter
    {
        /// <summary>
        /// Copies the first Marshal.SizeOf(T) bytes of the array into a temporary unmanaged block
        /// and marshals them into T; a shorter array makes Marshal.Copy throw, and bytes past that
        /// size are ignored, while the finally frees the block on both paths.
        /// </summary>
        public static T FromByteArray<T>(byte[] bytes) where T : struct
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                int size = Marshal.SizeOf(typeof(T));
                ptr = Marshal.AllocHGlobal(size);
                Marshal.Copy(bytes, 0, ptr, size);
                object obj = Marshal.PtrToStructure(ptr, typeof(T));
                return (T)obj;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Marshals obj into a temporary unmanaged block and copies it out, so the array length
        /// always equals Marshal.SizeOf(T), which is 14 for BITMAPFILEHEADER.
        /// </summary>
        public static byte[] ToByteArray<T>(T obj) where T : struct
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                int size = Marshal.SizeOf(typeof(T));
                ptr = Marshal.AllocHGlobal(size);
                // The third argument is false: a fresh AllocHGlobal block holds no valid structure
                // yet, so there are no old contents at ptr to free.
                Marshal.StructureToPtr(obj, ptr, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(ptr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
        }
    }

    /// <summary>
    /// Pack = 2 keeps bfSize right after bfType without the 2 padding bytes default alignment would
    /// add, giving 2+4+2+2+4 = 14 bytes, the bitmap file header size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct BITMAPFILEHEADER
    {
        /// <summary>
        /// Static, so it takes no space in the marshalled layout; 0x4D42 is the "BM" signature read
        /// as a little-endian short, the value expected in bfType.
        /// </summary>
        public static readonly short BM = 0x4D42;
        public short bfType;
        public int bfSize;
        public short bfReserved1;
        public short bfReserved2;
        public int bfOffBits;
    }

    /// <summary>
    /// Answers with a non-Ok RPC.Result for transport errors, with RPC.Result.Ok and a failing
    /// ResultInfo for refused or failed steps, and with Ok, Ok and lockProgress once the markers
    /// project is ready. try_counter, lockProgress and request are captured by the lambdas below
    /// and shared across retries; request is declared first so the message handler can reschedule
    /// it.
    /// </summary>
    void loadMarkers(DorviLin.AppCadMirrorClient appCad, ralveto.Project project, Action<RPC.Result, ResultInfo, ProgressAsyncInterface> answer) {
    // No-op progress hooks for the viewer flush request; only its result and message callbacks
    // act.
    Action<ProgressAsyncInterface, int> pgLockLoadMarker = (prs, peerId) => { };
    Action< ProgressAsyncInterface> pgStartedLoadMarker = (prs) => { };
    Action<ProgressAsyncInterface, int> pgFinishedLoadMarker = (prs, peerId) => { };
    int try_counter = 0;
    ProgressAsyncInterface lockProgress = null;
    Action request = null;

    // Final success step: answers Ok only while the markers project is open, flushing a changed
    // cache first when locked is true; the viewer path passes false after the viewer reports
    // "flushed".
    Action<bool> fromViewerStartLock = (locked) =>
    {
        if (Marker.api.IsOpen())
        {
            if (locked && Marker.api.getCache().Changed)
            {
                Marker.api.FlushCache();
            }
            answer(RPC.Result.Ok, ResultInfo.Ok, lockProgress);
        }
    };

	// On "viewer_busy" the flush request is cancelled and the whole host lock request is rerun
	// after 0.5, at most three times: try_counter goes 0, 1, 2, 3, and the fourth busy message
	// answers "Viewer busy". "sync_error" answers at once with no retry.
	Action<ProgressAsyncInterface, string> pgCallbackLoadMarkerMessage = (prs, message) =>
	{
        if ("viewer_busy".Equals(message))
        {
            prs.CancelRequest();
            if (try_counter < 3)
            {
                try_counter++;
                vim.MainThreadActions.Add(0.5, request);
                return;
            }
            ResultInfo info = new ResultInfo((amazon.lib.Result)(-10), "Viewer busy");
            SLog.Write("getFromViewer: {0}", info);
            answer(RPC.Result.Ok, info, null);
            return;
        }
        if ("sync_error".Equals(message))
        {
            prs.CancelRequest();
            ResultInfo info = new ResultInfo((amazon.lib.Result)(-21), "Viewer: sync issues error");
            SLog.Write("getFromViewer: {0}", info);
            answer(RPC.Result.Ok, info, null);
            return;
        }
        if ("flushed".Equals(message))
        {
            // Reopens the project on the main thread and cancels the flush request whether or not
            // opening succeeds.
            vim.MainThreadActions.Add(() =>
            {
                ResultInfo openinfo = Marker.api.OpenProject(project.GetProjectReference(), project, false, true, false);
                prs.CancelRequest();
                if (!openinfo.IsOk)
                {
                    ResultInfo info = new ResultInfo(openinfo.res, "Can't open markers project");
                    SLog.Write("getFromViewer: {0}", info);
                    answer(RPC.Result.Ok, info, null);
                    return;
                }
                fromViewerStartLock(false);
            });
        }
	};

    // Asks a viewer peer to flush its marker cache, with outcomes arriving through
    // pgCallbackLoadMarkerMessage; lockViewerProgress is null-checked because the error callback
    // may run before requestLock returns and assigns it.
    Action<AppViewerMirrorClient> getFromViewer = (viewer) =>
    {
        ProgressAsyncInterface lockViewerProgress = null;
        lockViewerProgress = viewer.rpc.requestLock("rpcFlushMarkesCache", null
            , pgLockLoadMarker,
            pgStartedLoadMarker,
            pgFinishedLoadMarker,
            (RPC.Result res) =>
            {
                if (res != RPC.Result.Ok)
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        if ((lockViewerProgress == null) || (!lockViewerProgress.isCancelRequest()))
                        {
                            SLog.Write("getFromViewer: rpc.error: {0}", res.ToString());
                            answer(res, ResultInfo.Ok, null);
                        }
                    });
                }
            },
            pgCallbackLoadMarkerMessage);
    };

    // For non-local projects: syncs the marker list, then all comments, acting only when each
    // stage reports 100 percent. A failure at either stage cancels the host lock and answers with
    // that stage's ResultInfo.
    Action syncList = () =>
    {
        vim.Marker.api.SyncList(
            (sync_res, percent) =>
            {
                if (sync_res.IsOk)
                {
                    if (percent == 100)
                    {
                        vim.Marker.api.SyncAllComments((comments_sync_res, comments_percent) =>
                        {
                            if (comments_sync_res.IsOk)
                            {
                                if (comments_percent == 100)
                                {
                                    if (Marker.api.getCache().Changed)
                                    {
                                        Marker.api.FlushCache();
                                    }
                                    fromViewerStartLock(true);
                                }
                            }
                            else
                            {
                                lockProgress.CancelRequest();
                                SLog.Write(comments_sync_res.ToString());
                                answer(RPC.Result.Ok, comments_sync_res, null);
                            }
                        });
                    }
                }
                else
                {
                    lockProgress.CancelRequest();
                    SLog.Write(sync_res.ToString());
                    answer(RPC.Result.Ok, sync_res, null);
                }
            }, true);
    };

    // Runs once the host lock is granted; a failed open cancels the lock, and local projects skip
    // syncing.
    Action openMarkersProject = () =>
    {
        ResultInfo openinfo = Marker.api.OpenProject(project.GetProjectReference(), project, false, true, false);
        if (!openinfo.IsOk)
        {
            lockProgress.CancelRequest();
            ResultInfo info = new ResultInfo(openinfo.res, "Can't open markers project");
            SLog.Write(info.ToString());
            answer(RPC.Result.Ok, info, null);
            return;
        }
        if (project.IsLocal)
            fromViewerStartLock(true);
        else
            syncList();
    };

    // Cancels the host lock request and looks up peerId; a viewer whose custom_id is "EDITOR" or
    // empty is asked for its markers instead, and any other peer gets the "project locked not
    // viewer process" answer.
    Action<ProgressAsyncInterface, int> requestLock_start = (prs, peerId) =>
    {
        vim.MainThreadActions.Add(() =>
        {
            // A request already cancelled, by a retry or an error, must not answer again.
            if (prs.isCancelRequest())
                return;
            AppViewerMirrorClient viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
            prs.CancelRequest();
            if ((viewer != null) && ((viewer.config.custom_id == "EDITOR") || string.IsNullOrEmpty(viewer.config.custom_id)))
            {
                getFromViewer(viewer);
                return;
            };
            ResultInfo info = new ResultInfo((amazon.lib.Result)(-10), "project locked not viewer process");
            SLog.Write("loadMarkers.requestLock: {0}", info);
            answer(RPC.Result.Ok, info, null);
        });
    };

    // Opens the markers project on the main thread unless the request was cancelled in between.
    Action<ProgressAsyncInterface> requestLock_startLockProgress = (prs) => {
        vim.MainThreadActions.Add(() =>
        {
            if (!prs.isCancelRequest())
                openMarkersProject();
        });
    }; /* post request lock */

    // Every run, busy retries included, sends a new rpcLockHostProject request for the project's
    // folder name and replaces lockProgress, so later cancels and checks refer to the latest
    // request.
    request = () =>
    {
        string id_project = project.GetProjectReference().FolderName;
        lockProgress = appShare.rpc.requestLock("rpcLockHostProject", MsgArg.SerializeToBytes(new MsgArg() { asString = id_project })
            , requestLock_start,
            requestLock_startLockProgress,
            (prs, peerId) => {
                // Acts only for a viewer peer whose custom_id is "EDITOR" or empty. An open
                // project's changed cache is flushed; while list syncing is under way the project
                // is closed and the request ends with code 4, but an open, idle project is
                // cancelled without any answer. With no project open it cancels and answers with
                // code 4.
                vim.MainThreadActions.Add(() =>
                {
                    if (prs.isCancelRequest())
                        return;
                    AppViewerMirrorClient viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
                    if ((viewer != null) && ((viewer.config.custom_id == "EDITOR") || string.IsNullOrEmpty(viewer.config.custom_id)))
                    {
                        if (vim.Marker.api.IsOpen())
                        {
                            if (Marker.api.getCache().Changed)
                            {
                                Marker.api.FlushCache();
                            }
                            if (vim.Marker.api.IsSyncingList())
                            {
                                vim.Marker.api.CloseProject();
                            }
                            else
                            {
                                prs.CancelRequest();
                                return;
                            }
                        }
                        prs.CancelRequest();
                        ResultInfo info = new ResultInfo((amazon.lib.Result)4, "cancel sync for viewer loading");
                        SLog.Write("loadMarkers.requestLock: {0}", info);
                        answer(RPC.Result.Ok, info, null);
                    };
                });
            },
            (res) =>
            {
                // Cancelled requests also end with a non-Ok result, so those are skipped to avoid
                // a second answer (checked on the main thread: an error before requestLock returns,
                // e.g. disconnected, comes before lockProgress is this request's).
                if (res != RPC.Result.Ok)
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        if (lockProgress.isCancelRequest())
                            return;
                        SLog.Write("loadMarkers.requestLock: rpc.error: {0}", res);
                        // Closes an open markers project so a failed lock leaves nothing open
                        // behind the error answer.
                        if (vim.Marker.api.IsOpen())
                        {
                            vim.Marker.api.CloseProject();
                        }
                        answer(res, ResultInfo.Ok, null);
                    });
                }
            },
            null);
    }; /* request */

    // Starts the first attempt; every result arrives later through the callbacks.
    request();
  } // loadMarkers
  } // of AppShareGUIMaster
}
