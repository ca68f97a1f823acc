/*
 * Imports an ASCII FBX text through ImportFBX.Importer into a test project and checks what the
 * resulting scene keeps. It looks at the root node's statistics, the materials and texture in the
 * .vimexp's scene definition, the names in the SQLite strings table and the home view. The Cube
 * text serves the first two tests, which differ only in whether the texture's file is written
 * beside it. The third test feeds a file the importer must answer with an error.
 */
using System.IO;
using System.Linq;
using SQLite;
using Xunit;

namespace Importers.Tests
{
    /// <summary>019: an FBX file imported into a project scene: its meshes with their materials and texture, node transforms and lights.</summary>
    public class FbxImportTests
    {
        /// <summary>
        /// A cube of six quads (two materials, the red one textured) under a "Building" node moved 10 m
        /// along X, a point light and a camera; the file's unit is the metre.
        /// </summary>
        internal const string Cube = @"; FBX 7.4.0 project file
FBXHeaderExtension:  {
	FBXHeaderVersion: 1003
}
GlobalSettings:  {
	Version: 1000
	Properties70:  {
		P: ""UpAxis"", ""int"", ""Integer"", """",1
		P: ""UnitScaleFactor"", ""double"", ""Number"", """",100
	}
}
Objects:  {
	Geometry: 100, ""Geometry::Cube"", ""Mesh"" {
		Vertices: *24 {
			a: 0,0,0,1,0,0,1,1,0,0,1,0,0,0,1,1,0,1,1,1,1,0,1,1
		} 
		PolygonVertexIndex: *24 {
			a: 0,3,2,-2,4,5,6,-8,0,1,5,-5,1,2,6,-6,2,3,7,-7,3,0,4,-8
		} 
		LayerElementUV: 0 {
			MappingInformationType: ""ByPolygonVertex""
			ReferenceInformationType: ""IndexToDirect""
			UV: *8 {
				a: 0,0,1,0,1,1,0,1
			} 
			UVIndex: *24 {
				a: 0,1,2,3,0,1,2,3,0,1,2,3,0,1,2,3,0,1,2,3,0,1,2,3
			} 
		}
		LayerElementMaterial: 0 {
			MappingInformationType: ""ByPolygon""
			ReferenceInformationType: ""IndexToDirect""
			Materials: *6 {
				a: 0,0,0,1,1,1
			} 
		}
	}
	Model: 200, ""Model::Building"", ""Null"" {
		Properties70:  {
			P: ""Lcl Translation"", ""Lcl Translation"", """", ""A"",10,0,0
		}
	}
	Model: 300, ""Model::Cube"", ""Mesh"" {
		Properties70:  {
			P: ""Lcl Scaling"", ""Lcl Scaling"", """", ""A"",2,2,2
			P: ""Category"", ""KString"", """", ""U"", ""Walls""
		}
	}
	Material: 400, ""Material::Brick"", """" {
		Properties70:  {
			P: ""DiffuseColor"", ""Color"", """", ""A"",1,0,0
		}
	}
	Material: 500, ""Material::Glass"", """" {
		Properties70:  {
			P: ""DiffuseColor"", ""Color"", """", ""A"",0,0,1
			P: ""Opacity"", ""double"", ""Number"", """",0.25
		}
	}
	Texture: 600, ""Texture::brick"", """" {
		FileName: ""brick.jpg""
		RelativeFilename: ""brick.jpg""
	}
	NodeAttribute: 700, ""NodeAttribute::Lamp"", ""Light"" {
		Properties70:  {
			P: ""LightType"", ""enum"", """", """",0
			P: ""Color"", ""Color"", """", ""A"",1,1,0.5
		}
	}
	Model: 800, ""Model::Lamp"", ""Light"" {
		Properties70:  {
			P: ""Lcl Translation"", ""Lcl Translation"", """", ""A"",0,3,0
		}
	}
	Model: 900, ""Model::Eye"", ""Camera"" {
	}
}
Connections:  {
	C: ""OO"",200,0
	C: ""OO"",300,200
	C: ""OO"",100,300
	C: ""OO"",400,300
	C: ""OO"",500,300
	C: ""OP"",600,400, ""DiffuseColor""
	C: ""OO"",800,0
	C: ""OO"",700,800
	C: ""OO"",900,0
}
";

        [Fact]
        public void AnFbxFileBecomesASceneWithItsMeshMaterialsAndLight()
        {
            using (var prj = new TestProject("fbx", "cube.fbx"))
            {
                // In Cube's PolygonVertexIndex a negative value closes a polygon and stands for
                // -(i+1), so -2 is vertex 1. Faces take their materials by polygon: the first
                // three get Brick, the last three Glass.
                File.WriteAllText(prj.Input("cube.fbx"), Cube);
                // Written as brick.jpg beside the FBX so that the texture connected to Brick's
                // DiffuseColor resolves to a file.
                File.WriteAllBytes(prj.Input("brick.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });

                // Runs the importer on cube.fbx in the project and returns its answer and exit
                // state.
                var host = Host.Export<ImportFBX.Importer>(prj, "cube.fbx");

                Assert.Equal(0, host.Answer.res);
                // Besides a zero result, the importer's run must also have ended cleanly.
                Assert.True(host.ExitedOk);
                prj.Read((back, cad) =>
                {
                    var node = cad.link.root;
                    // The root node is identified by the imported file's name.
                    Assert.Equal("cube.fbx", node.source_id);
                    // The cube (its quads as two triangles each) and the light.
                    Assert.Equal(12ul, node.stats.faces);
                    // Six quads, each split in two, give the 12 faces, and all of them sit in one
                    // mesh.
                    Assert.Equal(1u, node.stats.meshes);
                    string dbPath = cad.property.FullLocalPathByIndex(node.index);
                    // The scene definition is read from the .vimexp next to the property database,
                    // and there must be exactly one.
                    var def = Core.Tests.Scenes.ExportTests.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                    var brick = def.materials.Single(m => m.name == "Brick");
                    // Brick's diffuse map must be the scene's only texture, brick.jpg.
                    Assert.Equal(def.textures.Single().id, brick.diffuse_map_id);
                    // Glass has Opacity 0.25, stored as transparency 1 - 0.25 = 0.75.
                    Assert.Equal(0.75f, def.materials.Single(m => m.name == "Glass").transparency);
                    // The mesh, category, parent node and light names must each appear at least
                    // once; unlike an exact count, repeats are allowed.
                    using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                        foreach (var text in new[] { "Cube", "Walls", "Building", "Lamp" })
                            Assert.True(db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = ?", text) > 0, text);
                    // The camera is the home view.
                    Assert.Equal("Eye", back.HomeViewPoint.sViewPoint.name);
                    return 0;
                });
            }
        }

        [Fact]
        public void AMaterialWhoseTextureFileIsMissingKeepsItsColour()
        {
            using (var prj = new TestProject("fbx", "cube.fbx"))
            {
                // Only the FBX is written, so brick.jpg is absent.
                File.WriteAllText(prj.Input("cube.fbx"), Cube);

                Assert.Equal(0, Host.Export<ImportFBX.Importer>(prj, "cube.fbx").Answer.res);
                prj.Read((back, cad) =>
                {
                    string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                    var def = Core.Tests.Scenes.ExportTests.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                    var brick = def.materials.Single(m => m.name == "Brick");
                    // Without its texture, Brick keeps its DiffuseColor of exactly 1, 0, 0.
                    Assert.Equal(new[] { 1f, 0f, 0f }, new[] { brick.diffuse_color.x, brick.diffuse_color.y, brick.diffuse_color.z });
                    return 0;
                });
            }
        }

        [Fact]
        public void ABinaryOrBrokenFileIsAnsweredWithAnError()
        {
            using (var prj = new TestProject("fbx", "model.fbx"))
            {
                // The text starts the way a binary FBX does and has nothing after it to read.
                File.WriteAllText(prj.Input("model.fbx"), "Kaydara FBX Binary  \0");
                // Any negative result passes; the exact code is not checked.
                Assert.True(Host.Export<ImportFBX.Importer>(prj, "model.fbx").Answer.res < 0);
            }
        }
    }
}
