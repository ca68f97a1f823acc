/*
 * Builds scene materials for export from Revit data, RPC material records, texture files, view
 * filter overrides, or other MaterialDesc objects, and fills the inherited data record (colors,
 * maps, scale, offset, angle, type and shading values). The MaterialNode path is the main one: it
 * derives an id, skips materials the scene already holds, then walks the appearance asset tree
 * recursively. While it walks, a stack of enclosing property names decides whether each leaf value
 * belongs to the diffuse or the bump channel. Tint, decal and scale values collected during the
 * walk are then combined, and the shading values are looked up from tables indexed by material
 * type. Most constructors add the result to DocStack.CurrentScene and add their elapsed time to
 * the scene's tm_mats counter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.IO;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.DB;
using Autodesk.Revit.Utility;

using vimexp = vim.Vimexp2;
using amazon.lib;
using vim;

namespace Evvirel
{
    [Obfuscation(Exclude = true)]
    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Names of the reference or connected properties the asset walk is currently inside; it is
        /// pushed on the way in and popped on the way out, and IsDiffusePropery reads its top.
        /// </summary>
        Stack<string> m_asset_prop = new Stack<string>();
        /// <summary>
        /// Decal corner positions keyed by property name. They are filled at most once per corner,
        /// and used only when all four corners are present.
        /// </summary>
        Dictionary<string, vim.Vector2> m_decal = new Dictionary<string, Vector2>();
        /// <summary>
        /// Tint color read from the asset; it holds the color until the tint toggle confirms that
        /// tint is used.
        /// </summary>
        XYZ m_temp_TintColor;
        /// <summary>
        /// Applied tint; it starts white so that ParseArray4dProperty can tell that no tint color
        /// has been applied yet.
        /// </summary>
        XYZ m_TintColor = new XYZ(1, 1, 1);
        bool m_UseTint, m_UseWorldoffset;
        bool hardwood_tint_enabled;
        XYZ hardwood_tint_color = new XYZ(1, 1, 1);
        public bool hasSurfaceColor, hasTransparency;
        /// <summary>
        /// Set when the diffuse channel gives its own X scale; this keeps the bump scale from
        /// overwriting data.scale.
        /// </summary>
        bool IsDiffuseScaleUse;
        string m_name = string.Empty;
        /// <summary>
        /// Scale taken from bump-channel texture properties, used as data.scale when the diffuse
        /// channel gave none; 1 means no scaling.
        /// </summary>
        double bump_scaleX = 1;
        double bump_scaleY = 1;
        //used for creating room space materials in the very scene
        public MaterialDesc(float transperency)
        {
            // The scene stopwatch is sampled here and subtracted at the end, so each constructor
            // adds its own duration to tm_mats.
            long startTime = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;

            data.name = "Room's space material";
            data.transparency = transperency;
            data.diffuse_color = new vimexp.Vector3 { x = 1f, y = 1f, z = 1f };
            // The id is computed only after the data it describes has been set, and before the
            // material is added to the scene.
            CalculateId();
            
            ((vimexp.Scene)DocStack.CurrentScene).Add(this);

            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - startTime;
        }
        //special material constructor. Load texture by path.
        public MaterialDesc(string texture_path, int mattype)
        {
            long startTime = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;

            // The file name, with no folder or extension, becomes the material name.
            data.name = Path.GetFileNameWithoutExtension(texture_path);
            data.diffuse_color = new vimexp.Vector3 { x = 1f, y = 1f, z = 1f };
            TextureDesc tex_desc = new TextureDesc(texture_path);
            data.scale = new vimexp.Vector2 { x = 1f, y = 1f };
            // Alpha testing with a threshold of 0.1 lets transparent texels of the loaded image
            // cut out the surface.
            data.alpha_test_value = 0.1f;
            data.alpha_test = true;
            data.material_type = mattype;
            (DocStack.CurrentScene as vimexp.Scene).Add(tex_desc);
            data.diffuse_map_id = tex_desc.Id;
            CalculateId();
            (DocStack.CurrentScene as vimexp.Scene).Add(this);

            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - startTime;
        }
        public MaterialDesc(vimexp.Guid diff_textureId)
        {
            long startTime = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;

            data.diffuse_color = new vimexp.Vector3 { x = 1f, y = 1f, z = 1f };
            // The color is white so that the given texture shows unmodified.
            data.diffuse_map_id = diff_textureId;
            data.scale = new vimexp.Vector2 { x = 1f, y = 1f };
            CalculateId();
            (DocStack.CurrentScene as vimexp.Scene).Add(this);

            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - startTime;
        }
        /// <summary>
        /// Combines the listed materials in order, so a later entry that has a surface color or
        /// transparency overrides an earlier one. Unlike most constructors, it neither adds itself
        /// to the scene nor records timing.
        /// </summary>
        public MaterialDesc(List<MaterialDesc> merge)
        {
            data.name = "Merged mat: ";
            foreach (MaterialDesc mat in merge)
            {
                // Each source name is appended with two trailing spaces, e.g. "Merged mat: A  B
                // ".
                data.name += mat.data.name + "  ";
                if (mat.hasSurfaceColor)
                {
                    data.diffuse_color = mat.data.diffuse_color; 
                    hasSurfaceColor = true;
                }
                if (mat.hasTransparency)
                {
                    data.transparency = mat.data.transparency;
                }
            }
            CalculateId();
        }
        public MaterialDesc(OverrideGraphicSettings gs,string filter_name)
        {
            long startTime = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;

            data.name = filter_name;
            data.diffuse_color = new vimexp.Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
            // Revit gives transparency as 0 to 100; for example, 40 becomes 0.4.
            data.transparency = gs.Transparency / 100f;
            hasTransparency = gs.Transparency > 0;
            // The fill color replaces the default grey only when a projection fill pattern is set
            // and its color is valid.
            if (gs.ProjectionFillPatternId.IntegerValue > -1 && gs.ProjectionFillColor.IsValid)
            {
                hasSurfaceColor = true;
                data.diffuse_color.x = gs.ProjectionFillColor.Red / 255f;
                data.diffuse_color.y = gs.ProjectionFillColor.Green / 255f;
                data.diffuse_color.z = gs.ProjectionFillColor.Blue / 255f;
            }
            CalculateId();
            
            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - startTime;
        }
        //material from RPC file
        public MaterialDesc(RPC_MATERIAL rpc_mat)
        {
            long startTime = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;

            data.name = rpc_mat.Name;
            data.diffuse_map_id = Textures.CreateTexture(rpc_mat.diffuseMAP);
            // When the RPC diffuse map gives no texture id, the RPC diffuse color is used;
            // otherwise the color is white so the texture shows unmodified.
            if (data.diffuse_map_id.IsEmpty())
                data.diffuse_color = new vimexp.Vector3 { x = rpc_mat.diffuse[0], y = rpc_mat.diffuse[1], z = rpc_mat.diffuse[2] };
            else data.diffuse_color = new vimexp.Vector3 { x = 1f, y = 1f, z = 1f };
            
            data.specular_color = new vimexp.Vector3 { x = rpc_mat.specular[0], y = rpc_mat.specular[1], z = rpc_mat.specular[2] };
            data.bump_map_id = Textures.CreateTexture(rpc_mat.bumpMAP);
            data.transparency = rpc_mat.transparancy;
            data.alpha_test = rpc_mat.b_alphaTest;
            data.scale = new vimexp.Vector2 { x = 1f, y = 1f };
            data.alpha_test_value = 0.5f;
            
            CalculateId();
            (DocStack.CurrentScene as vimexp.Scene).Add(this);

            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - startTime;
        }
        //Simple material on Revit
        public MaterialDesc(Material material)
        {
            try
            {
                string hashName = DocStack.GetCurrent().Title + material.Id.IntegerValue.ToString() + material.AppearanceAssetId.IntegerValue.ToString();
                var a = hashName.GetHashCode();

                data.name = material.Name;
                data.diffuse_color = new vimexp.Vector3 { x = material.Color.Red / 255f, y = material.Color.Green / 255f, z = material.Color.Blue / 255f };

                AppearanceAssetElement asset_element = material.Document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
                if (asset_element != null)
                {
                    Asset asset = asset_element.GetRenderingAsset();
                    // An empty rendering asset is replaced by the application's appearance asset
                    // with the same library name and name.
                    if (asset == null || asset.Size == 0)
                    {
                        foreach (Autodesk.Revit.Utility.Asset tmp in DocStack.GetCurrent().Application.get_Assets(AssetType.Appearance))
                        {
                            if (asset.LibraryName == tmp.LibraryName && asset.Name == tmp.Name)
                            {
                                asset = tmp;
                                break;
                            }
                        }
                    }

                    if (asset != null)
                    {
                        GetAssetProperties(asset);
                    }
                }

                // This runs after the asset properties are read, so it replaces any
                // generic_transparency value found in them.
                data.transparency = 0.5f;
                CalculateId();
                (DocStack.CurrentScene as vimexp.Scene).Add(this);
            }
            catch(Exception)
            {
            }
        }
        /// <summary>
        /// Reads a MaterialNode from the render export. The id comes from the material and its
        /// appearance, and an existing scene material with that id ends the work early. Otherwise
        /// the colors, the appearance asset properties (when b_render_appearance is set), tint,
        /// offset, decal and shading values are combined in a fixed order. Any failure other than
        /// an IOException still adds the material under a new random id.
        /// </summary>
        public MaterialDesc(MaterialNode node, bool b_render_appearance)
        {
            long startTime = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            try
            {
                IsDiffuseScaleUse = false;
                bump_scaleX = bump_scaleY = 1;
                Material m = null;

                data.name = "Unknown";

                if (node.MaterialId.IntegerValue != -1)
                {
                    m = DocStack.GetCurrent().GetElement(node.MaterialId) as Material;

                    string hashName;

                    // An overridden appearance is keyed by the override asset's hash code;
                    // otherwise the key is the material id followed by its appearance asset id,
                    // e.g. ids 1234 and 567 give "1234567".
                    if (node.HasOverriddenAppearance)
                    {
                        int a = node.GetAppearanceOverride().GetHashCode();
                        hashName = a.ToString();
                    }
                    else
                    {
                        int a = node.MaterialId.IntegerValue;
                        hashName = a.ToString();

                        if (m != null)
                        {
                            a = m.AppearanceAssetId.IntegerValue;
                            hashName += a.ToString();
                        }
                    }

                    base.Id = DocStack.CurrentScene.MakeGuid(hashName);

                    // Returning here leaves the existing scene material in use; the finally block
                    // still records the time.
                    if (DocStack.CurrentScene.m_materials.Contains(base.Id))
                        return;
                }

                try
                {
                    if (node.Color.IsValid)
                        data.diffuse_color = new vimexp.Vector3 { x = node.Color.Red / 255f, y = node.Color.Green / 255f, z = node.Color.Blue / 255f };
                    else data.diffuse_color = new vimexp.Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
                    
                    data.transparency = (float)node.Transparency;
                    // Glossiness is divided by 255, so it lands in 0 to 1 when the node gives 0 to
                    // 255.
                    data.glossness = node.Glossiness / 255f;
                }
                catch (Exception ex)
                {
                    data.diffuse_color = new vimexp.Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
                    Log.Write("Color getting exception: {0}", ex.ToString());
                }


                data.angle = 0f;
                data.offset = new vimexp.Vector2();
                data.scale = new vimexp.Vector2 { x = 1f, y = 1f };
                // The tint and hardwood state is reset before the asset walk, which sets these
                // fields as it meets the matching properties.
                hardwood_tint_enabled = false;
                hardwood_tint_color = new XYZ(1, 1, 1);

                Asset asset = null;
                try
                {
                    if (node.HasOverriddenAppearance)
                        asset = node.GetAppearanceOverride();
                    else asset = node.GetAppearance();
                }
                catch (Exception)
                {
                }

                // A node asset with no properties falls back to the material's own rendering
                // asset, and then to a library asset with the same name.
                if (asset != null && asset.Size == 0 && m != null)
                {
                    AppearanceAssetElement asset_element = DocStack.GetCurrent().GetElement(m.AppearanceAssetId) as AppearanceAssetElement;
                    if (asset_element != null)
                        asset = asset_element.GetRenderingAsset();
                    if (asset == null || asset.Size == 0)
                    {
                        foreach (Asset tmp in DocStack.GetCurrent().Application.get_Assets(AssetType.Appearance))
                        {
                            if (asset.LibraryName == tmp.LibraryName && asset.Name == tmp.Name)
                            {
                                asset = tmp;
                                break;
                            }
                        }
                    }
                }


                if (m != null)
                {
                    data.name = m.Name;
                    // The material class is tried first and the asset name second, both in upper
                    // case to match the enum names.
                    SetMaterialType(m.MaterialClass.ToUpper(), asset.Name.ToUpper());
                }


                if (b_render_appearance)
                    GetAssetProperties(asset);

                //if image already contains scale ignore UnifiedBitmap scale parameters
                if (!IsDiffuseScaleUse)
                {
                    data.scale.x = (float)bump_scaleX;
                    data.scale.y = (float)bump_scaleY;
                }

                //hardwood tint
                if (hardwood_tint_enabled)
                    data.diffuse_color = new vimexp.Vector3 { x = (float)hardwood_tint_color.X, y = (float)hardwood_tint_color.Y, z = (float)hardwood_tint_color.Z };
                // Without a diffuse map the tint multiplies the color, e.g. (0.8,0.6,0.4) with
                // tint (0.5,1,1) gives (0.4,0.6,0.4); with a map the tint color becomes the color.
                if (data.diffuse_map_id.IsEmpty() && m_UseTint)
                {
                    data.diffuse_color.x *= (float)m_TintColor.X;
                    data.diffuse_color.y *= (float)m_TintColor.Y;
                    data.diffuse_color.z *= (float)m_TintColor.Z;
                }
                if (!data.diffuse_map_id.IsEmpty() && m_UseTint)
                    data.diffuse_color = new vimexp.Vector3 { x = (float)m_TintColor.X, y = (float)m_TintColor.Y, z = (float)m_TintColor.Z };


                // Texture offsets are lengths, so they are converted to texture units by the
                // scale; for example, an offset of -2 with a scale of 0.5 becomes -1.
                if (m_UseWorldoffset)
                {
                    data.offset.x *= data.scale.x;
                    data.offset.y *= data.scale.y;
                }

                // Scale and offset are derived from the decal corners. For example, top_left
                // (0.25,0.75), top_right (0.75,0.75) and bottom_right (0.75,0.25) give dx = dy =
                // 0.5 and a scale of 2. The offsets are then -0.5 and -1.5, which reduce to
                // fractions of -0.5 and -0.5.
                if(m_decal.Count == 4)
                {
                    float dx = m_decal["top_right-1"].x - m_decal["top_left-1"].x;
                    float dy = m_decal["top_right-1"].y - m_decal["bottom_right-1"].y;
                    // Spans of 0.01 or less keep a scale of 1 rather than dividing by a near-zero
                    // value.
                    data.scale.x = Math.Abs(dx) > 0.01 ? 1 / dx:1;
                    data.scale.y = Math.Abs(dy) > 0.01 ? 1 / dy:1;
                    data.offset.x = -m_decal["top_left-1"].x * data.scale.x;
                    data.offset.y = -m_decal["top_left-1"].y * data.scale.y;

                    // Only the fractional part of each offset is kept, since whole repeats of the
                    // texture do not change its placement.
                    data.offset.x = data.offset.x-(float)Math.Truncate(data.offset.x);
                    data.offset.y = data.offset.y - (float)Math.Truncate(data.offset.y);

                    bool b1 = Math.Abs(data.offset.x) > 0.01 && (Math.Abs(data.offset.x) < 0.99);
                    bool b2 = Math.Abs(data.offset.y) > 0.01 && (Math.Abs(data.offset.y) < 0.99);
                    // When either fractional offset lies between 0.01 and 0.99, the texture id and
                    // the corners are handed to the scene as the current decal, and the material
                    // keeps no diffuse map.
                    if (b1 || b2)
                    {
                        DocStack.CurrentScene.m_current_decal_textureId = data.diffuse_map_id;
                        data.diffuse_map_id = System.Guid.Empty;
                        DocStack.CurrentScene.m_current_decal = m_decal;
                    }
                }


                // With a diffuse map and no tint of either kind, the color is set to white so the
                // map is not darkened by the node color.
                if (!data.diffuse_map_id.IsEmpty() & (!m_UseTint && !hardwood_tint_enabled))
                    data.diffuse_color = new vimexp.Vector3 { x = 1f, y = 1f, z = 1f };
                
                // These lookups index tables of 18 entries by data.material_type, so they run
                // after the type is set; a type outside 0 to 17 throws and goes to the catch
                // below.
                SetBumpAmount();
                SetGlosness();
                SetRoughtness();

                //set materiald when element doesn't have any material
                if (node.MaterialId.IntegerValue == -1)
                    base.CalculateId();

                (DocStack.CurrentScene as vimexp.Scene).Add(this);
            }
            catch (Exception ex)
            {
                Log.WriteError("MaterialDesc", ex);
                // An IOException propagates to the caller; any other failure is logged, and the
                // material is still added under a fresh random id.
                if (ex is IOException)
                    throw;
                base.Id = vimexp.Guid.NewGuid();
                (DocStack.CurrentScene as vimexp.Scene).Add(this);
            }
            finally
            {
                DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - startTime;
            }
        }
        public void SetMaterialType(string materialClass, string assetName)
        {
			// PLANT and FABRIC classes are fixed to type 0 before any name matching.
			if(( materialClass == "PLANT") || (materialClass == "FABRIC")) {data.material_type=0; return;}
            // The loop counts down from 13, so the highest-numbered enum name contained in the
            // class string wins. A match on 0 does not end the search; it falls through to the
            // asset name search instead.
            for (vimexp.MaterialType i = (vimexp.MaterialType)13; i >= 0; i--)
                if (materialClass.Contains(i.ToString()))
                {
                    data.material_type = (int)i;
                    if (data.material_type == 0)
                        break;
                    return;
                }

            for (vimexp.MaterialType i = (vimexp.MaterialType)13; i >= 0; i--)
                if (assetName.Contains(i.ToString()))
                {
                    data.material_type = (int)i;
                    return;
                }

            // With no match in either string, the type stays 0.
            data.material_type = 0;
        }
        #region Revit_API_Material_Fucntions
        /// <summary>
        /// Visits each entry of a property collection; a null collection is ignored.
        /// </summary>
        private void GetAssetProperties(AssetProperties properties)
        {
            if (properties == null)
                return;
            for (int i = 0; i < properties.Size; i++)
                GetAssetProperty(properties[i]);
        }
        /// <summary>
        /// The leaf value is parsed first, then container types are descended into, and finally the
        /// property's connected properties are walked. Reference properties skip that last step
        /// because their connected properties were already walked under the APT_Reference case.
        /// </summary>
        private void GetAssetProperty(AssetProperty prop)
        {
            TestProperty(prop);
            switch (prop.Type)
            {
                case AssetPropertyType.APT_List:
                    AssetPropertyList asset_list = prop as AssetPropertyList;
                    if (asset_list.GetValue().Count > 0)
                    {
                        foreach (AssetProperty asset_prorerty in asset_list.GetValue())
                            GetAssetProperty(asset_prorerty);
                    }
                    break;
                case AssetPropertyType.APT_Asset:
                    Asset asset = prop as Asset;
                    if (asset != null)
                        GetAssetProperties(asset);
                    break;
                case AssetPropertyType.APT_Properties:
                    AssetProperties props = prop as AssetProperties;
                    if (props != null)
                        GetAssetProperties(props);
                    break;
                case AssetPropertyType.APT_Reference:
                    AssetPropertyReference ref_prop = prop as AssetPropertyReference;
                    if (ref_prop != null)
                    {
                        // The reference's name stays on the stack while its connected properties
                        // are parsed, so IsDiffusePropery sees it; the pop afterwards restores the
                        // enclosing context.
                        m_asset_prop.Push(prop.Name);
                        if (ref_prop.GetAllConnectedProperties().Count > 0)
                        {
                            foreach (AssetProperty _prop in ref_prop.GetAllConnectedProperties())
                                GetAssetProperty(_prop);
                        }
                            
                        m_asset_prop.Pop();
                    }
                    break;
            }

            if (prop is AssetPropertyReference)
                PropReference((AssetPropertyReference)prop);
            else WriteConnectedProperties(prop);

        }
        private void PropReference(AssetPropertyReference apr)
        {

        }
        private void WriteConnectedProperties(AssetProperty prop)
        {
            if (prop.NumberOfConnectedProperties > 0)
            {
                // This is the same push and pop scheme as for references, so a connected bitmap or
                // distance under, for example, a bump property goes to the bump channel.
                m_asset_prop.Push(prop.Name);
                for (int index = 0; index < prop.NumberOfConnectedProperties; index++)
                    GetAssetProperty(prop.GetConnectedProperty(index));
                m_asset_prop.Pop();
            }
        }
        /// <summary>
        /// Dispatches a leaf property to its parser by type. A failure on one property is logged
        /// and the walk continues, except for an IOException, which is rethrown.
        /// </summary>
        private void TestProperty(AssetProperty prop)
        {
            try
            {
                switch (prop.Type)
                {
                    case AssetPropertyType.APT_Boolean:
                            ParseBoolProperty(prop);
                        break;
                    case AssetPropertyType.APT_String:
                            ParseStringProperty(prop);
                        break;
                    case AssetPropertyType.APT_Integer:
                            ParseIntegerProperty(prop);
                        break;
                    case AssetPropertyType.APT_Double:
                            ParseDoubleProperty(prop);
                        break;
                    case AssetPropertyType.APT_Distance:
                            ParseDistanceProperty(prop);
                        break;
                    case AssetPropertyType.APT_DoubleArray4d:
                            ParseArray4dProperty(prop);
                        break;
                    case AssetPropertyType.APT_DoubleArray2d:
                            ParseArray2dProperty(prop);
                        break;
                }
            }
            catch(Exception ex)
            {
                Log.WriteError("TestProperty", ex);
                if (ex is IOException)
                    throw;
            }
        }
        private void ParseStringProperty(AssetProperty prop)
        {
            // The else belongs to the inner if, so a non-empty bitmap path becomes the diffuse map
            // under a diffuse-like parent and the bump map otherwise.
            if (prop.Name == "unifiedbitmap_Bitmap" && !String.IsNullOrEmpty(((AssetPropertyString)prop).Value))
            if (IsDiffusePropery())
                data.diffuse_map_id = Textures.CreateTexture(((AssetPropertyString)prop).Value);
            else data.bump_map_id = Textures.CreateTexture(((AssetPropertyString)prop).Value);
        }
        private void ParseIntegerProperty(AssetProperty prop)
        {
            if (prop.Name == "hardwood_tint_enabled")
                hardwood_tint_enabled = ((AssetPropertyInteger)prop).Value > 0;
        }
        private void ParseDoubleProperty(AssetProperty prop)
        {
            // Double values are read only in the diffuse context.
            if (!IsDiffusePropery())
                return;
            
            float value = (float)((AssetPropertyDouble)prop).Value;
            switch (prop.Name)
            {
                
                case "texture_WAngle":
                    // The angle is negated and brought into 0 to 360 before conversion to radians.
                    // For example, 30 becomes -30, then 330, then about 5.76 rad; 400 becomes
                    // -400, then -40 after the remainder, then 320.
                    value = -value;
                    if (Math.Abs(value) > 360)
                        value %= 360;
                    if (value < 0)
                        value += 360;
                    data.angle = value*(float)Math.PI/180;
                    return;
                case "generic_transparency":
                    {
                        data.transparency = value;
                        return;
                    }
            }
            return;
        }
        private void ParseDistanceProperty(AssetProperty prop)
        {
            bool diffuse = IsDiffusePropery();
            float value = (float)((AssetPropertyDistance)prop).Value;
            // Lengths are brought to feet: 24 inches becomes 2, and 30.48 centimeters becomes
            // about 1. The scale is the inverse of the length, so 2 feet gives 0.5.
            if (((AssetPropertyDistance)prop).DisplayUnitType == DisplayUnitType.DUT_DECIMAL_INCHES)
                value *= (1f / 12f);
            if (((AssetPropertyDistance)prop).DisplayUnitType == DisplayUnitType.DUT_CENTIMETERS)
                value *= 0.0328084f;

            switch (prop.Name)
            {
                // The unifiedbitmap scales always write data.scale, whatever the channel.
                case "unifiedbitmap_RealWorldScaleX":
                    data.scale.x = (1 / value);
                    return;
                case "unifiedbitmap_RealWorldScaleY":
                    data.scale.y = (1f / value);
                    return;
                case "texture_RealWorldScaleX":
                    if (diffuse)
                    {
                        IsDiffuseScaleUse = true;
                        data.scale.x = (1 / value);
                    }
                    else bump_scaleX = (1 / value);
                    return;
                case "texture_RealWorldScaleY":
                    if (diffuse)
                        data.scale.y = (1 / value);
                    else bump_scaleY = (1 / value);
                    return;
                case "unifiedbitmap_RealWorldOffsetX":
                        data.offset.x = value;
                    return;
                case "unifiedbitmap_RealWorldOffsetY":
                        data.offset.y = value;
                    return;
                case "texture_RealWorldOffsetX":
                         // The texture offsets are stored negated and flagged, so the constructor
                         // later multiplies them by the scale.
                         m_UseWorldoffset = true;
                         data.offset.x = -value; 
                    return;
                case "texture_RealWorldOffsetY":
                        data.offset.y = -value;
                        m_UseWorldoffset = true;
                    return;
            }
        }
        private void ParseBoolProperty(AssetProperty prop)
        {
            if (!IsDiffusePropery())
                return;
            switch (prop.Name)
            {
                case "common_Tint_toggle":
                    {
                        if (((AssetPropertyBoolean)prop).Value)
                        {
                            m_UseTint = true;

                            // The toggle may come before or after the tint color. If the color was
                            // already read, it is applied here; otherwise ParseArray4dProperty
                            // applies it when it arrives.
                            m_TintColor = m_temp_TintColor == null ? m_TintColor : m_temp_TintColor;
                        }
                        return;
                    }

            }
        }
        private void ParseArray2dProperty(AssetProperty prop)
        {
            // A fresh vector is made per call before it is stored in m_decal.
            vim.Vector2 pos = new vim.Vector2();
            pos = new vim.Vector2();
            // Only the first value seen for each corner name is kept, so repeated corner
            // properties do not change the decal.
            if (!m_decal.ContainsKey(prop.Name))
            {
                switch (prop.Name)
                {
                    case "top_left-1":
                        {
                            pos.x = (float)((AssetPropertyDoubleArray2d)prop).Value[0];
                            pos.y = (float)((AssetPropertyDoubleArray2d)prop).Value[1];
                            m_decal.Add(prop.Name, pos);
                            break;
                        }
                    case "top_right-1":
                        {
                            pos.x = (float)((AssetPropertyDoubleArray2d)prop).Value[0];
                            pos.y = (float)((AssetPropertyDoubleArray2d)prop).Value[1];
                            m_decal.Add(prop.Name, pos);
                            break;
                        }
                    case "bottom_right-1":
                        {
                            pos.x = (float)((AssetPropertyDoubleArray2d)prop).Value[0];
                            pos.y = (float)((AssetPropertyDoubleArray2d)prop).Value[1];
                            m_decal.Add(prop.Name, pos);
                            break;
                        }
                    case "bottom_left-1":
                        {
                            pos.x = (float)((AssetPropertyDoubleArray2d)prop).Value[0];
                            pos.y = (float)((AssetPropertyDoubleArray2d)prop).Value[1];
                            m_decal.Add(prop.Name, pos);
                            break;
                        }
                }
            }
        }
        private void ParseArray4dProperty(AssetProperty prop)
        {
            // Unlike the other parsers, this one does not check the diffuse context, so these
            // colors are taken wherever they appear in the tree.
            switch (prop.Name)
            {
                case "generic_diffuse":
                case "wallpaint_color":
                    {
                        data.diffuse_color.x = (float)((AssetPropertyDoubleArray4d)prop).Value[0];
                        data.diffuse_color.y = (float)((AssetPropertyDoubleArray4d)prop).Value[1];
                        data.diffuse_color.z = (float)((AssetPropertyDoubleArray4d)prop).Value[2];
                        break;
                    }
                case "common_Tint_color":
                    {
                        m_temp_TintColor = new XYZ(((AssetPropertyDoubleArray4d)prop).Value[0], ((AssetPropertyDoubleArray4d)prop).Value[1], ((AssetPropertyDoubleArray4d)prop).Value[2]);
                        // The tint color is applied only when the toggle has already been seen and
                        // no tint color has replaced the white default yet.
                        if (m_TintColor.X == 1 && m_TintColor.Y == 1 && m_TintColor.Z == 1 && m_UseTint)
                        {
                            m_TintColor = m_temp_TintColor;
                        }
                        break;
                    }
                case "hardwood_tint_color":
                    {
                        hardwood_tint_color = new XYZ(((AssetPropertyDoubleArray4d)prop).Value[0], ((AssetPropertyDoubleArray4d)prop).Value[1], ((AssetPropertyDoubleArray4d)prop).Value[2]);
                        break;
                    }
            }
        }
        #endregion
        /// <summary>
        /// Decides the channel from the name of the innermost enclosing property. An empty stack
        /// means a top-level property, treated as diffuse; names containing diffuse, color, decal
        /// (in any case) or the listed albedo and opacity names also count as diffuse.
        /// </summary>
        private bool IsDiffusePropery()
        {
            if (m_asset_prop.Count == 0)
                return true;

            if (m_asset_prop.Peek().Contains("diffuse") || 
                m_asset_prop.Peek().Contains("color") || 
                m_asset_prop.Peek().ToLower().Contains("decal")||
                m_asset_prop.Peek().Contains("generic_cutout_opacity")||
                m_asset_prop.Peek().Contains("opaque_albedo")||
                m_asset_prop.Peek().Contains("concrete_color")||
                m_asset_prop.Peek().Contains("ceramic_color"))
                return true;

            return false;
        }

        private void SetBumpAmount()
        {
            // The value is picked by data.material_type; the array has 18 entries, so the type
            // must be in 0 to 17.
            float[] am = {1f,1f,1f,1f,0.2f,0.5f,1f,0.5f,1f,1f,0.5f,1f,0.6f,1f,0.5f,1f,1f,1f };
            data.bumpamount = am[data.material_type];
        }
        private void SetGlosness()
        {
            // The value is picked by material type from 18 entries; it replaces the glossiness
            // computed from the node earlier.
            float[] gl = { 0.1f, 1f, 0f, 0.2f, 1f, 0.2f, 0.1f, 0.8f, 1f, 0.6f, 1f, 0.2f, 0.3f, 1f, 0.1f, 0.2f, 0.2f,0.2f };
            data.glossness = gl[data.material_type];
        }
        private void SetRoughtness()
        {
            // The value is picked by material type from 18 entries, in the same way as the bump
            // and gloss tables.
            float[] am = { 1f, 0.7f, 1f, 0.9f, 0f, 0.8f, 0.7f, 0.1f, 0f, 0.4f, 0f, 0.7f, 0.8f, 0f, 1f, 1f, 1f,1f };
            data.roughness = am[data.material_type];
        }
    }
    /// <summary>
    /// Adds nothing to vmaterialLinker; the constructor is empty and only runs the base
    /// construction.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MaterialLinker : vimexp.vMaterialLinker
    {
        public MaterialLinker() 
        {
        }
    }
}
