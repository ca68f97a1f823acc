/*
 * The AutoCAD add-in's entry point: AutoCAD calls Initialize, which registers this object as the
 * markers app, connects an AppCadMasterClient to the local service and broadcasts the name of each
 * drawing that becomes active or closes. Ribbon commands forward to appMaster's Cmd methods. Issue
 * requests arrive through disassemble, which restores the issue's sheet or camera. An export comes
 * as OnGetViews, OnGetMergeData and OnSheets, then OnExport, which builds the project in Export3D.
 * exportProgress is the state shared by one export: OnExport creates it, Export3D and the
 * thumbnail wait read its cancel flag, and its End sends the single answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using amazon.lib;
using DorviLin;
using ralveto;
using vim;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

[assembly: ExtensionApplication(typeof(Evvirel.AutocadToEvvirel))]
[assembly: CommandClass(typeof(Evvirel.CommandsAutocad))]

namespace Evvirel
{
    /// <summary>
    /// The AutoCAD add-in's application: AutoCAD starts it when it loads the assembly. It joins the
    /// local service as the AutoCAD app, runs the commands of CommandsAutocad and answers the other
    /// apps' requests (export, sheets, views, issues) on AutoCAD's thread.
    /// </summary>
    public class AutocadToEvvirel : IExtensionApplication, IProgressBarHolder, IMarkersApp
    {
        /// <summary>
        /// Set by the first Initialize; later calls return early, and Terminate ends the service
        /// connection only for this same instance.
        /// </summary>
        public static AutocadToEvvirel Instance = null;

        /// <summary>
        /// Dispatcher of the thread that called Initialize; Dispatcher.CurrentDispatcher creates
        /// one for that thread if it has none.
        /// </summary>
        public Dispatcher dispatcher { get; private set; }

        /// <summary>
        /// The connection to the service; every command, broadcast and preview request goes through
        /// it, so Initialize must have set it first.
        /// </summary>
        public AppCadMasterClient appMaster = null;

        /// <summary>
        /// While it is non-null, OnExport refuses a new export; during an export it carries
        /// progress steps, the cancel flag and the final answer.
        /// </summary>
        public ProgressBar exportProgress { get; set; }

        /// <summary>
        /// Replaced by each Export3D with one built on that export's project; the image options
        /// path, the sheet planes and the view points all come from it.
        /// </summary>
        public static VSHEETS vsheets = null;

        public void Initialize()
        {
            // Startup runs once per process.
            if (Instance != null)
                return;
            // Both singletons are set before Begin starts the service connection, so requests
            // arriving from then on find this object.
            Instance = this;
            dispatcher = Dispatcher.CurrentDispatcher;
            DorviLin.MarkersApp.Instance = this;

            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Autocad, false);
            Logging.InitializeTraceListener();
            SLog.Write("AutoCAD plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            // Identifies this app to the service as AutoCAD version 1.0, with the client's
            // registry name as custom id.
            appMaster = new AppCadMasterClient(new AppConfig { type = AppType.Autocad, major_version = 1, minor_version = 0, custom_id = AppCadMasterClient.GetClientRegestryName() });
            // Init must hand appMaster to the service client before Begin starts it.
            ServiceClient.Singleton.Init(appMaster);
            ServiceClient.Singleton.Begin(30);

            // The other apps follow the drawing open here (the issue tracker links to it).
            Application.DocumentManager.DocumentActivated += (s, e) => DocumentActivated(e.Document);
            // Only the file name is sent, not its folder, matching the name sent on activation.
            Application.DocumentManager.DocumentToBeDestroyed += (s, e) => appMaster.PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.CD_CLOSED_FILE,
                file_name = Path.GetFileName(e.Document.Name),
                result = (int)Result.Ok,
            });
            // A drawing already open when the add-in loads is announced here, without waiting for
            // an activation event.
            if (Application.DocumentManager.MdiActiveDocument != null)
                DocumentActivated(Application.DocumentManager.MdiActiveDocument);
        }

        void DocumentActivated(Document doc)
        {
            appMaster.PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.CD_ACTIVE_FILE,
                file_name = Path.GetFileName(doc.Name),
                result = (int)Result.Ok,
            });
        }

        public void Terminate()
        {
            // Only the registered instance ends the shared ServiceClient, since an instance whose
            // Initialize returned early never started it.
            if (Instance == this)
                ServiceClient.Singleton.End();
        }

        public void ExitApp(bool isOk)
        {
        }

        #region commands

        /// <summary>Asks the service to start an export of the active drawing (the export dialog comes back as OnExport).</summary>
        public void OnButtonExport()
        {
            appMaster.CmdExport();
        }

        public void OnButtonActivate()
        {
            appMaster.CmdActivate();
        }

        /// <summary>A new issue at the current view: the sheet shown (in a layout) or the 3D camera (in model space), with a snapshot.</summary>
        public void OnButtonNewIssue()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            // With no active drawing the click does nothing; otherwise the marker is built from
            // the current layout or view.
            appMaster.CmdNewIssue(new SMarkerApi { code = SMarkerApi.Code.MarkerNew, marker = CreateMarker(doc), result = 0 });
        }

        public void OnButtonNight()
        {
            appMaster.CmdNight();
        }

        public void OnButtonProjectLink()
        {
            appMaster.CmdProjectLink();
        }

        #endregion

        #region issues

        internal static SMarker CreateMarker(Document doc)
        {
            // Each call makes a new GUID, so every issue gets its own identity.
            var marker = new SMarker { GUID = Guid.NewGuid(), version = 1 };
            // Both previews are PNG-encoded into the snapshot and disposed when the using blocks
            // end.
            using (var image = doc.CapturePreviewImage(1024, 768))
            using (var small = doc.CapturePreviewImage(248, 176))
                marker.snapshot = new SMarker.Snapshot
                {
                    filename = "snapshot.png",
                    buffer_original = Png(image),
                    buffer_small = Png(small),
                    sub_markups_type = 0,
                };
            string layout = LayoutManager.Current.CurrentLayout;
            // In any layout the marker carries a sheet and no camera; only model space gets a
            // camera.
            if (layout != "Model")
            {
                // First hit wins: the sheet set, then the architecture project (only when one is
                // current), then the opened layout itself.
                marker.sheet = SheetsExport.IdentifyWith_AcSmSheet(doc);
                if (marker.sheet == null && Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager.HasCurrentProject)
                    marker.sheet = SheetsExport.IdentifyWith_AecSheet(doc);
                if (marker.sheet == null)
                    marker.sheet = SheetsExport.IdentifyWith_OpenedSheet(doc);
                return marker;
            }
            // The camera of the current view, in the scene's axes and feet, as the home view is exported.
            ViewTableRecord vr = doc.Editor.GetCurrentView();
            double scale = Utils.GetScale();
            // AutoCAD's ViewDirection points from the target to the eye, so pos is the eye point
            // and dir is the looking direction.
            Point3d pos = vr.Target.Add(vr.ViewDirection);
            Vector3d dir = vr.ViewDirection.Negate().GetNormal();
            Vector3d up = new Vector3d(dir.X, dir.Y, 0);
            // The up vector is perpendicular to dir and to the horizontal side axis. For dir
            // (1,0,0): the side axis is (0,-1,0), and (0,-1,0)×(1,0,0) gives up (0,0,1). A view
            // looking straight down has no horizontal part, so up falls back to (0,1,0).
            up = up.IsZeroLength() ? new Vector3d(0, 1, 0) : new Vector3d(up.GetNormal().Y, -up.GetNormal().X, 0).CrossProduct(dir);
            // Axes map AutoCAD (X,Y,Z) to scene (-X,Z,-Y); only position is divided by scale. With
            // scale 1, eye (10,20,30) becomes (-10,30,-20).
            marker.camera = new SMarker.CameraTransform
            {
                type = SMarker.CameraTransform.CameraType.Perspective,
                position_bind = new vim.Vector3d { x = -pos.X / scale, y = pos.Z / scale, z = -pos.Y / scale },
                forward_bind = new vim.Vector3 { x = -(float)dir.X, y = (float)dir.Z, z = -(float)dir.Y },
                up_bind = new vim.Vector3 { x = -(float)up.X, y = (float)up.Z, z = -(float)up.Y },
                fov = 45,
                viewToWorldScale = 1,
                exist_bind = true,
            };
            // The plain position is the float copy of the bound double position; forward and up
            // are shared as they are.
            marker.camera.position = marker.camera.position_bind.ToVector3();
            marker.camera.forward = marker.camera.forward_bind;
            marker.camera.up = marker.camera.up_bind;
            return marker;
        }

        static byte[] Png(System.Drawing.Bitmap image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Only MarkerView is handled; any other code is answered with null.
        /// </summary>
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.MarkerView:
                    OpMarkerView(In.marker, answer);
                    break;
                default:
                    answer(null);
                    break;
            }
        }

        /// <summary>Shows an issue: opens the sheet it was raised on (sheet set, architecture project or a layout of the drawing), or turns the view to its camera.</summary>
        void OpMarkerView(SMarker marker, Action<SMarkerApi> answer)
        {
            // While a command is running the request is refused with result -1, echoing the marker
            // back.
            if (appMaster.isCmdBusy)
            {
                answer(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker, result = -1 });
                return;
            }
            bool shown;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (marker.sheet != null)
                shown = SheetsExport.OpenSheet_AcSmSheet(marker.sheet) || SheetsExport.OpenSheet_AecSheet(marker.sheet) || OpenLayout(doc, marker.sheet.id);
            else if (marker.camera != null && doc != null)
            {
                double scale = Utils.GetScale();
                var p = marker.camera.position_bind;
                var f = marker.camera.forward_bind;
                var view = doc.Editor.GetCurrentView();
                // The inverse of CreateMarker's mapping: scene (-10,30,-20) with scale 1 gives
                // AutoCAD (10,20,30).
                view.Target = new Point3d(-p.x * scale, -p.z * scale, p.y * scale);
                // Bound forward (fx,fy,fz) becomes (fx,fz,-fy), the negated looking direction.
                // Looking along (1,0,0), stored as (-1,0,0), gives ViewDirection (-1,0,0),
                // pointing back toward the eye as AutoCAD expects.
                view.ViewDirection = new Vector3d(f.x, f.z, -f.y);
                doc.Editor.SetCurrentView(view);
                shown = true;
            }
            else
                shown = false;
            // Result 0 when shown, -1 otherwise, including when there is neither a sheet nor a
            // camera with an open drawing.
            answer(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker, result = shown ? 0 : -1 });
        }

        /// <summary>Makes current the layout whose name hashes to id (the id IdentifyWith_OpenedSheet gives).</summary>
        static bool OpenLayout(Document doc, int id)
        {
            if (doc == null)
                return false;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead))
                    if ((int)vim.Hash.Int(entry.Key) == id)
                    {
                        LayoutManager.Current.CurrentLayout = entry.Key;
                        return true;
                    }
            return false;
        }

        #endregion

        #region export

        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetViews");
            // The exporter writes one view, the home view from the current one; the drawing has
            // no other views to choose for a night export.
            answer(ExportNightViewsAndWorksets.SerializeToBytes(new ExportNightViewsAndWorksets { views = new List<ExportWorkset>() }));
        }

        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            // With no open drawing the list of models stays empty; otherwise it holds the active
            // drawing's file name only.
            var merge = new CadMergeData { models = new List<CadModelMergeData>() };
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
                merge.models.Add(new CadModelMergeData { file_name = Path.GetFileName(doc.Name) });
            answer(CadMergeData.SerializeToBytes(merge));
        }

        /// <summary>
        /// The sheet picker: lists the sheets (Plant project, open sheet sets, the drawing's layouts),
        /// lets the user choose, and answers the choice as sheet ids. The open sheet sets and Plant
        /// project are remembered in file_descrip so a night export can reopen them.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ExportSheetsDialog args = ExportSheetsDialog.Deserialize(data);
            ExportParams ep = args.export_params;
            SSheets sheets = SheetsExport.GetSheetsLit(null, false, null, null);
            // With no sheets to list, the export parameters go back unchanged and marked as
            // canceled.
            if (sheets == null)
            {
                answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = ep, is_cancel = true }));
                return;
            }
            // The earlier choice comes back as the decimal strings written a few lines below, so
            // it is parsed to ids to preselect them.
            List<int> prev = ep.string_sheets == null ? null : ep.string_sheets.Select(s => int.Parse(s)).ToList();
            var window = new SheetsWindow(sheets, prev);
            window.sing0.updateProperties(args.is_online, args.avatarUrl);
            bool? ok = window.ShowDialog();
            // Starts true; GetSelectedSheets may clear it through the ref argument.
            bool all = true;
            List<SSheet> selected = window.GetSelectedSheets(ref all);
            // An empty choice is stored as null rather than an empty list; Export3D reads null as
            // no sheets requested.
            ep.string_sheets = selected.Count == 0 ? null : selected.Select(s => s.id.ToString()).ToList();
            ep.all_sheets = all;
            ep.file_descrip = SheetSources();
            // is_cancel is set unless ShowDialog returned true, so a closed window (null) also
            // counts as cancel.
            answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = ep, is_cancel = ok != true, is_prev = window.prev }));
        }

        internal static ObjectDescripData SheetSources()
        {
            // Each sheet set base path becomes a key/value pair, plus the Plant 3D project path
            // under a fixed key; a night export passes these to OpentSheetSets.
            var descrip = new ObjectDescripData { descriptions = new List<EntryStringString>() };
            foreach (var path in SheetsExport.GetSheetSetBasePath())
                descrip.descriptions.Add(new EntryStringString { key = path.Key, value = path.Value });
            if (Utils.IsPlant3DApp())
                descrip.descriptions.Add(new EntryStringString { key = "PLAN3D_PROJECT_PATH", value = Utils.GetPlant3DProjectPath() });
            return descrip;
        }

        /// <summary>
        /// Runs on AutoCAD's thread (AppCadMasterClient dispatches it). Every path answers once:
        /// directly when refused, otherwise through exportProgress.End with the final result.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // This refusal answers directly and leaves the running export's progress untouched.
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)Result.Error, error_message = "Protocol conflict" }));
                return;
            }
            ExportArgs export_args;
            try
            {
                export_args = ExportArgs.Deserialize(data);
            }
            catch (System.Exception e)
            {
                SLog.Write(e.ToString());
                // Unreadable arguments are answered with the full exception text before any
                // progress exists.
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)Result.Error, error_message = e.ToString() }));
                return;
            }
            // From here on, every path answers exactly once, through End in the finally block.
            exportProgress = new ProgressBar(this, answer, progress);
            ResultInfo res = ResultInfo.Ok;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            try
            {
                if (doc == null)
                    res = new ResultInfo(Result.NoData, "No drawing is open");
                else
                    using (doc.LockDocument())
                        res = Export3D(export_args, doc);
            }
            catch (System.Exception e)
            {
                Log.WriteError("OnExport", e);
                res = new ResultInfo(Result.Error, string.Format("Export: exception: {0}", e.Message));
            }
            finally
            {
                exportProgress.End(res, null);
            }
        }

        ResultInfo Export3D(ExportArgs export_args, Document doc)
        {
            ExportParams ep = export_args.export_params;
            ResultInfo res = ResultInfo.Ok;
            // Cleared before the project is set up, so no transforms from an earlier export carry
            // over.
            TransformStack.Clear();
            // This is outside the try, so if it throws, Close is skipped and OnExport's catch
            // reports the exception.
            vimexpProject.InitProject(export_args, doc);
            try
            {
                Utils.active_project_name = export_args.project_folder_name;
                vsheets = new VSHEETS(vimexpProject.m_vib_project);
                appMaster.ProjectPath = vsheets.ImageOptionsFilePath;
                vim.Vimexp2.InitialProject.planesExp = vsheets;
                ViewPoints.CreateViewPoint(vsheets);
                if (ep.sheets)
                {
                    // A night export reopens the sheet sets and Plant project the sheets were chosen from.
                    if (export_args.is_night)
                        SheetsExport.OpentSheetSets(ep.file_descrip);
                    // A null list means no ids; each string is parsed back to the id OnSheets
                    // stored.
                    var requested = (ep.string_sheets ?? new List<string>()).Select(s => new SSheet(null, int.Parse(s))).ToList();
                    if (SheetsExport.GetSheetsLit(vsheets, ep.all_sheets, requested, exportProgress) == null)
                        res = new ResultInfo(Result.Error, "Export of sheets failed");
                    // The sheets' thumbnails are made by the preview generator; the project takes a sheet only with its thumbnail.
                    Previews_WaitUntilFinished();
                }
                // The 3D model is exported only if the sheets succeeded or were not asked for, and
                // the user has not canceled.
                if (res.IsOk && ep.model3d && !exportProgress.isCanceled)
                {
                    Export.Start(export_args, vsheets, exportProgress);
                    // After a cancel, neither the mesh check nor the preview runs.
                    if (!exportProgress.isCanceled && !vimexpProject.m_current_scene.HasMeshes())
                        res = new ResultInfo(Result.NoData, "The scene hasn't any meshes");
                    else if (!exportProgress.isCanceled)
                        WritePreview(doc);
                }
                // A cancel overrides any earlier result, errors included.
                if (exportProgress.isCanceled)
                    res = new ResultInfo(Result.Cancel, "Export was canceled");
            }
            finally
            {
                // A failure from Close replaces an Ok result but never an earlier failure.
                var closed = vimexpProject.Close(!res.IsOk, ep.model3d);
                // With an Ok result and a failed Close, the Close failure is returned; with an
                // earlier error, that error stays.
                if (res.IsOk && !closed.IsOk)
                    res = closed;
            }
            return res;
        }

        static void WritePreview(Document doc)
        {
            // Captures a 512×384 preview and stores it as JPEG; the stream is rewound so
            // WritePreview reads it from the start.
            using (var image = doc.CapturePreviewImage(512, 384))
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                ms.Position = 0;
                vim.Vimexp2.InitialProject.WritePreview(ms);
            }
        }

        void Previews_WaitUntilFinished()
        {
            // Blocks the calling thread until the preview generator reports done; every second
            // without that report, the progress gets a waiting step.
            var finished = new System.Threading.ManualResetEvent(false);
            appMaster.CmdWaitPreview(() => finished.Set());
            while (!finished.WaitOne(1000))
                exportProgress.Step(-1, "Waiting for thumbnails");
        }

        /// <summary>A sheet's PDF was written: the preview generator makes its thumbnail.</summary>
        public void Previews_Request(string pdf_path, string thumb_path)
        {
            // Passes the PDF and thumbnail paths to the preview generator through the service;
            // Previews_WaitUntilFinished later waits for the results.
            appMaster.CmdRequestPreview(pdf_path, thumb_path);
        }

        #endregion
    }
}
