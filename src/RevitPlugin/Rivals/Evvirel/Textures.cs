/*
 * Turns a material's texture path string into a texture registered with the current scene.
 * CreateTexture resolves the file through TryGetRealPath, swaps in a .jpg sibling when one exists,
 * then adds a TextureDesc to DocStack.CurrentScene and returns its Id, or an empty Guid when no
 * file was found. Lookup order is the three shared material folders, then the path as given, then
 * the scene's extra texture folders.
 */
using System;
using System.IO;
using vim.Vimexp2;
using vim;
using vimexp;

namespace Evvirel
{
    public class Textures
    {

        private static string ProgramFolder
        {
            get
            {
                if (8 == IntPtr.Size
                    || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    // 64-bit operating system
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                else
                {
                    // 32-bit operating system
                    return Environment.GetEnvironmentVariable("ProgramFiles");
                }
            }
        }

        public static string MaterialsFolder2
        {
            get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\"; }
        }
        public static string MaterialsFolder1
        {
            get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\"; }
        }
        public static string MaterialsFolder3
        {
            get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\"; }
        }

        public static vimexp.Guid CreateTexture(string pathes)
        {
            string path = TryGetRealPath( pathes );
            path = TryGetJPGTexture(path);
            if (!string.IsNullOrEmpty(path))
            {
                return GetTextureGuid(path);
            }
            return vimexp.Guid.Empty;
        }

        /// <summary>
        /// Only the first '|'-separated entry is used, e.g. "x/wood.png|y/stone.png" searches for
        /// wood.png alone. Folders are checked in the order 2, 1, 3 before the literal path; the
        /// first existing file wins, and no match gives an empty string.
        /// </summary>
        static string TryGetRealPath(string allpathes)
        {
            string[] pathes = allpathes.Split('|');
            if (pathes.Length > 0)
            {
                string path = pathes[0];
                string fileName = Path.GetFileName(path);
                if (File.Exists(MaterialsFolder2 + fileName))
                {
                    return MaterialsFolder2 + fileName;
                }
                else if (File.Exists(MaterialsFolder1 + fileName))
                {
                    return MaterialsFolder1 + fileName;
                }
                else if (File.Exists(MaterialsFolder3 + fileName))
                {
                    return MaterialsFolder3 + fileName;
                }
                else if (File.Exists(path))
                {
                    return path;
                }
                else
                {
                    // Each extra folder is joined by plain concatenation, so its entries need a
                    // trailing separator to match.
                    foreach (string p in DocStack.CurrentScene.m_AdditionalTexturePathes)
                    {
                        if (File.Exists(p + fileName))
                        {
                            return p + fileName;
                        }
                    }
                }
            }
            return string.Empty;
        }

        static vimexp.Guid GetTextureGuid(string textureName)
        {
            TextureDesc textureDesc = new TextureDesc(textureName);
            DocStack.CurrentScene.Add(textureDesc);
            return textureDesc.Id;
        }

        /// <summary>
        /// Prefers a .jpg file with the same name, e.g. wood.png becomes wood.jpg when that file
        /// exists; an empty input comes back unchanged.
        /// </summary>
        private static string TryGetJPGTexture(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            string jpegPath = Path.ChangeExtension(path, ".jpg");
            if (File.Exists(jpegPath))
                return jpegPath;
            return path;
        }
    }


    public class TextureDesc : SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = _path;
            // The Id is computed from the file name alone, so the folder plays no part in it.
            Id = vimexp.Utils.LongToGUID( vim.Hash.Long(Path.GetFileName(path)), 0);
        }
    }
}
