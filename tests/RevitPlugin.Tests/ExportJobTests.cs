using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorviLin;
using Evvirel;
using ralveto.db;
using SQLite;
using vim;
using Xunit;

namespace RevitPlugin.Tests
{
    /// <summary>A Revit session that has loaded the add-in (once per process, as the host does); the add-in joins the service played by HostPlugins.Tests' Service, whose app makes the sheets' previews.</summary>
    public class RevitSession : HostPlugins.Tests.Service
    {
        /// <summary>Where the add-in records this program as a CAD the service may start (it adds it when missing).</summary>
        const string CadKey = @"SOFTWARE\Daltalia LLC\Evvirel4\CADs\Revit 2020";
        readonly bool hadCadKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CadKey) != null;
        public string Folder => WorkingFolder;
        public readonly UIApplication Session = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        public readonly UIControlledApplication Host;
        public readonly RevitToEvvirel Addin = new RevitToEvvirel();

        public RevitSession() : base(AppType.Revit)
        {
            Host = new UIControlledApplication(Session);
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, Addin.OnStartup(Host));
            WaitJoined();
        }

        protected override void Unload()
        {
            Addin.OnShutdown(Host);
            ralveto.Utils.LogHelper.CloseLog();
            if (!hadCadKey)
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(CadKey, false);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>The Revit add-in as the host loads it: its application starts, the Export button is pressed, the export request arrives from the ShareGUI.</summary>
    public class ExportJobTests : IClassFixture<RevitSession>, IDisposable
    {
        readonly string folder;
        readonly RevitSession revit;
        readonly RevitToEvvirel addin;
        readonly House house;

        public ExportJobTests(RevitSession revit)
        {
            this.revit = revit;
            addin = revit.Addin;
            folder = Path.Combine(revit.Folder, Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            house = new House(revit.Session, folder);
        }

        public void Dispose()
        {
            house.Doc.Close(false);
        }

        /// <summary>The project and CAD document the ShareGUI makes before it asks the CAD app to export.</summary>
        static ExportArgs PrepareExport(string name, ExportParams exportParams)
        {
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(name)))
            {
                Assert.NotNull(prj.initProjectV4("House"));
                prj.Prj4_selectViewerRevision();
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                var cad = prj.Prj4_AddCad(new List<string> { "Models", "house.rvt" });
                return new ExportArgs { project_folder_name = name, project_revision_id = prj.currentProjectRev.id, document_cad_id = cad.id, export_params = exportParams };
            }
        }

        /// <summary>The user presses Export on the ribbon: the add-in asks the ShareGUI for its export dialog (no service here, so nothing answers).</summary>
        void PressExport()
        {
            string message = null;
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, new ExportCommand().Execute(new ExternalCommandData(house.Session), ref message, new ElementSet()));
        }

        /// <summary>What the service does with the ShareGUI's export request: the Revit app's rpcExport, run on Revit's dispatcher.</summary>
        ExportArgs RequestExport(ExportArgs args)
        {
            byte[] answer = null;
            var master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
            master.rpcExport(null, ExportArgs.SerializeToBytes(args), a => answer = a, new ralveto.ProgressAsync(null, false));
            Pump();
            Assert.NotNull(answer);
            return ExportArgs.Deserialize(answer);
        }

        /// <summary>Runs what the add-in queued on Revit's dispatcher.</summary>
        void Pump()
        {
            var frame = new DispatcherFrame();
            addin.dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        [Fact]
        public void ExportButton_ThenTheShareGuiRequest_WritesTheModelAsAProjectScene()
        {
            Assert.Equal(5, revit.Host.Panels.Values.Single().Items.Count);
            Assert.StartsWith("revit_", Path.GetFileName(ralveto.Utils.LogHelper.LogFilePath));
            PressExport();
            Assert.Same(house.Session, addin.uiApp);

            var args = PrepareExport("house", new ExportParams { model3d = true, levels = true, grids = true, positioning = PositioningType.PROJECT_BASE });
            var reply = RequestExport(args);
            Assert.Equal(0, reply.res);

            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("house")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                var node = cad.link.root;
                Assert.Equal(2u, node.stats.objects);
                string dbPath = cad.property.FullLocalPathByIndex(node.index);
                var def = ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                Assert.Contains(def.materials, m => m.name == "Brick");
                Assert.Equal("Level 1", def.levels.Single().name);
                Assert.Equal("A", def.grids.Single().name);
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'north wall'"));
                Assert.True(File.Exists(back.Prj4_GetTrumbUrlOrFilePath()));
            }
        }

        [Fact]
        public void SheetsExport_WritesTheSheetImageAndTheModelViewpoint()
        {
            var section = house.Doc.Add(new ViewSection { Name = "Section A" });
            PressExport();
            // The export dialog's choice: the sheet goes out as an image.
            var args = PrepareExport("sheets", new ExportParams { model3d = true, sheets = true, all_sheets = true, views_within_model = true, positioning = PositioningType.PROJECT_BASE,
                int_image_sheets = new List<int> { house.Sheet.Id.IntegerValue } });
            var reply = RequestExport(args);
            Assert.True(reply.res == 0, reply.error_message + "\n" + amazon.lib.Log.FullLog(0));
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("sheets")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var sheet = back.GetListSheets().Single();
                Assert.Equal("A101", sheet.sheet.number);
                Assert.Equal("Ground floor", sheet.sheet.name);
                Assert.Equal("Level 1", sheet.sheet.viewPorts.Single().viewRange.LevelCut.Name);
                Assert.True(File.Exists(sheet.LocalPath));
                // The 3D view is kept as the home view; the section (not 3D) stays out.
                Assert.Equal("{3D}", back.HomeViewPoint.sViewPoint.name);
                Assert.Null(back.GetViewPoint(section.UniqueId));
            }
        }

        /// <summary>A vector sheet (DWFX) goes in once the service's preview generator has made its thumbnail, which the export waits for.</summary>
        [Fact]
        public void VectorSheet_WaitsForItsThumbnail()
        {
            PressExport();
            var args = PrepareExport("vector", new ExportParams { model3d = true, sheets = true, all_sheets = true, positioning = PositioningType.PROJECT_BASE });
            var reply = RequestExport(args);
            Assert.True(reply.res == 0, reply.error_message);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("vector")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                Assert.Equal("A101", back.GetListSheets().Single().sheet.number);
            }
        }

        /// <summary>Views without sheets: PlansExporter has no sheet to print (NotSince); the model still goes in.</summary>
        [Fact]
        public void ViewsWithoutSheets_ExportTheSceneAndViews()
        {
            PressExport();
            var args = PrepareExport("views", new ExportParams { model3d = true, views_within_model = true, positioning = PositioningType.PROJECT_BASE });
            var reply = RequestExport(args);
            Assert.True(reply.res == 0, reply.error_message);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("views")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                Assert.Equal(2u, back.Prj4_GetCads().Single(c => c.id == args.document_cad_id).link.root.stats.objects);
            }
        }

        /// <summary>
        /// The sheets window as the ShareGUI's rpcRequestSheets opens it (its screen does not run here,
        /// its choice does): sheets grouped by a parameter, one group checked and its sheet set to go
        /// out as an image; the choice, sent to the ShareGUI and back, exports that sheet alone.
        /// </summary>
        [Fact]
        public void SheetsWindowChoice_GoesThroughTheShareGuiIntoTheExport()
        {
            house.Sheet.AddParameter(new Parameter("Discipline", StorageType.String, "Architecture"));
            var upper = house.Doc.Add(new ViewSheet { Name = "First floor", SheetNumber = "A102" });
            upper.AddParameter(new Parameter("Discipline", StorageType.String, "Structure"));
            PressExport();
            var p = ExportParams.Deserialize(new byte[0]);
            p.sheets = true;

            var sheets = new List<ViewSheet>();
            Evvirel.Utils.getDocsSheets(house.Doc, sheets);
            var choice = new SheetsChoice(sheets, house.Session.ActiveUIDocument, p);
            choice.prepareSheetData(sheets, true);
            choice.Async_CollectUISheets(choice.treeSelection).Wait();
            Assert.Contains("Discipline", choice.selectableCategories);
            choice.Nodes = new System.Collections.ObjectModel.ObservableCollection<SNode>();
            Assert.Equal(false, choice.updateTree("Discipline"));
            var structure = choice.Nodes.Single().Children.Single(n => n.Text == "Structure");
            CheckBoxId.checkBoxId = "IsChecked";
            structure.IsChecked = true;
            CheckBoxId.checkBoxId = "IsVectorChecked";
            structure.Children.Single().IsVectorChecked = false;
            Assert.Null(choice.Nodes.Single().IsChecked);
            choice.makeResult();
            choice.makeResult2(p);

            var back = ExportParams.Deserialize(ExportParams.SerializeToBytes(p));
            Assert.Equal(new[] { upper.Id.IntegerValue }, back.int_sheets);
            Assert.False(back.all_sheets);
            Assert.Equal("Discipline", back.sheetGroup.name);
            Assert.False(back.IsSheetSetUsed());
            var args = PrepareExport("chosen", back);
            var reply = RequestExport(args);
            Assert.True(reply.res == 0, reply.error_message);
            using (var project = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("chosen")))
            {
                project.Prj4_SelectRevisonById(args.project_revision_id);
                Assert.Equal("A102", project.GetListSheets().Single().sheet.number);
            }
        }

        /// <summary>The sheets window collects again (the linked-documents box toggled): each category is offered once.</summary>
        [Fact]
        public void SheetsWindowChoice_CollectedAgain_OffersEachCategoryOnce()
        {
            var sheets = new List<ViewSheet>();
            Evvirel.Utils.getDocsSheets(house.Doc, sheets);
            var choice = new SheetsChoice(sheets, house.Session.ActiveUIDocument, ExportParams.Deserialize(new byte[0]));
            choice.prepareSheetData(sheets, true);
            choice.Async_CollectUISheets(choice.treeSelection).Wait();
            var first = choice.selectableCategories.ToList();
            choice.Async_CollectUISheets(choice.treeSelection).Wait();
            Assert.Equal(first, choice.selectableCategories);
        }

        /// <summary>
        /// A night export (asked by the ShareGUI's schedule once the model it names is the one open
        /// here, which the add-in tells on each view activated) of a workshared model opens it with the
        /// worksets the night options chose among those the add-in listed, exports what they hold, and
        /// gives back what it borrowed from the central model.
        /// </summary>
        [Fact]
        public void NightExport_OpensTheChosenWorksetsAndRelinquishes()
        {
            Assert.Equal(house.Doc.PathName, ((AppCadMasterClient)ServiceClient.Singleton.appMaster).documentActive);
            house.Doc.IsWorkshared = true;
            var walls = house.Doc.WorksetTable.Add("Walls");
            var lights = house.Doc.WorksetTable.Add("Lights");
            house.Wall.WorksetId = walls.Id;
            new FilteredElementCollector(house.Doc).OfClass(typeof(FamilyInstance)).First().WorksetId = lights.Id;
            string message = null;
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, new NightCommand().Execute(new ExternalCommandData(house.Session), ref message, new ElementSet()));
            byte[] views = null;
            addin.OnGetViews(null, null, a => views = a);
            var options = ExportNightViewsAndWorksets.Deserialize(views);

            var args = PrepareExport("night", new ExportParams { model3d = true, positioning = PositioningType.PROJECT_BASE, view_uuid = options.current_view.uuid,
                night_worksets = options.worksets.Where(w => w.name == "Walls").ToList(), night_sync_with_central_relinquish = true });
            args.is_night = true;
            var reply = RequestExport(args);

            Assert.True(reply.res == 0, reply.error_message);
            Assert.False(lights.IsOpen, amazon.lib.Log.FullLog(0));
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("night")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                Assert.Equal(1u, back.Prj4_GetCads().Single(c => c.id == args.document_cad_id).link.root.stats.objects);
            }
            Assert.Contains("Document Relinquish: " + house.Doc.PathName, amazon.lib.Log.FullLog(0));
        }

        /// <summary>
        /// View filters whose rules name a built-in parameter (a string rule on Mark, an id rule on
        /// Phase) colour the linked model's walls that match them, though the linked model's first
        /// wall has neither parameter.
        /// </summary>
        [Fact]
        public void ViewFilter_OnALinkedModel_ColoursItsMatchingElement()
        {
            var walls = new Category(BuiltInCategory.OST_Walls, "Walls");
            var annex = revit.Session.Application.NewProjectDocument(Path.Combine(folder, "annex.rvt"));
            foreach (var parameter in new[] { null, new Parameter("Mark", StorageType.String, "M1", BuiltInParameter.ALL_MODEL_MARK), new Parameter("Phase", StorageType.ElementId, new ElementId(7), BuiltInParameter.VIEW_PHASE) })
            {
                var wall = annex.Add(new Wall { Name = "Annex wall", Category = walls });
                if (parameter != null)
                    wall.AddParameter(parameter);
                wall.Geometry.Add(new KeyValuePair<ElementId, PolymeshTopology>(ElementId.InvalidElementId, House.Box(0, 0, 0, 4, 1, 3)));
                wall.BoundingBox = new Autodesk.Revit.DB.BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(4, 1, 3) };
            }
            var linkType = house.Doc.Add(new RevitLinkType { Name = "annex.rvt", LinkDocument = annex });
            house.Doc.Add(new RevitLinkInstance { Name = "annex.rvt", Category = new Category(BuiltInCategory.OST_RvtLinks, "RVT Links"), TypeId = linkType.Id, Transform = Transform.CreateTranslation(new XYZ(20, 0, 0)) });
            using (var t = new Transaction(house.Doc, "filter"))
            {
                t.Start();
                var marked = ParameterFilterElement.Create(house.Doc, "Marked", new List<ElementId> { walls.Id },
                    new List<FilterRule> { ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.ALL_MODEL_MARK), "M1", false) });
                var phased = ParameterFilterElement.Create(house.Doc, "Phased", new List<ElementId> { walls.Id },
                    new List<FilterRule> { ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.VIEW_PHASE), new ElementId(7)) });
                foreach (var filter in new[] { marked, phased })
                    house.View.SetFilterOverrides(filter.Id, new OverrideGraphicSettings().SetProjectionFillPatternId(new ElementId(1)).SetProjectionFillColor(new Autodesk.Revit.DB.Color(255, 0, 0)));
                t.Commit();
            }
            PressExport();

            var args = PrepareExport("linked", new ExportParams { model3d = true, positioning = PositioningType.PROJECT_BASE });
            var reply = RequestExport(args);
            annex.Close(false);

            Assert.True(reply.res == 0, reply.error_message);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("linked")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                var scenes = Directory.GetFiles(Path.GetDirectoryName(Path.GetDirectoryName(cad.property.FullLocalPathByIndex(cad.link.root.index))), "*.vimexp", SearchOption.AllDirectories);
                var materials = scenes.Select(ReadSceneDef).SelectMany(def => def.materials).Select(m => m.name).ToList();
                Assert.Contains("Marked", materials);
                Assert.Contains(materials, m => m.Contains("Phased"));
            }
        }

        /// <summary>A view filter of two rules (Mark and Phase) colours the linked model's wall that has both values.</summary>
        [Fact]
        public void ViewFilterOfTwoRules_OnALinkedModel_ColoursTheWallMatchingBoth()
        {
            var walls = new Category(BuiltInCategory.OST_Walls, "Walls");
            var annex = revit.Session.Application.NewProjectDocument(Path.Combine(folder, "annex.rvt"));
            var wall = annex.Add(new Wall { Name = "Annex wall", Category = walls });
            wall.AddParameter(new Parameter("Mark", StorageType.String, "M1", BuiltInParameter.ALL_MODEL_MARK));
            wall.AddParameter(new Parameter("Phase", StorageType.ElementId, new ElementId(7), BuiltInParameter.VIEW_PHASE));
            wall.Geometry.Add(new KeyValuePair<ElementId, PolymeshTopology>(ElementId.InvalidElementId, House.Box(0, 0, 0, 4, 1, 3)));
            var linkType = house.Doc.Add(new RevitLinkType { Name = "annex.rvt", LinkDocument = annex });
            house.Doc.Add(new RevitLinkInstance { Name = "annex.rvt", Category = new Category(BuiltInCategory.OST_RvtLinks, "RVT Links"), TypeId = linkType.Id, Transform = Transform.CreateTranslation(new XYZ(20, 0, 0)) });
            using (var t = new Transaction(house.Doc, "filter"))
            {
                t.Start();
                var both = ParameterFilterElement.Create(house.Doc, "Marked and phased", new List<ElementId> { walls.Id }, new List<FilterRule> {
                    ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.ALL_MODEL_MARK), "M1", false),
                    ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.VIEW_PHASE), new ElementId(7)) });
                house.View.SetFilterOverrides(both.Id, new OverrideGraphicSettings().SetProjectionFillPatternId(new ElementId(1)).SetProjectionFillColor(new Autodesk.Revit.DB.Color(255, 0, 0)));
                t.Commit();
            }
            PressExport();

            var args = PrepareExport("linked2", new ExportParams { model3d = true, positioning = PositioningType.PROJECT_BASE });
            var reply = RequestExport(args);
            annex.Close(false);

            Assert.True(reply.res == 0, reply.error_message);
            var scenes = Directory.GetFiles(ralveto.ProjectReference.MakeProjectDir("linked2"), "*.vimexp", SearchOption.AllDirectories);
            Assert.Contains(scenes.Select(ReadSceneDef).SelectMany(def => def.materials), m => m.name.Contains("Marked and phased"));
        }

        /// <summary>An export into a project that is not on this computer ends with an error answer.</summary>
        [Fact]
        public void ExportIntoAMissingProject_AnswersAnError()
        {
            PressExport();
            var reply = RequestExport(new ExportArgs { project_folder_name = "missing", export_params = new ExportParams { model3d = true } });
            Assert.NotEqual(0, reply.res);
        }

        /// <summary>An issue the viewer shows in Revit (rpcRequestMarker): its element is framed by the active 3D view's section box, the rest of the model made transparent.</summary>
        [Fact]
        public void IssueFromTheViewer_FramesItsElementInThe3DView()
        {
            PressExport();
            var marker = new SMarker { guid = "issue", selections = new List<SMarker.Selection> { new SMarker.Selection { authoring_tool_id = house.Wall.Id.IntegerValue.ToString() } } };
            var master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
            byte[] answer = null;
            master.rpcRequestMarker(null, SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker, changed_fields = (int)SMarkerViewFlags.HIDE_SCENE }), a => answer = a);
            Pump();

            Assert.Equal(0, SMarkerApi.Deserialize(answer).result);
            Assert.True(house.View.IsSectionBoxActive);
            Assert.True(house.View.GetSectionBox().Max.IsAlmostEqualTo(new XYZ(10, 1, 8)));
            Assert.Contains(house.View.GetFilters(), id => house.Doc.GetElement(id).Name.StartsWith("Evvirel"));

            house.Doc.ActiveView = house.Sheet;
            master.rpcRequestMarker(null, SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker }), a => answer = a);
            Pump();
            Assert.Equal(-1, SMarkerApi.Deserialize(answer).result);
        }

        /// <summary>Reads the scene definition from the trailer of a .vimexp: header at the offset in the last 8 bytes, versions chunk, length-prefixed SceneDef.</summary>
        static vimexp.SceneDef ReadSceneDef(string path)
        {
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                br.BaseStream.Seek(-8, SeekOrigin.End);
                br.BaseStream.Position = br.ReadInt64();
                Assert.Equal("VXP2", new string(br.ReadChars(4)));
                br.ReadInt32();
                int versions = br.ReadInt32();
                br.BaseStream.Position += versions * 4;
                return vimexp.SceneDef.Deserialize(br.ReadBytes(br.ReadInt32()));
            }
        }
    }
}
