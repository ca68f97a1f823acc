/*
 * Defines the scene model: a Scene holds lists of objects, meshes, materials, textures, lights and
 * lightmap textures, plus one Environment and a Header. Objects point to meshes, meshes hold
 * levels of detail made of surfaces, and surfaces point to materials, which point to textures,
 * through [SceneId]-marked references. Most descriptors derive from Chunk and so expose a Data
 * payload. Mesh builds its payload by serializing itself into one shared stream under a lock and
 * keeping the bytes after the leading int. Texture returns its RawData instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MindTouch.IO;

namespace ralveto.scene {

/// <summary>
/// Lighting, sky, sun-time, site and camera settings for a scene; each instance gets its own random
/// Id.
/// </summary>
public class Environment
{
    public enum LightingType 
    {   NONE
        , AMBIENT_MAP
        , LIGHT_MAP
    };

    public System.Guid Id  = Guid.NewGuid();
    public string RevitFileName = String.Empty;
    public string ExportedFileName = String.Empty;

    public LightingType Lighting;

    public string SkyBoxName = String.Empty;
    public bool DrawSunAndMoon;
    public int Month;
    public int Day;
    public int Hour;
    public int Minutes;
    public int Latitude;
    public int Rotation;
    public Vector3 CameraPos;
    public Vector3 CameraForward;
    public Vector3 CameraUp;
    public bool ProcessedInProducer;
    /// <summary>
    /// Starts as null rather than an empty array, so readers must check for null.
    /// </summary>
    public int[] SkyBoxTexturesId = null;
    public double EastWest = 0;
    public double NorthSouth = 0;
    public double Angle = 0;
    public double Elevation = 0;
}

public class Header {

    /// <summary>
    /// Four characters, the last of which is a NUL terminator.
    /// </summary>
    public static readonly char[] Signature = new char[] { 'V', 'I', 'B', '\0' };
    /// <summary>
    /// Not readonly: each new Header copies whatever value this holds when it is built, so changing
    /// it affects only headers created afterwards.
    /// </summary>
    public static int CurrentVersion = 13;
    public int Version = CurrentVersion;

}

/// <summary>
/// Marker with no members, placed on references to other scene elements such as Object.Mesh, the
/// Material texture maps and Surface.Material.
/// </summary>
public class SceneIdAttribute : JsonAttribute
{
}

/*
 * Represents a LIGHT.
 */
public class Light : Chunk {

    public enum Type 
    { POINT, DIRECTIONAL, SPOT };
    
    public int objCount;
    public Vector3 Direction;
    public Vector3 Position;
    /// <summary>
    /// Intensity and Range default to 1 rather than 0.
    /// </summary>
    public float Intensity  = 1;
    public float Range  = 1;
    public byte isOn;
    public Color Color;
    public Matrix3x3 rotation = new Matrix3x3();
    public Light.Type LightType;
    public float SpotAngle;
    public float Tilt;

}


/// <summary>
/// Placement of one lightmap texture; the constructor sets a zero offset and unit scale, and the
/// texture id starts at -1.
/// </summary>
public class LightMap {
    public int LightMapTextureId  = -1;
    public Vector2 Offset;
    public Vector2 Scale;
    public LightMap() {
        Offset = new Vector2 {x = 0, y = 0};
        Scale = new Vector2 {x = 1, y = 1};
    }
}


/*
 * Represents OBJECT.
 */
public class Object : Chunk {
    
    [SceneId]
    public Mesh Mesh { get; set; }
    public Matrix3x3 Rotation { get; set; }
    public Vector3  Position { get; set; }
    public Vector3  Scale { get; set; }
        
    [Hidden]
    public int Id;//instanced revit id

    public enum Type 
    { TOPOGRAPHY, WALLS, FLOORS, CEILINGS, ROOFS, PADS, STAIRS, COLUMNS, RAILINGS, DOORS, WINDOWS, FURNITURE, PLANTING, ENTOURAGE, ACCESSORIES, ANOTHER };
    public Type ObjectType = Type.ANOTHER;
    //no virtuals allowed (not working when un-JSONizing)
    public IDictionary<string, string> Descriptor = new Dictionary<string, string>();
    /// <summary>
    /// Six entries, each starting at Vector3.zero; every Object gets its own array.
    /// </summary>
    public Vector3[] ambientCube = new Vector3[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero };
    /// <summary>
    /// Stays null, not empty, until lightmaps are assigned.
    /// </summary>
    public LightMap[] lightMaps = null;

}


