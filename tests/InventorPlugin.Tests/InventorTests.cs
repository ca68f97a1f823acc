/*
 * Drives the Evvirel Inventor add-in against an Inventor object model built in memory, sharing one
 * InventorHost across every test of the inventor collection. InventorHost builds the Application
 * and add-in, activates the add-in through Run and waits until it has joined the service; Unload
 * deactivates it and ends the service client. Each test builds a bracket assembly and activates
 * it. It then clicks the add-in's ribbon button and answers the ShareGUI request, asks for the
 * view list, or sends an export request directly, and checks the answer or the scene written into
 * the project.
 */
using System.IO;
using System.Linq;
using DorviLin;
using HostPlugins.Tests;
using Inventor;
using SQLite;
using vim;
using Xunit;
using Color = Inventor.Color;
using View = Inventor.View;

namespace InventorPlugin.Tests
{
    /// <summary>Inventor with the Evvirel add-in (028: VelraLia.StandardAddInServer) loaded once, joined to the service.</summary>
    public class InventorHost : Service
    {
        public readonly Application App = new Application();
        public readonly VelraLia.StandardAddInServer AddIn = new VelraLia.StandardAddInServer();

        public InventorHost() : base(AppType.Inventor)
        {
            // Activation goes through Run, like every other call into the Inventor model in these
            // tests.
            Run(() => AddIn.Activate(new ApplicationAddInSite(App), true));
            // Blocks until the add-in has joined the service, so no test sends a request before it
            // can be answered.
            WaitJoined();
        }

        /// <summary>The user clicking the Evvirel button the add-in put on a ribbon's Add-Ins tab.</summary>
        public void ClickExport(string ribbon)
        {
            // Single throws unless exactly one panel named Evvirel sits on the Add-Ins tab of the
            // given ribbon, and the next line needs exactly one control on it.
            var panel = App.UserInterfaceManager.Ribbons[ribbon].RibbonTabs["id_AddInsTab"].RibbonPanels.Single(p => p.DisplayName == "Evvirel");
            Run(() => panel.CommandControls.Single().ControlDefinition.Execute());
        }

        protected override void Unload()
        {
            // The add-in is deactivated before the shared service client is ended.
            AddIn.Deactivate();
            ServiceClient.Singleton.End();
        }
    }

    /// <summary>
    /// Every class marked with the "inventor" collection shares this one InventorHost, and xUnit
    /// runs the tests of a collection one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("inventor")]
    public class InventorCollection : ICollectionFixture<InventorHost> { }

    [Collection("inventor")]
    public class InventorTests
    {
        readonly InventorHost host;
        public InventorTests(InventorHost host) { this.host = host; }

        /// <summary>
        /// A bracket assembly: one occurrence of a plate part (two faceted faces, a part number), painted red
        /// on the occurrence, with a supplier attribute, seen by a perspective camera.
        /// </summary>
        static AssemblyDocument Bracket(string folder)
        {
            var plate = new PartDocument { DisplayName = "plate.ipt", FullFileName = Path.Combine(folder, "plate.ipt") };
            plate.PropertySets.Add(new PropertySet { DisplayName = "Design Tracking Properties" });
            plate.PropertySets[0].Add(new Property { DisplayName = "Part Number", Value = "PL-100" });
            var red = new Asset { Name = "red-paint", DisplayName = "Red Paint", CategoryName = "Paint" };
            red.Add(new ColorAssetValue { Name = "generic_diffuse", Value = new Color(255, 0, 0) });
            var body = new SurfaceBody { Name = "Solid1" };
            // A 10 x 10 cm plate: its top and bottom, two triangles each.
            body.Faces.Add(new Face { Coordinates = new double[] { 0, 0, 1, 10, 0, 1, 10, 10, 1, 0, 10, 1 }, Indexes = new[] { 1, 2, 3, 1, 3, 4 } });
            // The bottom face lists its vertices in reverse order (1, 3, 2 and 1, 4, 3) so that it
            // faces the opposite way; indexes are 1-based into the four coordinates.
            body.Faces.Add(new Face { Coordinates = new double[] { 0, 0, 0, 10, 0, 0, 10, 10, 0, 0, 10, 0 }, Indexes = new[] { 1, 3, 2, 1, 4, 3 } });
            plate.ComponentDefinition.SurfaceBodies.Add(body);

            var bracket = new AssemblyDocument { DisplayName = "bracket.iam", FullFileName = Path.Combine(folder, "bracket.iam") };
            bracket.AllReferencedDocuments.Add(plate);
            // The paint is set on the occurrence, not on the part; the export is expected to name
            // the material by its DisplayName, Red Paint.
            var occurrence = new ComponentOccurrence { Name = "Plate:1", Definition = plate.ComponentDefinition, Appearance = red };
            occurrence.AttributeSets.Sets.Add(new AttributeSet { Name = "Supplier" });
            occurrence.AttributeSets.Sets[0].Add(new Inventor.Attribute { Name = "Vendor", ValueType = ValueTypeEnum.kStringType, Value = "Acme Steel" });
            bracket.ComponentDefinition.Occurrences.Add(occurrence);
            // A single view, which the views request lists as the current view.
            bracket.Views.Add(new View());
            return bracket;
        }

