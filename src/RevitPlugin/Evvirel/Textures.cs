/*
 * Resolves a texture reference to a file on disk, registers it with the current scene and returns
 * its id. The first '|'-separated entry is looked up by file name in three shared material
 * folders, then as given, then in the scene's extra texture folders. A .jpg with the same base
 * name is preferred when one exists. An unresolved reference yields Guid.Empty and registers
 * nothing.
 */
using System.IO;
using System;
using vim;
using vimexp;
using vim.Vimexp2;
using amazon;
using amazon.lib;
using Autodesk.Revit.DB;

namespace Evvirel
{
   public class Textures
    {

        static string ProgramFolder
        {
            get
            {
                // A 64-bit process, or a 32-bit process on a 64-bit OS (PROCESSOR_ARCHITEW6432
                // set), gets ProgramFiles(x86); otherwise ProgramFiles is used.
                if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        public static string MaterialsFolder2 { get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\"; } }
        public static string MaterialsFolder1 { get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\"; } }
        public static string MaterialsFolder3 { get { return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\"; } }

        static public vimexp.Guid CreateTexture(String pathes)
        {
            string fileName = TryGetRealPath(pathes);

            fileName = TryGetJPGTexture(fileName);
            if (string.IsNullOrEmpty(fileName) == false)
            {
                return GetTextureGuid(fileName);
            }

            return vimexp.Guid.Empty;
        }

        static string TryGetRealPath(string allpathes)
        {
            // Only the first entry is searched. In the shared folders only its file name counts,
            // so C:\x\brick.png is found as ...\2\Mats\brick.png before C:\x\brick.png itself is
            // checked.
            string[] arr = allpathes.Split('|');
            string fileName = string.Empty;
            if (arr.Length > 0)
            {
                string path = arr[0];
                fileName = System.IO.Path.GetFileName(path);
                if (File.Exists(MaterialsFolder2 + fileName))  //autodesk materials have priority
                {
                    path = MaterialsFolder2 + fileName;
                    return path;
                }
                if (File.Exists(MaterialsFolder1 + fileName)) //autodesk materials have priority
                {
                    path = MaterialsFolder1 + fileName;
                    return path;
                }
                if (File.Exists(MaterialsFolder3 + fileName)) //autodesk materials have priority
                {
                    path = MaterialsFolder3 + fileName;
                    return path;
                }
                if (File.Exists(path))
                {
                    return path;
                }

                // Each folder is joined directly to the file name, so every entry must end with a
                // path separator.
                foreach (string addPath in DocStack.CurrentScene.m_AdditionalTexturePathes)
                {
                    if (File.Exists(addPath + fileName))
                    {
                        return addPath + fileName;
                    }
                }
            }

            return string.Empty;
        }

        static vimexp.Guid GetTextureGuid(string textureName)
        {
            TextureDesc desc = new TextureDesc(textureName);
            DocStack.CurrentScene.Add(desc);
            return desc.Id;
        }

        static string TryGetJPGTexture(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // For example, brick.png becomes brick.jpg in the same folder. If that file is
            // missing, the original path is returned.
            string max_path = System.IO.Path.ChangeExtension(path, ".jpg");

            if (File.Exists(max_path))
            {
                return max_path;
            }

            return path;
        }


    }

    public class TextureDesc : SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = _path;
            // The id depends only on the file name, so the same name in different folders maps to
            // one id.
            var hash = vim.Hash.Long(System.IO.Path.GetFileName(path));
            this.Id = vimexp.Utils.LongToGUID(hash, 0);
        }
    }
}
