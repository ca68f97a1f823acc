/*
 * Builds a scene material either from a prepared rMaterial or from a raw value array plus a table
 * of string-keyed properties. The array constructor fills colours, roughness and transparency from
 * fixed array slots, or grey defaults when there is no array, and sets fixed defaults for the
 * other fields. It then lets TryFindDiffuseAndTransparency refine colour, transparency and texture
 * scale, and lets TryAddTexture attach diffuse and bump textures. Both helpers read keys and
 * values through the current scene's string store. Textures are resolved on disk and registered in
 * that same scene through GetTextureGuid, and construction time is added to a shared counter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using amazon.lib;
using vim.Vimexp2;
using vimexp;
using vimexpProject = Evvirel.vimexpProject;

namespace Evvirel
{
    public class MaterialDesc : SceneMaterial
    {
        /// <summary>
        /// Copies only identity, diffuse colour, name, roughness and transparency; unlike the array
        /// constructor it sets no other defaults, parses no properties and does not call
        /// CalculateId.
        /// </summary>
        public MaterialDesc(rMaterial rmat)
        {
            this.Id = rmat.Id;
            data.diffuse_color = rmat.diffuse;
            data.name = rmat.name;
            data.roughness = rmat.roughness;
            data.transparency = rmat.trancparency;
        }

        public MaterialDesc(System.Array array_mat, MatProps prop_comp, bool isRoom = false)
        {
            // Start time for the elapsed milliseconds added to tm_mats at the end of the
            // constructor.
            long start = vimexpProject.stats._sw.ElapsedMilliseconds;

            if (null != array_mat)
            {
                // Slots 4–6 hold diffuse RGB and 7–9 specular RGB; each element is unboxed with a
                // float cast, so an element of another boxed type throws here.
                this.data.diffuse_color = new vimexp.Vector3()
                {
                    x = (float)array_mat.GetValue(4),
                    y = (float)array_mat.GetValue(5),
                    z = (float)array_mat.GetValue(6)
                };

                this.data.specular_color = new vimexp.Vector3()
                {
                    x = (float)array_mat.GetValue(7),
                    y = (float)array_mat.GetValue(8),
                    z = (float)array_mat.GetValue(9)
                };
                // Placeholder name formatted with the current culture; a Name property found later
                // by TryAddTexture replaces it.
                this.data.name = string.Format("Color diffuse R={0} G={1} B={2}", data.diffuse_color.x.ToString(), data.diffuse_color.y.ToString(), data.diffuse_color.z.ToString());

                // Slot 13 is inverted, so 0.25 in the array gives roughness 0.75.
                this.data.roughness = 1.0f - (float)array_mat.GetValue(13);
                this.data.transparency = (float)array_mat.GetValue(14);
            }
            else
            {
                // Without an array the material is mid grey, fully rough and opaque.
                this.data.name = "unnamed material";
                this.data.diffuse_color = new vimexp.Vector3() { x = 0.5F, y = 0.5F, z = 0.5F };
                this.data.specular_color = new vimexp.Vector3() { x = 0.1F, y = 0.1F, z = 0.1F };
                this.data.transparency = 0.0F;
                this.data.roughness = 1.0F;
            }

            // These defaults are set before the property helpers run, so those helpers start from
            // scale (1,1) and empty texture ids.
            this.data.author_name = "nevisworks author";
            this.data.glossness = 0.1F;
            this.data.alpha_test = false;
            this.data.alpha_test_value = 0.35f;
            this.data.bumpamount = 1.0f;
            this.data.diffuse_map_id = vimexp.Guid.Empty;
            this.data.bump_map_id = vimexp.Guid.Empty;
            this.data.normalmap_type = vimexp.MaterialDesc.NormalMapType.None;
            this.data.angle = 0.0f;
            this.data.offset = new vimexp.Vector2() { x = 0.0F, y = 0.0F };
            this.data.scale = new vimexp.Vector2() { x = 1.0F, y = 1.0F };
            this.data.material_type = 0;
            this.data.backface_culling = true;


            // Colour parsing runs before texture lookup, so a diffuse texture found by
            // TryAddTexture resets the colour to white whatever colour was parsed.
            if ((null != prop_comp) && (null != prop_comp.matProps))
            {
                TryFindDiffuseAndTransparency(prop_comp);
                this.TryAddTexture(prop_comp);
            }
            
            // Applied last so it wins over any transparency from the array or the properties.
            if (isRoom)
            {
                this.data.transparency = 1;
            }
            // Called only once every field, including the room override, has its final value.
            this.CalculateId();
            vimexpProject.stats.tm_mats += (vimexpProject.stats._sw.ElapsedMilliseconds - start);
        }

        /// <summary>
        /// Picks the 32-bit Program Files folder when the process is 64-bit or is a 32-bit process
        /// on 64-bit Windows (PROCESSOR_ARCHITEW6432 set), otherwise ProgramFiles.
        /// </summary>
        private string ProgramFolder
        {
            get
            {
                if (8 == IntPtr.Size
                    || (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    return System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                return System.Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        public string MaterialsFolder2
        {
            get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\"; }
        }

        public string MaterialsFolder1
        {
            get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\"; }
        }

        public string ExternalDepency2014
        {
            get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\2014\assetlibrary_base.fbm\Mats"; }
        }

        public string ExternalDepency2013
        {
            get
            {
                return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\2013\assetlibrary_base.fbm\Mats";
            }
        }

        public string ExternalDepency2012
        {
            get
            {
                return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\2012\assetlibrary_base.fbm\Mats";
            }
        }


        /// <summary>
        /// Defaults to NormalBump and switches to NormalMap only when the file name without its
        /// last extension ends in ".norm"; wall.norm.png gives NormalMap, wall.png stays
        /// NormalBump.
        /// </summary>
        private void tryParseNomalMapType(string texturePath)
        {
            try
            {
                this.data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NormalBump;

                string fileName = Path.GetFileNameWithoutExtension(texturePath);

                if (fileName.EndsWith(".bump"))
                    this.data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NormalBump;
                else if (fileName.EndsWith(".norm"))
                    this.data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NormalMap;
            }
            catch (Exception ex)
            {
                Log.WriteError("tryParseNomalMapType" + texturePath, ex);
            }
        }

        /// <summary>
        /// Walks the properties once. A Name key renames the material, and the first resolvable
        /// jpg/tga/png whose key or value mentions bump becomes the bump map. Any value containing
        /// standing.seam sets the bump map and its type unconditionally, and the first other image
        /// whose key lacks bump becomes the diffuse map. All matching is by case-insensitive
        /// substring.
        /// </summary>
        private void TryAddTexture(MatProps porp_comp)
        {
            try
            {
                
                if (porp_comp.matProps == null)
                    return;

                var strPath = System.String.Empty;
                
                foreach (KeyValuePair<uint, uint> prop in porp_comp.matProps)
                {
                    var pair = vimexpProject.m_current_scene.m_matStringsStore.GetPairString(prop);
                    if (pair.Key == "Name")
                    {
                        this.data.name = pair.Value;
                    }

                    if (pair.Value.ToLower().Contains("jpg")
                        || pair.Value.ToLower().Contains("tga")
                        || pair.Value.ToLower().Contains("png"))
                    {
                        // Once a bump map is set this branch is skipped and the value falls
                        // through, where it can become the diffuse map if its key lacks bump.
                        if (pair.Key.ToLower().Contains("bump")
                            || pair.Value.ToLower().Contains("bump"))
                        {
                            if (data.bump_map_id.IsEmpty())
                            {
                                strPath = this.IsTextureExist(pair.Value, true);
                                // An unresolved bump path moves on to the next property without
                                // being tried as a diffuse map.
                                if (string.IsNullOrEmpty(strPath))
                                    continue;

                                this.data.bump_map_id = GetTextureGuid(strPath);
                                continue;
                            }
                        }
                    }

                    // Overrides any earlier bump map; if the file is not found the path is empty
                    // and the bump id becomes Empty.
                    if (pair.Value.ToLower().Contains("standing.seam"))
                    {
                        strPath = this.IsTextureExist(pair.Value, true);
                        this.tryParseNomalMapType(strPath);
                        this.data.bump_map_id = this.GetTextureGuid(strPath);
                    }
                    else
                    if ((pair.Value.ToLower().Contains("jpg")
                        || pair.Value.ToLower().Contains("tga")
                        || pair.Value.ToLower().Contains("png"))
                        && data.diffuse_map_id.IsEmpty()
                        && !pair.Key.ToLower().Contains("bump")
                    )
                    {
                        strPath = this.IsTextureExist(pair.Value, false);
                        if (!string.IsNullOrEmpty(strPath))
                            this.data.diffuse_map_id = GetTextureGuid(strPath);
                        if (!this.data.diffuse_map_id.IsEmpty())
                        {
                            this.data.diffuse_color = new vimexp.Vector3() { x = 1.0F, y = 1.0F, z = 1.0F };
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Add Texture", ex);
            }

        }

        /// <summary>
        /// Reads seven characters after each of R:, G: and B: as invariant floats, after turning
        /// commas into dots; "R:0.50000 G:0.25000 B:0.12500" gives (0.5, 0.25, 0.125). A missing
        /// marker returns with nothing applied. Fewer than seven characters after a marker throws
        /// into the empty catch. An all-zero result leaves the existing colour unchanged.
        /// </summary>
        private void ParseDiffuseColor(string value)
        {
            try
            {
                float r = 0, g = 0, b = 0;

                value = value.Replace(',', '.');

                int index = value.IndexOf("R:");
                if (index < 0)
                    return;
                float.TryParse(value.Substring(index + 2, 7), NumberStyles.Currency, CultureInfo.InvariantCulture, out r);
                index = value.IndexOf("G:");
                if (index < 0)
                    return;
                float.TryParse(value.Substring(index + 2, 7), NumberStyles.Currency, CultureInfo.InvariantCulture, out g);
                index = value.IndexOf("B:");
                if (index < 0)
                    return;
                float.TryParse(value.Substring(index + 2, 7), NumberStyles.Currency, CultureInfo.InvariantCulture, out b);
                if (r != 0
                    | g != 0
                    | b != 0)
                    data.diffuse_color = new vimexp.Vector3() { x = r, y = g, z = b };
            }
            catch (Exception err)
            {
            }
        }

        /// <summary>
        /// Later properties overwrite earlier ones, so when both Type Glass and Transparency
        /// appear, whichever comes last sets transparency; any exception ends the scan silently,
        /// keeping what was already set.
        /// </summary>
        private void TryFindDiffuseAndTransparency(MatProps prop_comp)
        {
            try
            {
                float xScale = 1.0f;
                float yScale = 1.0f;
                float aoSamples = 1.0f;

                foreach (KeyValuePair<uint, uint> prop in prop_comp.matProps)
                {
                    var pair = vimexpProject.m_current_scene.m_matStringsStore.GetPairString(prop);
                    // The else-if chain matches wallpaint_color_by_object, and ignores it, before
                    // the broader wallpaint_color test can catch it.
                    if (pair.Key == "generic_diffuse")
                    {
                        this.ParseDiffuseColor(pair.Value);
                    }
                    else
                    if (pair.Key.Contains("metal_color"))
                    {
                        this.ParseDiffuseColor(pair.Value);
                    }
                    else
                    if (pair.Key.Contains("wallpaint_color_by_object"))
                    {
                    }
                    else
                    if (pair.Key.Contains("wallpaint_color"))
                    {
                        this.ParseDiffuseColor(pair.Value);
                    }
                    else
                    if (pair.Key.Contains("ceramic_color"))
                    {
                        this.ParseDiffuseColor(pair.Value);
                    }
                    else
                    if (pair.Key.Contains("plasticvinyl_color"))
                    {
                        this.ParseDiffuseColor(pair.Value);
                    }

                    if (pair.Key == "Color")
                    {
                        this.ParseDiffuseColor(pair.Value);
                    }

                    if (pair.Key == "Transparency")
                    {
                        float transparency;
                        // A value above 1 is taken as 0–255 and scaled, so 128 gives about 0.502;
                        // exactly 1 or 255 maps to 0, and an unparsable value parses as 0.
                        float.TryParse(pair.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out transparency);
                        transparency = transparency > 1 ? transparency / 255.0f : transparency;
                        data.transparency = transparency == 1.0f ? 0.0f : transparency;
                    }
                    else
                    if (pair.Key.Contains("ao_samples"))
                    {
                        float.TryParse(pair.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out aoSamples);
                    }
                    else
                    if (pair.Key.Contains("RealWorldScaleX"))
                    {
                        float.TryParse(pair.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out xScale);
                    }
                    else
                    if (pair.Key.Contains("RealWorldScaleY"))
                    {
                        float.TryParse(pair.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out yScale);
                    }
                    else
                    if (pair.Key == "Type")
                    {
                        if (pair.Value == "Glazing"
                            || pair.Value == "Glass")
                        {
                            this.data.transparency = 0.7f;
                        }

                    }
                }

                // Zero in any of the three, including a value that failed to parse, skips scaling
                // and so avoids dividing by zero. When both scales exceed 10 they are first
                // divided by 12: X=24 and Y=36 become 2 and 3, turning scale (1,1) into (0.5,
                // 0.333).
                if (xScale != 0 && yScale != 0 && aoSamples != 0)
                {
                    if (xScale > 10 && yScale > 10)
                    {
                        xScale = xScale / 12;
                        yScale = yScale / 12;
                    }
                    data.scale.x /= xScale;
                    data.scale.y /= yScale;
                }
            }
            catch (Exception err)
            {
            }
        }
        
        /// <summary>
        /// Returns Empty for an empty path; otherwise adds a new TextureDesc to the current scene
        /// and returns its id, which depends only on the file name.
        /// </summary>
        private vimexp.Guid GetTextureGuid(string texturePath)
        {
            if (string.IsNullOrEmpty(texturePath))
                return vimexp.Guid.Empty;

            TextureDesc txt = new TextureDesc(texturePath);
            
            vimexpProject.m_current_scene.Add(txt);
            return txt.Id;
        }


        /// <summary>
        /// Returns the first existing path among MaterialsFolder2 plus the file name,
        /// MaterialsFolder1 plus the file name, and the path as given; paths containing
        /// external.dependency, missing files and exceptions give an empty string.
        /// </summary>
        private string IsTextureExist(string virtualPath, bool IsBump)
        {
            try {
                if (virtualPath.Contains("external.dependency"))
                {
                    return string.Empty;
                }

                var fileNme = Path.GetFileName(virtualPath);
                if (File.Exists(MaterialsFolder2 + fileNme))
                    return MaterialsFolder2 + fileNme;
                if (File.Exists(MaterialsFolder1 + fileNme))
                    return MaterialsFolder1 + fileNme;
                if (File.Exists(virtualPath))
                    return virtualPath;
            }
            catch (Exception ex)
            {
                Log.WriteError("Is texture exist", ex);
            }
            return string.Empty;
        }

    
    }
}
