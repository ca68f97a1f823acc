/*
 * Creates new materials and re-shades existing ones from a fixed set of shader types. Each builder
 * is a lazily created singleton whose private constructor looks up the shader for every supported
 * type once and caches the ones it finds. Build then makes a new hidden material from the cached
 * shader, and Change swaps the shader on a material it is given. In the first builder, Water is
 * handled separately by loading a prepared material asset. MaterialBuilder3 keeps three caches,
 * the plain shader plus suffixed alpha-blend and cull-off variants, and lets Build choose between
 * them by ShaderCategory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ralveto
{
    /// <summary>
    /// A utility class for material creation.
    /// </summary>
    /// <remarks>
    /// Use this class to build new materials
    ///  or change shader of existing materials.
    /// </remarks>
    internal sealed class MaterialBuilder
    {
        /// <summary>
        /// Holds only shaders that were found; a type whose shader is missing has no key, which
        /// Build and Change report as an error.
        /// </summary>
        private IDictionary<ShaderType, Shader> shaderCache = new Dictionary<ShaderType, Shader>();

        /// <summary>
        /// Created on the first access to Instance; every later access returns the same object and
        /// its cache.
        /// </summary>
        private static MaterialBuilder instance;

        public static MaterialBuilder Instance
        {
            get
            {
                if (instance == null)
                {
                    return instance = new MaterialBuilder();
                }

                return instance;
            }
        }

        /// <summary>
        /// Initializes a new instance class <see cref="MaterialBuilder"></see>.
        /// </summary>
        private MaterialBuilder()
        {
            // Shader.Find returns null for a shader it can't find; CacheShader then skips the type
            // without logging, and the error only shows up later when Build or Change asks for it.
            // The boolean results are ignored here.
            CacheShader(ShaderType.Default,
                        "Diffuse");

            CacheShader(ShaderType.Diffuse,
                        "Daltalia/Diffuse");

            CacheShader(ShaderType.Specular,
                        "Daltalia/Specular");

            CacheShader(ShaderType.TransparecySpecular,
                        "Daltalia/Transparency/Specular");

            CacheShader(ShaderType.TransparecySpecularWithReflection,
                        "Daltalia/Transparency/SpecularRefl");

            CacheShader(ShaderType.BumpedSpecular,
                        "Daltalia/Bumped/Specular");

            CacheShader(ShaderType.AlphaTest,
                        "Daltalia/Alphatest");

            CacheShader(ShaderType.FullLightmappedSpecular,
                        "Daltalia/FullLightmapped/Specular");

            CacheShader(ShaderType.FullLightmappedBumpedSpecular,
                        "Daltalia/FullLightmapped/Bumped/Specular");

            CacheShader(ShaderType.AmbientedSpecular,
                        "Daltalia/Ambiented/Specular");

            CacheShader(ShaderType.AmbientedBumpedSpecular,
                        "Daltalia/Ambiented/Bumped/Specular");

            CacheShader(ShaderType.Skybox,
                        "RenderFX/Skybox");

            // Cached, but Build and Change never reach this entry, because both divert the Water
            // type to a prepared material before the cache lookup.
            CacheShader(ShaderType.Water,
                        "FX/Water");

            CacheShader(ShaderType.Backlighter,
                        "Daltalia/Backlighter");

            CacheShader(ShaderType.SelfIluminated,
                        "Daltalia/SelfIlluminatedSpecular");

            CacheShader(ShaderType.Billboard,
                        "Daltalia/Billboard_diffuse");

            CacheShader(ShaderType.Billboard16,
                        "Daltalia/Billboard_16_diffuse");
            
            CacheShader(ShaderType.ClashOpaque,
                        "Daltalia/ClashOpaque");

            CacheShader(ShaderType.ClashTransparent,
                        "Daltalia/ClashTransparent");

            // PointCloud is registered only in this builder; MaterialBuilder3 has no entry for it.
            CacheShader(ShaderType.PointCloud,
                        "Daltalia/PointCloud");
        }

        /// <summary>
        /// Builds material of specified shader type.
        /// </summary>
        /// <param name="type">
        /// Specifies the shader type of new material.
        /// </param>
        /// <returns>
        /// a new material with specified
        /// shader type or null if failed.
        /// </returns>
        public Material Build(ShaderType type)
        {
            if (type == ShaderType.Water)
            {
                // Mobile players get the simpler water asset and every other platform gets the
                // fuller one. The `as` cast yields null if the asset is missing or is not a
                // Material, and none of the settings below are applied to it.
                return Resources.Load(Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android ?
                    "WaterSimpleViewer" : "Water4Viewer") as Material;
            }

            Shader shader = null;
            // A type whose shader wasn't found has no entry; the null check also covers a cached
            // shader that has since been destroyed.
            if (!shaderCache.TryGetValue(type, out shader) || shader == null)
            {
                Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
                return null;
            }

            var result = new Material(shader);
            result.name = type.ToString();
            // The material is hidden and not saved, and Unity doesn't unload such objects with
            // unused assets, so the caller owns it and must destroy it.
            result.hideFlags = HideFlags.HideAndDontSave;
            // Instancing is turned off for every material made here, whatever the shader supports.
            result.enableInstancing = false;

            if (type == ShaderType.ClashTransparent)
            {
                // The pair leaves exactly one of the two intersection keywords active on
                // clash-transparent materials.
                result.EnableKeyword("HIGHLIGHT_INTERSECTION");
                result.DisableKeyword("HIGHLIGHT_INTERSECTION_OFF");
            }

            return result;
        }

        /// <summary>
        /// Changes shader of specified material, e.g. instance.
        /// </summary>
        /// <param name="instance">
        /// Specifies the instance whose shader is in need to be changed.
        /// </param>
        /// <param name="type">
        /// Specifies the shader type to apply.
        /// </param>
        /// <returns>
        /// a new water material for the water type, else the instance parameter.
        /// </returns>
        public Material Change(Material instance, ShaderType type)
        {
            // For Water the passed material is left untouched and a new one is returned, so
            // callers must use the result rather than assume it is the same object.
            if (type == ShaderType.Water)
            {
                return Build(type);
            }

            Shader shader = null;
            // When the shader is missing, the error is logged and the material comes back with its
            // old shader.
            if (!shaderCache.TryGetValue(type, out shader) || shader == null)
            {
                Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
            }
            else if (instance.shader != shader)
            {
                // Assigning only when the shader differs skips redundant changes on materials that
                // already use it.
                instance.shader = shader;
            }

            return instance;
        }

        private bool CacheShader(ShaderType type, string id)
        {
            // Exceptions from the lookup or from a duplicate key in Dictionary.Add are logged and
            // turned into false, so construction carries on and later types still get cached.
            try
            {
                var newShader = Shader.Find(id);

                if (newShader == null)
                {
                    return false;
                }
                else
                {
                    shaderCache.Add(type, newShader);
                    return true;
                }
            }
            catch (Exception e)
            {
                Debug.LogErrorFormat("Build shader, id: {0}, type: {1}.\n{2}", id, type, e);
                return false;
            }
        }
    }

    /// <summary>
    /// Uses the same lookup-and-build scheme as MaterialBuilder, extended with two variant caches.
    /// It has no Water special case, sets no instancing flag and registers no PointCloud shader.
    /// </summary>
    internal sealed class MaterialBuilder3
    {
        /// <summary>
        /// Plain shaders, used by Change and by Build for the Normal category.
        /// </summary>
        private IDictionary<ShaderType, Shader> shaderCache = new Dictionary<ShaderType, Shader>();
        private IDictionary<ShaderType, Shader> shaderCache_alphablend = new Dictionary<ShaderType, Shader>();
        private IDictionary<ShaderType, Shader> shaderCache_CullOff = new Dictionary<ShaderType, Shader>();

        /// <summary>
        /// Chooses which cache Build reads; Normal, and any value other than Alphablend or CullOff,
        /// SIZE included, read the plain cache.
        /// </summary>
        public enum ShaderCategory
        {
            Normal,
            Alphablend,
            CullOff,
            SIZE,
        };

        private static MaterialBuilder3 instance;

        public static MaterialBuilder3 Instance
        {
            get
            {
                if (instance == null)
                {
                    return instance = new MaterialBuilder3();
                }

                return instance;
            }
        }

        public Material Build(ShaderType type, ShaderCategory category)
        {
            // Each later check overrides the plain-cache default, so exactly one cache is chosen
            // per call.
            IDictionary<ShaderType, Shader> cache = shaderCache                        ;
            if (category == ShaderCategory.Alphablend) cache = shaderCache_alphablend  ;
            if (category == ShaderCategory.CullOff   ) cache = shaderCache_CullOff     ;
            Shader shader = null;
            if (!cache.TryGetValue(type, out shader) || shader == null)
            {
                // Only a missing plain shader is logged; a type without the requested variant just
                // yields null with no error message.
                if (category == ShaderCategory.Normal) Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
                return null;
            }

            var result = new Material(shader);
            result.name = type.ToString();
            // Same ownership rule as MaterialBuilder: the material is hidden and unsaved, and
            // whoever receives it must destroy it.
            result.hideFlags = HideFlags.HideAndDontSave;

            if (type == ShaderType.ClashTransparent)
            {
                result.EnableKeyword("HIGHLIGHT_INTERSECTION");
                result.DisableKeyword("HIGHLIGHT_INTERSECTION_OFF");
            }

            return result;
        }

        public Material Change(Material instance, ShaderType type)
        {
            Shader shader = null;
            // Always re-shades from the plain cache, so variant shaders can't be applied through
            // this method.
            if (!shaderCache.TryGetValue(type, out shader) || shader == null)
            {
                Debug.LogErrorFormat("Can't find shader for material, type: {0}", type);
            }
            else if (instance.shader != shader)
            {
                instance.shader = shader;
            }

            return instance;
        }
        /// <summary>
        /// Single-cache helper: a missing shader leaves no entry, and any exception, including a
        /// duplicate key, is logged and swallowed.
        /// </summary>
        private void cacheShader(IDictionary<ShaderType, Shader> cache, ShaderType type, string id)
        {
            try
            {
                var newShader = Shader.Find(id);
                if (newShader == null) return;
                cache.Add(type, newShader);
            }
            catch (Exception e)
            {
                Debug.LogErrorFormat("Build shader, id: {0}, type: {1}.\n{2}", id, type, e);
            }
        }
        /// <summary>
        /// The variant names are derived by suffix, for example "Daltalia/Diffuse_alphablend".
        /// </summary>
        private void CacheShader(ShaderType type, string id)
        {
            // Each type costs three lookups; for Default they are "Diffuse", "Diffuse_alphablend"
            // and "Diffuse_CullOff", and each cache keeps only the ones that exist.
            cacheShader(shaderCache           , type, id               );
            cacheShader(shaderCache_alphablend, type, id + "_alphablend");
            cacheShader(shaderCache_CullOff   , type, id + "_CullOff"  );
        }

        private MaterialBuilder3()
        {
            // Registers the same types as MaterialBuilder except PointCloud.
            CacheShader(ShaderType.Default                       , "Diffuse"                            );
            CacheShader(ShaderType.Diffuse                       , "Daltalia/Diffuse"                    );
            CacheShader(ShaderType.Specular                      , "Daltalia/Specular"                   );
            CacheShader(ShaderType.TransparecySpecular           , "Daltalia/Transparency/Specular"      );
            CacheShader(ShaderType.TransparecySpecularWithReflection    , "Daltalia/Transparency/SpecularRefl"  );
            CacheShader(ShaderType.BumpedSpecular                , "Daltalia/Bumped/Specular"            );
            CacheShader(ShaderType.AlphaTest                     , "Daltalia/Alphatest"                  );
            CacheShader(ShaderType.FullLightmappedSpecular       , "Daltalia/FullLightmapped/Specular"   );
            CacheShader(ShaderType.FullLightmappedBumpedSpecular , "Daltalia/FullLightmapped/Bumped/Specular");
            CacheShader(ShaderType.AmbientedSpecular             , "Daltalia/Ambiented/Specular"           );
            CacheShader(ShaderType.AmbientedBumpedSpecular       , "Daltalia/Ambiented/Bumped/Specular"    );
            CacheShader(ShaderType.Skybox                        , "RenderFX/Skybox"                    );
            CacheShader(ShaderType.Water                         , "FX/Water"                           );
            CacheShader(ShaderType.Backlighter                   , "Daltalia/Backlighter"                );
            CacheShader(ShaderType.SelfIluminated                , "Daltalia/SelfIlluminatedSpecular"    );
            CacheShader(ShaderType.Billboard                     , "Daltalia/Billboard_diffuse"          );
            CacheShader(ShaderType.Billboard16                   , "Daltalia/Billboard_16_diffuse"       );
            CacheShader(ShaderType.ClashOpaque                   , "Daltalia/ClashOpaque"                );
            CacheShader(ShaderType.ClashTransparent              , "Daltalia/ClashTransparent"           );
        }
    }
}
