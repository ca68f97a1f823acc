/*
 * Runs an exporter's session against a local project and checks what it stored. PrepareExport
 * creates the project with an import branch and a CAD document and returns ExportArgs naming them;
 * ExportHouse opens that revision through InitialProject, builds a scene from a texture, material,
 * linker, mesh, object description, levels, properties and placed positions, then closes the scene
 * and the project. The tests reopen the project and read the CAD's root node, the .vimexp trailer
 * and the props database. GlobalConfig.WorkingFolder is process-wide, so each session test points
 * it at a fresh temp folder and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto.db;
using SQLite;
using vim;
using vim.Vimexp2;
using Xunit;

namespace Core.Tests.Scenes
{
    // C1: an exporter's session on a local project: scene written to .vimexp and its props database, revision recorded.
    public class ExportTests
    {
        // What an exporter derives from 006 (its Scene, property and position components).
        class HostScene : vimexp.Scene
        {
            /// <summary>
            /// Only forwards the scene that prj.AddScene returns to the base scene.
            /// </summary>
            public HostScene(vimexp.Project.Scene sc) : base(sc) { }
        }

        class HostProps : vProp_Component
        {
            /// <summary>
            /// keyValues is read in name/value pairs: "Name","Wall 1","Category","Walls" gives two
            /// properties; an odd count throws IndexOutOfRangeException on the last name.
            /// </summary>
            public HostProps(vStringsDictionary store, params string[] keyValues)
            {
                for (int i = 0; i < keyValues.Length; i += 2)
                    AddProperty(store, keyValues[i], keyValues[i + 1], "Identity");
                // Called after all properties are added, so the Id that HostPos refers to is
                // computed from the full set.
                CalculateGuid();
            }
        }

        class HostPos : vPos_component
        {
            /// <summary>
            /// Places one object: position, identity rotation, the object description and property
            /// ids it uses, and the host element id as authoring tool id.
            /// </summary>
            public HostPos(vimexp.Guid objectDesc, vimexp.Guid props, double x, double y, double z, string elementId)
            {
                data.position = new vimexp.Vector3d(x, y, z);
                data.rotationD = vimexp.Matrix3x3d.CreateIdentity();
                data_model_id = objectDesc;
                data_prop_id = props;
                data_authoring_tool_id = elementId;
            }
        }

        class HostPlans : ralveto.PlansExporter
        {
            /// <summary>
            /// SheetExt has a protected setter, so the constructor sets it to ".png" for the sheet
            /// image paths MakeSheetFilePath builds.
            /// </summary>
            public HostPlans(vimexp.Project prj) : base(prj) { SheetExt = ".png"; }
            public override string SheetCategoryName => "Sheets";
            public override string SheetExt { get; protected set; }
        }

        /// <summary>
        /// A fresh temp folder used as the process-wide working folder for one session test.
        /// </summary>
        internal static string WorkingFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "core-scenes-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The project and CAD document that the host creates before it starts the exporter (as ShareGUI's export does).</summary>
        internal static ExportArgs PrepareExport(string name)
        {
            // The project is created, the import branch made current and the CAD added to it; the
            // project is disposed before the exporter reopens it by the returned revision and CAD
            // ids.
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(name)))
            {
                Assert.NotNull(prj.initProjectV4("House"));
                prj.Prj4_selectViewerRevision();
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                var cad = prj.Prj4_AddCad(new List<string> { "Models", "house.rvt" });
                // PROJECT_BASE positioning is checked again from the stored scene description
                // after the export.
                return new ExportArgs
                {
                    project_folder_name = name,
                    project_revision_id = prj.currentProjectRev.id,
                    document_cad_id = cad.id,
                    export_params = new ExportParams { positioning = PositioningType.PROJECT_BASE },
                };
            }
        }

        /// <summary>What the test exporter wrote: the ids a scene archive of the same model refers to.</summary>
        internal class House
        {
            /// <summary>
            /// The ids the exporter generated, for comparing against what was written.
            /// </summary>
            public vimexp.Guid Texture, Material, Mesh, ObjectDesc;
        }

        /// <summary>An exporter's session: a scene with a texture, material, mesh, level, properties and two placed objects.</summary>
        internal static House ExportHouse(ExportArgs args)
        {
            // The texture file is written into the working folder and the texture refers to it by
            // path.
            string texturePath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "brick.jpg");
            File.WriteAllBytes(texturePath, new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 });

            var sceneDesc = new vimexp.SceneDesc { id = vimexp.Guid.NewGuid(), units = vimexp.Units.METERS, location = new vimexp.ProjectLocation() };
            // The site latitude 59.9 later shows up in the project's e_settings content.
            var prj = InitialProject.OpenProject(args, sceneDesc, new SiteLocation { Latitude = 59.9, Longitude = 10.7 });
            Assert.NotNull(prj);
            // The preview bytes are compared with the project's thumbnail file after the export.
            InitialProject.WritePreview(new MemoryStream(new byte[] { 0xFF, 0xD8, 9, 0xFF, 0xD9 }));
            // The host's views and sheet images, collected during the export and saved into the project on commit.
            var plans = new HostPlans(prj);
            // Called before any sheet image or thumbnail is written into the sheet folders below.
            plans.PrepareSheetsFolders();
            plans.Add(new SViewPoint { guid = "vp-1", name = "Entrance", viewType = SViewPoint.ViewType.CAD,
                camera = new CameraTransform { position = new Vector3 { x = 1, y = 2, z = 3 }, forward = new Vector3 { y = 1 }, up = new Vector3 { z = 1 } } });
            plans.Viewpoints.homeGuid = "vp-1";
            var sheet = new SSheet { guid = "sh-1", name = "Ground floor", number = "A101", viewPorts = new List<SViewPort>() };
            // The thumbnail is written under the same file name in the .thumbnails folder beside
            // the image options path.
            string image = plans.MakeSheetFilePath(sheet);
            File.WriteAllBytes(image, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
            File.WriteAllBytes(Path.Combine(plans.ImageOptionsFilePath, ".thumbnails", Path.GetFileName(image)), new byte[] { 1 });
            plans.Add(sheet);
            InitialProject.planesExp = plans;
            // The scene's name "house.rvt" becomes the CAD root node's source_id and the first
            // segment of the sheet's path.
            var scene = new HostScene(prj.AddScene("house.rvt", "/models/house.rvt", null));
            scene.SceneDesc = new SceneDescriptor { data = sceneDesc };

            // Linked by ids: the material's diffuse map is the texture, the linker lists the
            // material, and the object description lists the linker.
            var texture = new SceneTexture { Id = vimexp.Guid.NewGuid(), path = texturePath };
            scene.Add(texture);
            var material = new SceneMaterial();
            material.data.name = "Brick";
            material.data.diffuse_color = new vimexp.Vector3 { x = 0.5f, y = 0.25f, z = 0.1f };
            material.data.diffuse_map_id = texture.Id;
            scene.Add(material);
            var linker = new vMaterialLinker();
            linker.data.materials.Add(material.Id);
            scene.Add(linker);

            var mesh = new vMesh();
            // One triangle: three points, indexes 0,1,2 and one surface covering face 0;
            // CalculateGuid runs after the geometry is complete and before the Id is used by the
            // description.
            mesh.AddPoint(0, 0, 0); mesh.AddPoint(1, 0, 0); mesh.AddPoint(0, 1, 0);
            mesh.Indexes.AddRange(new uint[] { 0, 1, 2 });
            mesh.data.surfaces.Add(new vimexp.SurfaceDef { first_face = 0, face_count = 1 });
            mesh.CalculateGuid();
            mesh.Close();
            scene.Add(mesh);
            var desc = new vMeshObjDesc();
            desc.data.mesh_id = mesh.Id;
            desc.data.components.Add(linker.Id);
            scene.Add(desc);

            var levels = new vLevels();
            // Elevation 3.5 is read back from the LevelData table of the props database.
            levels.Add(new vimexp.Level { name = "Level 1", elevation = 3.5 });
            scene.Add(levels);

            // Properties go into the scene's strings store, so "Wall 1" appears once in the
            // StringsDictionary table.
            var wall = new HostProps(scene.m_StringsStore, "Name", "Wall 1", "Category", "Walls");
            scene.Add(wall);
            // Two placements share the description and properties but differ in y (20 and 25),
            // giving two objects in the node stats and the hierarchy table.
            scene.Add(new HostPos(desc.Id, wall.Id, 10, 20, 0, "elem-1"));
            scene.Add(new HostPos(desc.Id, wall.Id, 10, 25, 0, "elem-2"));

            // The scene is closed into the project first, then InitialProject.Close commits the
            // session.
            Assert.True(scene.Close(prj, false).IsOk);
            Assert.True(InitialProject.Close(false, true).IsOk);
            return new House { Texture = texture.Id, Material = material.Id, Mesh = mesh.Id, ObjectDesc = desc.Id };
        }

        [Fact]
        public void ExportSession_WritesTheSceneAndRecordsItInTheRevision()
        {
            // The working folder is saved and restored in finally, so later tests do not use this
            // temp folder.
            string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            ralveto.Utils.GlobalConfig.WorkingFolder = WorkingFolder();
            try
            {
                var args = PrepareExport("house");
                var house = ExportHouse(args);

                using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("house")))
                {
                    // Reselects the import revision the export wrote into, by the id PrepareExport
                    // returned.
                    back.Prj4_SelectRevisonById(args.project_revision_id);
                    var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                    var node = cad.link.root;
                    Assert.Equal("house.rvt", node.source_id);
                    Assert.Equal(2u, node.stats.objects);
                    // The props database path comes from the property content at the root node's
                    // index.
                    string dbPath = cad.property.FullLocalPathByIndex(node.index);
                    // Beside its database, the scene file is renamed after the database's hash.
                    var def = ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                    Assert.Equal("Brick", def.materials.Single().name);
                    Assert.Equal(house.Texture, def.textures.Single().id);
                    Assert.Equal(1, def.mesh_blobs.count);
                    Assert.Equal("Level 1", def.levels.Single().name);

                    // Opened read-only to count rows without changing the exported database.
                    using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                    {
                        Assert.Equal(2, db.ExecuteScalar<int>("SELECT count(*) FROM ObjectsInSceneHierarchy"));
                        Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Wall 1'"));
                        Assert.Equal(3.5, LevelDef.Deserialize(db.Table<ralveto.db.LevelData>().Single().data).elevation);
                    }
                    using (var settings = new StreamReader(back.GetContent(ContentType.e_settings).FullLocalPathByIndex(0)))
                        Assert.Contains("59.9", settings.ReadToEnd());
                    Assert.Equal(PositioningType.PROJECT_BASE, back.Prj4_GetSceneDesc().Data.positioning);
                    Assert.Equal(new byte[] { 0xFF, 0xD8, 9, 0xFF, 0xD9 }, File.ReadAllBytes(back.Prj4_GetTrumbUrlOrFilePath()));
                    Assert.Equal("Entrance", back.GetViewPoint("vp-1").sViewPoint.name);
                    // A sheet's path is the scene name followed by the sheet number.
                    Assert.Equal(new[] { "house.rvt", "A101" }, back.GetSheet("sh-1").path);
                }
            }
            finally
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
            }
        }

        /// <summary>Reads the scene definition from the trailer of a .vimexp: header at the offset in the last 8 bytes, versions chunk, length-prefixed SceneDef.</summary>
        internal static vimexp.SceneDef ReadSceneDef(string path)
        {
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                // The last 8 bytes hold the Int64 offset of the header; after "VXP2" an Int32 is
                // skipped, then an Int32 count of 4-byte version entries is skipped (3 versions
                // skip 12 bytes), and an Int32 length prefixes the SceneDef bytes.
                br.BaseStream.Seek(-8, SeekOrigin.End);
                br.BaseStream.Position = br.ReadInt64();
                Assert.Equal("VXP2", new string(br.ReadChars(4)));
                br.ReadInt32();
                int versions = br.ReadInt32();
                br.BaseStream.Position += versions * 4;
                return vimexp.SceneDef.Deserialize(br.ReadBytes(br.ReadInt32()));
            }
        }

        /// <summary>
        /// Starts from HostPos and then clears the rotation it set to identity.
        /// </summary>
        class UnrotatedPos : HostPos
        {
            public UnrotatedPos(vimexp.Guid objectDesc, vimexp.Guid props, double x, double y, double z, string elementId)
                : base(objectDesc, props, x, y, z, elementId) { data.rotationD = null; }
        }

        /// <summary>An object placed without a rotation: its mesh counts in the scene's box where the object stands.</summary>
        [Fact]
        public void AnObjectWithoutRotation_CountsInTheBoxAtItsPosition()
        {
            // The triangle spans 0..1 in x and y; placed at (10,20,0) without rotation, the box
            // spans x 10..11 and y 20..21, so its center is (10.5, 20.5), compared to 3 decimals.
            var mesh = new vMesh();
            mesh.AddPoint(0, 0, 0); mesh.AddPoint(1, 0, 0); mesh.AddPoint(0, 1, 0);
            var box = new BoundingBoxXYZ();
            ralveto.Extension.AddPoint(box, mesh, new UnrotatedPos(new vimexp.Guid(), new vimexp.Guid(), 10, 20, 0, "elem-1"));
            Assert.Equal(10.5, box.GetCenter().x, 3);
            Assert.Equal(20.5, box.GetCenter().y, 3);
        }

        /// <summary>Two objects placed at one point, one with its rotation left unset and one with the identity: the same placement blob, both written.</summary>
        [Fact]
        public void ExportSession_TwoObjectsAtOnePoint_OneWithoutRotation_AreBothWritten()
        {
            string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            ralveto.Utils.GlobalConfig.WorkingFolder = WorkingFolder();
            try
            {
                var args = PrepareExport("stack");
                var sceneDesc = new vimexp.SceneDesc { id = vimexp.Guid.NewGuid(), units = vimexp.Units.METERS, location = new vimexp.ProjectLocation() };
                // Opened without a site location, unlike ExportHouse.
                var prj = InitialProject.OpenProject(args, sceneDesc);
                Assert.NotNull(prj);
                var scene = new HostScene(prj.AddScene("house.rvt", "/models/house.rvt", null));
                scene.SceneDesc = new SceneDescriptor { data = sceneDesc };
                var mesh = new vMesh();
                mesh.AddPoint(0, 0, 0); mesh.AddPoint(1, 0, 0); mesh.AddPoint(0, 1, 0);
                mesh.Indexes.AddRange(new uint[] { 0, 1, 2 });
                mesh.data.surfaces.Add(new vimexp.SurfaceDef { first_face = 0, face_count = 1 });
                mesh.CalculateGuid();
                scene.Add(mesh);
                var desc = new vMeshObjDesc();
                desc.data.mesh_id = mesh.Id;
                scene.Add(desc);
                var post = new HostProps(scene.m_StringsStore, "Name", "Post", "Category", "Columns");
                scene.Add(post);
                // Same point, one without rotation and one with identity: the hierarchy keeps two
                // rows but only one distinct BlobId, so both placements share one blob.
                scene.Add(new UnrotatedPos(desc.Id, post.Id, 10, 20, 0, "elem-1"));
                scene.Add(new HostPos(desc.Id, post.Id, 10, 20, 0, "elem-2"));

                Assert.True(scene.Close(prj, false).IsOk);
                Assert.True(InitialProject.Close(false, true).IsOk);

                using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("stack")))
                {
                    back.Prj4_SelectRevisonById(args.project_revision_id);
                    var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                    using (var db = new SQLiteConnection(cad.property.FullLocalPathByIndex(cad.link.root.index), SQLiteOpenFlags.ReadOnly, true))
                    {
                        Assert.Equal(2, db.ExecuteScalar<int>("SELECT count(*) FROM ObjectsInSceneHierarchy"));
                        Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(DISTINCT BlobId) FROM ObjectsInSceneHierarchy"));
                    }
                }
            }
            finally
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
            }
        }
    }
}
