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

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitPlugin.Tests
{
    /// <summary>A Revit session that has loaded the add-in (once per process, as the host does).</summary>
    public class RevitSession
    {
        public readonly UIApplication Session = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        public readonly UIControlledApplication Host;
        public readonly RevitToEvvirel Addin = new RevitToEvvirel();

        public RevitSession()
        {
            // No service runs here: the add-in's connection attempts fail at once.
            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", "1");
            Host = new UIControlledApplication(Session);
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, Addin.OnStartup(Host));
        }
    }

    /// <summary>The Revit add-in as the host loads it: its application starts, the Export button is pressed, the export request arrives from the ShareGUI.</summary>
    public class ExportJobTests : IClassFixture<RevitSession>, IDisposable
    {
        readonly string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
        readonly string folder = Path.Combine(Path.GetTempPath(), "revit-" + Path.GetRandomFileName());
        readonly RevitSession revit;
        readonly RevitToEvvirel addin;
        readonly House house;

        public ExportJobTests(RevitSession revit)
        {
            this.revit = revit;
            addin = revit.Addin;
            Directory.CreateDirectory(folder);
            ralveto.Utils.GlobalConfig.WorkingFolder = folder;
            house = new House(revit.Session, folder);
        }

        public void Dispose()
        {
            house.Doc.Close(false);
            ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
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
            var frame = new DispatcherFrame();
            addin.dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            Assert.NotNull(answer);
            return ExportArgs.Deserialize(answer);
        }

        [Fact]
        public void ExportButton_ThenTheShareGuiRequest_WritesTheModelAsAProjectScene()
        {
            Assert.Equal(5, revit.Host.Panels.Values.Single().Items.Count);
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
            }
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