/*
 * Texture descriptor.
 */
public class Texture : Chunk, ISceneElement {
    public int Id { get; set; }
    public string FileName = String.Empty;
    [Hidden]
    public object RawData;

    /// <summary>
    /// Bypasses Chunk's lazy event lookup: a texture's payload is only what RawData holds.
    /// </summary>
    [Hidden]
    public override object Data
    {
        get { return RawData; }
    }
}


public class LightMapTexture : Texture 
{
    public int Format;

}


/*
 * Material descriptor.
 */
public class Material : Chunk, ISceneElement {

    /// <summary>
    /// Opaque is 0, the empty combination; the other values are single bits that can be combined,
    /// e.g. AlphaBlend | Additive is 6.
    /// </summary>
    [Flags]
    public enum MaterialFlags { Opaque = 0, ApphaTest = 1, AlphaBlend = 2, Additive = 4 }
    public enum MaterialType
    {
        GENERIC, CERAMIC, CONCRETE, DECAL, GLAZING, HARDWOOD, MASONRYCMU, METAL, MIRROR,
        PLASTICVINYL, SOLIDGLASS, STONE, WALLPAINT, WATER, UNKNOWN, GRASS_LOW, GRASS_MID, GRASS_HIGH
    };

    public enum NormalMapType
    {
        Unknown, Heightmap, Normalmap
    };

    /// <summary>
    /// One entry per MaterialType value in declaration order, so (int)type lines up with the index;
    /// for example, METAL is 7, giving glossiness 0.8.
    /// </summary>
    [Hidden]
    public static float[] mtGlosness = new float[] {
        0.1f, // GENERIC
        1.0f, // CERAMIC
        0.0f, // CONCRETE
        0.2f, // DECAL
        1.0f, // GLAZING
        0.2f, // HARDWOOD
        0.1f, // MASONRYCMU
        0.8f, // METAL
        1.0f, // MIRROR
        0.6f, // PLASTICVINYL
        1.0f, // SOLIDGLASS
        0.2f,// STONE
        0.3f, // WALLPAINT
        1.0f, // WATER
        0.1f,// UNKNOWN
        0.2f,// GRASS_LOW
        0.2f,// GRASS_MID
        0.2f, // GRASS_HIGH
    };

    /// <summary>
    /// Same order as mtGlosness; for example, index 7 (METAL) gives 0.5 and index 4 (GLAZING) gives
    /// 0.2.
    /// </summary>
    [Hidden]
    public static float[] mtBumpAmount = new float[] {
        1.0f, // GENERIC
        1.0f, // CERAMIC
        1.0f, // CONCRETE
        1.0f, // DECAL
        0.2f, // GLAZING
        0.5f, // HARDWOOD
        1.0f, // MASONRYCMU
        0.5f, // METAL
        1.0f, // MIRROR
        1.0f, // PLASTICVINYL
        0.5f, // SOLIDGLASS
        1.0f,// STONE
        0.6f, // WALLPAINT
        1.0f, // WATER
        0.5f,// UNKNOWN
        1.0f,// GRASS_LOW
        1.0f,// GRASS_MID
        1.0f, // GRASS_HIGH
    };

    /// <summary>
    /// Same order again; for example, METAL gives 0.1, while GLAZING, MIRROR, SOLIDGLASS and WATER
    /// give 0.0.
    /// </summary>
    [Hidden]
    public static float[] mtRoughness = new float[] {
        1.0f, // GENERIC
        0.7f, // CERAMIC
        1.0f, // CONCRETE
        0.9f, // DECAL
        0.0f, // GLAZING
        0.8f, // HARDWOOD
        0.7f, // MASONRYCMU
        0.1f, // METAL
        0.0f, // MIRROR
        0.4f, // PLASTICVINYL
        0.0f, // SOLIDGLASS
        0.7f,// STONE
        0.8f, // WALLPAINT
        0.0f, // WATER
        1.0f,// UNKNOWN
        1.0f,// GRASS_LOW
        1.0f,// GRASS_MID
        1.0f, // GRASS_HIGH
    };

