/*
 * Connects Navisworks to the local service and answers its requests. Reading Instance the first
 * time creates and starts the plug-in. Starting registers it as the markers app, connects an
 * AppNavisMaster client and broadcasts which document file is open, both now and whenever the
 * active document changes. The ribbon buttons forward to commands on that client; a new issue
 * carries two renders of the current view plus its camera and sections. Clash results are sent in
 * two passes, a short list to choose from and then full issues with their grid location, items,
 * camera and comments. Edited issues are matched back to their results by clash guid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using amazon.lib;
using ralveto;
using DorviLin;
using vim;
using Application = Autodesk.Navisworks.Api.Application;

namespace Evvirel
{
    /// <summary>Global access to the running plug-in (the ribbon handler and AppNavisMaster reach it here).</summary>
    public class MarkersApp
    {
        /// <summary>
        /// Reading this has the same effect as reading NavisToEvvirel.Instance, so it can create
        /// and start the plug-in.
        /// </summary>
        public static NavisToEvvirel Instance { get { return NavisToEvvirel.Instance; } }
    }

    /// <summary>
    /// The Navisworks plug-in's application: started by the first use of the ribbon (Instance), on
    /// Navisworks' thread. It joins the local service as the Navisworks app, hands itself to
    /// DorviLin.MarkersApp and answers the other apps' requests (export, views, issues, clashes)
    /// on that thread.
    /// </summary>
    public partial class NavisToEvvirel : IMarkersApp, IProgressBarHolder
    {
        /// <summary>The two clash requests of the ShareGUI: the list of tests and results, then the results chosen, in full.</summary>
        public enum ClashesGetPass { Short, Full }

        static NavisToEvvirel instance;

        public static NavisToEvvirel Instance
        {
            get
            {
                // Start stores the object in instance as its first step, so the discarded new
                // object stays reachable and later reads return it without starting another.
                if (instance == null)
                    new NavisToEvvirel().Start();
                return instance;
            }
        }

        /// <summary>
        /// Set in Start to the dispatcher of the thread that first read Instance.
        /// </summary>
        public Dispatcher dispatcher { get; private set; }

        public AppNavisMaster appMaster = null;

        /// <summary>
        /// Set while an export runs; OnExport answers "Protocol conflict" instead of exporting when
        /// it is already non-null.
        /// </summary>
        public ProgressBar exportProgress { get; set; }

        /// <summary>
        /// Export3D replaces this for each export and also hands it to InitialProject.planesExp.
        /// </summary>
        public static VSHEETS vsheets = null;

        void Start()
        {
            instance = this;
            dispatcher = Dispatcher.CurrentDispatcher;
            DorviLin.MarkersApp.Instance = this;
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Navisworks, false);
            SLog.Write("Navisworks plugin, API {0}.{1}", Application.Version.ApiMajor, Application.Version.ApiMinor);
            // The client has to exist before ServiceClient is initialised with it and begun.
            appMaster = new AppNavisMaster(AppType.Navisworks, AppCadMasterClient.GetClientRegestryName());
            ServiceClient.Singleton.Init(appMaster);
            ServiceClient.Singleton.Begin(30);

            // The other apps follow the model open here (the issue tracker links to it).
            Application.ActiveDocumentChanged += (s, e) => DocumentActivated();
            // The event only reports later changes, so the document that is already open when the
            // plug-in starts is announced here.
            DocumentActivated();
        }

        /// <summary>
        /// Only the file name, without its folder, of the last file announced as active; null when
        /// no document is open or it has never been saved.
        /// </summary>
        string activeFile;

        void DocumentActivated()
        {
            Document doc = Application.ActiveDocument;
            string file = doc == null || string.IsNullOrEmpty(doc.FileName) ? null : Path.GetFileName(doc.FileName);
            // Switching from A.nwd to B.nwd broadcasts CD_CLOSED_FILE for A and then
            // CD_ACTIVE_FILE for B. Going to an unsaved document sends only the close. Activating
            // A again while A is current sends only the active message.
            if (activeFile != null && activeFile != file)
                appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.CD_CLOSED_FILE, file_name = activeFile, result = (int)Result.Ok });
            activeFile = file;
            if (file != null)
                appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.CD_ACTIVE_FILE, file_name = file, result = (int)Result.Ok });
        }

        public void ExitApp(bool isOk)
        {
        }

        #region commands

        /// <summary>Asks the service to start an export of the open model (the export dialog comes back as OnExport).</summary>
        public void OnButtonExport()
        {
            appMaster.CmdExport();
        }

        /// <summary>A new issue at the current view: a picture of the view, its camera and sections.</summary>
        public void OnButtonNewIssue()
        {
            appMaster.CmdNewIssue(new SMarkerApi { code = SMarkerApi.Code.MarkerNew, marker = CreateMarker(), result = 0 });
        }

        internal SMarker CreateMarker()
        {
            var marker = new SMarker { GUID = Guid.NewGuid(), version = 1 };
            Document doc = Application.ActiveDocument;
            // Two separate renders: a 1024x768 original and a 248x176 small picture. Each is
            // encoded as PNG and disposed once the snapshot holds the bytes.
            using (var image = doc.GenerateImage(ImageGenerationStyle.Scene, 1024, 768))
            using (var small = doc.GenerateImage(ImageGenerationStyle.Scene, 248, 176))
                marker.snapshot = new SMarker.Snapshot
                {
                    filename = "snapshot.png",
                    buffer_original = Png(image),
                    buffer_small = Png(small),
                    sub_markups_type = 0,
                };
            // Adds the camera and section cuts of the same current view to the marker.
            MarkerOfView(marker);
            return marker;
        }

        static byte[] Png(System.Drawing.Bitmap image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                // ToArray copies the whole buffer whatever the stream's position is, so no rewind
                // is needed after Save.
                return ms.ToArray();
            }
        }

        public void OnButtonActivate()
        {
            appMaster.CmdActivate();
        }

        /// <summary>Asks the service for the clash import (its window then asks rpcRequestClashes).</summary>
        public void OnButtonClashes()
        {
            appMaster.CmdClashes();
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

        #region clashes

        /// <summary>
        /// The clash results as issues. Short: every result of every test, named and with its status
        /// (the ShareGUI's list to choose from). Full: the results asked for (all when none are
        /// named), each with its items, location, camera on the enlarged clash box and its comments.
        /// </summary>
        public void OpClashesGet(ClashesGetPass pass, List<SMarker> requested, bool import_xml, bool box_height_as_level, float clash_box_scale, Action<SMarkerApi> answer)
        {
            // The failure answer carries the pass's code as well, so the caller can tell which
            // request failed.
            var code = pass == ClashesGetPass.Short ? SMarkerApi.Code.ClashesGetShort : SMarkerApi.Code.ClashesGetFull;
            // Reads the main document rather than the active one. Without a document or clash data
            // the answer is -1 and carries no markers.
            DocumentClash clash = Application.MainDocument == null ? null : Application.MainDocument.GetClash();
            if (clash == null)
            {
                answer(new SMarkerApi { code = code, result = -1 });
                return;
            }
            // A null set means no filter. Requested markers without clash data add no guids, so a
            // request made only of such markers gives an empty set, and every result is then
            // skipped.
            var wanted = requested == null || requested.Count == 0 ? null : new HashSet<string>(requested.Where(m => m.clash != null).Select(m => m.clash.guid));
            var res = new SMarkerApi { code = code, result = (int)SMarkerApi.Result.Ok, markers = new List<SMarker>(), clash_tests = new List<vim.ClashTest>() };
            // Zero or a negative scale becomes 1 before PlaceClash enlarges the clash box.
            if (clash_box_scale <= 0)
                clash_box_scale = 1;
            foreach (var test in clash.TestsData.Tests.OfType<Autodesk.Navisworks.Api.Clash.ClashTest>())
            {
                // Each test is listed even when none of its results pass the filter.
                res.clash_tests.Add(new vim.ClashTest { name = test.DisplayName, guid = test.Guid.ToString() });
                foreach (var item in test.Children)
                {
                    var group = item as ClashResultGroup;
                    // A child is either a group, which yields its results, or a single result, for
                    // which group stays null; a child of any other kind yields nothing.
                    var results = group != null ? group.Children.OfType<ClashResult>() : new[] { item as ClashResult }.Where(r => r != null);
                    foreach (var result in results)
                    {
                        if (wanted != null && !wanted.Contains(result.Guid.ToString()))
                            continue;
                        res.markers.Add(pass == ClashesGetPass.Short
                            ? ClashMarker(test, group, result)
                            : FullClashMarker(test, group, result, box_height_as_level, clash_box_scale));
                    }
                }
            }
            answer(res);
        }

        static SMarker ClashMarker(Autodesk.Navisworks.Api.Clash.ClashTest test, ClashResultGroup group, ClashResult result)
        {
            // The creation time falls back to now when the result has none. A grouped result takes
            // its group's status, and its own status goes into the full item.
            return new SMarker
            {
                GUID = result.Guid,
                guid = result.Guid.ToString(),
                title = result.DisplayName,
                created = result.CreatedTime ?? DateTime.Now,
                assigned = result.AssignedTo,
                clash = new SMarker.Clash
                {
                    name = result.DisplayName,
                    test = test.DisplayName,
                    group = group == null ? "" : group.DisplayName,
                    guid = result.Guid.ToString(),
                    test_guid = test.Guid.ToString(),
                    navisworks_status = (int)(group != null ? group.Status : result.Status),
                    version = (int)Marker.Clash.Version.ClashDetectiveV2,
                    assigned = result.AssignedTo,
                    items = new List<SMarker.ClashItem>(),
                },
            };
        }

        SMarker FullClashMarker(Autodesk.Navisworks.Api.Clash.ClashTest test, ClashResultGroup group, ClashResult result, bool box_height_as_level, float clash_box_scale)
        {
            var marker = ClashMarker(test, group, result);
            string level = null, grid1 = null, grid2 = null;
            // The first grid system that has an intersection near the clash centre gives the level
            // and both grid lines. Later systems are ignored, and when none has an intersection
            // all three stay null.
            foreach (GridSystem gs in Application.MainDocument.Grids.Systems)
            {
                var gi = gs.ClosestIntersection(result.Center);
                if (gi == null)
                    continue;
                level = gi.Level == null ? null : gi.Level.DisplayName;
                grid1 = gi.Line1 == null ? null : gi.Line1.DisplayName;
                grid2 = gi.Line2 == null ? null : gi.Line2.DisplayName;
                break;
            }
            // A result gives exactly one item, which describes both clashing objects.
            marker.clash.items.Add(new SMarker.ClashItem
            {
                distance = (float)result.Distance,
                src0 = SourceFile(result.Item1),
                src1 = SourceFile(result.Item2),
                category0 = Category(result.Item1),
                category1 = Category(result.Item2),
                level = level,
                grid1 = grid1,
                grid2 = grid2,
                authoring_tool_id0 = result.Item1 == null ? null : ClashUtils.TryFindAT_ID(ClashUtils.GetModelType(result.Item1, SourceFile(result.Item1), SceneType.NONE, true), result.Item1),
                authoring_tool_id1 = result.Item2 == null ? null : ClashUtils.TryFindAT_ID(ClashUtils.GetModelType(result.Item2, SourceFile(result.Item2), SceneType.NONE, true), result.Item2),
                name = result.DisplayName,
                navisworks_status = (int)result.Status,
                guid = result.Guid.ToString(),
            });
            // PlaceClash writes the clash centre into items[0], so it must run after the item is
            // added.
            PlaceClash(marker, result, box_height_as_level, clash_box_scale);
            // The comments: the clash's own, then its description (distance, location, items).
            var comments = result.Comments.Select(cm => new ClashComment(cm)).ToList();
            // The description built from level, grids, distance and items comes last, after the
            // clash's own comments.
            comments.Add(new ClashComment(level, grid1, grid2, result.Distance, result.Item1, result.Item2));
            // Each comment gets a fresh GUID, so asking for the same clash twice gives the same
            // text under different comment ids.
            marker.comments = comments.Select(cm => new SMarker.Comment
            {
                GUID = Guid.NewGuid(),
                author = cm.m_user,
                text = cm.m_body,
                created = cm.m_dateTime,
            }).ToList();
            return marker;
        }

        /// <summary>
        /// Walks up from the item to the first ancestor that has a model and returns only that
        /// model's file name. A null item, or one without a model above it, gives null.
        /// </summary>
        static string SourceFile(ModelItem item)
        {
            for (var i = item; i != null; i = i.Parent)
                if (i.HasModel)
                    return Path.GetFileName(i.Model.SourceFileName);
            return null;
        }

        static string Category(ModelItem item)
        {
            if (item == null)
                return null;
            // Element/Category is preferred to Item/Type; when neither is present the item's class
            // display name is used.
            var p = item.PropertyCategories.FindPropertyByDisplayName("Element", "Category") ?? item.PropertyCategories.FindPropertyByDisplayName("Item", "Type");
            return p == null ? item.ClassDisplayName : p.Value.ToDisplayString();
        }

        /// <summary>The issues' status, assignee and new comments written back into the clash results they came from.</summary>
        public void OpClashesUpdate(List<SMarker> markers, List<vim.ClashTest> tests, Action<SMarkerApi> answer)
        {
            // Markers without clash data or without a clash guid are skipped. When two markers
            // share a guid the later one wins, and a null list counts as empty.
            var byGuid = new Dictionary<string, SMarker>();
            foreach (var m in markers ?? new List<SMarker>())
                if (m.clash != null && !string.IsNullOrEmpty(m.clash.guid))
                    byGuid[m.clash.guid] = m;
            // The answer is sent from the updater's callback. It echoes the markers and tests it
            // was given and reports -1 when the update did not succeed.
            ClashUtils.UpdateClashes(byGuid, ok => answer(new SMarkerApi
            {
                code = SMarkerApi.Code.ClashesGetUpd,
                result = ok ? (int)SMarkerApi.Result.Ok : -1,
                markers = markers,
                clash_tests = tests,
            }));
        }

        #endregion
    }
}
