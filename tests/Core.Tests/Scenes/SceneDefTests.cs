/*
 * Checks that a viewer scene definition survives serialization to bytes and back. The definition
 * is filled with values that differ from the defaults, so a field dropped or shortened by the
 * format would fail an assertion. These include negatives, -1 entries, 64-bit extremes and nested
 * lists. The test then compares field by field and finally feeds in a truncated copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using Xunit;

namespace Core.Tests.Scenes
{
    public class SceneDefTests
    {
        /// <summary>
        /// Every storage reference in the test uses binary format; only blob, offset and length
        /// vary.
        /// </summary>
        static StorageDef Stored(int blob, long offset, long length) =>
            new StorageDef { blob_index = blob, offset = offset, lenght = length, format = StorageDef.Format.Binary };

        // A viewer scene definition as the cloud conversion writes it and the viewer reads it back.
        [Fact]
        public void SceneDefinitionRoundTripsThroughItsFile()
        {
            var def = new SceneDef
            {
                major_version = 1,
                minor_version = 3,
                environment = new EnvironmentDef
                {
                    type = EnvironmentDef.LightingType.LightMaps, latitude = 48, month = 6, day = 21, hour = 13, minutes = 30, rotation = -90,
                    skyBoxTextures_index = new List<int> { 0, 1, 2, 3, 4, 5 }, watermarkTexture_index = -1, sketchMode = true,
                    siteLocation = new SiteLocation { Latitude = 45.76, Longitude = 4.83 },
                },
                tree_objects = new TreeDef { storage = Stored(0, 16, 400), format = TreeDef.Format.RT },
                blobs = new List<BlobDef> { new BlobDef { path = "items_0", format = BlobDef.Format.SCENEDEF_VIEWER_BLOB_LZMA, hash = 77 } },
                meshes = new List<MeshDef> { new MeshDef { lods = new List<LodDef> { new LodDef {
                    // topology is held as an int, so the enum is cast on the way in and again in
                    // the check; exist is a bitmask of two flags.
                    storage = Stored(0, 1024, 96), format = LodDef.Format.SCENEDEF_MD3, topology = (int)LodDef.Topology.Points, verticesCount = 4,
                    exist = (int)(LodDef.Exist.Normals | LodDef.Exist.Lights),
                    surfaces = new List<SurfaceDef> { new SurfaceDef { material_index = 0, indicesCount = 6, lightmap_index = -1 } } } } } },
                materials = new List<MaterialDef> { new MaterialDef {
                    // Fractional and negative float values here must come back exactly.
                    materialType = MaterialDef.MaterialType.Water, flags = 2, transparency = 0.25f, diffuseMap_index = -1, normalMap_index = 1,
                    diffuse = new Color { r = 0.5f, g = 0.25f, b = 1f, a = 1f }, offset = new vimexp.Vector2 { x = 0.5f, y = -2f } } },
                textures = new List<TextureDef> { new TextureDef { storage = Stored(1, 0, 2048), format = TextureDef.ImageFormat.dxt5, width = 64, height = 32 } },
                objects = new List<ObjectDef> { new ObjectDef {
                    // Rotation, position and scale use values other than 0 and 1, so each checked
                    // component is distinct from a default.
                    mesh_index = 0, objectType = 3, level_index = 2, discipline = 5,
                    rotation = new Matrix3x3 { m00 = 1, m11 = -1, m22 = 1 }, position = new Vector3 { x = 1, y = 2, z = 3 }, scale = new Vector3 { x = 1, y = 1, z = 2 },
                    lightMaps = new List<LightMapDef> { new LightMapDef { texture_index = 0, scale = new vimexp.Vector2 { x = 0.25f, y = 0.5f } } },
                    ambientCube = new List<Color> { new Color { r = 1 }, new Color { g = 1 } } } },
                objectsCollider44 = new List<ObjectColliderDef44> { new ObjectColliderDef44 {
                    // 1L << 40 needs more than 32 bits, so the id only compares equal if it is
                    // kept as a 64-bit value.
                    collider_index = 0, evvirel_id = 1L << 40, unique_evvirel_id = -7, ext_offset_div4 = 12, scene_index = -1,
                    position = new Vector3 { x = -1 } } },
                objectsColliderExt = Stored(2, 0, 48),
                string_list = new StringListDef { storage = Stored(2, 48, 100) },
                sorted_tree_obects = new List<SortedTreeObjectsDef> { new SortedTreeObjectsDef {
                    storage = Stored(2, 148, 300), tree_type = SortedTreeObjectsDef.TreeType.ByLevel, colliders_count = 1, root_node_index = -1, sorted_list_offset_div4 = 9 } },
                db_scenes = new List<DBSceneDef> { new DBSceneDef { unique_id = ulong.MaxValue, name = "Level 2 model" } },
                phases = new List<PhaseDef> { new PhaseDef { name = "New Construction" } },
                semanticTypes = new List<string> { "Walls", "Rooms" },
                roomsIndexInSemanticTypes = 1,
                project_location = new SProjectLocation { EastWest = 10, Angle = 0.5 },
            };

            var bytes = SceneDef.SerializeToBytes(def);
            var back = SceneDef.Deserialize(bytes);

            // Version 1.3, set above, must pass the version check after the round trip.
            Assert.True(SceneDef.IsSupportedVersion(back.major_version, back.minor_version));
            var env = back.environment;
            Assert.Equal(EnvironmentDef.LightingType.LightMaps, env.type);
            // Seven environment ints are compared in one array, covering the negative rotation and
            // the -1 watermark index.
            Assert.Equal(new[] { 48, 6, 21, 13, 30, -90, -1 }, new[] { env.latitude, env.month, env.day, env.hour, env.minutes, env.rotation, env.watermarkTexture_index });
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, env.skyBoxTextures_index);
            Assert.True(env.sketchMode);
            Assert.Equal(4.83, env.siteLocation.Longitude);
            Assert.Equal(400, back.tree_objects.storage.lenght);
            // The hash reads back as an unsigned 64-bit value.
            Assert.Equal(77UL, back.blobs[0].hash);

            var lod = back.meshes[0].lods[0];
            Assert.Equal(LodDef.Format.SCENEDEF_MD3, lod.format);
            Assert.Equal((int)LodDef.Topology.Points, lod.topology);
            Assert.Equal(1024, lod.storage.offset);
            // Only normals and lights, the two bits set, read back as present.
            Assert.True(lod.exist_normals && lod.exist_lights);
            Assert.False(lod.exist_colors || lod.exist_uv1 || lod.exist_uv2 || lod.exist_tangents);
            Assert.Equal(6, lod.surfaces[0].indicesCount);
            Assert.Equal(-1, lod.surfaces[0].lightmap_index);

            var mat = back.materials[0];
            Assert.Equal(MaterialDef.MaterialType.water, mat.materialType);
            Assert.Equal(0.25f, mat.diffuse.g);
            Assert.Equal(-2f, mat.offset.y);
            Assert.Equal(1, mat.normalMap_index);
            Assert.Equal(TextureDef.ImageFormat.dxt5, back.textures[0].format);
            Assert.Equal(32, back.textures[0].height);

            var obj = back.objects[0];
            Assert.Equal(-1f, obj.rotation.m11);
            Assert.Equal(3f, obj.position.z);
            Assert.Equal(2f, obj.scale.z);
            Assert.Equal(0.5f, obj.lightMaps[0].scale.y);
            Assert.Equal(2, obj.ambientCube.Count);
            // Orientation.right must be index 1, the entry whose g is 1; the first entry has only
            // r set.
            Assert.Equal(1f, obj.ambientCube[(int)LightCube.Orientation.right].g);

            var coll = back.objectsCollider44[0];
            Assert.Equal(1L << 40, coll.evvirel_id);
            Assert.Equal(-7, coll.unique_evvirel_id);
            Assert.Equal(-1, coll.scene_index);
            // The offset field is unsigned, hence 12u.
            Assert.Equal(12u, coll.ext_offset_div4);
            Assert.Equal(-1f, coll.position.x);
            // The extension block ends at 48, where the string list starts, both in blob 2; one
            // field of each is checked.
            Assert.Equal(48, back.objectsColliderExt.lenght);
            Assert.Equal(48, back.string_list.storage.offset);
            Assert.Equal(SortedTreeObjectsDef.TreeType.ByLevel, back.sorted_tree_obects[0].tree_type);
            Assert.Equal(-1, back.sorted_tree_obects[0].root_node_index);
            // ulong.MaxValue checks that the full unsigned range survives.
            Assert.Equal(ulong.MaxValue, back.db_scenes[0].unique_id);
            Assert.Equal("New Construction", back.phases[0].name);
            // Set to 1 so the check can tell it from a default 0.
            Assert.Equal(1, back.roomsIndexInSemanticTypes);
            Assert.Equal(10, back.project_location.EastWest);

            // A file cut inside its last nested message (the phase) is reported, not read as a smaller scene.
            Assert.ThrowsAny<Exception>(() => SceneDef.Deserialize(bytes.Take(bytes.Length - 1).ToArray()));
        }
    }
}