    public string Name = String.Empty;
    public string AuthorName = "Revit";
    public MaterialType Type = MaterialType.UNKNOWN;
    public Vector2 Offset = new Vector2(0.0f, 0.0f);
    public Vector2 Scale = new Vector2(1.0f, 1.0f);
    public bool BackfaceCulling = true;
    public MaterialFlags Flags;
    public Vector3 Diffuse;
    public Vector3 Specular;
    public float Transparency;
    /// <summary>
    /// These field defaults are fixed numbers and are not taken from the tables for Type; for
    /// example, Glossness starts at 0.6 while mtGlosness has 0.1 for UNKNOWN.
    /// </summary>
    public float Glossness = 0.6f;
    public float BumpAmount = 3.0f;
    public float AlphaTestValue;
    public float Roughness = 0.8f;
    [SceneId]
    public Texture DiffuseMap; //description
    [SceneId]
    public Texture SpecularMap; //description
    [SceneId]
    public Texture NormalMap; //description
    /// <summary>
    /// The key that Scene.getMaterial matches on.
    /// </summary>
    [Hidden]
    public string elementId;
    public float Angle;
    public NormalMapType NormalMapTypeValue;

    public int Id { get; set; }
}


/*
 * Mesh descriptor.
 */
public class Mesh : Chunk, ISceneElement {

    public Mesh()
    {
        Lods = new System.Collections.Generic.List<Lod>();
    }

    public int Id { get; set; }
    /// <summary>
    /// Starts at -1 until set; Scene.getMesh matches on this field, not on Id.
    /// </summary>
    public int revitId  = -1;

    public IList<Lod> Lods { get; private set; }

    /// <summary>
    /// Set while Data builds the payload, so a nested read during that time returns the current,
    /// still null, data instead of starting a second build.
    /// </summary>
    private bool computingData = false;

    /// <summary>
    /// One stream shared by every Mesh and reused for each serialization; tmpStreamLock keeps one
    /// Data build at a time in it.
    /// </summary>
    private static ChunkedMemoryStream tmpStream = new ChunkedMemoryStream();
    private static object tmpStreamLock = new object();

    /// <summary>
    /// Copies length bytes starting at sourceOffset, looping until the buffer is full or Read
    /// returns 0. A full buffer also ends the loop, because a read of 0 bytes returns 0; for
    /// example, length 10 read as 4 then 6 then 0 stops there. A short source leaves the rest of
    /// the buffer as zeros.
    /// </summary>
    private static byte[] CreateBufferFromStream(Stream source, int sourceOffset, int length)
    {
        byte[] buffer = new byte[length];

        bool completed = true;
        int nBytesRemains = length;
        int totalRead = 0;

        source.Position = sourceOffset;

        while (completed)
        {
            int nBytesRead = source.Read(buffer, totalRead, nBytesRemains);

            if (nBytesRead > 0)
            {
                totalRead += nBytesRead;
                nBytesRemains = length - totalRead;
            }
            else
                break;
        }
        return buffer;
    }

    /// <summary>
    /// Closes the shared stream and swaps in a fresh one, dropping whatever capacity earlier
    /// serializations grew it to.
    /// </summary>
    public static void CleanupInternalData()
    {
        tmpStream.Close();
        tmpStream = new ChunkedMemoryStream();
    }

    /// <summary>
    /// Built once and cached: the mesh is written from position 0 of the shared stream, and only
    /// the bytes after the leading int are kept as a byte array.
    /// </summary>
    public override object Data
    {
        get
        {
            if ((data == null) && (!computingData))
            {
                computingData = true;

                lock (tmpStreamLock)
                {
                    tmpStream.Position = 0;
                    BinaryWriter w = new BinaryWriter(tmpStream);

                    Serializer.Write(this, w);

                    // Truncation is needed because the stream is reused; without it, bytes left
                    // over from an earlier, longer mesh would trail this one.
                    tmpStream.SetLength(tmpStream.Position);
                    // Skips the leading int, the same slot SetData reads as Id; for example, 100
                    // bytes written gives a 96-byte array taken from offset 4.
                    int offset = sizeof(int);
                    data = CreateBufferFromStream(tmpStream, offset, (int)(tmpStream.Length - offset));
                }
            
                computingData = false;
            }
            return data;
        }
    }

