/*
 * Builds scene materials and mesh object descriptors for export. MaterialDesc reads a surface JSON
 * record for its name, colour, transparency and texture paths, registers a TextureDesc in
 * vimexpProject.m_current_scene for each texture file it uses, and then computes its id. When a
 * mask file exists, the mask is first baked into the texture file's alpha. MeshObjectDesc links a
 * mesh to a material linker and an optional property component, and derives its id by hashing
 * those guids.
 */
using System;
using System.IO;
using System.Collections.Generic;
using LitJson;
using System.Drawing;

using vim.Vimexp2;
using amazon.lib;

namespace Evvirel
{
    public class MaterialDesc : SceneMaterial
    {
        /// <summary>
        /// Keys of texture and mask pairs already baked, so each pair is rewritten only once. It is
        /// not created here and must be assigned before a masked material is built.
        /// </summary>
        public static HashSet<string> m_merged_images;

        public MaterialDesc()
        {
            data.name = "default";
            data.diffuse_color = new vimexp.Vector3() { x = 0.9f, y = 0.9f, z = 0.9f };
            CalculateId();
        }

        public MaterialDesc(JsonData surData)
        {
            data.name = (string)surData["MAT_NAME"];

            data.diffuse_color = new vimexp.Vector3()
            {
                x = (float)surData["R"].AsDouble(),
                y = (float)surData["G"].AsDouble(),
                z = (float)surData["B"].AsDouble()
            };
            data.transparency = (float)surData["TRANSP"].AsDouble();

            string diffuseTexture = (string)surData["DIFF_TEXTURE"];
            string bumpTexture = (string)surData["BMAP_TEXTURE"];
            string maskTexture = (string)surData["MASK_TEXTURE"];
            string bumpmap = (string)surData["BUMP_TEXTURE"];
            data.bumpamount = (float)surData["BUMP_AMOUNT"].AsDouble();

            // The diffuse texture is used when its file exists, otherwise the BMAP_TEXTURE path.
            string texture = File.Exists(diffuseTexture) ? diffuseTexture : bumpTexture;

            if (!string.IsNullOrEmpty(texture) && File.Exists(texture))
            {
                // A mask turns on alpha testing with a 0.3 cutoff.
                if (File.Exists(maskTexture))
                {
                    AddMaskToTexture(texture, maskTexture);
                    data.alpha_test = true;
                    data.alpha_test_value = 0.3f;
                }
                TextureDesc textureDesc = new TextureDesc(texture);
                data.diffuse_map_id = textureDesc.Id;

                // Once a texture id is set, the diffuse colour becomes white; an empty id keeps
                // the JSON colour.
                if (data.diffuse_map_id != Guid.Empty)
                {
                    data.diffuse_color = new vimexp.Vector3() { x = 1, y = 1, z = 1 };
                }

                data.scale = new vimexp.Vector2 { x = (float)surData["SCALE"].AsDouble(), y = (float)surData["SCALE"].AsDouble() };
                data.offset = new vimexp.Vector2 { x = (float)surData["OFF_X"].AsDouble(), y = (float)surData["OFF_Y"].AsDouble() };
                data.angle = (float)surData["ROTATION"].AsDouble();

                vimexpProject.m_current_scene.Add(textureDesc);
            }

            // A positive bump amount reuses the diffuse texture as the bump map. An existing
            // BUMP_TEXTURE file below overrides it and sets scale, offset and rotation again.
            if (data.bumpamount > 0)
            {
                data.bump_map_id = data.diffuse_map_id;
            }

            if (!string.IsNullOrEmpty(bumpmap) && File.Exists(bumpmap))
            {
                TextureDesc textureDesc = new TextureDesc(bumpmap);
                data.bump_map_id = textureDesc.Id;
                data.scale = new vimexp.Vector2 { x = (float)surData["SCALE"].AsDouble(), y = (float)surData["SCALE"].AsDouble() };
                data.offset = new vimexp.Vector2 { x = (float)surData["OFF_X"].AsDouble(), y = (float)surData["OFF_Y"].AsDouble() };
                data.angle = (float)surData["ROTATION"].AsDouble();
                vimexpProject.m_current_scene.Add(textureDesc);
            }

            CalculateId();
        }

        private string AddMaskToTexture(string texture, string mask)
        {
            // The key is the two paths joined together; a pair seen before is returned untouched.
            if (m_merged_images.Contains(texture + mask)) return texture;

            m_merged_images.Add(texture + mask);
            string texture_merged = texture;

            try
            {
                var image = new Bitmap(texture);
                var merged = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var mask_image = new Bitmap(mask);

                // When the sizes differ, nothing is written and the texture stays as it was.
                if (image.Width == mask_image.Width && image.Height == mask_image.Height)
                {
                    for (int i = 0; i < image.Height; i++)
                    {
                        for (int j = 0; j < image.Width; j++)
                        {
                            Color mask_px = mask_image.GetPixel(j, i);
                            Color image_px = image.GetPixel(j, i);

                            // Pure black mask pixels give alpha 0, and every other mask pixel
                            // gives alpha 255.
                            if (mask_px.R == 0 && mask_px.G == 0 && mask_px.B == 0)
                            {
                                Color new_px = Color.FromArgb(0, image_px.R, image_px.G, image_px.B);
                                merged.SetPixel(j, i, new_px);
                            }
                            else
                            {
                                Color new_px = Color.FromArgb(255, image_px.R, image_px.G, image_px.B);
                                merged.SetPixel(j, i, new_px);
                            }
                        }
                    }
                    string dir = Path.GetDirectoryName(texture);

                    // The source bitmap is disposed before the file is deleted and the merged
                    // image saved under the same path, so the method returns the path it was
                    // given.
                    image.Dispose();
                    File.Delete(texture);

                    merged.Save(texture);
                    merged.Dispose();
                    mask_image.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.Write("On AddMaskToTexture exception occurred: {0}", e);
            }

            return texture_merged;
        }
    }

    public class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc
    {
        public MeshObjectDesc(vimexp.Guid _meshId, vimexp.Guid matLinkerId, vimexp.Guid propId)
        {
            data.mesh_id = _meshId;
            data.object_type = vimexp.ObjectDesc.ObjectType.XREF;
            data.components.Add(matLinkerId);

            // An empty property id is left out of the components.
            if (propId != vimexp.Guid.Empty)
            {
                data.components.Add(propId);
            }

            // The id hashes the mesh id followed by each component guid, so the same mesh, linker
            // and property always give the same id.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(_meshId);

            foreach (vimexp.Guid item in data.components)
            {
                sb.Append(item);
            }

            Id = vimexp.Utils.IntToGUID(vim.Hash.Int(sb.ToString()));
        }
    }
}
