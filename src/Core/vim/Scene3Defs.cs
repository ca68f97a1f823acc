// The viewer's scene format 3 (016 SceneBuilder3): fixed-size records read straight from mapped files
// (Storage3Def, Fragment3Def, Object3Def, Material3Def, Texture3Def) and the scene definition that lists
// their blocks (Scene3Def, a protocol buffers message like SceneDef). SceneBuilder3.Convert writes them
// from a SceneDef scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using MessageReader = vimexp.MessageReader;
using MessageWriter = vimexp.MessageWriter;

namespace vim
{
    /// <summary>Where a record or body lies: blob (index in Scene3Def.blobs), offset and length in it, and its format (0 raw).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Storage3Def
    {
        public int blob_index;
        public long offset;
        public long lenght;
        public int format;
    }

    /// <summary>A 4x4 matrix, row by row (m01 is row 0, column 1).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Matrix4_4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;
    }

    /// <summary>
    /// A fragment: its body (a triangle BVH of tree_len bytes, then vertices, 16-bit indices and the vertex
    /// streams named by the exist bits of LodDef) and the material of its surface.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Fragment3Def
    {
        public Storage3Def storage;
        public int exist;
        public int topology;
        public int verticesCount;
        public int indicesCount;
        public int material_index;
        public int tree_len;

        public bool exist_colors { get { return (exist & (int)LodDef.Exist.Colors) != 0; } }
        public bool exist_uv1 { get { return (exist & (int)LodDef.Exist.Uv1) != 0; } }
        public bool exist_uv2 { get { return (exist & (int)LodDef.Exist.Uv2) != 0; } }
        public bool exist_normals { get { return (exist & (int)LodDef.Exist.Normals) != 0; } }
        public bool exist_tangents { get { return (exist & (int)LodDef.Exist.Tangents) != 0; } }
        public bool exist_lights { get { return (exist & (int)LodDef.Exist.Lights) != 0; } }
    }

    /// <summary>An object: its matrix, its leaf in the objects tree, its database row and its fragments.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Object3Def
    {
        public Matrix4_4 matrix;
        public int tree_index;
        public int db_index;
        public int fragment_index;
        public int fragment_count;
    }

    /// <summary>A material, with the fields of MaterialDef (materialType as its number).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Material3Def
    {
        public int materialType;
        public int flags;
        public Color diffuse;
        public Color specular;
        public float glossness;
        public float transparency;
        public float alphaTestValue;
        public float bumpAmount;
        public int diffuseMap_index;
        public int normalMap_index;
        public float angle;
        public vimexp.Vector2 offset;
        public vimexp.Vector2 scale;
        public float emission;
    }

    /// <summary>A texture: its image body, size and format (TextureDef.ImageFormat as a number).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Texture3Def
    {
        public Storage3Def storage;
        public int width;
        public int height;
        public int format;
    }

    /// <summary>The objects tree (a serialized QuantizedBvh).</summary>
    public struct Tree3Def
    {
        public Storage3Def storage;
    }

    /// <summary>A file of the scene, relative to its folder.</summary>
    public class Blob3Def
    {
        public string path;
    }

    /// <summary>A block of items_count fixed-size records, one after another from storage.offset.</summary>
    public class StorageItems3Def
    {
        public Storage3Def storage;
        public int items_count;
    }

    /// <summary>The scene definition: its blobs and the blocks of each kind of record.</summary>
    public class Scene3Def
    {
        public List<Blob3Def> blobs = new List<Blob3Def>();
        public List<StorageItems3Def> textures = new List<StorageItems3Def>();
        /// <summary>DXT compressed textures, used instead of textures where DXT is supported (may be empty).</summary>
        public List<StorageItems3Def> textures_dxt = new List<StorageItems3Def>();
        public List<StorageItems3Def> materials = new List<StorageItems3Def>();
        public List<StorageItems3Def> fragments = new List<StorageItems3Def>();
        public List<StorageItems3Def> objs = new List<StorageItems3Def>();
        public Tree3Def tree;

        // Fields: 1 blobs, 2 textures, 3 textures_dxt, 4 materials, 5 fragments, 6 objs, 7 tree.
        public static void Serialize(Stream stream, Scene3Def instance)
        {
            foreach (Blob3Def blob in instance.blobs)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms =>
                {
                    if (blob.path != null)
                    {
                        MessageWriter.WriteKey(ms, 1, Wire.LengthDelimited);
                        ProtocolParser.WriteBytes(ms, Encoding.UTF8.GetBytes(blob.path));
                    }
                });
            }
            WriteItems(stream, 2, instance.textures);
            WriteItems(stream, 3, instance.textures_dxt);
            WriteItems(stream, 4, instance.materials);
            WriteItems(stream, 5, instance.fragments);
            WriteItems(stream, 6, instance.objs);
            MessageWriter.WriteKey(stream, 7, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms => WriteStorage(ms, 1, instance.tree.storage));
        }

        public static Scene3Def Deserialize(Stream stream)
        {
            var instance = new Scene3Def();
            MessageReader.ReadFields(stream, false, 0, key =>
            {
                if (key.WireType != Wire.LengthDelimited)
                    return false;
                switch (key.Field)
                {
                    case 1:
                        var blob = new Blob3Def();
                        ReadMessage(stream, k =>
                        {
                            if (k.Field != 1 || k.WireType != Wire.LengthDelimited)
                                return false;
                            blob.path = ProtocolParser.ReadString(stream);
                            return true;
                        });
                        instance.blobs.Add(blob);
                        return true;
                    case 2: instance.textures.Add(ReadItems(stream)); return true;
                    case 3: instance.textures_dxt.Add(ReadItems(stream)); return true;
                    case 4: instance.materials.Add(ReadItems(stream)); return true;
                    case 5: instance.fragments.Add(ReadItems(stream)); return true;
                    case 6: instance.objs.Add(ReadItems(stream)); return true;
                    case 7:
                        ReadMessage(stream, k =>
                        {
                            if (k.Field != 1 || k.WireType != Wire.LengthDelimited)
                                return false;
                            instance.tree.storage = ReadStorage(stream);
                            return true;
                        });
                        return true;
                }
                return false;
            });
            return instance;
        }

        static void WriteItems(Stream stream, uint field, List<StorageItems3Def> items)
        {
            foreach (StorageItems3Def item in items)
            {
                MessageWriter.WriteKey(stream, field, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms =>
                {
                    WriteStorage(ms, 1, item.storage);
                    MessageWriter.WriteKey(ms, 2, Wire.Varint);
                    ProtocolParser.WriteUInt64(ms, (ulong)item.items_count);
                });
            }
        }

        static StorageItems3Def ReadItems(Stream stream)
        {
            var item = new StorageItems3Def();
            ReadMessage(stream, k =>
            {
                if (k.Field == 1 && k.WireType == Wire.LengthDelimited)
                    item.storage = ReadStorage(stream);
                else if (k.Field == 2 && k.WireType == Wire.Varint)
                    item.items_count = (int)ProtocolParser.ReadUInt64(stream);
                else
                    return false;
                return true;
            });
            return item;
        }

        static void WriteStorage(Stream stream, uint field, Storage3Def storage)
        {
            MessageWriter.WriteKey(stream, field, Wire.LengthDelimited);
            MessageWriter.WriteLengthDelimited(stream, ms =>
            {
                MessageWriter.WriteKey(ms, 1, Wire.Varint);
                ProtocolParser.WriteUInt64(ms, (ulong)storage.blob_index);
                MessageWriter.WriteKey(ms, 2, Wire.Varint);
                ProtocolParser.WriteUInt64(ms, (ulong)storage.offset);
                MessageWriter.WriteKey(ms, 3, Wire.Varint);
                ProtocolParser.WriteUInt64(ms, (ulong)storage.lenght);
                MessageWriter.WriteKey(ms, 4, Wire.Varint);
                ProtocolParser.WriteUInt64(ms, (ulong)storage.format);
            });
        }

        static Storage3Def ReadStorage(Stream stream)
        {
            var storage = new Storage3Def();
            ReadMessage(stream, k =>
            {
                if (k.WireType != Wire.Varint)
                    return false;
                switch (k.Field)
                {
                    case 1: storage.blob_index = (int)ProtocolParser.ReadUInt64(stream); return true;
                    case 2: storage.offset = (long)ProtocolParser.ReadUInt64(stream); return true;
                    case 3: storage.lenght = (long)ProtocolParser.ReadUInt64(stream); return true;
                    case 4: storage.format = (int)ProtocolParser.ReadUInt64(stream); return true;
                }
                return false;
            });
            return storage;
        }

        /// <summary>Reads a length-delimited message at the stream's position, field by field.</summary>
        static void ReadMessage(Stream stream, Func<Key, bool> readField)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            MessageReader.ReadFields(stream, true, limit + stream.Position, readField);
        }
    }
}
