/*
 * Builds a scene material from an AutoCAD entity's color and, when one is given, the AutoCAD
 * Material object assigned to it, then gives it an Id derived from its content. The main
 * constructor picks a diffuse color from the fallback block color or from the entity's color
 * method. UpdateByExtendedMaterial then overlays the name, transparency, gloss, an override
 * diffuse color, texture ids and mapper scale, read through the current scene's transaction.
 * TryAecMaterial runs the same overlay for AEC objects: among several bodies it uses the material
 * of the body that leaves the fewest sample points outside. The main constructor and
 * TryAecMaterial call SetId after the overlay, so descriptors whose hashed fields match get the
 * same Id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using vim;
using vimexp;

namespace Evvirel
{
    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Texture mapper taken from the diffuse map, or else from the bump channel; its only use
        /// is to set data.scale at the end of UpdateByExtendedMaterial.
        /// </summary>
        public Autodesk.AutoCAD.GraphicsInterface.Mapper m_mapper;

        /// <summary>
        /// Used for materials not built from an entity, such as point clouds; data keeps its
        /// defaults and the Id comes from CalculateId, not SetId.
        /// </summary>
        public MaterialDesc()
        {
            CalculateId();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <remarks>
        /// Extracts material data from ACAD DBObject.
        /// </remarks>
        public MaterialDesc(Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.Colors.Color br_color, Autodesk.AutoCAD.DatabaseServices.ObjectId autocad_matId)
        {
            // try to create material at least from color
            if (ent == null && br_color != null)
            {
                // Each 0..255 channel is divided by 255 to get a 0..1 float, e.g. R=255, G=128,
                // B=0 gives (1, about 0.502, 0). If both ent and br_color are null, the diffuse
                // color keeps its default.
                data.diffuse_color = new vimexp.Vector3
                {
                    x = br_color.ColorValue.R / 255f,
                    y = br_color.ColorValue.G / 255f,
                    z = br_color.ColorValue.B / 255f
                };
            }
            else if (ent != null)
            {
                // take color from object
                if (ent.Color.IsByAci)
                {
                    // The entity color holds only an index here, so a new Color is built from that
                    // index to read its RGB values.
                    Autodesk.AutoCAD.Colors.Color c = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, ent.Color.ColorIndex);

                    data.diffuse_color = new vimexp.Vector3
                    {
                        x = c.ColorValue.R / 255f,
                        y = c.ColorValue.G / 255f,
                        z = c.ColorValue.B / 255f
                    };
                }
                else if (ent.Color.IsByLayer)
                {
                    // Utils.GetColorByLayer receives the block color as well as the entity, so the
                    // layer lookup has the parent color at hand.
                    Autodesk.AutoCAD.Colors.Color cl = Utils.GetColorByLayer(ent, br_color);

                    data.diffuse_color = new vimexp.Vector3
                    {
                        x = cl.ColorValue.R / 255f,
                        y = cl.ColorValue.G / 255f,
                        z = cl.ColorValue.B / 255f
                    };
                }
                else if (ent.Color.IsByColor)
                {
                    data.diffuse_color = new vimexp.Vector3
                    {
                        x = ent.Color.ColorValue.R / 255f,
                        y =ent.Color.ColorValue.G / 255f,
                        z = ent.Color.ColorValue.B / 255f
                    };
                }

                // This check stands outside the else-if chain above, so for a ByBlock entity its
                // result replaces any color set there. Index 0 is the ByBlock index; when a parent
                // color is given it is used, otherwise the color built from the index stays.
                if (ent.Color.IsByBlock)
                {
                    Autodesk.AutoCAD.Colors.Color c = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, ent.Color.ColorIndex);

                    if (ent.Color.ColorIndex == 0 && br_color != null) // ByBlock
                    {
                        c = br_color; // take color from parent, e.g. line has _ByBlock, but Color = Yellow
                    }

                    data.diffuse_color = new vimexp.Vector3
                    {
                        x = c.ColorValue.R / 255f,
                        y = c.ColorValue.G / 255f,
                        z = c.ColorValue.B / 255f
                    };
                }
            }

            // The overlay runs after the color choice so that an override color or a diffuse
            // texture replaces it, and SetId runs last so the Id covers the final fields.
            UpdateByExtendedMaterial(autocad_matId);
            SetId();
        }


        /// <summary>
        /// A null id returns at once and leaves data untouched. Otherwise the Material is opened
        /// for read in the current scene's transaction, so that transaction has to be set and open
        /// before this call.
        /// </summary>
        public void UpdateByExtendedMaterial(Autodesk.AutoCAD.DatabaseServices.ObjectId matId)
        {
            if (matId == Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
            {
                return;
            }

            Autodesk.AutoCAD.DatabaseServices.Material am = (Autodesk.AutoCAD.DatabaseServices.Material)vimexpProject.m_current_scene.current_transaction.GetObject(matId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            data.name = am.Name;
            // Transparency is the complement of the opacity percentage, e.g. 0.75 gives 0.25. Any
            // positive value sets the Transparent type; a zero value leaves the type as it was.
            data.transparency = 1.0f - (float)am.Opacity.Percentage;
            if (data.transparency > 0)
            {
                data.material_type = vimexp.MaterialDesc.Material_type.Transparent;
            }

            // shininess
            data.glossness = (float)am.Reflectivity;
            // Only an Override diffuse color replaces the color chosen from the entity; any other
            // method keeps it.
            if (am.Diffuse.Color.Method == Autodesk.AutoCAD.GraphicsInterface.Method.Override)
            {
                data.diffuse_color = new vimexp.Vector3
                {
                    x = am.Diffuse.Color.Color.Red / 255.0f,
                    y = am.Diffuse.Color.Color.Green / 255.0f,
                    z = am.Diffuse.Color.Color.Blue / 255.0f
                };
            }

            // The diffuse map's mapper wins; the bump mapper is used only when the diffuse map or
            // its mapper is missing.
            if (am.Diffuse.Map != null && am.Diffuse.Map.Mapper != null)
            {
                m_mapper = am.Diffuse.Map.Mapper;
            }
            else if (am.Bump.Mapper != null)
            {
                m_mapper = am.Bump.Mapper;
            }
            data.diffuse_map_id = Textures.GetDiffTexture(am);
            data.bump_map_id = Textures.GetBumpTexture(am);

            // A diffuse texture sets the diffuse color to white (1, 1, 1), replacing both the
            // entity color and any override color.
            if (data.diffuse_map_id != System.Guid.Empty)
            {
                data.diffuse_color = new vimexp.Vector3
                {
                    x = 1f,
                    y = 1f,
                    z = 1f
                };
            }

            if (data.bump_map_id != System.Guid.Empty)
            {
                // Any bump texture gets the same fixed bump amount of 0.8.
                data.bumpamount = 0.8f;
            }

            if (m_mapper != null)
            {
                // Scale is the length of the mapper transform's X and Y axes, e.g. axes of length
                // 2 and 0.5 give scale (2, 0.5).
                data.scale = new vimexp.Vector2
                {
                    x = (float)m_mapper.Transform.CoordinateSystem3d.Xaxis.Length,
                    y = (float)m_mapper.Transform.CoordinateSystem3d.Yaxis.Length
                };
            }
        }

        /// <summary>
        /// Appends name, diffuse RGB, both texture ids, roughness, transparency and offset back to
        /// back into one string, hashes it to a long and turns that into a GUID. Gloss, bump
        /// amount, scale and material type are not part of this key.
        /// </summary>
        public void SetId()
        {
            StringBuilder strb = new StringBuilder();

            if (!string.IsNullOrEmpty(data.name))
            {
                strb.Append(data.name);
            }

            strb.Append(data.diffuse_color.x);
            strb.Append(data.diffuse_color.y);
            strb.Append(data.diffuse_color.z);

            strb.Append(data.diffuse_map_id);
            strb.Append(data.bump_map_id);

            strb.Append(data.roughness);
            strb.Append(data.transparency);

            strb.Append(data.offset.x);
            strb.Append(data.offset.y);

            this.Id = vimexp.Utils.LongToGUID(vim.Hash.Long(strb.ToString()));
        }

        /// <summary>
        /// Skips bodies whose material id is null and keeps the body with the fewest points outside
        /// it. Because the test is &lt;=, a tie goes to the later body: outside counts 2, 0, 0
        /// select the third. If every id is null, materialId stays Null, the overlay returns early,
        /// and SetId still runs.
        /// </summary>
        public void TryAecMaterial(Dictionary<Autodesk.Aec.Modeler.Body, Autodesk.AutoCAD.DatabaseServices.ObjectId> bodies, Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            if (bodies == null || bodies.Count == 0)
            {
                return;
            }

            int minFacesOutside = 32767;
            Autodesk.AutoCAD.DatabaseServices.ObjectId materialId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;

            foreach (var body in bodies)
            {
                if (body.Value == Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                {
                    continue;
                }
                int face_count = PointBelongsToBody(points, body.Key);
                if (face_count <= minFacesOutside)
                {
                    minFacesOutside = face_count;
                    materialId = body.Value;
                }
            }

            UpdateByExtendedMaterial(materialId);
            SetId();
        }

        /// <summary>
        /// Counts only points classed as Outside; any other classification counts the point as
        /// belonging to the body.
        /// </summary>
        private int PointBelongsToBody(Autodesk.AutoCAD.Geometry.Point3dCollection points, Autodesk.Aec.Modeler.Body body)
        {
            var res = 0;
            foreach (Autodesk.AutoCAD.Geometry.Point3d p in points)
            {
                if (body.Contains(p) == Autodesk.Aec.Modeler.PointInBodyLocation.Outside)
                {
                    ++res;
                }
            }
            return res;
        }
    }

    /// <summary>
    /// Adds nothing to its base; RPointCloud fills data.materials with material Ids after creating
    /// it.
    /// </summary>
    class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
        public MaterialLinker()
        {
        }
    }
}
