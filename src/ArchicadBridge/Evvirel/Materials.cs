/*
 * Turns texture paths and material arrays into scene objects and registers them with the current
 * scene under a caller-chosen index. A material looks up its texture Guid by index in the scene's
 * texture table, so textures must be exported before the materials that use them. Ids come from
 * string hashes, so identical inputs yield identical Ids.
 */
using System;
using System.Linq;
using System.Text;
using vim.Vimexp2;
using System.IO;
using vimexp;
using System.Windows;

namespace Evvirel
{
    class TextureDesc : SceneTexture
    {
        public TextureDesc(string texture_path)
        {
            // Stays empty when the file does not exist, and path is then left unset.
            this.Id = vimexp.Guid.Empty;
            if (File.Exists(texture_path))
            {
                this.path = texture_path;
                // Hashes only the file name, so the same name in two folders gives the same Id.
                this.Id = vimexp.Utils.IntToGUID((uint)(Path.GetFileName(this.path).GetHashCode()));
            }
        }
    }

    public class MaterialDesc : SceneMaterial
    {
        /// <summary>
        /// Builds a white material named for a room's space with only transparency set, and
        /// registers it right away under index -1.
        /// </summary>
        public MaterialDesc(float transperency)
        {
            this.data.name = "Room's space material";
            this.data.transparency = transperency;

            this.data.diffuse_color = new vimexp.Vector3 { x = 1f, y = 1f, z = 1f };
            this.SetId();

            // Scene.Add ignores an index already present, so only the first material built this
            // way is kept under -1.
            vimexpProject.m_current_scene.Add(this, -1);
        }

        /// <summary>
        /// Reads a flat array of boxed doubles: 0 to 2 diffuse color, 3 to 5 specular, 6
        /// transparency, 7 gloss, 8 roughness, 9 texture index, 10 to 11 scale, 12 material type.
        /// </summary>
        public MaterialDesc(string name, Array array)
        {
            this.data.name = name;

            this.data.diffuse_color = new vimexp.Vector3
            {
                x = (float)(double)array.GetValue(0),
                y = (float)(double)array.GetValue(1),
                z = (float)(double)array.GetValue(2),
            };

            this.data.specular_color = new vimexp.Vector3
            {
                x = (float)(double)array.GetValue(3),
                y = (float)(double)array.GetValue(4),
                z = (float)(double)array.GetValue(5),
            };

            this.data.transparency = (float)(double)array.GetValue(6);
            this.data.glossness = (float)(double)array.GetValue(7);
            this.data.roughness = (float)(double)array.GetValue(8);

            // An index of 0 or below, or one not yet exported through ExportTexture, leaves the
            // material without a texture.
            int textureGuidIndex = (int)(double)array.GetValue(9);
            vimexp.Guid texGuid;
            if (textureGuidIndex > 0 && vimexpProject.m_current_scene.m_textures.TryGetValue(textureGuidIndex, out texGuid))
            {
                // When a texture is found, diffuse color is forced to white, so the values read
                // from indexes 0 to 2 are dropped.
                this.data.diffuse_map_id = texGuid;

                // reset diffuse color
                this.data.diffuse_color = new vimexp.Vector3
                {
                    x = 1.0f,
                    y = 1.0f,
                    z = 1.0f
                };
            }

            this.data.scale = new vimexp.Vector2
            {
                x = (float)(double)array.GetValue(10),
                y = (float)(double)array.GetValue(11),
            };
            this.data.material_type = (int)((double)array.GetValue(12));

            // Any transparency above 0.01 replaces the type from index 12 with 4. For example, 0.5
            // gives type 4, while 0.005 keeps the array's type.
            if (this.data.transparency > 0.01f)
            {
                this.data.material_type = 4; // Opacity
            }

            this.SetId();
        }

        /// <summary>
        /// The Id covers name, diffuse color, diffuse and bump map Ids, roughness, transparency and
        /// offset. Specular, gloss, scale and material type are not hashed, so materials that
        /// differ only in those share an Id.
        /// </summary>
        public void SetId()
        {
            StringBuilder sb = new StringBuilder();
            // A null or empty name is skipped rather than appended.
            if (!string.IsNullOrEmpty(this.data.name) == true)
            {
                sb.Append(this.data.name);
            }

            sb.Append(this.data.diffuse_color.x);
            sb.Append(this.data.diffuse_color.y);
            sb.Append(this.data.diffuse_color.z);

            sb.Append(this.data.diffuse_map_id);
            sb.Append(this.data.bump_map_id);
            sb.Append(this.data.roughness);
            sb.Append(this.data.transparency);
            sb.Append(this.data.offset.x);
            sb.Append(this.data.offset.y);

            this.Id = vimexp.Utils.IntToGUID((uint)(sb.ToString().GetHashCode()));
        }
    }
    
    class Materials
    {
        /// <summary>
        /// Registers by index; a second texture under an index already present is neither stored
        /// nor written.
        /// </summary>
        public static void ExportTexture(string texture_path, int index)
        {
            TextureDesc texture = new TextureDesc(texture_path);

            vimexpProject.m_current_scene.Add(texture, index);
        }

        public static void ExportMaterial(string name, object obj_array, int index)
        {
            // A non-array argument is ignored without any error.
            Array mat_array = obj_array as Array;
            if (mat_array == null)
            {
                return;
            }

            MaterialDesc mat = new MaterialDesc(name, mat_array);
            vimexpProject.m_current_scene.Add(mat, index);
        }
    }
}
