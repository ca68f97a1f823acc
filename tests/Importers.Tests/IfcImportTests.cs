/*
 * Runs the IFC importer on IFC text and checks what it wrote into the project: object and face
 * counts on the CAD document's root node, strings in the scene's SQLite property database, and the
 * scene definition read from the .vimexp file beside that database. The first test gets its input
 * by exporting a house project to IFC and importing that text into a second project. The others
 * write the Wall constant, or a copy edited by string replacement, and call Host.Export, which
 * invokes the importer's DoExport in-process. Failures are judged by the answer's res code.
 */
using System.IO;
using System.Linq;
using SQLite;
using vim;
using Xunit;

namespace Importers.Tests
{
    /// <summary>020: an IFC file imported into a project scene: its products' bodies, properties, storeys and file header.</summary>
    public class IfcImportTests
    {
        [Fact]
        public void AnIfcFileBecomesASceneWithItsProductsPropertiesAndStoreys()
        {
            // Declared outside the first using block so the exported text outlives that project,
            // whose Dispose deletes its whole working folder.
            string ifc;
            using (var house = new TestProject("house", "house.rvt"))
            {
                // The house's IFC2x3 file as the IFC export writes it: two walls (one triangle each, as
                // mapped faceted breps, in millimetres) on "Level 1", with their properties.
                string project = IfcExportTests.HouseProject(house);
                // Filled in by the callback that OnExport answers through with the serialized
                // reply.
                ArgsExportIFC answer = null;
                Evvirel.Program.OnExport(ArgsExportIFC.SerializeToBytes(new ArgsExportIFC { project_path = project, ifc_path = house.Input("house.ifc") }),
                    data => answer = ArgsExportIFC.Deserialize(data), new ralveto.ProgressAsync(null, false));
                Assert.Equal(0, answer.res);
                // Read from House.ifc inside the house subfolder of the working folder, and read
                // before the using block ends and the folder is deleted.
                ifc = File.ReadAllText(Path.Combine(house.Input("house"), "House.ifc"));
            }
            using (var prj = new TestProject("imported", "House.ifc"))
            {
                // The second project has a folder of its own, so the text is written back under
                // House.ifc, the name its CAD entry was created with.
                File.WriteAllText(prj.Input("House.ifc"), ifc);

                var host = Host.Export<ImportIFC.Importer>(prj, "House.ifc");

                Assert.Equal(0, host.Answer.res);
                // ExitedOk stays null unless the progress bar calls ExitApp, so this also checks
                // that the importer closed its bar with success.
                Assert.True(host.ExitedOk);
                prj.Read((back, cad) =>
                {
                    var node = cad.link.root;
                    Assert.Equal("House.ifc", node.source_id);
                    // Two walls of one triangle each give 2 objects and 2 faces.
                    Assert.Equal(2u, node.stats.objects);
                    Assert.Equal(2ul, node.stats.faces);
                    // The property database of the root node; the scene's .vimexp is looked up in
                    // the same directory.
                    string dbPath = cad.property.FullLocalPathByIndex(node.index);
                    using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                    {
                        Assert.Equal(2, db.ExecuteScalar<int>("SELECT count(*) FROM ObjectsInSceneHierarchy"));
                        // A property's value is followed by its unit (none here).
                        foreach (var text in new[] { "Wall 1", "Walls ", "Identity", "IFC2X3", "IfcBuildingElementProxy" })
                            Assert.True(db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = ?", text) > 0, text);
                    }
                    // The file's length unit is the scene's: a metre of the export is 1000 units here.
                    var def = Core.Tests.Scenes.ExportTests.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                    // The walls' single storey becomes the scene's only level.
                    Assert.Equal("Level 1", def.levels.Single().name);
                    Assert.Equal("current view", back.HomeViewPoint.sViewPoint.name);
                    return 0;
                });
            }
        }

        /// <summary>A wall of another authoring tool: an extruded rectangle (4 m by 0.2 m, 3 m high), red, with a quantity.</summary>
        internal const string Wall = @"ISO-10303-21;
HEADER;
FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');
FILE_NAME('wall.ifc','2026-01-01T00:00:00',('Ann'),('Studio'),'tool','tool','');
FILE_SCHEMA(('IFC4'));
ENDSEC;
DATA;
#1=IFCPROJECT('1hqIFTRjfV6AWq_bMtnZwI',$,'Wall project',$,$,$,$,(#4),#2);
#2=IFCUNITASSIGNMENT((#3));
#3=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
#4=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);
#5=IFCAXIS2PLACEMENT3D(#6,$,$);
#6=IFCCARTESIANPOINT((0.,0.,0.));
#10=IFCSITE('2hqIFTRjfV6AWq_bMtnZwI',$,'Site',$,$,#11,$,$,.ELEMENT.,$,$,$,$,$);
#11=IFCLOCALPLACEMENT($,#5);
#12=IFCRELAGGREGATES('3hqIFTRjfV6AWq_bMtnZwI',$,$,$,#1,(#10));
#20=IFCWALL('0AqIFTRjfV6AWq_bMtnZwI',$,'Wall A',$,$,#21,#24,$,$);
#21=IFCLOCALPLACEMENT(#11,#22);
#22=IFCAXIS2PLACEMENT3D(#23,$,$);
#23=IFCCARTESIANPOINT((1000.,0.,0.));
#24=IFCPRODUCTDEFINITIONSHAPE($,$,(#25));
#25=IFCSHAPEREPRESENTATION(#4,'Body','SweptSolid',(#26));
#26=IFCEXTRUDEDAREASOLID(#27,#5,#29,3000.);
#27=IFCRECTANGLEPROFILEDEF(.AREA.,$,#28,4000.,200.);
#28=IFCAXIS2PLACEMENT2D(#6,$);
#29=IFCDIRECTION((0.,0.,1.));
#30=IFCRELCONTAINEDINSPATIALSTRUCTURE('4hqIFTRjfV6AWq_bMtnZwI',$,$,$,(#20),#10);
#31=IFCSTYLEDITEM(#26,(#32),$);
#32=IFCSURFACESTYLE('Red',.BOTH.,(#33));
#33=IFCSURFACESTYLESHADING(#34,0.);
#34=IFCCOLOURRGB($,1.,0.,0.);
#40=IFCELEMENTQUANTITY('5hqIFTRjfV6AWq_bMtnZwI',$,'Qto_WallBaseQuantities',$,$,(#41));
#41=IFCQUANTITYLENGTH('Length',$,$,4000.,$);
#42=IFCRELDEFINESBYPROPERTIES('6hqIFTRjfV6AWq_bMtnZwI',$,$,$,(#20),#40);
ENDSEC;
END-ISO-10303-21;
";

        /// <summary>
        /// Imports the Wall constant alone: its one extruded rectangle is expected as a closed box,
        /// and its IFCCOLOURRGB of (1, 0, 0) as the scene's only material.
        /// </summary>
        [Fact]
        public void AnExtrudedWallBecomesItsBoxWithItsColourAndQuantities()
        {
            using (var prj = new TestProject("wall", "wall.ifc"))
            {
                File.WriteAllText(prj.Input("wall.ifc"), Wall);

                Assert.Equal(0, Host.Export<ImportIFC.Importer>(prj, "wall.ifc").Answer.res);
                prj.Read((back, cad) =>
                {
                    var node = cad.link.root;
                    // Two triangles on each of the box's six sides.
                    Assert.Equal(1u, node.stats.objects);
                    Assert.Equal(12ul, node.stats.faces);
                    string dbPath = cad.property.FullLocalPathByIndex(node.index);
                    var def = Core.Tests.Scenes.ExportTests.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                    var red = def.materials.Single();
                    // Components are compared as float arrays, so the test does not depend on the
                    // colour type's equality.
                    Assert.Equal(new[] { 1f, 0f, 0f }, new[] { red.diffuse_color.x, red.diffuse_color.y, red.diffuse_color.z });
                    using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                        foreach (var text in new[] { "Wall A", "Qto_WallBaseQuantities", "Length" })
                            Assert.True(db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = ?", text) > 0, text);
                    return 0;
                });
            }
        }

        [Fact]
        public void AWeightQuantityBecomesAPropertyOfItsProduct()
        {
            using (var prj = new TestProject("weight", "wall.ifc"))
            {
                // "(#41));" occurs only in the element quantity's line, so the list becomes
                // (#41,#43) and the new weight entity #43 follows on its own line.
                File.WriteAllText(prj.Input("wall.ifc"), Wall.Replace("(#41));", "(#41,#43));\n#43=IFCQUANTITYWEIGHT('Gross weight',$,$,1200.,$);"));

                Assert.Equal(0, Host.Export<ImportIFC.Importer>(prj, "wall.ifc").Answer.res);
                prj.Read((back, cad) =>
                {
                    // Only the root node's database is searched for the weight's name.
                    using (var db = new SQLiteConnection(cad.property.FullLocalPathByIndex(cad.link.root.index), SQLiteOpenFlags.ReadOnly, true))
                        Assert.True(db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = ?", "Gross weight") > 0);
                    return 0;
                });
            }
        }

        [Fact]
        public void AFileWhoseSceneCannotBeWrittenIsAnsweredWithAnError()
        {
            using (var prj = new TestProject("bodiless", "wall.ifc"))
            {
                // The wall has no body, so the scene gets no mesh and its file is not written.
                File.WriteAllText(prj.Input("wall.ifc"), Wall.Replace("#21,#24,$,$);", "#21,$,$,$);"));
                // The exact NeedRepeat code is expected here, not just any negative result.
                Assert.Equal((int)amazon.lib.Result.NeedRepeat, Host.Export<ImportIFC.Importer>(prj, "wall.ifc").Answer.res);
            }
        }

        [Fact]
        public void AFileThatIsNotIfcIsAnsweredWithAnError()
        {
            using (var prj = new TestProject("broken", "model.ifc"))
            {
                File.WriteAllText(prj.Input("model.ifc"), "not an IFC file");
                // Both text that does not parse and a file that does not exist must give a
                // negative code; only the sign is checked.
                Assert.True(Host.Export<ImportIFC.Importer>(prj, "model.ifc").Answer.res < 0);
                Assert.True(Host.Export<ImportIFC.Importer>(prj, "missing.ifc").Answer.res < 0);
            }
        }
    }
}
