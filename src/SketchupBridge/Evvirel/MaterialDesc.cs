/*
 * Builds scene materials in three ways: a plain default, an image material whose texture is the
 * named file, and one decoded from the host's material array. Each constructor fills data and then
 * calls SetId. SetId hashes a subset of the fields into the Id, so materials that agree on those
 * fields share an Id. Textures are looked up through TextureDesc and are added to the scene only
 * when the file was found.
 */
using System;

using vimexp;
using vim;
using vim.Vimexp2;
using System.Text;
using Guid = vimexp.Guid;
using Vector2 = vimexp.Vector2;
using Vector3 = vimexp.Vector3;

namespace Evvirel
{
    public class MaterialDesc : SceneMaterial
    {
        public MaterialDesc()
            : base()
        {
            data.name = "Daltalia_Default";
            data.diffuse_color = new Vector3 { x = 0.7f, y = 0.7f, z = 0.7f };
            SetId();
        }

        public MaterialDesc(string image_name)
            : base()
        {
            data.name = "image_" + image_name;
            data.diffuse_color = new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
            TextureDesc tmap = new TextureDesc(image_name);
            // TextureDesc leaves Id empty when the file is not in the temp folder; the material
            // then gets no diffuse map.
            if (tmap.Id != Guid.Empty)
            {
                data.diffuse_map_id = tmap.Id;
                vimexpProject.m_current_scene.Add(tmap);
            }
            if (image_name.Contains(".png"))
                data.alpha_test = true;

            data.scale = new Vector2 { x = 1.0f, y = 1.0f };
            SetId();
        }

        public MaterialDesc(object obj_material)
            : base()
        {
            data.name = "Daltalia_Default";
            Array _mat = obj_material as Array;
            if (_mat == null)
                return;
            // Array layout: [0] name, [1] texture file name or null, [2..4] red, green and blue as
            // 0-255 ints, [5] an int, [6] transparency as a double.
            data.name = _mat.GetValue(0) as String;

            String TextureName = _mat.GetValue(1) as String;
            data.diffuse_color = new Vector3();
            // Channels are scaled to 0-1; for example, 128 / 255 gives about 0.502.
            data.diffuse_color.x = ((int)_mat.GetValue(2) / 255.0f);
            data.diffuse_color.y = ((int)_mat.GetValue(3) / 255.0f);
            data.diffuse_color.z = ((int)_mat.GetValue(4) / 255.0f);
            if (TextureName != null)
            {
                TextureDesc tmap = new TextureDesc(TextureName);
                if (tmap.Id != Guid.Empty)
                {
                    data.diffuse_map_id = tmap.Id;
                    vimexpProject.m_current_scene.Add(tmap);
                    // When a texture is found, the diffuse color is reset to white, replacing the
                    // decoded RGB.
                    data.diffuse_color = new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
                }
            }

            float f_KR = ((int)_mat.GetValue(5) / 255.0f);
            data.transparency = (float)(double)_mat.GetValue(6);
            // Only partial transparency counts. 0.5 makes the material Transparent with white
            // specular and full gloss, while 0.0, 1.0 or anything within 0.01 of them stays
            // Diffuse.
            if (data.transparency > 0.01f && data.transparency < 0.99f)
            {
                data.material_type = (int)ObjectMaterial.Type.Transparent;
                data.specular_color = new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
                data.roughness = 0.0f;
                data.glossness = 1.0f;
            }
            else
            {
                data.material_type = (int)ObjectMaterial.Type.Diffuse;
                data.roughness = 0.0f;
                data.glossness = 0.0f;
            }

            // A PNG texture on a material with transparency exactly 0 gets alpha testing at 0.35.
            if (TextureName != null && TextureName.ToLower().Contains(".png") && data.transparency == 0)
            {
                data.alpha_test_value = 0.35f;
                data.alpha_test = true;
            }

            data.scale = new Vector2 { x = 1.0f, y = 1.0f };
            SetId();
        }

        public void SetId()
        {
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(data.name))
            {
                sb.Append(data.name);
            }

            sb.Append(data.diffuse_color.x);
            sb.Append(data.diffuse_color.y);
            sb.Append(data.diffuse_color.z);
            sb.Append(data.diffuse_map_id);
            sb.Append(data.bump_map_id);
            sb.Append(data.roughness);
            sb.Append(data.transparency);
            sb.Append(data.offset.x);
            sb.Append(data.offset.y);

            // Fields left out of the string, such as material_type, glossness, specular_color,
            // alpha_test and scale, do not change the Id.
            base.Id = Utils.IntToGUID((uint)sb.ToString().GetHashCode());
        }
    }
}
