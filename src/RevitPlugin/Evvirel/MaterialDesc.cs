/*
 * Builds scene material records from several sources: a transparency value, a texture file, an
 * existing texture id, a list of materials to merge, filter override graphics, an RPC material, a
 * Revit Material and a rendering MaterialNode. Most constructors fill the inherited data record,
 * compute an Id, register with DocStack.CurrentScene and add their stopwatch time to
 * stats.tm_mats. For Revit appearance assets, a recursive walk (GetAssetProperties,
 * GetAssetProperty, TestProperty, the Parse methods) visits every property, nested asset, list and
 * connected property. During the walk m_asset_prop holds the enclosing property names, so
 * IsDiffusePropery can tell the diffuse slot from others. The parsers only record values in
 * fields; the MaterialNode constructor combines them afterwards in a fixed order and then sets
 * bump, gloss and roughness from tables indexed by material_type.
 */
using amazon.lib;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    public class MaterialDesc : SceneMaterial
    {
        /// <summary>
        /// Names of the enclosing reference or connected properties during the asset walk. A name
        /// is pushed before descending and popped after, so the top is always the nearest parent
        /// that IsDiffusePropery inspects; an empty stack means top level.
        /// </summary>
        private Stack<string> m_asset_prop = new Stack<string>();
        /// <summary>
        /// Decal corner positions keyed by corner property name. Only the first value for each name
        /// is kept, and the MaterialNode constructor uses them only when all four corners are
        /// present.
        /// </summary>
        private Dictionary<string, vim.Vector2> m_decal = new Dictionary<string, vim.Vector2>();
        /// <summary>
        /// Tint applied to the diffuse color when m_UseTint is set. It stays white until a tint
        /// toggle or tint color changes it.
        /// </summary>
        private XYZ m_TintColor = new XYZ(1, 1, 1);
        /// <summary>
        /// Last common_Tint_color seen. It is held so that a color read before the tint toggle can
        /// still be applied when the toggle arrives.
        /// </summary>
        private XYZ m_temp_TintColor;
        private XYZ hardwood_tint_color = new XYZ(1, 1, 1);
        private string m_name = string.Empty;
        private bool m_UseTint;
        private bool m_UseWorldoffset;
        /// <summary>
        /// Set from the hardwood_tint_enabled integer property; when true, the MaterialNode
        /// constructor replaces the diffuse color with hardwood_tint_color.
        /// </summary>
        private bool hardwood_tint_enabled;
        /// <summary>
        /// Read by the merge constructor to decide whose diffuse color and transparency carry over.
        /// </summary>
        public bool hasSurfaceColor;
        public bool hasTransparency;
        /// <summary>
        /// Texture scale read from texture_RealWorldScale properties outside the diffuse context.
        /// It becomes data.scale only when no diffuse scale was found.
        /// </summary>
        private double bump_scaleX = 1;
        private double bump_scaleY = 1;
        /// <summary>
        /// Set only by a diffuse texture_RealWorldScaleX; decides whether the bump scale replaces
        /// data.scale.
        /// </summary>
        private bool IsDiffuseScaleUse;
        /// <summary>
        /// Creates a white material with the given transparency and a fixed name, and registers it
        /// in the current scene.
        /// </summary>
        public MaterialDesc(float transperency)
        {
            // Snapshot of the scene stopwatch, so only the time spent in this constructor is added
            // to tm_mats.
            long stmp = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            this.data.name = "Room's space material";
            this.data.transparency = transperency;
            this.data.diffuse_color = new Vector3 { x = 1, y = 1, z = 1 };
            this.CalculateId();
            DocStack.CurrentScene.Add(this);
            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - stmp;
        }

        /// <summary>
        /// Creates a material of type mattype whose diffuse map is the file at texture_path, named
        /// after the file without its extension. Alpha testing is enabled with a threshold of 0.1.
        /// </summary>
        public MaterialDesc(string texture_path, int mattype)
        {
            long stmp = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            this.data.name = Path.GetFileNameWithoutExtension(texture_path);
            this.data.diffuse_color = new Vector3 { x = 1, y = 1, z = 1 };
            TextureDesc tex = new TextureDesc(texture_path);
            this.data.scale = new Vector2 { x = 1, y = 1 };
            this.data.alpha_test_value = 0.1f;
            this.data.alpha_test = true;
            this.data.material_type = mattype;
            // The texture is registered first, and only then is its Id stored as the diffuse map,
            // so the material refers to a texture already in the scene.
            DocStack.CurrentScene.Add(tex);
            this.data.diffuse_map_id = tex.Id;
            this.CalculateId();
            DocStack.CurrentScene.Add(this);
            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - stmp;

        }
        /// <summary>
        /// Wraps an existing texture id in a white, unit-scale material. No name is set.
        /// </summary>
        public MaterialDesc(vimexp.Guid diff_textureId)
        {
            long stmp = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            this.data.diffuse_color = new Vector3 { x = 1, y = 1, z = 1 };
            this.data.diffuse_map_id = diff_textureId;
            this.data.scale = new Vector2 { x = 1, y = 1 };
            this.CalculateId();
            DocStack.CurrentScene.Add(this);
            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - stmp;
        }
        /// <summary>
        /// The name concatenates all source names. A later material with a surface color or
        /// transparency overrides an earlier one; for example, if the second and third of three
        /// sources have surface colors, the third color wins. The result is neither added to the
        /// scene nor timed.
        /// </summary>
        public MaterialDesc(List<MaterialDesc> merge)
        {
            this.data.name = "Merged mat: ";
            foreach (var mat in merge)
            {
                this.data.name += mat.data.name + "  ";
                if (mat.hasSurfaceColor)
                {
                    this.data.diffuse_color = mat.data.diffuse_color;
                    this.hasSurfaceColor = true;
                }
                if (mat.hasTransparency)
                {
                    this.data.transparency = mat.data.transparency;
                }
            }

            CalculateId();
        }

        /// <summary>
        /// Builds a grey material from view filter override graphics. It is not added to the scene
        /// here.
        /// </summary>
        public MaterialDesc(OverrideGraphicSettings gs, string filter_name)
        {
            long stmp = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            this.data.name = filter_name;
            this.data.diffuse_color = new Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };

            // Transparency comes as a percentage from 0 to 100, so 40 becomes 0.4.
            this.data.transparency = (float)(gs.Transparency) / 100;

            this.hasTransparency = gs.Transparency > 0;
            // The fill color is used only when a projection fill pattern is set and the color is
            // valid. Channels 0 to 255 map to 0 to 1, so a red value of 128 gives about 0.502.
            if (gs.ProjectionFillPatternId.IntegerValue > -1 && gs.ProjectionFillColor.IsValid)
            {
                this.hasSurfaceColor = true;
                this.data.diffuse_color.x = (float)gs.ProjectionFillColor.Red / 255;
                this.data.diffuse_color.y = (float)gs.ProjectionFillColor.Green / 255;
                this.data.diffuse_color.z = (float)gs.ProjectionFillColor.Blue / 255;
            }
            CalculateId();
            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - stmp;
        }

        /// <summary>
        /// Converts an RPC material. Its diffuse RGB is used only when no diffuse texture could be
        /// created; a textured material stays white. The alpha test threshold is 0.5.
        /// </summary>
        public MaterialDesc(RPC_MATERIAL rpc_mat)
        {
            long stmp = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            this.data.name = rpc_mat.Name;
            this.data.diffuse_map_id = Textures.CreateTexture(rpc_mat.diffuseMAP);
            if (this.data.diffuse_map_id.IsEmpty())
                this.data.diffuse_color = new Vector3 { x = rpc_mat.diffuse[0], y = rpc_mat.diffuse[1], z = rpc_mat.diffuse[2] };
            else
                this.data.diffuse_color = new Vector3 { x = 1, y = 1, z = 1 };
            this.data.specular_color = new Vector3 { x = rpc_mat.specular[0], y = rpc_mat.specular[1], z = rpc_mat.specular[2] };
            this.data.bump_map_id = Textures.CreateTexture(rpc_mat.bumpMAP);
            this.data.transparency = rpc_mat.transparancy;

            this.data.alpha_test = rpc_mat.b_alphaTest;
            this.data.scale = new Vector2 { x = 1, y = 1 };
            this.data.alpha_test_value = 0.5f;
            this.CalculateId();
            DocStack.CurrentScene.Add(this);
            DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - stmp;
        }

        /// <summary>
        /// Converts a Revit Material: the diffuse color comes from the material color, and then the
        /// appearance asset's properties are parsed.
        /// </summary>
        public MaterialDesc(Material material)
        {
            try
            {
                this.data.name = material.Name;
                this.data.diffuse_color = new Vector3 { x = material.Color.Red / 255f, y = material.Color.Green / 255f, z = material.Color.Blue / 255f };
                AppearanceAssetElement appElm = material.Document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
                if (appElm != null)
                {
                    var temp = appElm.GetRenderingAsset();
                    // An empty rendering asset is replaced by the application appearance asset
                    // whose library name and name both match.
                    if (temp == null || temp.Size == 0)
                    {
                        foreach (Autodesk.Revit.DB.Visual.Asset t in DocStack.GetCurrent().Application.get_Assets(Autodesk.Revit.DB.Visual.AssetType.Appearance))
                        {
                            if (temp.LibraryName == t.LibraryName && temp.Name == t.Name)
                            {
                                temp = t;
                                break;
                            }
                        }
                    }
                    if (temp != null)
                        GetAssetProperties(temp);
                }
                // Set after the asset walk, so it overrides any generic_transparency value read
                // there.
                this.data.transparency = 0.5f;

                this.CalculateId();
                DocStack.CurrentScene.Add(this);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Converts a rendering MaterialNode. The Id is derived from the node's material and
        /// appearance, and parsed asset values such as texture, tint, decal, scale and offset are
        /// then combined in a fixed order.
        /// </summary>
        public MaterialDesc(MaterialNode node, bool b_render_appearance)
        {
            long stmp = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            try
            {
                this.IsDiffuseScaleUse = false; this.bump_scaleX = this.bump_scaleY = 1;
                Autodesk.Revit.DB.Material material = null;
                data.name = "Unknown";
                if (node.MaterialId.IntegerValue != -1)
                {
                    material = DocStack.GetCurrent().GetElement(node.MaterialId) as Material;
                    // The key is the override asset's hash code when the appearance is overridden.
                    // Otherwise it is the material id followed by the appearance asset id, so
                    // materials sharing both get the same Id.
                    string test_name = "";
                    if (node.HasOverriddenAppearance)
                        test_name = node.GetAppearanceOverride().GetHashCode().ToString();
                    else
                    {
                        test_name = node.MaterialId.IntegerValue.ToString();
                        if (material != null)
                            test_name += material.AppearanceAssetId.IntegerValue.ToString();
                    }
                    base.Id = DocStack.CurrentScene.MakeGuid(test_name);
                    // A material already registered under this Id is not rebuilt; the constructor
                    // returns with its data mostly unset and does not add it again.
                    if (DocStack.CurrentScene.m_materials.Contains(Id))
                        return;
                }
                try
                {
                    // An invalid node color, or an exception while reading it, falls back to mid
                    // grey (0.5); the exception is logged.
                    if (node.Color.IsValid)
                        this.data.diffuse_color = new Vector3 { x = node.Color.Red / 255f, y = node.Color.Green / 255f, z = node.Color.Blue / 255f };
                    else
                        this.data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
                    this.data.transparency = (float)node.Transparency;
                    // Glossiness from 0 to 255 maps to 0 to 1, but SetGlosness overwrites it at
                    // the end.
                    this.data.glossness = node.Glossiness / 255f;
                }
                catch (Exception e)
                {
                    this.data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
                    Log.Write("Color getting exception: {0}", e.ToString());
                }

                // These defaults are set before parsing, so that asset properties can override
                // them.
                this.data.angle = 0;
                this.data.offset = new Vector2();
                this.data.scale = new Vector2 { x = 1, y = 1 };
                this.hardwood_tint_enabled = false;
                this.hardwood_tint_color = new XYZ(1, 1, 1);
                Autodesk.Revit.DB.Visual.Asset asset = null;
                try
                {
                    if (node.HasOverriddenAppearance)
                        asset = node.GetAppearanceOverride();
                    else
                        asset = node.GetAppearance();
                }
                catch (Exception) { }
                // An empty node asset falls back to the material's appearance element, and then to
                // a same-named library asset, as in the Material constructor.
                if (asset != null && asset.Size == 0 && material != null)
                {
                    var appElm = DocStack.GetCurrent().GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
                    if (appElm != null)
                        asset = appElm.GetRenderingAsset();
                    if (asset == null || asset.Size == 0)
                        foreach (Autodesk.Revit.DB.Visual.Asset t in DocStack.GetCurrent().Application.get_Assets(Autodesk.Revit.DB.Visual.AssetType.Appearance))
                        {
                            if (asset.LibraryName == t.LibraryName && asset.Name == t.Name)
                            {
                                asset = t;
                                break;
                            }
                        }
                }


                if (material != null)
                {
                    this.data.name = material.Name;
                    // The class and asset names are uppercased before matching, because
                    // SetMaterialType compares them with uppercase enum names. material_type must
                    // be set before the table lookups at the end.
                    SetMaterialType(material.MaterialClass.ToUpper(), asset.Name.ToUpper());
                }
                // Only when b_render_appearance is true are textures, tint, decal, scale and
                // offset read; otherwise they keep the defaults above.
                if (b_render_appearance)
                    GetAssetProperties(asset);
                // Without a diffuse real-world scale, the bump scale is used instead. For example,
                // a bump texture_RealWorldScaleX of 2 ft gives bump_scaleX 0.5, which becomes
                // scale.x.
                if (!IsDiffuseScaleUse)
                {
                    this.data.scale.x = (float)this.bump_scaleX;
                    this.data.scale.y = (float)this.bump_scaleY;

                }
                if (hardwood_tint_enabled)
                {
                    this.data.diffuse_color = new Vector3 { x = (float)hardwood_tint_color.X, y = (float)hardwood_tint_color.Y, z = (float)hardwood_tint_color.Z };
                }
                // Without a texture, the tint multiplies the color: (0.8, 0.6, 0.4) times tint
                // (0.5, 1, 1) gives (0.4, 0.6, 0.4). With a texture, the tint itself becomes the
                // diffuse color.
                if (this.data.diffuse_map_id.IsEmpty() && this.m_UseTint)
                {

                    this.data.diffuse_color.x *= (float)m_TintColor.X;
                    this.data.diffuse_color.y *= (float)m_TintColor.Y;
                    this.data.diffuse_color.z *= (float)m_TintColor.Z;
                }
                if (!this.data.diffuse_map_id.IsEmpty() && this.m_UseTint)
                {
                    this.data.diffuse_color = new Vector3 { x = (float)m_TintColor.X, y = (float)m_TintColor.Y, z = (float)m_TintColor.Z };
                }
                // Texture world offsets are converted into texture units by the final scale. For
                // example, an offset of -2 with a scale of 0.5 becomes -1.
                if (this.m_UseWorldoffset)
                {
                    this.data.offset.x *= this.data.scale.x;
                    this.data.offset.y *= this.data.scale.y;
                }
                // With all four corners, the scale is the inverse of the corner extent. For
                // corners top_left (0.25, 0.75), top_right (0.75, 0.75) and bottom_right (0.75,
                // 0.25), the extents are 0.5 and 0.5, so the scale is 2. The offsets are -0.5 and
                // -1.5, which reduce to the fractions -0.5 and -0.5. An extent under 0.01 keeps
                // the scale at 1.
                if (m_decal.Count == 4)
                {

                    var scl_x = this.m_decal["top_right-1"].x - this.m_decal["top_left-1"].x;
                    var scl_y = this.m_decal["top_right-1"].y - this.m_decal["bottom_right-1"].y;

                    this.data.scale.x = Math.Abs(scl_x) > 0.01 ? 1 / scl_x : 1;
                    this.data.scale.y = Math.Abs(scl_y) > 0.01 ? 1 / scl_y : 1;

                    this.data.offset.x = -this.m_decal["top_left-1"].x * this.data.scale.x;
                    this.data.offset.y = -this.m_decal["top_left-1"].y * this.data.scale.y;

                    this.data.offset.x = (float)(this.data.offset.x - Math.Truncate(this.data.offset.x));
                    this.data.offset.y = (float)(this.data.offset.y - Math.Truncate(this.data.offset.y));


                    // If either fractional offset lies strictly between 0.01 and 0.99 in
                    // magnitude, the texture moves to the scene's current decal state and this
                    // material loses its diffuse map. In the example above, -0.5 qualifies.
                    if ((Math.Abs(this.data.offset.x) > 0.01 && Math.Abs(this.data.offset.x) < 0.99) || (Math.Abs(this.data.offset.y) > 0.01 && Math.Abs(this.data.offset.y) < 0.99))
                    {
                        DocStack.CurrentScene.m_current_decal_textureId = this.data.diffuse_map_id;
                        this.data.diffuse_map_id = (vimexp.Guid)System.Guid.Empty;
                        DocStack.CurrentScene.m_current_decal = this.m_decal;
                    }
                }

                // A textured material with neither tint nor hardwood tint gets a white diffuse
                // color.
                if (!this.data.diffuse_map_id.IsEmpty() & (!m_UseTint && !hardwood_tint_enabled))
                    this.data.diffuse_color = new Vector3 { x = 1, y = 1, z = 1 };

                // These three lookups index 18-entry tables by material_type, so they must follow
                // SetMaterialType. A type outside 0 to 17 throws, and the catch below handles it.
                this.SetBumpAmount();
                this.SetGlosness();
                this.SetRoughtness();
                if (node.MaterialId.IntegerValue == -1)
                    base.CalculateId();
                DocStack.CurrentScene.Add(this);
            }
            catch (Exception e)
            {
                // Other failures still register the material, under a fresh random Id. IOException
                // is rethrown, and the finally block records the elapsed time in every case,
                // including the early return.
                Log.WriteError("MaterialDesc", e);
                if (e is IOException)
                    throw;
                base.Id = vimexp.Guid.NewGuid();
                DocStack.CurrentScene.Add(this);
            }
            finally
            {
                DocStack.CurrentScene.stats.tm_mats += DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - stmp;
            }
        }


        /// <summary>
        /// Maps a material class and an appearance asset name to a material type. PLANT and FABRIC
        /// always map to 0.
        /// </summary>
        public void SetMaterialType(string materialClass, string assetName)
        {

            if (materialClass == "PLANT" || materialClass == "FABRIC")
            {
                this.data.material_type = 0;
                return;
            }
            // The scan runs from the last type down to 0, so when the class contains several type
            // names, the highest enum value wins. A match on value 0 does not end the search,
            // because it keeps looking for a more specific type.
            for (MaterialType i = MaterialType.GRASS_HIGH; i >= MaterialType.GENERIC; --i)
            {
                if (materialClass.Contains(i.ToString()))
                {
                    this.data.material_type = (int)i;
                    if (data.material_type == 0)
                        continue;
                    return;
                }
            }
            // When the class gives no nonzero type, the asset name is scanned from the highest
            // type down. Here the first match wins, even a match on 0.
            for (MaterialType i = MaterialType.GRASS_HIGH; i >= MaterialType.GENERIC; --i)
            {
                if (assetName.Contains(i.ToString()))
                {
                    this.data.material_type = (int)i;
                    return;
                }
            }
            // Reached when nothing matched; a class that matched only type 0 also ends here with
            // 0.
            this.data.material_type = 0;

        }
        /// <summary>
        /// Visits every property of an asset or property set by index; a null input does nothing.
        /// </summary>
        private void GetAssetProperties(Autodesk.Revit.DB.Visual.AssetProperties properties)
        {

            if (properties == null)
                return;
            for (int i = 0; i < properties.Size; i++)
            {
                GetAssetProperty(properties[i]);
            }

        }

        /// <summary>
        /// Reads the property's own value first through TestProperty, then descends into lists,
        /// nested assets and property sets. A reference pushes its name while its connected
        /// properties are visited, so their values are judged by that name. A reference stops after
        /// the switch; every other type continues into its connected properties.
        /// </summary>
        private void GetAssetProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {

            TestProperty(prop);
            switch (prop.Type)
            {
                case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_List:
                    {
                        var list = prop as Autodesk.Revit.DB.Visual.AssetPropertyList;

                        if (list.GetValue().Count > 0)
                            foreach (var t in list.GetValue())
                            {
                                GetAssetProperty(t);
                            }

                        break;
                    }
                case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Asset:
                    {
                        Autodesk.Revit.DB.Visual.Asset asset = prop as Autodesk.Revit.DB.Visual.Asset;
                        if (asset != null)
                        {
                            GetAssetProperties(asset);
                        }
                        break;
                    }
                case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Properties:
                    {
                        Autodesk.Revit.DB.Visual.AssetProperties props = prop as Autodesk.Revit.DB.Visual.AssetProperties;
                        if (props != null)
                        {
                            GetAssetProperties(props);
                        }
                        break;
                    }
                case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Reference:
                    {
                        Autodesk.Revit.DB.Visual.AssetPropertyReference apr = prop as Autodesk.Revit.DB.Visual.AssetPropertyReference;
                        if (apr != null)
                        {
                            m_asset_prop.Push(prop.Name);

                            if (apr.GetAllConnectedProperties().Count > 0)
                                foreach (var t in apr.GetAllConnectedProperties())
                                {
                                    GetAssetProperty(t);
                                }
                            m_asset_prop.Pop();

                        }
                        break;
                    }
                case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Unknown:
                    break;
                case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Int64:
                    break;
                case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_UInt64:
                    break;
            }
            if (prop is Autodesk.Revit.DB.Visual.AssetPropertyReference)
            {
                PropReference(prop as Autodesk.Revit.DB.Visual.AssetPropertyReference);
                return;
            }

            WriteConnectedProperties(prop);

        }

        private void PropReference(Autodesk.Revit.DB.Visual.AssetPropertyReference apr)
        {

        }
        /// <summary>
        /// Pushes the property name while its connected properties are walked. For example, a
        /// bitmap connected to generic_diffuse is read with generic_diffuse on top of the stack, so
        /// IsDiffusePropery returns true for it.
        /// </summary>
        private void WriteConnectedProperties(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {


            if (prop.NumberOfConnectedProperties > 0)
            {
                m_asset_prop.Push(prop.Name);
                for (int i = 0; i < prop.NumberOfConnectedProperties; i++)
                {
                    GetAssetProperty(prop.GetConnectedProperty(i));
                }
                m_asset_prop.Pop();
            }

        }
        /// <summary>
        /// Dispatches a leaf value to the parser for its type; other types are ignored here. A
        /// parser exception is logged and the walk goes on, except for IOException, which is
        /// rethrown.
        /// </summary>
        private void TestProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {
            try
            {

                switch (prop.Type)
                {
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Boolean:
                        ParseBoolProperty(prop);
                        break;
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_String:
                        ParseStringProperty(prop);
                        break;
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Integer:
                        ParseIntegerProperty(prop);
                        break;
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Double:
                        ParseDoubleProperty(prop);
                        break;
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Distance:
                        ParseDistanceProperty(prop);
                        break;
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_DoubleArray4d:
                        ParseArray4dProperty(prop);// -- for diffuse
                        break;
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_DoubleArray2d:
                        ParseArray2dProperty(prop);// -- for decal corners
                        break;

                }
            }
            catch (Exception e)
            {
                Log.WriteError("TestProperty", e);
                if (e is IOException)
                    throw;
            }

        }
        /// <summary>
        /// A non-empty bitmap path becomes the diffuse texture in the diffuse context; in any other
        /// context it becomes the bump texture. A later bitmap in the same slot replaces an earlier
        /// one.
        /// </summary>
        private void ParseStringProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {
            if (prop.Name == "unifiedbitmap_Bitmap" && !String.IsNullOrEmpty((prop as Autodesk.Revit.DB.Visual.AssetPropertyString).Value))
            {
                if (IsDiffusePropery())
                {

                    this.data.diffuse_map_id = Textures.CreateTexture((prop as Autodesk.Revit.DB.Visual.AssetPropertyString).Value);
                }


                else
                    this.data.bump_map_id = Textures.CreateTexture((prop as Autodesk.Revit.DB.Visual.AssetPropertyString).Value);
            }

        }

        /// <summary>
        /// Any positive value turns hardwood tinting on; zero or a negative value turns it off.
        /// </summary>
        private void ParseIntegerProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {
            if (prop.Name == "hardwood_tint_enabled")
            {
                hardwood_tint_enabled = (prop as Autodesk.Revit.DB.Visual.AssetPropertyInteger).Value > 0;
            }
        }

        /// <summary>
        /// Handles only diffuse-context doubles: the texture angle and generic_transparency.
        /// </summary>
        private void ParseDoubleProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {

            if (!IsDiffusePropery())
                return;
            float f = (float)(prop as Autodesk.Revit.DB.Visual.AssetPropertyDouble).Value;
            switch (prop.Name)
            {
                case "texture_WAngle":
                    {
                        // The angle is negated, reduced modulo 360, shifted into the range 0 to
                        // 360 and converted to radians. For example, 90 becomes -90, then 270,
                        // then about 4.712; 450 becomes -450, then -90, then 270.
                        f *= -1;
                        if (Math.Abs(f) > 360)
                            f %= 360;
                        if (f < 0)
                            f += 360;
                        this.data.angle = f * (float)Math.PI / 180;
                        break;

                    }
                case "generic_transparency":
                    data.transparency = f;
                    break;
            }
        }


        /// <summary>
        /// Converts distances to feet: inches are multiplied by 1/12 and centimetres by 0.0328084;
        /// other units are used unchanged. Scales are the inverse of the real-world size, so 24 in
        /// becomes 2 ft and a scale of 0.5. A zero size gives an infinite float scale.
        /// </summary>
        private void ParseDistanceProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {
            bool diff = IsDiffusePropery();
            float f = (float)(prop as Autodesk.Revit.DB.Visual.AssetPropertyDistance).Value;

            if ((prop as Autodesk.Revit.DB.Visual.AssetPropertyDistance).DisplayUnitType ==
                Autodesk.Revit.DB.DisplayUnitType.DUT_DECIMAL_INCHES)
                f *= 0.08333333f;
            if ((prop as Autodesk.Revit.DB.Visual.AssetPropertyDistance).DisplayUnitType ==
                Autodesk.Revit.DB.DisplayUnitType.DUT_CENTIMETERS)
                f *= 0.0328084f;

            switch (prop.Name)
            {
                // Unified bitmap scales and offsets apply whatever the context; texture scales go
                // to data.scale or the bump scale depending on the context.
                case "unifiedbitmap_RealWorldScaleX":
                    {
                        data.scale.x = 1 / f;
                        break;
                    }
                case "unifiedbitmap_RealWorldScaleY":
                    {
                        data.scale.y = 1 / f;
                        break;
                    }
                case "texture_RealWorldScaleX":
                    {
                        if (diff)
                        {
                            IsDiffuseScaleUse = true;
                            data.scale.x = 1 / f;
                            break;
                        }
                        bump_scaleX = 1 / f;
                        break;
                    }
                case "texture_RealWorldScaleY":
                    {

                        if (diff)
                            data.scale.y = 1 / f;
                        else
                            bump_scaleY = 1 / f;
                        break;
                    }
                case "unifiedbitmap_RealWorldOffsetX":
                    {
                        data.offset.x = f;
                        break;
                    }
                case "unifiedbitmap_RealWorldOffsetY":
                    {
                        data.offset.y = f;

                        break;
                    }
                // Texture offsets are stored negated and flagged, so the MaterialNode constructor
                // multiplies them by the final scale.
                case "texture_RealWorldOffsetX":
                    {
                        this.m_UseWorldoffset = true;
                        data.offset.x = -f;
                        break;
                    }
                case "texture_RealWorldOffsetY":
                    {
                        this.m_UseWorldoffset = true;
                        data.offset.y = -f;

                        break;
                    }


            }
        }
        /// <summary>
        /// A true tint toggle in the diffuse context enables tinting, using the tint color seen
        /// earlier if there is one; a false toggle changes nothing.
        /// </summary>
        private void ParseBoolProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {
            if (!IsDiffusePropery())
                return;
            switch (prop.Name)
            {
                case "common_Tint_toggle":
                    {
                        if ((prop as Autodesk.Revit.DB.Visual.AssetPropertyBoolean).Value)
                        {
                            m_UseTint = true;
                            m_TintColor = m_temp_TintColor == null ? m_TintColor : m_temp_TintColor;
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Stores decal corner coordinates from 2D arrays. A repeated corner name is ignored, so
        /// the first value read wins, and any other name is skipped.
        /// </summary>
        private void ParseArray2dProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {
            vim.Vector2 temp_v1 = new vim.Vector2();
            if (!m_decal.ContainsKey(prop.Name))
                switch (prop.Name)
                {
                    case "top_left-1":
                        {
                            temp_v1.x = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray2d)prop).Value[0];
                            temp_v1.y = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray2d)prop).Value[1];
                            m_decal.Add(prop.Name, temp_v1);
                            break;
                        }
                    case "top_right-1":
                        {
                            temp_v1.x = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray2d)prop).Value[0];
                            temp_v1.y = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray2d)prop).Value[1];
                            m_decal.Add(prop.Name, temp_v1);
                            break;
                        }
                    case "bottom_right-1":
                        {
                            temp_v1.x = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray2d)prop).Value[0];
                            temp_v1.y = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray2d)prop).Value[1];
                            m_decal.Add(prop.Name, temp_v1);
                            break;
                        }
                    case "bottom_left-1":
                        {
                            temp_v1.x = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray2d)prop).Value[0];
                            temp_v1.y = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray2d)prop).Value[1];
                            m_decal.Add(prop.Name, temp_v1);
                            break;
                        }
                }
        }
        /// <summary>
        /// Reads RGB from the first three of four components; the fourth is ignored. Unlike the
        /// other parsers, this one does not check the diffuse context.
        /// </summary>
        private void ParseArray4dProperty(Autodesk.Revit.DB.Visual.AssetProperty prop)
        {
            switch (prop.Name)
            {
                case "generic_diffuse":
                case "wallpaint_color":
                    {
                        this.data.diffuse_color.x = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(0);
                        this.data.diffuse_color.y = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(1);
                        this.data.diffuse_color.z = (float)((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(2);
                        break;
                    }
                case "common_Tint_color":
                    {
                        // The tint color is kept for a later toggle and applied at once if the
                        // toggle was already seen and the tint is still white. This makes the
                        // result the same whichever of the two comes first.
                        this.m_temp_TintColor = new XYZ(((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(0), ((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(1), ((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(2));
                        if (m_TintColor.X == 1 && m_TintColor.Y == 1 && m_TintColor.Z == 1 && m_UseTint)
                            m_TintColor = m_temp_TintColor;

                        break;
                    }
                case "hardwood_tint_color":
                    {
                        hardwood_tint_color = new XYZ(((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(0), ((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(1), ((Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(2));
                        break;
                    }
            }

        }
        /// <summary>
        /// Top level counts as diffuse. Otherwise the nearest parent name decides by substring: for
        /// example "generic_diffuse" gives true and "generic_bump_map" gives false. Only the
        /// "decal" check ignores case.
        /// </summary>
        private bool IsDiffusePropery()
        {
            var son = m_asset_prop.Count == 0;
            if (son)
                return true;
            bool value = son || m_asset_prop.Peek().Contains("diffuse") || m_asset_prop.Peek().Contains("color")
           || m_asset_prop.Peek().ToLower().Contains("decal")
            || m_asset_prop.Peek().Contains("generic_cutout_opacity")
            || m_asset_prop.Peek().Contains("opaque_albedo")
            || m_asset_prop.Peek().Contains("concrete_color")
            || m_asset_prop.Peek().Contains("ceramic_color");
            return value;
        }
        /// <summary>
        /// Bump amount is looked up by material_type in an 18-entry table.
        /// </summary>
        private void SetBumpAmount()
        {
            float[] bumpArr = { 1f, 1f, 1, 1, .2f, .5f, 1, .5f, 1, 1, .5f, 1, .6f, 1, .5f, 1, 1f, 1f };
            this.data.bumpamount = bumpArr[this.data.material_type];
        }

        /// <summary>
        /// Overwrites the glossiness taken from the node color, using an 18-entry table indexed by
        /// material_type.
        /// </summary>
        private void SetGlosness()
        {
            float[] bumpArr = { .1f, 1, 0, .2f, 1f, .2f, .1f, .8f, 1f, .6f, 1, .2f, .3f, 1f, .1f, .2f, .2f, .2f };
            this.data.glossness = bumpArr[this.data.material_type];
        }

        /// <summary>
        /// Roughness is looked up by material_type in an 18-entry table.
        /// </summary>
        private void SetRoughtness()
        {
            float[] bumpArr = { 1, .7f, 1, .9f, 0f, .8f, .7f, .1f, 0, .4f, 0f, .7f, .8f, 0f, 1f, 1, 1f, 1f };
            this.data.roughness = bumpArr[this.data.material_type];
        }

    }
}
