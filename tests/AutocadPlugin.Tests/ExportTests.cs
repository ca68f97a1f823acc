using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using SQLite;
using vim;
using Color = Autodesk.AutoCAD.Colors.Color;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using MeshDesc = vimexp.MeshDesc;
using Xunit;

namespace AutocadPlugin.Tests
{
    /// <summary>The model export: the EvvirelExport4 command on a drawing built here, read back from the project.</summary>
    [Collection("autocad")]
    public class ExportTests
    {
        readonly Host host;
        public ExportTests(Host host) { this.host = host; }

        /// <summary>
        /// A drawing in millimetres: a brick wall (box solid on layer Walls), a green line with
        /// thickness, a window block (one 3D face) inserted twice, a lamp, and a solid on a layer
        /// that is off.
        /// </summary>
        internal static Document HouseDrawing(string name)
        {
            var doc = Application.DocumentManager.Add(null);
            var db = doc.Database;
            db.Insunits = UnitsValue.Millimeters;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                layers.Add(new LayerTableRecord { Name = "Walls", Color = Color.FromColorIndex(ColorMethod.ByAci, 1) });
                layers.Add(new LayerTableRecord { Name = "Hidden", IsOff = true });
                var materials = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                var brick = materials.SetAt("Brick", new Material
                {
                    Name = "Brick",
                    Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Override, 1, new EntityColor(200, 100, 50)), null),
                });
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var window = new BlockTableRecord { Name = "Window" };
                var windowId = blocks.Add(window);
                window.AppendEntity(new Face(new Point3d(0, 0, 1000), new Point3d(800, 0, 1000), new Point3d(800, 0, 2200), new Point3d(0, 0, 2200), true, true, true, true));
                var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                var wall = new Solid3d();
                wall.CreateBox(4000, 200, 3000);
                wall.TransformBy(Matrix3d.Displacement(new Vector3d(2000, 0, 1500)));
                model.AppendEntity(wall);
                wall.Layer = "Walls";
                wall.MaterialId = brick;
                var line = new Line(new Point3d(0, 1000, 0), new Point3d(4000, 1000, 0)) { Thickness = 500, ColorIndex = 3 };
                model.AppendEntity(line);
                model.AppendEntity(new BlockReference(new Point3d(500, 0, 0), windowId));
                model.AppendEntity(new BlockReference(new Point3d(2500, 0, 0), windowId));
                model.AppendEntity(new Light { Name = "Lamp", Position = new Point3d(2000, 2000, 2500) });
                var hidden = new Solid3d();
                hidden.CreateBox(100, 100, 100);
                model.AppendEntity(hidden);
                hidden.Layer = "Hidden";
                tr.Commit();
            }
            string path = Path.Combine(Host.Current.WorkingFolder, name);
            db.SaveAs(path, DwgVersion.Current);
            doc.CloseAndDiscard();
            return Application.DocumentManager.Open(path, false);
        }

        [Fact]
        public void ExportCommand_WritesTheDrawingAsAProjectScene()
        {
            var args = host.PrepareExport("house", "house.dwg", new ExportParams { model3d = true });
            host.Run(() => HouseDrawing("house.dwg"));

            var answer = host.ExportBy("EvvirelExport4", args);

            Assert.Equal(0, answer.res);
            Assert.False(host.WaitHeard("rpcRequestExport").asBool.val);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("house")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                var node = cad.link.root;
                Assert.Equal("house.dwg", node.source_id);
                string dbPath = cad.property.FullLocalPathByIndex(node.index);
                var def = ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                // The wall takes its material; the line and the window their colours (green, the layer's white).
                var brick = def.materials.Single(m => m.name == "Brick");
                Assert.Equal(200f / 255, brick.diffuse_color.x, 3);
                Assert.Contains(def.materials, m => m.diffuse_color.x == 0 && m.diffuse_color.y == 1);
                // Box, line strip and window face (the two inserts share it); the hidden layer's box is left out.
                Assert.Equal(3, def.mesh_blobs.count);
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                {
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = '3DSOLID'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Walls'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Lamp'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'INSERT'"));
                }
                Assert.True(File.Exists(back.Prj4_GetTrumbUrlOrFilePath()));
                // The home view looks down, as the drawing's current (top) view.
                var home = back.HomeViewPoint.sViewPoint;
                Assert.Equal("Home view", home.name);
                Assert.Equal(-1, home.camera.forwardBind.y, 3);
            }
        }

        /// <summary>A pentagonal prism: each pentagon cap is meshed as three triangles, not one.</summary>
        [Fact]
        public void ExportCommand_MeshesFacesOfMoreThanFourCorners()
        {
            var pentagon = new Autodesk.AutoCAD.DatabaseServices.Polyline { Closed = true };
            for (int i = 0; i < 5; i++)
                pentagon.AddVertexAt(i, new Point2d(1000 * Math.Cos(i * 2 * Math.PI / 5), 1000 * Math.Sin(i * 2 * Math.PI / 5)), 0, 0, 0);
            var prism = new Solid3d();
            prism.Extrude((Region)Region.CreateFromCurves(new DBObjectCollection { pentagon })[0], 500, 0);

            var mesh = ExportOneEntity("prism", prism, out _);

            // Two caps of three triangles and five sides of two.
            Assert.Equal(16, mesh.surfaces.Sum(f => f.face_count));
        }

        /// <summary>
        /// An arc with thickness from 337.5 to 22.5 degrees (across angle zero) is meshed where it
        /// lies: around +X, not mirrored about the diagonal, nor as the rest of the circle.
        /// </summary>
        [Fact]
        public void ExportCommand_MeshesAnArcWhereItLies()
        {
            var arc = new Arc(Point3d.Origin, 1000, 15 * Math.PI / 8, Math.PI / 8) { Thickness = 100 };

            ExportOneEntity("arc", arc, out var xyz);

            Assert.All(xyz.Where((v, i) => i % 3 == 0), x => Assert.True(x > 900, "x " + x));
            Assert.All(xyz.Where((v, i) => i % 3 == 2), z => Assert.True(Math.Abs(z) < 400, "y " + -z));
        }

        /// <summary>
        /// The camera of a top view (drawing in feet) is set a view height above the nearest
        /// geometry under the view's centre: the upper of two stacked boxes, though the lower one
        /// comes first in model space.
        /// </summary>
        [Fact]
        public void OrthoCameraPosition_IsSetAboveTheNearestGeometry()
        {
            var z = host.Run(() =>
            {
                var doc = Application.DocumentManager.Add(null);
                doc.Database.Insunits = UnitsValue.Feet;
                try
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                        var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                        foreach (var height in new[] { 0, 10 })
                        {
                            var box = new Solid3d();
                            box.CreateBox(2, 2, 2);
                            box.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, height)));
                            model.AppendEntity(box);
                        }
                        var view = new ViewTableRecord { Target = Point3d.Origin, ViewDirection = Vector3d.ZAxis, Height = 10, Width = 10 };
                        // The plug-in's Utils is internal to it.
                        var utils = typeof(Evvirel.AutocadToEvvirel).Assembly.GetType("Evvirel.Utils");
                        return ((Point3d)utils.GetMethod("CalculateOrthoCameraPosition").Invoke(null, new object[] { tr, view, new Point3d(0, 0, 100) })).Z;
                    }
                }
                finally
                {
                    doc.CloseAndDiscard();
                }
            });

            // The upper box's top (11) and the view height (10).
            Assert.Equal(21, z, 6);
        }

        /// <summary>
        /// Exports a drawing holding only the entity; answers its one mesh and the mesh's points as
        /// stored (x, z, -y of the drawing).
        /// </summary>
        MeshDesc ExportOneEntity(string name, Entity entity, out float[] xyz)
        {
            var args = host.PrepareExport(name, name + ".dwg", new ExportParams { model3d = true });
            host.Run(() =>
            {
                var doc = Application.DocumentManager.Add(null);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    ((BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(entity);
                    tr.Commit();
                }
                string path = Path.Combine(Host.Current.WorkingFolder, name + ".dwg");
                doc.Database.SaveAs(path, DwgVersion.Current);
                doc.CloseAndDiscard();
                Application.DocumentManager.Open(path, false);
            });

            Assert.Equal(0, host.ExportBy("EvvirelExport4", args).res);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(name)))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                string path = Directory.GetFiles(Path.GetDirectoryName(cad.property.FullLocalPathByIndex(cad.link.root.index)), "*.vimexp").Single();
                var def = ReadSceneDef(path);
                using (var br = new BinaryReader(File.OpenRead(path)))
                {
                    // The mesh's blob, then at its storage offset the indexes and the points.
                    br.BaseStream.Position = def.mesh_blobs.offset;
                    var mesh = MeshDesc.Deserialize(br.ReadBytes(br.ReadInt32()));
                    br.BaseStream.Position = mesh.storage.offset;
                    int indexes = br.ReadInt32();
                    br.BaseStream.Position += 4 * indexes;
                    xyz = Enumerable.Range(0, br.ReadInt32()).Select(i => br.ReadSingle()).ToArray();
                    return mesh;
                }
            }
        }

        /// <summary>The scene definition from the trailer of a .vimexp (header offset in the last 8 bytes).</summary>
        internal static vimexp.SceneDef ReadSceneDef(string path)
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
