/*
 * Converts an appearance asset into a scene material, keyed by a hash of the asset so that each
 * distinct appearance is converted once per current scene. The asset constructor sets the material
 * type from the category name and then walks the asset's values. Colors feed diffuse, transparency
 * and tint, and floats set transparency. Texture values go through TextureAssetProcessing, which
 * registers bitmaps as TextureDesc entries and fills map ids and UV offset, scale and angle.
 * Afterwards tint is applied, glossiness and roughness are looked up by material type, the id is
 * computed, and the hash is recorded in the current scene's material map.
 */
using System;
using System.Drawing;
using amazon.lib;
using Inventor;
using vim.Vimexp2;
using vimexp;
using Color = Inventor.Color;
using Guid = vimexp.Guid;

namespace Evvirel
{
    class MaterialDesc : SceneMaterial
    {
        /// <summary>
        /// Numeric values index the per-type tables in SetBumpAmount, SetGlosness and
        /// SetRoughtness, so reordering members shifts the values those methods look up.
        /// </summary>
        public enum MaterialType
        {
            GENERIC=0,
            CERAMIC=1,
            CONCRETE=2,
            DECAL=3,
            GLAZING=4,
            WOOD=5,
            MASONRYCMU=6,
            METAL=7,
            MIRROR=8,
            PLASTIC=9,
            GLASS=10,
            STONE=11, 
            PAINT=12, 
            WATER =13, 
            UNKNOWN=14, 
            GRASS_LOW=15,
            GRASS_MID=16,
            GRASS_HIGH=17,
            VERT_SPRITE = 18,
            VERT_SPRITE16 = 19
        }
        /// <summary>
        /// The tint color is collected during the walk but only multiplied into diffuse after it,
        /// and only when m_useTint was set by a "tint_toggle" value, so the order of these two
        /// values in the asset does not matter.
        /// </summary>
        private Vector3 m_tint;
        private bool   m_useTint = false;

        public MaterialDesc()
        {
            data.name = "grey";
            data.diffuse_color = new Vector3{ x = 0.5f, y = 0.5f, z = 0.5f};
            CalculateId();
        }

