/*
 * Checks how format-3 scene data and tiled image descriptors are read back from disk. Bytes and
 * Read copy a struct to and from its marshalled byte layout, which is how the blob holds the
 * records. This lets the round-trip test write fragment records as raw bytes and read one back
 * from the blob file at the offset the definition gives. Each test works in its own temp folder or
 * file and deletes it in finally.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using vim;
using Xunit;

namespace Core.Tests.Scenes
{
    public class Scene3DefTests
    {
        static byte[] Bytes<T>(T value) where T : struct
        {
            // Marshal.SizeOf gives the unmanaged layout size, which can differ from the managed
            // one; record offsets in the blob are multiples of it.
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the memory was just allocated and holds no earlier
                // structure.
                Marshal.StructureToPtr(value, ptr, false);
                var bytes = new byte[size];
                Marshal.Copy(ptr, bytes, 0, size);
                return bytes;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        static T Read<T>(byte[] bytes, int offset) where T : struct
        {
            // Pinning keeps the array from moving while its address is in use.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject() + offset, typeof(T)); }
            finally { handle.Free(); }
        }

        // A format-3 scene as the viewer's converter writes it (records as raw structs in blobs, the
        // definition listing the blocks) is read back from its folder as the viewer's loader reads it.
        [Fact]
        public void ConvertedSceneReadsBackFromItsFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "scene3-" + Guid.NewGuid().ToString("N"));
            try
            {
                var storage = ralveto.FolderStorage3.Create(folder, false);
                var def = storage.scene3Def;
                def.blobs.Add(new Blob3Def { path = "fragment3Defs" });
                var fragment = new Fragment3Def
                {
                    storage = new Storage3Def { blob_index = 1, offset = 128, lenght = 4096 },
                    exist = (int)(LodDef.Exist.Normals | LodDef.Exist.Uv1),
                    verticesCount = 24, indicesCount = 36, material_index = 2, tree_len = 100,
                };
                var items = new StorageItems3Def { storage = new Storage3Def { blob_index = 0 } };
                using (var stream = storage.CreateEntry("fragment3Defs"))
                {
                    // Two records go into the blob: the loop adds 0 and then 1, so their vertex
                    // counts are 24 and 25.
                    for (int i = 0; i < 2; i++)
                    {
                        fragment.verticesCount += i;
                        var b = Bytes(fragment);
                        stream.Write(b, 0, b.Length);
                        items.items_count++;
                    }
                    // The block length is the bytes written, twice the marshalled size. Its offset
                    // stays 0, and blob index 0 is the fragment3Defs blob added above.
                    items.storage.lenght = stream.Position;
                }
                def.fragments.Add(items);
                def.tree = new Tree3Def { storage = new Storage3Def { blob_index = 0, offset = 8, lenght = 64 } };
                using (var stream = storage.CreateEntry("scene3"))
                    Scene3Def.Serialize(stream, def);

                var read = ralveto.FolderStorage3.Open(folder, "scene3");
                Assert.Equal("fragment3Defs", read.scene3Def.blobs[0].path);
                Assert.Equal(64, read.scene3Def.tree.storage.lenght);
                var block = Assert.Single(read.scene3Def.fragments);
                Assert.Equal(2, block.items_count);
                int size = Marshal.SizeOf(typeof(Fragment3Def));
                Assert.Equal(2 * size, block.storage.lenght);

                // The blob file is found through the definition's blob list, then the second
                // record is read one record size past the block's offset.
                byte[] file = File.ReadAllBytes(read.EntryFullFileName(read.scene3Def.blobs[block.storage.blob_index].path));
                var second = Read<Fragment3Def>(file, (int)block.storage.offset + size);
                Assert.Equal(25, second.verticesCount);
                Assert.Equal(4096, second.storage.lenght);
                // The exist bitmask comes back through its flag properties, and only the two bits
                // set when writing are reported.
                Assert.True(second.exist_normals && second.exist_uv1);
                Assert.False(second.exist_colors || second.exist_uv2 || second.exist_tangents || second.exist_lights);
                Assert.Empty(read.scene3Def.textures_dxt);
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MissingSceneDefinitionThrows()
        {
            // A folder with no scene definition entry throws an IO exception instead of returning
            // an empty storage.
            Assert.ThrowsAny<IOException>(() => ralveto.FolderStorage3.Open(Path.GetTempPath(), "no-scene3-" + Guid.NewGuid().ToString("N")));
        }

        // A tiled image's descriptor: its levels of tiles by id, named after its file when it has no name.
        [Fact]
        public void TiledImageOpensItsDescriptor()
        {
            string path = Path.Combine(Path.GetTempPath(), "sheet-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                File.WriteAllText(path, "{\"width\":512,\"height\":256,\"tileSize\":256,\"borderSize\":1,\"mip\":[{\"row\":[{\"tileId\":[\"0 0 0\",\"0 0 1\"]}]}]}");
                var image = TiledImage.Open(path);
                // The JSON has no name, so the name falls back to the file name without its
                // extension.
                Assert.Equal(Path.GetFileNameWithoutExtension(path), image.Name);
                Assert.Equal(512, image.width);
                Assert.Equal("0 0 1", image.mip[0].row[0].tileId[1]);
                image.Close();
                // Close releases the levels of tiles.
                Assert.Null(image.mip);
                // A missing descriptor yields null rather than an exception.
                Assert.Null(TiledImage.Open(path + ".missing"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