    /// <summary>
    /// Null or empty input gives an empty byte array, so a later Data read does not serialize the
    /// mesh again.
    /// </summary>
    public void SetData(System.IO.Stream stream)
    {
        if ( (stream == null) || (stream.Length == 0) )
        {
            data = new byte[0];
            return;
        }

        if (stream is MemoryStream || stream is ChunkedMemoryStream)
        {
            BinaryReader reader = new BinaryReader(stream);
            // Reads from the stream's current position, while the copy below always starts at
            // offset 4.
            Id = reader.ReadInt32();
            int offset = sizeof(int);
            data = CreateBufferFromStream(stream, offset, (int)(stream.Length - offset));
        }
        else
        {
            // Other stream types are stored as they are, so Data then returns a Stream rather than
            // a byte array.
            data = stream;
        }
    }
}

/*
 * Level of details.
 */
public class Lod {

    public float Distance { get; set; }
    public IList<Vector3> Vertices { get; set; }
    public IList<Vector3> Colors { get; set; }
    public IList<Vector2> Uvs { get; set; }
    public IList<Vector2> Uv2s { get; set; }
    public IList<Vector3> Normals { get; set; }
    public IList<Vector4> Tangents { get; set; }
    public IList<Surface> Surfaces { get; set; }

    /// <summary>
    /// All seven lists start empty rather than null.
    /// </summary>
    public Lod() {
        Vertices = new List<Vector3>();
        Uvs = new List<Vector2>();
        Uv2s = new List<Vector2>();
        Colors = new List<Vector3>();
        Normals = new List<Vector3>();
        Tangents = new List<Vector4>();
        Surfaces = new List<Surface>();
    }
}

/*
 * Surface desctiptor.
 */
public class Surface {
    public IList<int> Indices { get; set; }
    [SceneId]
    public Material Material { get; set; }
    public float Square { get; set; }
    public float Volume { get; set; }

    public Surface() {
        Indices = new List<int>();
    }

}

/*
 * Scene container.
 */
public class Scene {

    [Hidden]
    public Header Header { get; private set; } //<= Not in JSON chunk

    public IList<Object> Objects { get; private set; }
    public IList<Mesh> Meshes { get; private set; }
    public IList<Material> Materials { get; private set; }
    public IList<Texture> Textures { get; private set; }
    public IList<Light> Lights { get; private set; }
    public Environment Environment { get; set; }
    public IList<LightMapTexture> LightMaps { get; private set; }

    /// <summary>
    /// Every collection starts empty, and Environment and Header are created here, so none of these
    /// properties is null after construction.
    /// </summary>
    public Scene() {
        Objects = new List<Object>();
        Meshes = new List<Mesh>();
        Materials = new List<Material>();
        Textures = new List<Texture>();
        Lights = new List<Light>();
        Environment = new Environment();
        LightMaps = new List<LightMapTexture>();
        Header = new Header();
    }

    /// <summary>
    /// Linear scan that returns the first material whose elementId equals elemId, or null.
    /// </summary>
    public Material getMaterial(string elemId)
    {
        foreach (Material mat in Materials)
            if (mat.elementId == elemId)
                return mat;
        return null;
    }

    /// <summary>
    /// Despite the parameter name, this compares against FileName and returns the first match, or
    /// null.
    /// </summary>
    public Texture getTexture(string elemId)
    {
        foreach (Texture tex in Textures)
            if (tex.FileName == elemId)
                return tex;
        return null;
    }

    /// <summary>
    /// An id of 0 returns null at once; otherwise the scan matches revitId, so getMesh(-1) returns
    /// the first mesh whose revitId was never set.
    /// </summary>
    public Mesh getMesh(int id)
    {
        if (id == 0)
            return null;

        foreach (Mesh mesh in Meshes)
            if (mesh.revitId == id)
                return mesh;
        return null;
    }


}
}
