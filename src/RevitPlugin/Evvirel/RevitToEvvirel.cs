using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using amazon.lib;
using DorviLin;
using ralveto;
using vim;
using vim.Vimexp2;
using Result = Autodesk.Revit.UI.Result;

namespace Evvirel
{
    /// <summary>
    /// The Revit add-in's application: it puts the five commands on the ribbon, joins the local service as
    /// the Revit app, and does what the buttons and the other apps ask of Revit: export the model and its
    /// sheets into a project scene, list its views, show an issue, start a new one.
    /// </summary>
    public class RevitToEvvirel : IExternalApplication, IMarkersApp, IProgressBarHolder
    {
        public static RevitToEvvirel Instance { get; private set; }

        /// <summary>The running session, as the last command handed it in.</summary>
        public UIApplication uiApp;
        public Dispatcher dispatcher { get; private set; }
        public ProgressBar exportProgress { get; set; }

        /// <summary>Host dialogs that the night export answers by itself while it opens models and prints.</summary>
        public bool doQuitOpeningWorksetsDialog;
        public bool ignorePrintingSettingsChangedForShadedViewsMessage;
        public bool ignoreIncompatiblePrinterSettingMessage;

        AppRevitMaster appMaster;
        AppCadMasterClient CadMaster => ServiceClient.Singleton.appMaster as AppCadMasterClient;

        static readonly string[][] buttons =
        {
            new[] { "EvvirelExport", "Export", typeof(ExportCommand).FullName },
            new[] { "EvvirelNight", "Night export", typeof(NightCommand).FullName },
            new[] { "EvvirelActivate", "Issues", typeof(ActivateCommand).FullName },
            new[] { "EvvirelNewIssue", "New issue", typeof(NewIssueCommand).FullName },
            new[] { "EvvirelLink", "Project link", typeof(LinkCommand).FullName },
        };

        public Result OnStartup(UIControlledApplication application)
        {
            Instance = this;
            dispatcher = Dispatcher.CurrentDispatcher;
            HostApp.set(HostApp.Runtime.REVIT, HostApp.Id.Revit, false);
            Logging.InitializeTraceListener();

            application.CreateRibbonTab("Evvirel");
            RibbonPanel panel = application.CreateRibbonPanel("Evvirel", "Evvirel");
            string assembly = typeof(RevitToEvvirel).Assembly.Location;
            foreach (var b in buttons)
                panel.AddItem(new PushButtonData(b[0], b[1], assembly, b[2]));

            appMaster = new AppRevitMaster("Revit " + application.ControlledApplication.VersionNumber);
            ServiceClient.Singleton.Init(appMaster);
            DorviLin.MarkersApp.Instance = this;
            ServiceClient.Singleton.Begin(30, false);
            // The other apps follow the model open here (a night export waits for its model to be the active one).
            application.ViewActivated += (s, e) => PostActiveDocument(e.Document);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            ServiceClient.Singleton.End();
            DorviLin.MarkersApp.Instance = null;
            Instance = null;
            return Result.Succeeded;
        }

        Document ActiveDocument => uiApp?.ActiveUIDocument?.Document;

