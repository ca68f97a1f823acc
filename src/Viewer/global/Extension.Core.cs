using System;
using UnityEngine;

// The scene builders' material types and split axes.
public static partial class Extension
{
    const string MaterialTypeProperty = "_MaterialType";

    /// <summary>Keeps the scene's material type (MaterialDef.MaterialType or the viewer's own) on the material.</summary>
    public static void setMaterialType(this Material material, int type)
    {
        material.SetInt(MaterialTypeProperty, type);
    }

    public static void setMaterialType(this Material material, vim.MaterialDef.MaterialType type)
    {
        setMaterialType(material, (int)type);
    }

    /// <summary>
    /// The material's kind as the enum T: the member named after its shader (the last part of the shader's
    /// name) when T has one, else the type setMaterialType kept (0 when none was kept).
    /// </summary>
    public static T getMaterialType<T>(this Material material) where T : struct
    {
        string name = material.shader != null ? material.shader.name : null;
        if (!string.IsNullOrEmpty(name))
        {
            name = name.Substring(name.LastIndexOf('/') + 1);
            T byShader;
            if (Enum.IsDefined(typeof(T), name) && Enum.TryParse(name, out byShader))
                return byShader;
        }
        return (T)Enum.ToObject(typeof(T), material.GetInt(MaterialTypeProperty));
    }

    /// <summary>The axis (0 x, 1 y, 2 z) of the largest component; the first of equal ones.</summary>
    public static int maxAxis(Vector3 v)
    {
        return v.x < v.y ? (v.y < v.z ? 2 : 1) : (v.x < v.z ? 2 : 0);
    }
}
