/*
 * Material types for the OBJ importer. TextureDesc ties a file path to an Id made from the path's
 * hash when the file exists. Materilal fills a scene material from split text lines: name, diffuse
 * or specular color, transparency, and diffuse or bump maps, with each setter swallowing its own
 * errors. Mat_Linker adds nothing to its base.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Runtime.InteropServices;
using vim.Vimexp2;
using vimexp;

namespace MellaLor
{
    // TextureDesc
    public class TextureDesc : SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = _path;
            // A missing file leaves Id unassigned here; SetTextureMap compares it with Guid.Empty
            // to skip the map.
            if (File.Exists(this.path))
            {
                Id = vimexp.Utils.IntToGUID(path.GetHashCode());
            }
        }
    }


    public class Mat_Linker : vMaterialLinker
    {

    }


    internal class Materilal : SceneMaterial
    {
        float f;
        float _x;
        float _y;
        float _z;
        public Materilal(string[] words)
        {
            // words[1] is the name; only the first word after the keyword is kept.
            this.data.name = words[1];
        }

        public Materilal()
        {
            // The parameterless material is white and named default.
            this.data.diffuse_color = new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
            this.data.name = "default";
        }

        public void SetTransparency(string[] words, bool isInverse)
        {
            try
            {
                // An unparseable value becomes 0. Without inversion 0.25 gives 0.75; with
                // inversion 0.25 stays 0.25. A result of exactly 1, as from a non-inverted 0, is
                // stored as 0.
                float.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out f);
                this.data.transparency = isInverse ? f : (1.0f - f); // inverse = d
                if (this.data.transparency == 1.0f)
                {
                    this.data.transparency = 0.0f;
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void SetColor(string[] words, bool isDiffuse)
        {
            try
            {
                // Bad tokens become 0; a line with fewer than four words throws before assignment,
                // leaving the color unchanged.
                float.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                float.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                float.TryParse(words[3], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _z);
                if (isDiffuse)
                {
                    this.data.diffuse_color = new Vector3 { x = _x, y = _y, z = _z };
                }
                else
                {
                    this.data.specular_color = new Vector3 { x = _x, y = _y, z = _z };
                }
            }
            catch (System.Exception)
            {
            }

        }

        public void SetTextureMap(string[] words, bool isDiffuseMap, bool isAlpha, Scene scene)
        {
            try
            {
                // Example: the tokens '-bm 0.5 my tex.png' are tried as '-bm 0.5 my tex.png', then
                // '0.5 my tex.png', then 'my tex.png'. If nothing matches, path ends as the last
                // token alone.
                string path = "";
                // Tokens after the command are joined with single spaces, so paths that contain
                // spaces survive the split.
                // Leading option tokens are dropped one at a time until the remaining tokens name
                // an existing file.
                for (int i = 1; i < words.Length; i++) // skip index = 0 (its command)
                {
                    // after command and any options goes full path
                    path = string.Join(" ", words, i, words.Length - i);
                    // Texture paths are resolved against the folder of scene.file_name.
                    if (File.Exists(Path.Combine(Path.GetDirectoryName(scene.file_name), path)))
                    {
                        break;
                    }
                }
                TextureDesc mt = new TextureDesc(Path.Combine(Path.GetDirectoryName(scene.file_name), path));
                if (mt.Id != System.Guid.Empty)
                {
                    if (isDiffuseMap)
                    {
                        // A diffuse map resets the diffuse color to white.
                        this.data.diffuse_color = new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
                        this.data.diffuse_map_id = mt.Id;
                    }
                    else
                    {
                        this.data.bump_map_id = mt.Id;
                    }
                    this.data.scale = new Vector2 { x = 1.0f, y = 1.0f };
                    scene.Add(mt);
                }
                // The alpha settings apply even when no texture file was found.
                if (isAlpha)
                {
                    this.data.alpha_test = true;
                    this.data.transparency = 0.0f;
                }
            }
            catch (System.Exception)
            {

            }

        }
    }
}
