/*
 * Gives two-layer opaque glass materials a reflection by building a cubemap from the skybox faces
 * and switching those materials to a reflective shader. The materials are kept in one list that is
 * filled two ways: rescanned from every mesh renderer when a scene finishes loading, and updated
 * as the scene builder reports materials created or destroyed. After a load the list is rebuilt
 * before the cubemap is made, so the final shader switch reaches the fresh set. Later changes to
 * the glass-reflection setting apply the switch to the same list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using vim;
using ralveto;
using tk.vim2unity.ReflectionObjects;
using UnityEngine;
using Bridatro;

public class GlassReflectionManager : MonoBehaviour
{

    /// <summary>
    /// Published to shaders as the global _CubeGlass; the previous cubemap is destroyed whenever a
    /// new one is built.
    /// </summary>
    Cubemap cubemap;

    /// <summary>
    /// Holds only materials of the two two-layer types whose _Emission is below 1.
    /// </summary>
    IList<Material> reflectedMaterials = new List<Material>();


    /// <summary>
    /// Copies one skybox face texture into a cubemap face, optionally mirrored. The texture must be
    /// readable for GetPixels, and its pixel count must match the face, since SetPixels takes the
    /// array as it is. A missing texture leaves the face untouched.
    /// </summary>
    void SetCubemapCol(Cubemap cubemap, CubemapFace face, string sName, bool flipU, bool flipV)
    {
        Texture2D tex = (RenderSettings.skybox.GetTexture(sName) as Texture2D);
        if (tex == null)
            return;
        Color[] pixels = tex.GetPixels();

        // Both flips: pixel (x, y) trades places with (width-1-x, height-1-y), turning the image
        // by 180 degrees; on a 4x4 face, (0,0) swaps with (3,3).
        if (flipU && flipV)
        {
            for (int x = 0; x < tex.width; x++)
            {
                for (int y = 0; y < tex.height / 2; y++)
                {
                    int tinde1 = y * tex.width + x;
                    int tinde2 = (tex.height - y - 1) * tex.width + (tex.width - x - 1);
                    Color32 pixel1 = pixels[tinde2];
                    Color pixel2 = pixels[tinde1];
                    pixels[tinde2] = pixel2;
                    pixels[tinde1] = pixel1;
                }
            }
        }
        else if (flipV)
        {
            // Vertical flip: row y swaps with row height-1-y in the same column; only the first
            // half of the rows is walked, so each pair swaps once.
            for (int x = 0; x < tex.width; x++)
            {
                for (int y = 0; y < tex.height / 2; y++)
                {
                    int tinde1 = y * tex.width + x;
                    int tinde2 = (tex.height - y - 1) * tex.width + x;
                    Color32 pixel1 = pixels[tinde2];
                    Color pixel2 = pixels[tinde1];
                    pixels[tinde2] = pixel2;
                    pixels[tinde1] = pixel1;
                }
            }
        }
        else if (flipU)
        {
            // Horizontal flip: column x swaps with column width-1-x, walking half the columns for
            // the same reason.
            for (int x = 0; x < tex.width / 2; x++)
            {
                for (int y = 0; y < tex.height; y++)
                {
                    int tinde1 = y * tex.width + x;
                    int tinde2 = y * tex.width + (tex.width - x - 1);
                    Color32 pixel1 = pixels[tinde2];
                    Color pixel2 = pixels[tinde1];
                    pixels[tinde2] = pixel2;
                    pixels[tinde1] = pixel1;
                }
            }
        }

        cubemap.SetPixels(pixels, face);
    }

    void OnEnable()
    {
        // These four subscriptions exist only while the component is enabled; OnDisable removes
        // the same four.
        SceneLoader.Instance.SceneLoaded += EndLoad;
        SettingsService.Instance.CurrentSettings.GlassReflectionChanged += ApplyGlassReflection;

        SceneBuilder.UnityMaterialCreated += RegisterMaterial;
        SceneBuilder.UnityMaterialDestroyed += UnRegisterMaterial;
    }

    void OnDisable()
    {
        SceneLoader.Instance.SceneLoaded -= EndLoad;
        SettingsService.Instance.CurrentSettings.GlassReflectionChanged -= ApplyGlassReflection;

        SceneBuilder.UnityMaterialCreated -= RegisterMaterial;
        SceneBuilder.UnityMaterialDestroyed -= UnRegisterMaterial;
    }

    void RegisterMaterial(Material material)
    {
        if(material == null)
            return;
        // An error while reading the type or _Emission is logged and that material is skipped, so
        // the exception does not pass back into the builder's event.
        try
        {
            var type = material.getMaterialType<MaterialType>();
            if (type == MaterialType._Opaque2Layers || type == MaterialType._Opaque2LayersTexture)
            {
                // Materials with _Emission of 1 or more are left out, as in the load-time scan.
                if (material.GetFloat("_Emission") < 1)
                    reflectedMaterials.Add(material);
            }
        }
        catch (Exception exception)
        {
            DebugConsole.LogError("{0}", exception);
        }
    }

    void UnRegisterMaterial(Material material)
    {
        if(material == null)
            return;
        try
        {
            var type = material.getMaterialType<MaterialType>();
            if (type == MaterialType._Opaque2Layers || type == MaterialType._Opaque2LayersTexture)
            {
                // Removes one matching entry if present; a material that was never added is simply
                // not found.
                reflectedMaterials.Remove(material);
            }
        }
        catch (Exception exception)
        {
            DebugConsole.LogError("{0}", exception);
        }
    }

    void ApplyGlassReflection(bool enabled)
    {
        ApplyGlassRefl(reflectedMaterials, enabled);
    }

    void EndLoad()
    {
        // Order matters: the list must be filled before CreateReflectionMap, whose last step
        // applies the current setting to it.
        FindReflectedObjects();
        CreateReflectionMap();
    }

    void FindReflectedObjects()
    {
        // The list is rebuilt from the shared materials of every renderer; each material is listed once.
        reflectedMaterials.Clear();
        foreach (var iri in GameObject.FindObjectsOfType(typeof(MeshRenderer)))
        {
            foreach(var material in ((MeshRenderer)iri).sharedMaterials)
            {
                var type = material.getMaterialType<MaterialType>();
                if (type == MaterialType._Opaque2Layers || type == MaterialType._Opaque2LayersTexture)
                {
                    if (material.GetFloat("_Emission") < 1 && !reflectedMaterials.Contains(material))
                        reflectedMaterials.Add(material);
                }
            }
        }
    }

    void CreateReflectionMap()
    {
        // _FrontTex sets the cubemap size and acts as the guard: without it no cubemap is built
        // and the setting is not reapplied.
        Texture tex = RenderSettings.skybox.GetTexture("_FrontTex");
        if (tex == null)
            return;

        if (cubemap != null)
            Destroy(cubemap);
        // The face size is the front texture's width, so every face texture is expected to hold
        // that width squared in pixels.
        cubemap = new Cubemap(tex.width, TextureFormat.RGB24, false);


        // The skybox right and left textures go to the negative and positive X faces; every face
        // is flipped vertically only.
        SetCubemapCol(cubemap, CubemapFace.NegativeX, "_RightTex", false, true);
        // Collecting after each face lets the previous face's pixel array be reclaimed before the
        // next GetPixels allocates another.
        System.GC.Collect();
        SetCubemapCol(cubemap, CubemapFace.NegativeY, "_DownTex", false, true);
        System.GC.Collect();
        SetCubemapCol(cubemap, CubemapFace.NegativeZ, "_BackTex", false, true);
        System.GC.Collect();
        SetCubemapCol(cubemap, CubemapFace.PositiveX, "_LeftTex", false, true);
        System.GC.Collect();
        SetCubemapCol(cubemap, CubemapFace.PositiveY, "_UpTex", false, true);
        System.GC.Collect();
        SetCubemapCol(cubemap, CubemapFace.PositiveZ, "_FrontTex", false, true);
        System.GC.Collect();
        // Apply uploads all six faces at once, after every face has been set.
        cubemap.Apply();

        Shader.SetGlobalTexture("_CubeGlass", cubemap);
        ApplyGlassRefl(reflectedMaterials, SettingsService.Instance.CurrentSettings.GlassReflection);
    }

    void ApplyGlassRefl(IEnumerable<Material> materials, bool enabled)
    {
        if (materials == null)
            return;

        // Enabled picks the reflective two-layer shader, disabled returns the materials to the
        // plain two-layer shader.
        ShaderType shaderType = enabled ? ShaderType._Opaque2LayersReflection : ShaderType._Opaque2Layers;
        // Which builder pair changes the shader depends on whether the SceneBuilder3 singleton
        // exists.
        if (SceneBuilder3.Instance != null)
        {
            foreach (var mat in materials)
            {
                MaterialBuilder3.Instance.Change(mat, shaderType);
            }
        }
        else
        {
            foreach (var mat in materials)
            {
                MaterialBuilder.Instance.Change(mat, shaderType);
            }
        }
    }
}