        /// <summary>Tells the other apps which model is open here (the ShareGUI offers it for export).</summary>
        void PostActiveDocument(Document doc = null)
        {
            doc = doc ?? ActiveDocument;
            if (doc != null)
                appMaster?.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.CD_ACTIVE_FILE, file_name = doc.PathName, model_name = doc.Title });
        }

        #region buttons
        public void OnButtonExport()
        {
            PostActiveDocument();
            CadMaster.CmdExport();
        }

        public void OnButtonNight()
        {
            PostActiveDocument();
            CadMaster.CmdNight();
        }

        public void OnButtonActivate()
        {
            PostActiveDocument();
            CadMaster.CmdActivate();
        }

        public void OnButtonProjectLink()
        {
            PostActiveDocument();
            CadMaster.CmdProjectLink();
        }

        /// <summary>A new issue seen from the active view (its camera, section box and phase), handed to the viewer.</summary>
        public void OnButtonNewIssue()
        {
            var doc = ActiveDocument;
            if (doc == null || CadMaster.isCmdBusy)
                return;
            PostActiveDocument();
            var marker = new SMarker { guid = System.Guid.NewGuid().ToString() };
            if (doc.ActiveView is View3D view3d)
                Utils.CalculateCameraAs3dView(uiApp, marker, view3d);
            else if (doc.ActiveView is ViewSheet sheet)
                Utils.CalculateCameraBySheet(uiApp, marker, sheet, new XYZ((sheet.Outline.Min.U + sheet.Outline.Max.U) / 2, (sheet.Outline.Min.V + sheet.Outline.Max.V) / 2, 0));
            else
                return;
            CadMaster.CmdNewIssue(new SMarkerApi { code = SMarkerApi.Code.MarkerNew, marker = marker, file_name = doc.PathName, model_name = doc.Title });
        }
        #endregion

        #region service requests (run on the dispatcher)
        /// <summary>
        /// Exports the active model as the ShareGUI asked (ExportArgs): the scenes of the model and its
        /// links, its 3D view (meshes, materials, properties, levels, grids, lights), views and sheets, and a
        /// preview; the result goes back through the progress bar's answer.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            SLog.Flush();
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = "Protocol conflict" }));
                return;
            }

            ExportArgs args;
            try
            {
                args = ExportArgs.Deserialize(data);
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = ex.ToString() }));
                return;
            }

            exportProgress = new ProgressBar(this, answer, progress);
            ResultInfo result;
            // A night export deletes what fails a transaction (Utils.OnFailuresProcessing) and, if its
            // options say so, answers the host's dialogs by itself (HookManager).
            Utils.IsNightExport = args.is_night;
            HookManager.m_force_suppress_enabled = args.export_params != null && args.export_params.night_suppress_all_popups;
            try
            {
                Utils.Hook_Wnd = new HookManager();
                result = Export(args, ActiveDocument);
            }
            catch (Exception ex)
            {
                Log.WriteError("OnExport", ex);
                result = ResultInfo.FromException(ex, "Export");
            }
            Utils.Hook_Wnd?.UnHook();
            Utils.IsNightExport = false;
            exportProgress.End(result, "Revit");
        }

        ResultInfo Export(ExportArgs args, Document doc)
        {
            if (doc == null)
                return new ResultInfo(amazon.lib.Result.NotFound, "No model is open");
            ExportParams p = args.export_params ?? new ExportParams { model3d = true };
            Utils.UIApp = uiApp;
            if (args.is_night && doc.IsWorkshared)
                doc = OpenForNight(doc, p);
            Utils.UIDoc = uiApp.ActiveUIDocument;
            Utils.ClearDocNameCache();

            View3D view = FindView(doc, p);
            if (p.model3d && view == null)
                return new ResultInfo(amazon.lib.Result.NotFound, "No 3D view to export");

            var sceneDesc = view != null ? SceneDesc.NewProjectDesc(view, doc) : SceneDesc.NewSceneDesc();
            vimexp.Project project = InitialProject.OpenProject(args, sceneDesc.data, Utils.getSiteLocation(doc));
            if (project == null)
                return new ResultInfo(amazon.lib.Result.Fail, "Can't open the project");
            project.UpdateCurrentCadBasePoints(Utils.GetModelBasePoints(doc));

            // One scene per document: the model and each loaded link under the document that links it.
            var doc2bind = new Dictionary<string, ulong>();
            Utils.traverseLinkDocsWithParent(null, doc, null, null, (link, d, transform, parent) =>
            {
                if (d == null)
                    return parent;
                var scene = project.AddScene(Utils.GetDocSceneId(d), d.PathName, Utils.fromTransform(transform), parent);
                doc2bind[Utils.GetDocId(d)] = scene.node.unique_id;
                return scene.node;
            });

            bool cancel = false;
            ResultInfo result = ResultInfo.Ok;
            if (p.model3d)
            {
                var selection = args.only_selected ? uiApp.ActiveUIDocument.Selection.GetElementIds() : new List<ElementId>();
                using (var export = new Export(project, doc, selection, args, exportProgress))
                {
                    new CustomExporter(doc, export).Export(view);
                    result = export.Result;
                }
                cancel = exportProgress.isCanceled || !result.IsSucceeded;
                if (!cancel)
                    Utils.CreatePreview();
            }

            if (!cancel && (p.sheets || p.views_within_model))
            {
                var plans = new PlansExporter(project, doc2bind);
                string warning;
                var sheets = SelectedSheets(doc, p);
                var sheetsResult = p.multithreaded_export
                    ? plans.MT_GetListOfPlans2D(p, sheets, doc, exportProgress, out warning)
                    : plans.GetListOfPlans2D(p, sheets, doc, exportProgress, out warning);
                if (!string.IsNullOrEmpty(warning))
                    Log.Write("Sheets: {0}", warning);
                InitialProject.planesExp = plans;
                // NotSince: no sheet to print (views only, or none printable); the views and the scene still go in.
                if (!sheetsResult.IsSucceeded && sheetsResult.res != amazon.lib.Result.NotSince)
                    result = sheetsResult;
                // A vector sheet's thumbnail is made by the preview generator; the project takes a sheet only with its thumbnail.
                Previews_WaitUntilFinished();
                cancel = exportProgress.isCanceled || !result.IsSucceeded;
            }

            var closed = InitialProject.Close(cancel, p.model3d);
            if (args.is_night && p.night_sync_with_central_relinquish)
                Utils.RelinqishAllWorkSharedDocuments();
            return result.IsSucceeded ? closed : result;
        }

        /// <summary>
        /// A night export of a workshared model opens it again as the night options ask: with the
        /// worksets chosen (ids as OnGetViews lists them) and the latest of the central model.
        /// </summary>
        Document OpenForNight(Document doc, ExportParams p)
        {
            var env = new ExportNightEnv
            {
                path = doc.PathName,
                view_uuid = p.view_uuid,
                worksetUUIDs = (p.night_worksets ?? new List<ExportWorkset>()).Select(w => w.uuid).ToList(),
                suppress_popups = p.night_suppress_all_popups,
                sync_with_central_relinquish = p.night_sync_with_central_relinquish,
            };
            var opened = SheetUtils.OpenAndActivate(env, uiApp);
            return opened != null ? opened.Document : doc;
        }

        /// <summary>The 3D view the export asks for (by unique id, then name), else the active one, else the first printable 3D view.</summary>
        static View3D FindView(Document doc, ExportParams p)
        {
            var views = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate).ToList();
            return views.FirstOrDefault(v => !string.IsNullOrEmpty(p.view_uuid) && v.UniqueId == p.view_uuid)
                ?? views.FirstOrDefault(v => !string.IsNullOrEmpty(p.view) && v.Name == p.view)
                ?? Utils.Get3DView(doc)
                ?? views.FirstOrDefault(v => v.CanBePrinted);
        }

        /// <summary>
        /// The sheets chosen in the sheets window (ids in their documents, or unique ids), or all of
        /// them; those of linked models when the choice takes them.
        /// </summary>
        static List<ViewSheet> SelectedSheets(Document doc, ExportParams p)
        {
            var sheets = new List<ViewSheet>();
            if (!p.sheets)
                return sheets;
            Utils.getDocsSheets(doc, sheets, !p.sheets_from_linked_docs, (s, docName, percent) => !p.all_sheets && !IsChosen(p, s, docName));
            return sheets;
        }

        static bool IsChosen(ExportParams p, ViewSheet sheet, string docName)
        {
            if (p.string_sheets != null && p.string_sheets.Contains(sheet.UniqueId))
                return true;
            for (int j = 0; p.int_sheets != null && j < p.int_sheets.Count; ++j)
            {
                int doc = p.int_sheets_doc_id != null && j < p.int_sheets_doc_id.Count ? p.int_sheets_doc_id[j] : -1;
                if (p.int_sheets[j] == sheet.Id.IntegerValue && (doc < 0 || p.docs_sheets == null || doc >= p.docs_sheets.Count || p.docs_sheets[doc] == docName))
                    return true;
            }
            return false;
        }

        /// <summary>The 3D views the export may use and the user worksets (for the night export's options).</summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var doc = ActiveDocument;
            var info = new ExportNightViewsAndWorksets { views = new List<ExportWorkset>(), worksets = new List<ExportWorkset>() };
            if (doc != null)
            {
                foreach (View3D v in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => v.CanBePrinted && !v.IsTemplate))
                    info.views.Add(new ExportWorkset { name = v.Name, uuid = v.UniqueId });
                if (doc.ActiveView is View3D active)
                    info.current_view = new ExportWorkset { name = active.Name, uuid = active.UniqueId };
                if (doc.IsWorkshared)
                    foreach (Workset w in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                        info.worksets.Add(new ExportWorkset { name = w.Name, uuid = w.Id.IntegerValue.ToString() });
            }
            answer(info.SerializeToBytes());
        }

        /// <summary>The linked models and where they sit in the model (for merging scenes into a project).</summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var merge = new CadMergeData { models = new List<CadModelMergeData>() };
            var doc = ActiveDocument;
            int index = 0;
            if (doc != null)
                Utils.traverseLinkDocsWithParent(null, doc, null, null, (link, d, transform, parent) =>
                {
                    if (d != null)
                        merge.models.Add(new CadModelMergeData
                        {
                            file_name = d.PathName,
                            cad_model_id = Utils.GetDocSceneId(d),
                            display_name = d.Title,
                            cad_transform = Utils.fromTransform(transform) ?? Transform_d.CreateIdentity(),
                            traverse_index = index++,
                        });
                    return parent;
                });
            answer(CadMergeData.SerializeToBytes(merge));
        }

        /// <summary>The sheets window: the sheets of the model and its links; the user's choice goes back in the export's parameters.</summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var args = ExportSheetsDialog.Deserialize(data);
            var p = args.export_params ?? ExportParams.Deserialize(new byte[0]);
            var doc = ActiveDocument;
            if (doc == null)
            {
                answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = p, is_cancel = true }));
                return;
            }
            var sheets = new List<ViewSheet>();
            Utils.getDocsSheets(doc, sheets);
            var window = new SheetsWindow(sheets, uiApp.ActiveUIDocument, p);
            window.sing0.updateProperties(args.is_online, args.avatarUrl);
            bool? ok = window.ShowDialog();
            if (window.CaughtException == null)
                window.makeResult2(p);
            answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = p, is_cancel = ok != true || window.CaughtException != null, is_prev = window.prev }));
        }

        /// <summary>An issue the viewer shows in Revit: its camera, section box, phase and element filters on the active 3D view.</summary>
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.MarkerView:
                    answer(ShowMarker(In.marker, (SMarkerViewFlags)In.changed_fields));
                    break;
                case SMarkerApi.Code.RPC_LOCKSTATE:
                    break;
                default:
                    answer(null);
                    break;
            }
        }

        SMarkerApi ShowMarker(SMarker marker, SMarkerViewFlags flags)
        {
            var reply = new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker, result = -1 };
            var doc = ActiveDocument;
            var view = doc == null ? null : Utils.Get3DView(doc);
            if (view == null || marker == null || CadMaster.isCmdBusy)
                return reply;
            using (var t = new Transaction(doc, "Evvirel issue"))
            {
                t.Start();
                Utils.SetFilters(view, doc, marker, flags);
                Utils.SetCameraForBCF(doc, view, marker, null);
                if (marker.phase_select != null)
                    Phases.SetPhaseForView(view, doc, marker.phase_select);
                t.Commit();
            }
            uiApp.ActiveUIDocument.RefreshActiveView();
            reply.result = 0;
            return reply;
        }
        #endregion

        #region sheet files: previews and PDF made by the service's preview app
        public void Previews_SetProjectPath(string projectFolder)
        {
            if (CadMaster != null)
                CadMaster.ProjectPath = projectFolder;
        }

        void Previews_WaitUntilFinished()
        {
            var finished = new System.Threading.ManualResetEvent(false);
            CadMaster?.CmdWaitPreview(() => finished.Set());
            while (CadMaster != null && !finished.WaitOne(1000))
                exportProgress.Step(-1, "Waiting for thumbnails");
        }

        public void Previews_Request(string dwfxPath, string thumbPath) => CadMaster?.CmdRequestPreview(dwfxPath, thumbPath);

        public void ConvertDwfToPdf_Request(string dwfPath, string pdfPath, string thumbPath) => CadMaster?.CmdRequestConvertDwfToPdf(dwfPath, pdfPath, thumbPath);
        #endregion

        public void ExitApp(bool isOk)
        {
            exportProgress = null;
        }
    }
}
