/*
 * Plain data classes for IFC material output: an RGBA colour, a material with colour flags and
 * values linked by next and prev, a list node with index-buffer ranges, and a tree node that ties
 * a material to an express ID through child and next links.
 */
#region structures

public class STRUCT_COLOR {
    public float R;
    public float G;
    public float B;
    public float A;
};

public class STRUCT_MATERIAL {
    /// <summary>
    /// A nonzero value makes IFC_Material take its colour from ambient rather than diffuse.
    /// </summary>
    public uint ambientColor;
    public uint diffuseColor;
    public uint emissiveColor;
    public uint specularColor;
    public bool active;
    public STRUCT_COLOR ambient;
    public STRUCT_COLOR diffuse;
    public STRUCT_COLOR specular;
    public STRUCT_COLOR emissive;
    /// <summary>
    /// IFC_Material treats negative values as 0.
    /// </summary>
    public double transparency;
    public double shininess;
    public STRUCT_MATERIAL next;
    public STRUCT_MATERIAL prev;
};

public class STRUCT_MATERIALS {
    public long __indexArrayOffset;
    public long __noPrimitivesForFaces;
    public long __indexOffsetForFaces;
    public long __indexBufferSize;
    public STRUCT_MATERIAL material;
    public STRUCT_MATERIALS next;
};

public class STRUCT_MATERIAL_META_INFO
{
    public bool isPoint;
    public bool isEdge;
    public bool isShell;
    public long expressID;
    public STRUCT_MATERIAL material;
    public STRUCT_MATERIAL_META_INFO child;
    public STRUCT_MATERIAL_META_INFO next;
};
#endregion