        public MaterialDesc(Asset asset)
        {
            // Diffuse starts white and is overwritten by any diffuse color found in the asset.
            data.diffuse_color = new Vector3(){x = 1.0f, y = 1.0f, z = 1.0f};
            int hash = GetAssetHash(asset);
            // GetAssetHash returns 0 when the asset cannot be read; such assets become the default
            // grey material and are not recorded in the scene's material map.
            if (hash == 0)
            {
                data.name = "grey";
                data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
                CalculateId();
                return;
            }
            bool debug = asset.DisplayName.Contains("Orange");
            Guid id = Guid.NewGuid();
            try
            {
                // On a cache hit only Id is taken over; the rest of data is left unfilled and
                // nothing is added to the map again.
                if (VimexpProject.m_current_scene.m_mats.TryGetValue(hash, out id))
                {
                    Id = id;
                    return;
                }
                // Case-insensitive substring match on the category; "metal" is tested first, so a
                // category naming both becomes METAL.
                if (asset.CategoryName.ToLower().Contains("metal"))
                {
                    data.material_type = (int) MaterialDesc.MaterialType.METAL;
                }
                else if (asset.CategoryName.ToLower().Contains("glass"))
                {
                    data.material_type = (int)MaterialDesc.MaterialType.GLASS;
                }
                data.name = asset.DisplayName;

                // Values are handled in the asset's enumeration order, and later values overwrite
                // fields set by earlier ones.
                foreach (AssetValue assetValue in asset)
                {
                    AssetValueTypeEnum assValueTypeEnum = assetValue.ValueType;
                    switch (assValueTypeEnum)
                    {
                        case AssetValueTypeEnum.kAssetValueTypeColor:
                            ColorAssetValue colorAssVal = assetValue as ColorAssetValue;
                            AssetTexture colorTextureList = colorAssVal.ConnectedTexture;
                            Color value = colorAssVal.Value;
                            Log.Write("Color R ={0}, G = {1}: B = {2}", value.Red.ToString(), value.Green.ToString(), value.Blue.ToString());
                            if (assetValue.Name == "generic_diffuse")
                            {
                                // Channels are scaled from 0..255 to 0..1 and transparency is the
                                // inverse of opacity; for example, Red 128 gives 0.502 and Opacity
                                // 0.8 gives transparency 0.2.
                                data.diffuse_color = new Vector3 { x = value.Red/255.0f , y = value.Green/255.0f, z = value.Blue/255.0f };
                                data.transparency = 1.0f - (float) value.Opacity;
                                if (colorTextureList != null)
                                {
                                    foreach (AssetValue assValue in colorTextureList)
                                    {
                                        TextureAssetProcessing(assValue, true);
                                    }
                                }
                            }
                            else if (assetValue.Name == "generic_bump_map")
                            {
                                // A connected bump texture is routed as non-diffuse. SetBumpAmount
                                // runs only if a bitmap was actually resolved into bump_map_id,
                                // and it relies on material_type already being set above the loop.
                                if (colorTextureList != null)
                                {
                                    foreach (AssetValue assValue in colorTextureList)
                                    {
                                        TextureAssetProcessing(assValue, false);
                                    }
                                    if (data.bump_map_id != Guid.Empty)
                                    {
                                        SetBumpAmount();
                                    }
                                }
                            }
                            else if (assetValue.Name.ToLower().Contains("tint") )
                            {
                                m_tint = new Vector3 { x = value.Red / 255.0f, y = value.Green / 255.0f, z = value.Blue / 255.0f };
                            }
                            else if ( !(assetValue.Name.ToLower().Contains("filter_map") ||  
                                        assetValue.Name.ToLower().Contains("metallicpaint_flecks_color") ||
                                        assetValue.Name.ToLower().Contains("metallicpaint_pearl_color") ))
                            {
                                data.diffuse_color = new Vector3 { x = value.Red / 255.0f, y = value.Green / 255.0f, z = value.Blue / 255.0f };
                                data.transparency = 1.0f - (float)value.Opacity;
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTextureType:
                            // Texture-typed values are always treated as diffuse textures.
                            TextureAssetValue textureAssVal = assetValue as TextureAssetValue;
                            AssetValues textureList = textureAssVal.Value;
                            foreach (AssetValue assValue in textureList)
                            {
                                TextureAssetProcessing(assValue, true);
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTypeBoolean:
                            if (assetValue.Name.ToLower().Contains("tint_toggle"))
                            {
                                BooleanAssetValue boolAssVal = assetValue as BooleanAssetValue;
                                m_useTint = boolAssVal.Value;
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTypeFloat:
                            float val = (float)((FloatAssetValue)assetValue).Value;

                            // Unlike the color path, this float is used directly as transparency
                            // rather than inverted from an opacity.
                            if (assetValue.Name.ToLower() == "generic_transparency")
                            {
                                data.transparency = val;
                            }


                            break;
                        case AssetValueTypeEnum.kAssetValueTypeReference:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure mid-walk is logged, and the material is still finished and registered
                // with whatever fields were gathered so far.
                Log.Write("During creating of Material exception ocurred: ", e.ToString());
            }

            if (m_useTint)
            {
                // Channel-wise multiply; for example, diffuse 0.8 with tint 0.5 gives 0.4.
                data.diffuse_color.x *= m_tint.x;
                data.diffuse_color.y *= m_tint.y;
                data.diffuse_color.z *= m_tint.z;
            }

            // Both lookups use the final material_type; for example, METAL (7) gives glossiness
            // 0.80 and roughness 0.10, and GLASS (10) gives 1.0 and 0.0.
            SetGlosness();
            SetRoughtness();
            CalculateId();
            // Recording hash to Id lets later faces with the same appearance reuse this material,
            // either through the cache-hit branch above or through Mesh's own lookup.
            VimexpProject.m_current_scene.m_mats.Add(hash, Id);
        }
        /// <summary>
        /// Handles one value of a texture. Bitmap file names create a TextureDesc, which is added
        /// to the scene and linked as the diffuse or bump map depending on isDiffuseType. Float
        /// values set shared mapping fields, so a bump texture's offsets, scales and angle
        /// overwrite those from a diffuse texture processed earlier.
        /// </summary>
        private void TextureAssetProcessing(AssetValue assetValue, bool isDiffuseType)
        {
            AssetValueTypeEnum assValueTypeEnum = assetValue.ValueType;
            switch (assValueTypeEnum)
            {
                case AssetValueTypeEnum.kAssetValueTypeFilename:
                    if (assetValue.Name == "unifiedbitmap_Bitmap")
                    {
                        string value = (assetValue as FilenameAssetValue).Value;
                        // Empty paths, and textures that TextureDesc reports as invalid, leave the
                        // map ids untouched.
                        if (string.IsNullOrEmpty(value)) break;
                        TextureDesc text = new TextureDesc(value);
                        if (!text.isValid) break;
                        VimexpProject.m_current_scene.Add(text);
                        if (isDiffuseType)
                            data.diffuse_map_id = text.Id;
                        else
                            data.bump_map_id = text.Id;
                        
                    }
                    break;
                case AssetValueTypeEnum.kAssetValueTypeFloat:
                    float val = (float) ((FloatAssetValue) assetValue).Value;
                    switch (assetValue.Name)
                    {
                        // The UV offset and the real-world offset write the same field, so
                        // whichever is enumerated last wins.
                        case "texture_UOffset":
                            data.offset.x = val;
                            break;
                        case "texture_VOffset":
                            data.offset.y = val;
                            break;
                        case "texture_RealWorldOffsetX":
                            data.offset.x = val;
                            break;
                        case "texture_RealWorldOffsetY":
                            data.offset.y = val;
                            break;

                        // Real-world scale is stored inverted, so 2.0 becomes 0.5; a zero value
                        // gives infinity because this is float division.
                        case "texture_RealWorldScaleX":
                            data.scale.x = 1/ val;
                            break;
                        case "texture_RealWorldScaleY":
                            data.scale.y = 1 / val;
                            break;
                        // These scale values have no effect on the material.
                        case "texture_UScale":
                            break;
                        case "texture_VScale":
                            break;
                        case "texture_UVScale":
                            break;
                        case "texture_WAngle":
                            // Brings the angle into the range 0 to 360 degrees and converts it to
                            // radians; for example, -450 becomes -90 after the modulo, then 270,
                            // then about 4.712.
                            if ( Math.Abs(val) > 360 )
                            {
                                val %= 360;
                            }
                            if (val < 0)
                            {
                                val += 360;
                            }
                            data.angle = (val* (float)Math.PI)/180;
                            break;
                        case "generic_transparency":
                            data.transparency = val;
                            break;
                    }
                    break;
             }
        }

        /// <summary>
        /// Entries follow MaterialType order; for example, METAL (7) gives 0.5 and GLASS (10) gives
        /// 0.5.
        /// </summary>
        private void SetBumpAmount()
        {
            float[] _bumpAmount = {1.0f, 1.0f, 1.0f, 1.0f, 0.2f, 0.5f, 1.0f, 0.5f,
                                 1.0f, 1.0f, 0.5f, 1.0f, 0.6f, 1.0f, 0.5f, 1.0f, 1.0f, 1.0f};
            data.bumpamount = _bumpAmount[data.material_type];
        }
        private void SetGlosness()
        {
            float[] _glossness = {0.10f, 1.0f, 0.0f, 0.20f, 1.0f, 0.2f, 0.10f, 0.80f,
                                  1.00f, 0.60f, 1.0f, 0.20f, 0.30f, 1.0f, 0.10f, 0.20f, 0.20f,  0.20f};

            data.glossness = _glossness[data.material_type];
        }
        private void SetRoughtness()
        {
            float[] _roughness = {1.0f, 0.7f, 1.0f, 0.9f, 0.0f, 0.80f, 0.7f, 0.10f,
                                0.00f, 0.40f, 0.0f, 0.70f, 0.8f, 0.00f, 1.0f, 1.00f, 1.00f, 1.0f};
            data.roughness = _roughness[data.material_type];
        }
        /// <summary>
        /// Hashes the asset's name, display name and value count as one string, so assets agreeing
        /// on all three share a cache entry. Any exception, such as from a null asset, is logged
        /// and yields 0, which the asset constructor treats as no usable appearance.
        /// </summary>
        public static int GetAssetHash(Asset asset)
        {
            try
            {
                return (asset.Name + asset.DisplayName + asset.Count).GetHashCode();
            }
            catch (Exception _e)
            {
                Log.Write("Appearence asset is not valid !");
            }
            return 0;
        }
    }
}
