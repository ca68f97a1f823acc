/*
 * Serves requests from peer apps: it cancels or waits for vector sheet previews, runs a
 * script-command mode that sends sheet overlay commands to a connected viewer app, starts and
 * shows the import scheduler, uploads and syncs projects, and returns the clipboard image as PNG.
 * Most handlers do not work on the calling thread; they queue their body on MainThreadActions or
 * the WPF dispatcher and reply later through the answer callback. The handlers share
 * viewerMirrorClient, importSheduler and active. InitScriptCommands must run before OverlaySheet
 * can reach a viewer, and rpcRequestImportShedule creates the importSheduler that the activation
 * methods need.
 */
using System;
using System.Linq;
using amazon.lib;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Drawing;
using System.Windows.Controls;

using vim;
using ralveto;

using DorviLin;


using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace BribeRo
{
	public partial class AppShareGUIMaster : DorviLin.AppMasterClient
	{
		/// <summary>
		/// Set to true at the end of InitScriptCommands, even when no viewer app was found.
		/// </summary>
		public Boolean ScriptCommandsModeInitialized { get; private set; }

        /// <summary>
        /// Runs on the UI dispatcher and cancels the preview generator only while active is set. It
        /// logs "Cancel" either way and sends no reply.
        /// </summary>
        public void rpcCancelPreview(AppCommon from, byte[] data)
		{
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate {
                if (active)
                {
                    // call static method in VectorSheetPreviewGenerator in BribeRo
                    VectorSheetPreviewGenerator.CancelInstance();
                }
                SLog.Write("Cancel");
            }));
        }

		/// <summary>
		/// Always answers null. While active, the answer waits until the preview generator reports
		/// it has finished. Otherwise the caller is released at once.
		/// </summary>
		public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer)
		{
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate {
                SLog.Write("Wait until finished");
                if (active)
                {
                    // call static method in VectorSheetPreviewGenerator in BribeRo
                    VectorSheetPreviewGenerator.WaitUntilFinished(delegate {
                        SLog.Write("Finished");
                        answer(null);
                    });
                }
                else
                    answer(null);
            }));
        }

        /// <summary>
        /// Starts the host in "script_commands" mode and looks for a viewer app among the connected
        /// apps. It installs a handler that exits this process with code -1 once that viewer
        /// disconnects.
        /// </summary>
        public void InitScriptCommands()
        {
            App.THIS.HostStartup("script_commands", false, true);

            Action<AppClient> disconnectCallback = app =>
            {
                // Disconnects of any app other than the found viewer are ignored.
                if (app != viewerMirrorClient)
                    return;
                
                // The reference is cleared and the exit runs from the main-thread action queue,
                // not from the disconnect callback itself.
                MainThreadActions.Add(() =>
                {
                    viewerMirrorClient = null;
                    SLog.Write("script_commands: Viewer app closed");
                    App.OpAppExit(-1);
                });
            };

            OnAppDisconnected += disconnectCallback;
            // Each app is passed to ViewersEnumeratorFunc, which stores a viewer in
            // viewerMirrorClient.
            ServiceClient.Singleton.EnumerateApps(ViewersEnumeratorFunc);
            
            // A missing viewer is only logged, so the mode is still marked initialized and
            // OverlaySheet calls will later be dropped.
            if (viewerMirrorClient != null)
                SLog.Write("script_commands: Connected viewer app with peer id " + viewerMirrorClient.PeerID);
            else
                SLog.Write("script_commands: Error: No viewer apps found");

            ScriptCommandsModeInitialized = true;
        }

        /// <summary>
        /// Returns true for any app that is not an AppViewerMirrorClient. For a viewer it stores it
        /// in viewerMirrorClient and returns false.
        /// </summary>
        private bool ViewersEnumeratorFunc(AppClient app)
        {
            var viewer = (app as AppViewerMirrorClient);

            if (viewer == null)
                return true;

            viewerMirrorClient = viewer;
            return false;
        }

        /// <summary>
        /// Queued on the main thread. It wraps the sheet name and viewport index in a Command of
        /// type OverlaySheet and sends it to the viewer as "rpcScriptCommand". The reply is
        /// ignored. When no viewer is connected, the call is logged and dropped.
        /// </summary>
        public void OverlaySheet(string sheetName, int viewportIndex)
        {
            MainThreadActions.Add(() =>
            {
                SLog.Write("script_commands: Called OverlaySheet " + sheetName + ", " + viewportIndex);

                if (viewerMirrorClient == null)
                {
                    SLog.Write("script_commands: Peer viewer not connected");
                    return;
                }

                ScriptCommands.OverlaySheet data = new ScriptCommands.OverlaySheet()
                {
                    sheetName = sheetName,
                    viewportIndex = viewportIndex
                };

                var bytes = ScriptCommands.Command.SerializeToBytes(new ScriptCommands.Command {overlaySheet = data, type = ScriptCommands.Command.CommandType.OverlaySheet});

                viewerMirrorClient.rpc.request("rpcScriptCommand", bytes, (result, bytesRes) => { });
            });
        }

        /// <summary>
        /// Does nothing while no import scheduler exists. After activating it, the night window is
        /// notified on the UI dispatcher.
        /// </summary>
        public void ActivateImportSheduler()
        {
            MainThreadActions.Add(() =>
            {
                if (importSheduler != null)
                {
                   	importSheduler.Activate();

                    if (App.THIS.nightWindow != null)
                    {
                        // The window is read again inside the delegate because the dispatcher runs
                        // it later, and by then the window may have gone away.
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate 
                        {   NightWindow nw = App.THIS.nightWindow; if (nw!= null) nw.OnActivate(); }));
                    }
                }
            });
        }

        /// <summary>
        /// Forwards to ActivateImportSheduler.
        /// </summary>
        public void rpcActionActivateImportSheduler(AppCommon from, byte[] data)
        {
            ActivateImportSheduler();
        }

        /// <summary>
        /// Shows the night window if it is hidden. If the scheduler exists but the window has not
        /// been created yet, the method queues itself on the dispatcher again, so it keeps retrying
        /// until the window appears or importSheduler becomes null.
        /// </summary>
        private void requestActivateImportShedulerGUI()
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate 
            {
                if (importSheduler != null)
                {
                    NightWindow nw = App.THIS.nightWindow;
                    if (nw!= null) 
                    { 
                        if (!nw.IsVisible)
                        {
                            nw.Show();
                        }
                    }
                    else
                    {
                        requestActivateImportShedulerGUI();
                    }
                }
            }));
        }

        /// <summary>
        /// Logs the start on the UI dispatcher and then begins the show-or-retry loop of
        /// requestActivateImportShedulerGUI.
        /// </summary>
        public void rpcActionActivateImportShedulerGUI(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate {
                    
                SLog.Write("Start ImportSheduler GUI");
                requestActivateImportShedulerGUI();

            }));
        }

        // Получить задачи на экспорт от шедулера. Завершиться
		public void rpcRequestImportShedule(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// Every exit of this handler goes through doExit. On the main thread it clears
			// importSheduler, sends the response (null on rejection or failure) and then exits the
			// process with code 0.
			Action<byte[]> doExit = delegate(byte[] response) {
			
				MainThreadActions.Add(() => {
					importSheduler = null;
					answer(response);
					App.OpAppExit(0);
				});
			};

			// Only one schedule request is served. It must come from appShare, carry data, and
			// arrive while no scheduler exists. Any other request is answered null and still ends
			// the process.
			if (from != appShare || importSheduler != null || data == null)
			{
				doExit(null);
				return;
			}

		    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate {

                try
                {
                    // Setting active makes the preview cancel and wait handlers act on the
                    // generator.
                    active = true;
                    App.THIS.HostStartup("gui_shedule", true, true);

                    SLog.Write("Start ImportSheduler");

                    // read from data a parameter, specifies whether it is necessary to activate a GUI

                    bool activateGUI = MsgArg.Deserialize(data).asBool.val;

                    // When the scheduler completes, its response goes to doExit, so the answer and
                    // the process exit come from the scheduler.
                    importSheduler = new ImportSheduler(this, delegate (byte[] response)
                    {
                        doExit(response);
                    });
                    
                    // Begin, which receives the GUI flag read from data, is deferred until
                    // webShareOnlineRequestState invokes its callback.
                    webShareOnlineRequestState(() => 
                    {
                        importSheduler.Begin(activateGUI);
                    });
                }
                catch (Exception e)
                {
                    // An exception during setup is logged, and the caller gets a null answer
                    // before the process exits.
                    SLog.Write(e.ToString());
                    doExit(null);
                }
            }));
		}

        /// <summary>
        /// Needs a logged-in user. It builds CreateProjectParams from the UpdaterArgs fields, opens
        /// the project in arg.folder, selects its viewer revision and requests the upload with the
        /// caller's progress object. The reply is a serialized ResultInfo.
        /// </summary>
        public void rpcTaskUploaderUpload(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            MainThreadActions.Add(() =>
            {
                try
                {
                    // Without a login the reply is KNOWN_ERROR_P1 with "Not Restored ticket", and
                    // no project is opened.
                    if (!App.ShareGUI.usr.IsLogin())
                    {
                        SLog.Write("UploaderUpload. Not Restored ticket");
                        answer(ResultInfo.SerializeToBytes(new ResultInfo(Result.KNOWN_ERROR_P1, "Not Restored ticket", null)));
                        return;
                    }

                    // read arguments
                    var arg = UpdaterArgs.Deserialize(data);

                    var createParams = new RevisionControl.CreateProjectParams();
                    createParams.name = arg.cr_name;
                    createParams.license = new UserInfo.License() { id = arg.cr_lic_id, name = arg.cr_lic_name, role = (UserInfo.UserRole)arg.cr_lic_role, region = arg.cr_lic_region, frozen = arg.cr_lic_frozen };
                    createParams.is_cloud = arg.cr_is_cloud;
                    createParams.shared_location_path = arg.cr_shared_location_path;
					createParams.is_full_scene = arg.cr_is_full_scene;

                    // open project by path
                    var project = amazon.lib.RevisionControl.OpenProject(new ralveto.ProjectReference(null, ralveto.ProjectReference.MakeFilePath(arg.folder), null), false);
					project.Prj4_selectViewerRevision();

					// call the upload method
					amazon.lib.RevisionControl.Prj4_RequestUploadProject(createParams, project,
                    (resInfo, prj) =>
                    {
                        // The project handed back by the upload is disposed if there is one;
                        // otherwise the project opened here is disposed.
                        if (prj != null)
                            prj.Dispose();
                        else
                            project.Dispose();

                        answer(ResultInfo.SerializeToBytes(resInfo));
                    }, progress, // during the upload process
					false);
                    }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    // Exceptions thrown while the upload is being set up are answered as
                    // OTHER_ERROR, with the exception attached to the ResultInfo.
                    answer(ResultInfo.SerializeToBytes(new ResultInfo(amazon.lib.Result.OTHER_ERROR, null, e)));
                }
            }); // MainThreadActions.Add
        }

        /// <summary>
        /// Works like the upload handler, but the replies, errors included, are serialized
        /// UpdaterArgs rather than ResultInfo. A local project is opened only when a folder is
        /// given and update_only is false. Otherwise SyncV4 gets a null project and works from
        /// project_ref alone.
        /// </summary>
        public void rpcTaskUploaderSync(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            MainThreadActions.Add(() =>
            {
                try
                {
                    if (!App.ShareGUI.usr.IsLogin())
                    {
                        SLog.Write("UploaderSync. Not Restored ticket");
                        answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs() { result = (int)Result.KNOWN_ERROR_P1, result_info = "Not Restored ticket" }));
                        return;
                    }

                    // read arguments
                    var arg = UpdaterArgs.Deserialize(data);
                    var project_ref = new ralveto.ProjectReference(arg.bucket, ralveto.ProjectReference.MakeFilePath(arg.folder), arg.shared_location_path);

					ralveto.Project project = null;
					if (!string.IsNullOrEmpty(arg.folder) && !arg.update_only)
					{
						// try open project by specified path, otherwise null
						project = RevisionControl.TryOpenProject(project_ref, false);
						// TryOpenProject may return null, and a cleared project gets no viewer
						// revision selected.
						if (project != null && !project.IsCleared)
							project.Prj4_selectViewerRevision();
					}

                    RevisionControl.ClearProjectInfoCache();

					// call the download method
					RevisionControl.SyncV4(project, project_ref, arg.revision,
                    false, // false - don't download sheet images
                    (prj, resInfo, updated) =>
                    {
                        // The reply copies the result code, info text and request bucket. License
                        // fields are added only when the synced project has Params.
                        UpdaterArgs resData = new UpdaterArgs() { result = (int)resInfo.res, result_info = resInfo.info };
                        resData.bucket = arg.bucket;

						if (prj != null && prj.Params != null)
                        {
                            resData.license_id = prj.Params.license_id;
                            resData.license_role = (int)prj.Params.license_role;
                        }

						// The folder and storage path come from the locally opened project if
						// there is one, and otherwise from the project returned by the sync. For
						// example, with update_only set, project stays null, so the prj values are
						// used and prj is disposed.
						if (project != null)
                        {
                            resData.folder = project.GetProjectReference().FolderName;
                            resData.shared_location_path = project.GetProjectReference().LocalStoragePath;
                            project.Dispose();
                        }
                        else if (prj != null)
                        {
                            resData.folder = prj.GetProjectReference().FolderName;
                            resData.shared_location_path = prj.GetProjectReference().LocalStoragePath;
                            prj.Dispose();
                        }

                        answer(UpdaterArgs.SerializeToBytes(resData));
                    }, progress, // during the download process
					true,
					arg.check_permission); // Проверка, что есть права на скачивание этого шота
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    // Unlike the upload handler, the full exception text goes back in result_info.
                    answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs() { result = (int)Result.OTHER_ERROR, result_info = e.ToString() }));
                }
            }); // MainThreadActions.Add
        }

        /// <summary>
        /// The clipboard "DeviceIndependentBitmap" format holds an info header, an optional palette
        /// or masks, and the pixels, but no file header. This method puts a BITMAPFILEHEADER in
        /// front so that BitmapFrame can decode the result as a BMP stream. It returns null when
        /// the clipboard has no such data.
        /// </summary>
        private BitmapFrame ImageFromClipboardDib()
        {
            System.IO.MemoryStream ms = System.Windows.Clipboard.GetData("DeviceIndependentBitmap") as System.IO.MemoryStream;
            if (ms != null)
            {
                byte[] dibBuffer = new byte[ms.Length];
                ms.Read(dibBuffer, 0, dibBuffer.Length);

                BITMAPINFOHEADER infoHeader = BinaryStructConverter.FromByteArray<BITMAPINFOHEADER>(dibBuffer);

                int fileHeaderSize = Marshal.SizeOf(typeof(BITMAPFILEHEADER));
                int infoHeaderSize = infoHeader.biSize;
                int fileSize = fileHeaderSize + infoHeader.biSize + infoHeader.biSizeImage;

                BITMAPFILEHEADER fileHeader = new BITMAPFILEHEADER();
                fileHeader.bfType = BITMAPFILEHEADER.BM;
                fileHeader.bfSize = fileSize;
                fileHeader.bfReserved1 = 0;
                fileHeader.bfReserved2 = 0;
                // Pixel data starts after both headers, any colour masks and the palette, which has
                // 4 bytes per colour entry. A 40-byte info header with biClrUsed = 256 puts the
                // pixels at the file header size + 40 + 1024.
                int colours = infoHeader.biClrUsed;
                // With biClrUsed at 0, an image of 8 bits or fewer has the full palette, so 8-bit
                // means 256 entries, or 1024 bytes. Deeper images with biClrUsed at 0 get no
                // palette.
                if (colours == 0 && infoHeader.biBitCount <= 8)
                    colours = 1 << infoHeader.biBitCount;
                // BI_BITFIELDS (3) with a 40-byte header is followed by three 4-byte masks. For a
                // 32-bit bitfield image without a palette, the offset is the file header size + 40
                // + 12.
                int masksSize = (infoHeaderSize == 40 && infoHeader.biCompression == 3) ? 12 : 0;
                fileHeader.bfOffBits = fileHeaderSize + infoHeaderSize + masksSize + colours * 4;

                byte[] fileHeaderBytes = BinaryStructConverter.ToByteArray<BITMAPFILEHEADER>(fileHeader);

                System.IO.MemoryStream msBitmap = new System.IO.MemoryStream();

                // Only the first fileHeaderSize bytes of the converted header are written, and the
                // clipboard DIB follows unchanged. The stream is then rewound so the decoder
                // starts at the file header.
                msBitmap.Write(fileHeaderBytes, 0, fileHeaderSize);
                msBitmap.Write(dibBuffer, 0, dibBuffer.Length);
                msBitmap.Seek(0, System.IO.SeekOrigin.Begin);

                return BitmapFrame.Create(msBitmap);
            }
            return null;
        }

        /// <summary>
        /// Queued on the main thread. It encodes the clipboard bitmap as PNG and answers with the
        /// bytes. When there is no DIB on the clipboard, or when anything throws, the answer is
        /// null.
        /// </summary>
        public void rpcRequestClipboardGetImage(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            MainThreadActions.Add(() =>
            {
                try
                {
                    BitmapFrame image = ImageFromClipboardDib();
                    if (image != null)
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(image);
                            encoder.Save(memoryStream);
                            memoryStream.Position = 0;

                            answer(memoryStream.ToArray());
                        }
                    }
                    else
                        answer(null);
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    answer(null);
                }
            }); // MainThreadActions.Add
        }

        /// <summary>
        /// Looks up the preset by abbreviation and returns the title of its parent preset. It
        /// returns an empty string when the preset or its parent is not in the cache, and "No
        /// Category" when the preset has no parent (an empty ParentGUID).
        /// </summary>
        private string findStampCategoryByAbbr(MarkerAPI.Cache cache, string abbr)
        {
            var preset = cache.presets.GetByAbbr(abbr);
            if (preset == null)
                return String.Empty;

            if (preset.ParentGUID == Guid.Empty)
                return "No Category";

            var parentPreset = cache.presets.Get(preset.ParentGUID);
            if (parentPreset == null)
                return String.Empty;

            return parentPreset.Title;
        }
	}
}