        [Fact]
        public void ExportButton_ThenTheShareGuiRequest_WritesTheAssemblyAsAProjectScene()
        {
            // The project revision and CAD entry are created before the assembly is activated.
            var args = host.PrepareExport("inventor-bracket", "bracket.iam", new ExportParams { model3d = true });
            host.Run(() => host.App.Activate(Bracket(host.WorkingFolder)));

            // The button click starts the export, and the host answers the request it raises with
            // these arguments.
            var answer = host.ExportBy(() => host.ClickExport("Assembly"), args);

            Assert.Equal(0, answer.res);
            // Confirms that the add-in sent the export request to the service.
            host.WaitHeard("rpcRequestExport");
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("inventor-bracket")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                var def = Service.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                // The plate, in the occurrence's paint.
                Assert.Equal(1, def.mesh_blobs.count);
                var paint = def.materials.Single(m => m.name == "Red Paint");
                // The 255 red channel arrives as 1, and green as 0.
                Assert.Equal(1f, paint.diffuse_color.x);
                Assert.Equal(0f, paint.diffuse_color.y);
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                {
                    // Exactly one row each: every distinct string is expected once in the
                    // dictionary.
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Plate:1'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'PL-100'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Acme Steel'"));
                }
                Assert.True(System.IO.File.Exists(back.Prj4_GetTrumbUrlOrFilePath()));
                // The home view takes the document's display name here, not "current view" as in
                // the IFC import.
                Assert.Equal("bracket.iam", back.HomeViewPoint.sViewPoint.name);
            }
        }

        /// <summary>The export dialog's views: a document with a single view offers it as the current view.</summary>
        [Fact]
        public void ViewsRequest_OfADocumentWithOneView_ListsTheCurrentView()
        {
            host.Run(() => host.App.Activate(Bracket(host.WorkingFolder)));
            var views = ExportNightViewsAndWorksets.Deserialize(host.Ask("rpcRequestGetViews", null));
            Assert.Equal(new[] { "Current View" }, views.views.Select(v => v.name));
        }

        /// <summary>An occurrence without a readable definition stops the walk: the export fails, not a partial scene as success.</summary>
        [Fact]
        public void Export_OfAnAssemblyWithAnUnreadableOccurrence_AnswersTheFailure()
        {
            var args = host.PrepareExport("inventor-unreadable", "bracket.iam", new ExportParams { model3d = true });
            var bracket = Bracket(host.WorkingFolder);
            // An occurrence with no Definition, added after the plate, which must make the whole
            // export fail.
            bracket.ComponentDefinition.Occurrences.Add(new ComponentOccurrence { Name = "Bolt:1" });
            host.Run(() => host.App.Activate(bracket));
            Assert.Equal(-3, host.Export(args).res);
        }

        [Fact]
        public void Export_WithAnUnreadableRequest_AnswersTheFailure()
        {
            // Bytes that do not read as a request must still get an answer carrying -3 and an
            // error message.
            var answer = host.Export(new byte[] { 0x0A, 0x10, 0x01 });
            Assert.Equal(-3, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));
        }
    }
}
